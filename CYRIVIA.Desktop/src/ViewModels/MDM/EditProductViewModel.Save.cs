/*
 * Saves the product add/edit page: it validates the required fields and the package definition
 * rows, then writes the product, its package definitions and their parent links through a freshly
 * created database context. Checks run in a fixed order, and the first failure shows its message
 * through SetError and returns before any context is opened. After the main save, pending child
 * links are applied, and the optional packaging-sync, duplication and barcode services are
 * resolved from the service provider and run only when registered. Any exception inside the save
 * is reported through SetError, and IsLoading is reset in every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Ürün Ekle/Düzenle sayfası ViewModel'i
/// </summary>
public partial class EditProductViewModel : PageViewModel
{
    /// <summary>
    /// Kaydet işlemi
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Only the code and the name are checked for blank text here, and neither is trimmed
        // before storing.
        if (string.IsNullOrWhiteSpace(ProductCode))
        {
            SetError("Ürün kodu boş olamaz!");
            return;
        }

        if (string.IsNullOrWhiteSpace(ProductName))
        {
            SetError("Ürün adı boş olamaz!");
            return;
        }

        // The four lookups checked from here on are dereferenced with the null-forgiving operator
        // further down, so these early returns are what keep those accesses from throwing.
        if (SelectedCategory == null)
        {
            SetError("Kategori secilmelidir!");
            return;
        }

        if (SelectedBrand == null)
        {
            SetError("Marka secilmelidir!");
            return;
        }

        if (SelectedUnit == null)
        {
            SetError("Birim secilmelidir!");
            return;
        }

        if (SelectedCurrency == null)
        {
            SetError("Para birimi secilmelidir!");
            return;
        }

        // Ambalaj tanımları validasyonu — kayıt öncesi, kaydetmeden hata
        if (PackageDefinitions.Count > 0)
        {
            // Rows without a package type are rejected first, because the projection below reads
            // PackageTypeUnit!.Id for every row.
            if (PackageDefinitions.Any(r => r.PackageTypeUnit == null))
            {
                SetError("Ambalaj türü seçilmemiş satır var!");
                return;
            }

            // Rows are projected into unsaved entities, with parents expressed through
            // EffectiveId, so PackageDefinitionRules can check the whole set before anything
            // reaches the database.
            var packageErrors = PackageDefinitionRules.Validate(
                PackageDefinitions.Select(r => new ProductPackageDefinition
                {
                    Id = r.EffectiveId,
                    PackageTypeUnitId = r.PackageTypeUnit!.Id,
                    PackageCode = r.PackageCode?.Trim() ?? string.Empty,
                    PackageName = r.PackageName?.Trim() ?? string.Empty,
                    ParentPackageDefinitionId = r.ParentRow?.EffectiveId,
                    ContentQuantity = r.ContentQuantity,
                    MaterialQuantity = r.MaterialQuantity,
                    IsDefault = r.IsDefault,
                    IsActive = r.IsActive
                }).ToList());

            if (packageErrors.Count > 0)
            {
                // All rule messages are joined with " | " into a single error, for example two
                // failures give "Ambalaj tanımları: A | B".
                SetError("Ambalaj tanımları: " + string.Join(" | ", packageErrors));
                return;
            }
        }

        try
        {
            IsLoading = true;
            ClearError();

            // The context is created per save and disposed when the method leaves, so every entity
            // below is tracked only for this call.
            await using var context = await _contextFactory.CreateDbContextAsync();

            Product product;
            if (IsNewRecord)
            {
                product = new Product();
                context.Products.Add(product);
            }
            else
            {
                // A missing product throws, and the catch block turns that into the on-screen
                // error.
                product = await context.Products.FindAsync(EditingProductId)
                    ?? throw new InvalidOperationException("Ürün bulunamadı!");
            }

            product.ProductCode = ProductCode;
            product.ProductName = ProductName;
            product.ProductType = ProductType;
            product.ProductClass = ProductClass;
            product.GTIN = Gtin;
            product.GtipCode = string.IsNullOrWhiteSpace(GtipCode) ? null : GtipCode.Trim();
            product.LegacyCode = LegacyCode;
            product.ImageUrl = ImageUrl;
            product.IsActive = IsActive;

            // The base unit is compared only for existing products, and only a change triggers the
            // stock lookup.
            if (!IsNewRecord && product.BaseUnitId != SelectedUnit!.Id)
            {
                // Either a lot or a transaction for the product blocks the change, since existing
                // quantities are stored in the old unit.
                var hasStock = await context.InventoryLots.AnyAsync(l => l.ProductId == product.Id)
                    || await context.InventoryTransactions.AnyAsync(t => t.ProductId == product.Id);
                if (hasStock)
                {
                    SetError("Temel birim değiştirilemedi — üründe stok/hareket var (ayrıntı uyarı penceresinde).");
                    MessageBox.Show(
                        "Bu üründe stok/hareket bulunduğu için TEMEL BİRİM değiştirilemez.\n" +
                        "Mevcut miktarlar eski birime göredir — birim değişse miktarlar bozulur " +
                        "(örn. 1.100 KG ≠ 1.100 ÇUVAL).\n\n" +
                        "Çözüm yolları:\n" +
                        "• Ürünü oluşturan faturayı/irsaliyeyi GERİ ALIN → burada birimi değiştirin → belgeyi yeniden aktarın,\n" +
                        "• veya fatura aktarmada 'Şablondan Yeni Ürün' panelindeki TEMEL BİRİM alanıyla kartı baştan doğru birimle oluşturun\n" +
                        "  (satırın birimi — örn. SA=Çuval — otomatik önerilir).\n\n" +
                        "Birimi değiştirmeden çuval/koli çalışmak için 'Ambalaj Tanımları' bölümünü kullanabilirsiniz.",
                        "Temel Birim Değiştirilemez", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here leaves the field assignments above unsaved, because this
                    // context is disposed without SaveChangesAsync.
                    return;
                }
            }
            product.CategoryId = SelectedCategory!.Id;
            product.BrandId = SelectedBrand!.Id;
            product.BaseUnitId = SelectedUnit!.Id;
            product.CurrencyId = SelectedCurrency!.Id;
            product.ListPrice = ListPrice;
            product.StandardCost = StandardCost;
            product.TaxId = SelectedTax?.Id;
            product.AccountingGroupId = SelectedAccountingGroup?.Id;
            product.NetWeight = NetWeight;
            product.GrossWeight = GrossWeight;
            product.ShelfLifeDays = ShelfLifeDays;
            product.ShelfLifeDescription = ShelfLifeDescription;
            product.PackQuantity = PackQuantity;
            product.InnerPackQuantity = InnerPackQuantity;
            product.CasesPerPallet = CasesPerPallet;
            product.CaseGTIN = CaseGTIN;
            product.RequiresIncomingQC = RequiresIncomingQC;
            product.RequiresLotTracking = RequiresLotTracking;
            product.RequiresExpiryDate = RequiresExpiryDate;
            product.RequiresTemperatureControl = RequiresTemperatureControl;
            product.MinTemperature = MinTemperature;
            product.MaxTemperature = MaxTemperature;
            product.ContainsGluten = ContainsGluten;
            product.IsHalalCertified = IsHalalCertified;
            product.IsOrganicCertified = IsOrganicCertified;
            product.IsDiscountExempt = IsDiscountExempt;
            product.CertificationNumber = CertificationNumber;
            product.HalalCertificateNumber = HalalCertificateNumber;
            product.ProductionLicenseNumber = ProductionLicenseNumber;
            product.TargetMarkets = TargetMarkets;
            product.SalesChannels = SalesChannels;

            // Ana ürün: var olmalı, kendi kendine olamaz; ana ürünün de ana ürünü varsa ona bağlanır.
            int? masterToSet = MasterProductId;
            // The master link is normalised: a product cannot be its own master, a nonexistent
            // master is dropped, and a master that has its own master is replaced by that one, one
            // level only. Example: editing 5 with master 7 whose master is 3 stores 3; if 7's
            // master were 5, the result would equal 5 and is cleared.
            if (masterToSet.HasValue)
            {
                if (!IsNewRecord && masterToSet.Value == EditingProductId)
                {
                    masterToSet = null;
                }
                else
                {
                    var master = await context.Products.AsNoTracking()
                        .Where(p => p.Id == masterToSet.Value)
                        .Select(p => new { p.MasterProductId })
                        .FirstOrDefaultAsync();
                    if (master == null)
                        masterToSet = null; // var olmayan kaydı bağlama
                    else if (master.MasterProductId.HasValue)
                        masterToSet = master.MasterProductId;
                    if (!IsNewRecord && masterToSet == EditingProductId)
                        masterToSet = null;
                }
            }
            product.MasterProductId = masterToSet;

            // The first save gives a new product its Id, which the child links and new package
            // definitions below need.
            await context.SaveChangesAsync();

            // A false result stops the remaining steps, although the product row is already
            // committed at this point.
            if (!await ApplyPendingChildLinksAsync(context, product.Id))
            {
                return;
            }

            // Silinen ambalaj tanımları — soft delete
            foreach (var delId in _deletedPackageDefinitionIds)
            {
                // Deleted definitions are soft deleted and also lose their active and default
                // flags; ids that no longer exist are skipped.
                var pd = await context.ProductPackageDefinitions.FirstOrDefaultAsync(d => d.Id == delId);
                if (pd != null)
                {
                    pd.IsDeleted = true;
                    pd.IsActive = false;
                    pd.IsDefault = false;
                }
            }

            // Ambalaj tanımları — Upsert
            var definitionMap = new Dictionary<PackageDefinitionRow, ProductPackageDefinition>();
            foreach (var row in PackageDefinitions)
            {
                ProductPackageDefinition pdEntity;
                // A positive Id means an existing row; FirstAsync throws if it has vanished, which
                // ends the save through the catch block.
                if (row.Id > 0)
                {
                    pdEntity = await context.ProductPackageDefinitions.FirstAsync(d => d.Id == row.Id);
                }
                else
                {
                    pdEntity = new ProductPackageDefinition { ProductId = product.Id, CreatedDate = DateTime.UtcNow };
                    context.ProductPackageDefinitions.Add(pdEntity);
                }

                pdEntity.PackageTypeUnitId = row.PackageTypeUnit!.Id;
                pdEntity.PackageCode = row.PackageCode.Trim();
                // PackageName boşsa kod ile doldur
                pdEntity.PackageName = string.IsNullOrWhiteSpace(row.PackageName)
                    ? row.PackageCode.Trim()
                    : row.PackageName.Trim();
                pdEntity.ContentQuantity = row.ContentQuantity;
                pdEntity.TotalBaseQuantity = row.TotalBaseQuantity;
                pdEntity.PackagingMaterialProductId = row.PackagingMaterialProductId;
                pdEntity.MaterialQuantity = row.MaterialQuantity;
                pdEntity.SupplierId = row.Supplier?.Id;
                pdEntity.Barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
                pdEntity.ResultProductId = row.ResultProductId;
                // FK yoksa tip sıfırlanır — bilgi taşınmasın
                pdEntity.ResultLinkType = row.ResultProductId.HasValue
                    ? row.ResultLinkType : ResultLinkType.Yok;
                // The result quantity is always written as 1, whatever the row holds.
                pdEntity.ResultQuantity = 1m;
                pdEntity.UseOwnBarcode = row.UseOwnBarcode;
                pdEntity.GrossWeight = row.GrossWeight;
                pdEntity.TareWeight = row.TareWeight;
                pdEntity.IsDefault = row.IsDefault;
                pdEntity.IsActive = row.IsActive;
                pdEntity.IsDeleted = false;

                // The map keys each view row to its entity, so parent rows can be resolved to
                // database Ids after the next save.
                definitionMap[row] = pdEntity;
            }

            if (definitionMap.Count > 0 || _deletedPackageDefinitionIds.Count > 0)
            {
                // This save assigns Ids to newly added definitions; parent links can only be set
                // afterwards because a parent may itself be new.
                await context.SaveChangesAsync();

                // Üst ambalaj bağlantıları — yeni kayıtların Id'leri artık belli
                foreach (var row in PackageDefinitions)
                {
                    // Every row's parent is looked up in the same map, so parents must be rows of
                    // PackageDefinitions.
                    definitionMap[row].ParentPackageDefinitionId = row.ParentRow == null
                        ? null
                        : definitionMap[row.ParentRow].Id;
                }

                await context.SaveChangesAsync();

                foreach (var row in PackageDefinitions)
                {
                    // Writing the database Ids back into the rows makes a later save update these
                    // definitions instead of inserting them again.
                    row.Id = definitionMap[row].Id;
                }
            }

            // The deletion list is cleared only after a successful pass; on an exception it is
            // kept, so a retry processes it again.
            _deletedPackageDefinitionIds.Clear();

            // In duplicate mode the source product's children are copied onto the newly saved
            // product, but only when the sync service is registered.
            if (IsDuplicateMode && _duplicateSourceId > 0
                && _serviceProvider.GetService(typeof(IProductPackagingSyncService)) is IProductPackagingSyncService duplicateService)
            {
                await duplicateService.DuplicateProductChildrenAsync(_duplicateSourceId, product.Id);
            }

            // Ambalaj senkronu
            if (_serviceProvider.GetService(typeof(IProductPackagingSyncService)) is IProductPackagingSyncService syncService)
            {
                // Sync warnings are shown to the user but do not stop the save.
                var syncResult = await syncService.SyncLegacyFieldsAsync(product.Id);
                if (syncResult.Warnings.Count > 0)
                {
                    MessageBox.Show(
                        string.Join(Environment.NewLine + Environment.NewLine, syncResult.Warnings),
                        "Ambalaj Senkron Uyarıları", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (_serviceProvider.GetService(typeof(IPackageBarcodeService)) is IPackageBarcodeService barcodeService)
            {
                await barcodeService.MirrorToLegacyAsync(product.Id);
            }

            // A new snapshot is taken from the just-saved values and replaces the stored one.
            _originalSnapshot = CreateSnapshot();

            // The flag passed to NavigateBack is true only when duplicating a product that has a
            // master set.
            bool shouldNavigateAway = IsDuplicateMode && MasterProductId != null;
            NavigateBack(product.Id, shouldNavigateAway);
        }
        catch (Exception ex)
        {
            // All failures in the try block, including database errors and the not-found throws,
            // end up here as a single message.
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            // Runs on the early returns inside the try as well, so the loading state never stays
            // set.
            IsLoading = false;
        }
    }
}
