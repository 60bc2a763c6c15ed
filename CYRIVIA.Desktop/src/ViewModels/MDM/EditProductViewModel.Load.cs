/*
 * Loads one product and its package definitions from a new database context into the view model's
 * bindable properties for editing. ExecuteLoadAsync reads the product with its related lookups and
 * copies its scalar fields. It resolves foreign keys by matching ids against the Categories,
 * Brands, Units, Currencies, Taxes, AccountingGroups and Suppliers collections, so those
 * collections must be filled before it runs or the matching selections stay null. It then rebuilds
 * PackageDefinitions, links parent rows and fills packaging material labels. Last, it resolves the
 * master product and loads alternative siblings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using MahApps.Metro.IconPacks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using CYRIVIA.Shared;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class EditProductViewModel : PageViewModel
{
    /// <summary>
    /// Failures and the not-found case are reported through SetError rather than thrown, so callers
    /// awaiting this method see it complete normally; IsLoading is cleared on every exit path,
    /// including the early return.
    /// </summary>
    public async Task ExecuteLoadAsync(int productId)
    {
        IsLoading = true;
        try
        {
            // A new context per load keeps this read independent of any other context, and it is
            // disposed when the method exits.
            await using var db = await _contextFactory.CreateDbContextAsync();

            // AsNoTracking is enough because the entity is only copied into view model properties
            // and nothing is saved back through this context.
            var product = await db.Products
                .AsNoTracking()
                .Include(p => p.Category)
                .Include(p => p.Brand)
                .Include(p => p.BaseUnit)
                .Include(p => p.Currency)
                .Include(p => p.Tax)
                .Include(p => p.AccountingGroup)
                .FirstOrDefaultAsync(p => p.Id == productId);

            // On a missing id the existing field values are left as they were before the call.
            if (product == null)
            {
                SetError("Ürün bulunamadı!");
                return;
            }

            ProductCode = product.ProductCode;
            ProductName = product.ProductName;
            ProductType = product.ProductType;
            ProductClass = product.ProductClass;
            Gtin = product.GTIN;
            GtipCode = product.GtipCode;
            LegacyCode = product.LegacyCode;
            ImageUrl = product.ImageUrl;
            IsActive = product.IsActive;

            // FirstOrDefault yields null when the id is null or the lookup list lacks that id,
            // which leaves the selector empty.
            SelectedCategory = Categories.FirstOrDefault(c => c.Id == product.CategoryId);
            SelectedBrand = Brands.FirstOrDefault(b => b.Id == product.BrandId);
            SelectedUnit = Units.FirstOrDefault(u => u.Id == product.BaseUnitId);
            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == product.CurrencyId);

            ListPrice = product.ListPrice;
            StandardCost = product.StandardCost;
            SelectedTax = Taxes.FirstOrDefault(t => t.Id == product.TaxId);
            SelectedAccountingGroup = AccountingGroups.FirstOrDefault(a => a.Id == product.AccountingGroupId);

            NetWeight = product.NetWeight;
            GrossWeight = product.GrossWeight;
            ShelfLifeDays = product.ShelfLifeDays;
            ShelfLifeDescription = product.ShelfLifeDescription;
            PackQuantity = product.PackQuantity;
            InnerPackQuantity = product.InnerPackQuantity;
            CasesPerPallet = product.CasesPerPallet;
            CaseGTIN = product.CaseGTIN;

            RequiresIncomingQC = product.RequiresIncomingQC;
            RequiresLotTracking = product.RequiresLotTracking;
            RequiresExpiryDate = product.RequiresExpiryDate;
            RequiresTemperatureControl = product.RequiresTemperatureControl;
            MinTemperature = product.MinTemperature;
            MaxTemperature = product.MaxTemperature;
            ContainsGluten = product.ContainsGluten;
            IsHalalCertified = product.IsHalalCertified;
            IsOrganicCertified = product.IsOrganicCertified;
            IsDiscountExempt = product.IsDiscountExempt;
            CertificationNumber = product.CertificationNumber;
            HalalCertificateNumber = product.HalalCertificateNumber;
            ProductionLicenseNumber = product.ProductionLicenseNumber;
            TargetMarkets = product.TargetMarkets;
            SalesChannels = product.SalesChannels;

            // Clearing pending deletions keeps removals queued against a previously loaded product
            // from being carried into this one.
            _deletedPackageDefinitionIds.Clear();
            // Soft-deleted definitions are excluded. Sorting descending on IsDefault puts the
            // default package first, because true sorts above false, and the rest follow by
            // PackageCode.
            var dbPg = await db.ProductPackageDefinitions
                .AsNoTracking()
                .Include(d => d.ResultProduct)
                .Where(d => d.ProductId == productId && !d.IsDeleted)
                .OrderByDescending(d => d.IsDefault)
                .ThenBy(d => d.PackageCode)
                .ToListAsync();
            var loaded = new System.Collections.Generic.List<PackageDefinitionRow>();
            foreach (var d in dbPg)
            {
                var row = new PackageDefinitionRow(this)
                {
                    Id = d.Id,
                    PackageTypeUnit = Units.FirstOrDefault(u => u.Id == d.PackageTypeUnitId),
                    PackageCode = d.PackageCode,
                    PackageName = d.PackageName,
                    ContentQuantity = d.ContentQuantity,
                    PackagingMaterialProductId = d.PackagingMaterialProductId,
                    MaterialQuantity = d.MaterialQuantity,
                    Supplier = Suppliers.FirstOrDefault(s => s.Id == d.SupplierId),
                    Barcode = d.Barcode,
                    ResultProductId = d.ResultProductId,
                    ResultProductDisplay = d.ResultProduct == null ? null : $"{d.ResultProduct.ProductCode} — {d.ResultProduct.ProductName}",
                    ResultLinkType = d.ResultLinkType,
                    UseOwnBarcode = d.UseOwnBarcode,
                    GrossWeight = d.GrossWeight,
                    TareWeight = d.TareWeight,
                    IsActive = d.IsActive
                };
                // The default flag is applied through SetDefaultSilent after construction rather
                // than in the object initializer.
                row.SetDefaultSilent(d.IsDefault);
                loaded.Add(row);
            }
            PackageDefinitions = new ObservableCollection<PackageDefinitionRow>(loaded);
            // Parent links are made in a second pass because a parent may sort after its child. If
            // the parent id is not among the loaded rows, ParentRow stays unset.
            foreach (var d in dbPg.Where(x => x.ParentPackageDefinitionId.HasValue))
            {
                var child = loaded.FirstOrDefault(r => r.Id == d.Id);
                var parent = loaded.FirstOrDefault(r => r.Id == d.ParentPackageDefinitionId!.Value);
                if (child != null && parent != null)
                    child.ParentRow = parent;
            }
            // This is called only after linking, so the parent options are built from the complete
            // row set.
            RefreshPackageParentOptions();
            // Distinct ids let one query serve all rows; material ids 5, 5 and 9 produce a single
            // query for 5 and 9.
            var matIds = dbPg.Where(d => d.PackagingMaterialProductId.HasValue).Select(d => d.PackagingMaterialProductId!.Value).Distinct().ToList();
            if (matIds.Count > 0)
            {
                var mats = await db.Products.AsNoTracking()
                    .Where(p => matIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.ProductCode, p.ProductName })
                    .ToListAsync();
                foreach (var r in loaded.Where(x => x.PackagingMaterialProductId.HasValue))
                {
                    var m = mats.FirstOrDefault(x => x.Id == r.PackagingMaterialProductId!.Value);
                    // A material id with no matching product leaves that row's display text unset.
                    if (m != null) r.PackagingMaterialDisplay = $"{m.ProductCode} - {m.ProductName}";
                }
            }

            MasterProductId = product.MasterProductId;
            if (product.MasterProductId.HasValue)
            {
                MasterProductDisplay = await db.Products.AsNoTracking()
                    .Where(p => p.Id == product.MasterProductId.Value)
                    .Select(p => p.ProductCode + " - " + p.ProductName)
                    .FirstOrDefaultAsync();
                // With a master set, siblings are looked up under the master's id. Otherwise the
                // product's own id is used, which treats the product as the master of its group.
                await LoadAlternativeSiblingsAsync(product.MasterProductId.Value);
            }
            else
            {
                MasterProductDisplay = null;
                await LoadAlternativeSiblingsAsync(productId);
            }
        }
        catch (Exception ex)
        {
            SetError($"Ürün yüklenirken hata: {ex.Message}");
        }
        finally { IsLoading = false; }
    }
}
