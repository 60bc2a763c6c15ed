/*
 * Handles navigation from a sibling row, pending parent/child link changes, unsaved-change
 * detection and the barcode commands of the product card, and loads its lookup lists. The pending
 * link sets feed two paths: `CreateSnapshot` folds them into the dirty check, and
 * `ApplyPendingChildLinksAsync` writes them into a caller-supplied context under an already saved
 * anchor product. `HasUnsavedChanges` compares a fresh snapshot against `_originalSnapshot` and
 * reports false until that baseline exists. The barcode commands resolve their services from
 * `_serviceProvider` on each call, report failures through `SetError` and reset `IsLoading` in
 * `finally`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    /// <summary>
    /// Ürün ekleme/düzenleme ViewModel'ı
    /// </summary>
    public partial class EditProductViewModel : PageViewModel
    {
        /// <summary>
        /// Sibling satırı seçilince o ürünün kartı açılır.
        /// Kaydedilmemiş değişiklik varsa kart kaybı sormadan olmaz — o sebeple önce onay.
        /// </summary>
        [RelayCommand]
        private async Task OpenSiblingAsync(AlternativeSiblingRow row)
        {
            // A null row or a non-positive id is ignored without any message, so no card is
            // opened.
            if (row is null || row.ProductId <= 0)
                return;

            // The prompt appears only when the card is dirty, and any answer other than Yes keeps
            // the user on this card with its edits intact.
            if (HasUnsavedChanges() &&
                MessageBox.Show(
                    $"Kaydedilmemiş değişiklikler var. «{row.ProductCode}» kartına geçilsin mi?\n\n" +
                    "Bu karttaki değişiklikler KAYBOLUR.",
                    "Kaydedilmemiş Değişiklikler",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // If the shell or the editor cannot be resolved, the method returns silently with
                // no error shown and the current page stays as it is.
                var main = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
                if (main is null) return;
                var vm = _serviceProvider.GetService(typeof(EditProductViewModel)) as EditProductViewModel;
                if (vm is null) return;

                // The target card is loaded before the shell is switched, so a failed load throws
                // into the catch below and leaves this card on screen.
                await vm.InitializeForEditAsync(row.ProductId);

                main.CurrentViewModel    = vm;
                main.CurrentPageTitle    = "Ürün Düzenle";
                main.CurrentPageBreadcrumb = "Ana Sayfa / Ürünler / Ürün Düzenle";
            }
            catch (Exception ex)
            {
                // The error is shown on this card, because the new editor was never made current.
                SetError("Ürün kartı açılamadı: " + ex.Message);
            }
        }
        /// <summary>
        /// Bekleyen çocuk bağlarını da tek transaction'da yazar: önce yeni bağlar, sonra koparmalar.
        /// Kaydedilmiş kök ürün gerektirir (anchorId).
        /// </summary>
        private async Task<bool> ApplyPendingChildLinksAsync(CyriviaDbContext context, int anchorId)
        {
            // With nothing pending, the method returns true without querying or saving, so callers
            // can invoke it on every save.
            if (_pendingChildLinks.Count == 0 && _pendingChildUnlinks.Count == 0)
                return true;

            // Kart başka bir ürünün yerine geçtiyse, kendi grubu olamaz
            if (MasterProductId.HasValue && _pendingChildLinks.Count > 0)
            {
                // This check runs only when links are pending, so a card that has a master may
                // still unlink children. Returning false here leaves both pending sets untouched.
                SetError("Bu kart başka bir ürünün yerine kullanılıyor — altına ürün bağlanamaz.");
                return false;
            }

            // Each child is re-read from the given context so the checks see current database
            // state. Missing ids and the anchor's own id are skipped without an error.
            foreach (var childId in _pendingChildLinks)
            {
                var child = await context.Products.FirstOrDefaultAsync(p => p.Id == childId);
                if (child is null || child.Id == anchorId) continue;

                // A child already pointing at this anchor passes and is reassigned the same value.
                // A failure returns false before `SaveChangesAsync`, so any earlier children
                // changed in this loop are only tracked in the context and are not written by this
                // method.
                if (child.MasterProductId.HasValue && child.MasterProductId.Value != anchorId)
                {
                    SetError($"«{child.ProductCode}» bu sırada başka bir gruba bağlanmış — bağ kurulmadı.");
                    return false;
                }
                // Çocuk kendi grubunun ana kaydıysa bağlanamaz
                if (await context.Products.AnyAsync(p => p.MasterProductId == child.Id))
                {
                    // The whole batch stops here with the pending sets kept, as in the previous
                    // check.
                    SetError($"«{child.ProductCode}» bu sırada kendi grubunun ana kaydı olmuş — bağ kurulmadı.");
                    return false;
                }
                // The change is only tracked until the single save below.
                child.MasterProductId = anchorId;
            }

            // A child is detached only while it still points at this anchor. Children moved
            // elsewhere in the meantime are left alone without an error.
            foreach (var childId in _pendingChildUnlinks)
            {
                var child = await context.Products.FirstOrDefaultAsync(p => p.Id == childId);
                if (child != null && child.MasterProductId == anchorId)
                    child.MasterProductId = null;
            }

            // Links and unlinks are written in one save. The sets are cleared only after that save
            // succeeds, so a throw keeps them pending and still visible to the dirty check.
            await context.SaveChangesAsync();
            _pendingChildLinks.Clear();
            _pendingChildUnlinks.Clear();
            return true;
        }

        /// <summary>
        /// Builds a flat key/value picture of every editable value. Lookups are stored by `Id`
        /// rather than by the selected object. The pending link sets become one ordered string:
        /// links {5,3} and unlinks {7} give "3,5|7", so insertion order never counts as a change.
        /// Package rows are folded into one string with the fields separated by "|" and the rows by
        /// ";", because the collection reference itself never changes.
        /// </summary>
        private Dictionary<string, object?> CreateSnapshot() =>
            new()
            {
                ["ProductCode"] = ProductCode,
                ["ProductName"] = ProductName,
                ["ProductType"] = ProductType,
                ["ProductClass"] = ProductClass,
                ["CategoryId"] = SelectedCategory?.Id,
                ["BrandId"] = SelectedBrand?.Id,
                ["BaseUnitId"] = SelectedUnit?.Id,
                ["CurrencyId"] = SelectedCurrency?.Id,
                ["GTIN"] = Gtin,
                ["GtipCode"] = GtipCode,
                ["LegacyCode"] = LegacyCode,
                ["ImageUrl"] = ImageUrl,
                ["NetWeight"] = NetWeight,
                ["GrossWeight"] = GrossWeight,
                ["ShelfLifeDays"] = ShelfLifeDays,
                ["ShelfLifeDescription"] = ShelfLifeDescription,
                ["PackQuantity"] = PackQuantity,
                ["InnerPackQuantity"] = InnerPackQuantity,
                ["CasesPerPallet"] = CasesPerPallet,
                ["CaseGTIN"] = CaseGTIN,
                ["StandardCost"] = StandardCost,
                ["ListPrice"] = ListPrice,
                ["TaxId"] = SelectedTax?.Id,
                ["AccountingGroupId"] = SelectedAccountingGroup?.Id,
                ["RequiresLotTracking"] = RequiresLotTracking,
                ["RequiresExpiryDate"] = RequiresExpiryDate,
                ["RequiresTemperatureControl"] = RequiresTemperatureControl,
                ["MinTemperature"] = MinTemperature,
                ["MaxTemperature"] = MaxTemperature,
                ["ContainsGluten"] = ContainsGluten,
                ["IsHalalCertified"] = IsHalalCertified,
                ["IsOrganicCertified"] = IsOrganicCertified,
                ["IsDiscountExempt"] = IsDiscountExempt,
                ["CertificationNumber"] = CertificationNumber,
                ["HalalCertificateNumber"] = HalalCertificateNumber,
                ["ProductionLicenseNumber"] = ProductionLicenseNumber,
                ["TargetMarkets"] = TargetMarkets,
                ["SalesChannels"] = SalesChannels,
                ["IsActive"] = IsActive,
                ["MasterProductId"] = MasterProductId,
                // Bekleyen bağ değişiklikleri de snapshot'a girer — liste sırası önemsiz (order by id)
                ["ChildLinkDelta"] = $"{string.Join(",", _pendingChildLinks.OrderBy(x => x))}|{string.Join(",", _pendingChildUnlinks.OrderBy(x => x))}",
                // ObservableCollection referansı sabit kalır; içerik imzası Modified takibini verir.
                ["PackageFingerprint"] = string.Join(";", PackageDefinitions.Select(r =>
                    $"{r.EffectiveId}|{r.PackageTypeUnit?.Id}|{r.PackageCode}|{r.PackageName}|{r.ContentQuantity}|{r.ParentRow?.EffectiveId}|{r.PackagingMaterialProductId}|{r.MaterialQuantity}|{r.Supplier?.Id}|{r.Barcode}|{r.GrossWeight}|{r.TareWeight}|{r.IsDefault}|{r.IsActive}"))
            };

        /// <summary>
        /// Reports whether the card differs from its baseline snapshot.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            // Before a baseline is taken, for example before loading completes, the card is never
            // dirty.
            if (_originalSnapshot is null)
                return false;

            var current = CreateSnapshot();
            // Both dictionaries come from `CreateSnapshot`, so the keys match, and `Equals`
            // compares boxed values and strings by value. Editing a name from "A" to "B" makes the
            // card dirty, and editing it back to "A" makes it clean again.
            return _originalSnapshot.Any(kvp => !Equals(kvp.Value, current.GetValueOrDefault(kvp.Key)));
        }

        // ==================== KOMUTLAR ====================

        /// <summary>GTIN üretmek için marka şart — barkodun ön eki markanın GS1 firma öneki.</summary>
        public bool CanGenerateGtin => SelectedBrand != null;

        /// <summary>
        /// This text is reused as the error message when `GenerateGtinAsync` runs without a brand.
        /// </summary>
        public string GtinUretToolTip => SelectedBrand == null
            ? "Önce Marka seçin — barkod ön eki markanın GS1 firma önekinden gelir."
            : "Markanın GS1 ön ekinden sıradaki boş barkodu üretir (sıra numarası tüketilir)";

        /// <summary>Koli barkodu türetmek için ürün barkodu — onsuz türetilecek bir temel yok.</summary>
        public bool CanGenerateCaseGtin => !string.IsNullOrWhiteSpace(Gtin);

        /// <summary>
        /// The tooltip follows `CanGenerateCaseGtin`, which only needs non-blank text.
        /// `GenerateCaseGtinAsync` additionally requires a valid 13-digit GTIN.
        /// </summary>
        public string CaseGtinUretToolTip => !CanGenerateCaseGtin
            ? "Önce ürün GTIN'ini üretin ya da girin — koli barkodu ondan türetilir."
            : "Ürünün barkodundan koli barkodu (ITF-14) türetir — sıra numarası TÜKETMEZ";

        /// <summary>
        /// Replaces `Gtin` with a barcode taken from the brand's allocation service. Per the prompt
        /// text, the brand's sequence number is consumed and cannot be returned.
        /// </summary>
        [RelayCommand]
        private async Task GenerateGtinAsync()
        {
            // The brand is checked again here because the command can run even when
            // `CanGenerateGtin` is false.
            if (SelectedBrand == null)
            {
                SetError(GtinUretToolTip);
                return;
            }

            // Confirmation is asked only when the field already holds text. An empty field is
            // overwritten directly.
            if (!string.IsNullOrWhiteSpace(Gtin))
            {
                var onay = MessageBox.Show(
                    $"Mevcut GTIN: {Gtin}\n\n" +
                    $"Yerine yeni barkod üretilecek ve '{SelectedBrand.BrandName}' markasının " +
                    "sıra numarası kalıcı olarak tüketilecek.\n\nBu işlem geri alınamaz. Devam?",
                    "GTIN Değiştir",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (onay != MessageBoxResult.Yes) return;
            }

            // A missing service is reported and nothing else changes.
            if (_serviceProvider.GetService(typeof(IBarcodeAllocationService)) is not IBarcodeAllocationService tahsis)
            {
                SetError("Barkod tahsis servisi bulunamadı.");
                return;
            }

            try
            {
                // `IsLoading` is reset in `finally`, including on the early return after a failed
                // allocation.
                IsLoading = true;
                // ProductId is null for an unsaved card (EditingProductId <= 0), so the allocation
                // can be made before the product exists.
                var sonuc = await tahsis.AllocateAsync(new BarcodeAllocationRequest(
                    ConfigId: null,
                    BrandId: SelectedBrand.Id,
                    Purpose: BarcodePurpose.Product,
                    Niyet: BarcodeTahsisNiyeti.Uret,
                    ProductId: EditingProductId > 0 ? EditingProductId : null,
                    PackageDefinitionId: null,
                    Seviye: CYRIVIA.Domain.Entities.MDM.PackagingLevel.Piece,
                    KullaniciId: null,
                    Kaynak: "UrunKarti"), CancellationToken.None);

                // If the service gives no message, a generic fallback text is shown.
                if (!sonuc.Basarili)
                {
                    SetError(sonuc.HataMesaji ?? "Barkod üretilemedi.");
                    return;
                }

                // The new barcode is marked valid directly, without running `ValidateGtin`. With a
                // sequence of 42 and 2 skipped slots, the status reads "Üretildi (sıra 42) · 2
                // dolu slot atlandı".
                Gtin = sonuc.Barkod;
                GtinGecerli = true;
                GtinDurumMesaji = $"Üretildi (sıra {sonuc.Sira})" +
                    (sonuc.AtlananSlot > 0 ? $" · {sonuc.AtlananSlot} dolu slot atlandı" : "");
            }
            catch (Exception ex)
            {
                SetError("Barkod üretim hatası: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// `GtinGecerli` has three states: null for empty input, true for valid and false for
        /// invalid, each with a matching status text.
        /// </summary>
        [RelayCommand]
        private void ValidateGtin()
        {
            // Validation and messages use the normalized form, so lengths are counted on that form
            // and not on the raw input.
            var s = CYRIVIA.Shared.Helpers.Gs1.Normalize(Gtin);
            if (s.Length == 0)
            {
                GtinGecerli = null;
                GtinDurumMesaji = "Barkod boş.";
                return;
            }

            if (CYRIVIA.Shared.Helpers.Gs1.Validate(s))
            {
                GtinGecerli = true;
                GtinDurumMesaji = $"Geçerli ({s.Length} hane, kontrol hanesi doğru)";
                return;
            }

            GtinGecerli = false;
            // A length outside 8, 13, 14 and 18 reports the length, so a 12-digit entry gets the
            // length message. Otherwise the input fails only on the check digit, and the
            // suggestion keeps every digit but the last and appends the `CheckDigitMod10` of those
            // digits.
            GtinDurumMesaji = s.Length is not (8 or 13 or 14 or 18)
                ? $"Geçersiz uzunluk ({s.Length}) — 8 / 13 / 14 / 18 olmalı."
                : $"Kontrol hanesi hatalı — doğrusu: {s[..^1]}" +
                  $"{CYRIVIA.Shared.Helpers.Gs1.CheckDigitMod10(s.AsSpan(0, s.Length - 1))}";
        }

        /// <summary>
        /// Unlike `ValidateGtin`, this sets only a status text and keeps no validity flag.
        /// </summary>
        [RelayCommand]
        private void ValidateCaseGtin()
        {
            var s = CYRIVIA.Shared.Helpers.Gs1.Normalize(CaseGTIN);
            if (s.Length == 0)
            {
                CaseGtinDurumMesaji = "Koli barkodu boş.";
                return;
            }

            if (!CYRIVIA.Shared.Helpers.Gs1.Validate(s))
            {
                CaseGtinDurumMesaji = s.Length is not (8 or 13 or 14 or 18)
                    ? $"Geçersiz uzunluk ({s.Length})."
                    : $"Kontrol hanesi hatalı — doğrusu: {s[..^1]}" +
                      $"{CYRIVIA.Shared.Helpers.Gs1.CheckDigitMod10(s.AsSpan(0, s.Length - 1))}";
                // Invalid codes stop here, so the indicator is read only from codes that pass
                // validation.
                return;
            }

            // Geçerli olması yetmiyor: indicator 0 GS1'de "aynı ticari birim"
            // demek, "koli" DEĞİL.
            var ind = CYRIVIA.Shared.Helpers.Gs1.IndicatorOf(s);
            // Indicator 0 gets its own warning. Any other indicator is reported as ITF-14, and
            // when `IsolatorOf` gives no value the code is valid but not ITF-14.
            CaseGtinDurumMesaji = ind switch
            {
                0 => "Geçerli ama indicator 0 — GS1'de 'aynı ticari birim' demek, KOLİ değil. " +
                     "Tarayıcı bunu 1 adet sayar; koli için 1-8 gerekir.",
                _ when ind.HasValue => $"Geçerli ITF-14 · indicator {ind}",
                _ => $"Geçerli ({s.Length} hane) — ITF-14 değil.",
            };
        }

        /// <summary>
        /// Koli barkodunu ürünün barkodundan (ITF-14) türetir; sıra numarası tüketmez.
        /// Kullanıcı sonra değiştirebilir.
        /// </summary>
        [RelayCommand]
        private async Task GenerateCaseGtinAsync()
        {
            // Stricter than `CanGenerateCaseGtin`: only a normalized, valid 13-digit GTIN is
            // accepted, so an 8-digit or 14-digit product code is refused.
            var ug = CYRIVIA.Shared.Helpers.Gs1.Normalize(Gtin);
            if (ug.Length != 13 || !CYRIVIA.Shared.Helpers.Gs1.Validate(ug))
            {
                SetError("Koli barkodu ürünün 13 haneli GEÇERLİ GTIN'inden türetilir — önce onu üretin/düzeltin.");
                return;
            }

            if (_serviceProvider.GetService(typeof(IPackageBarcodeService)) is not IPackageBarcodeService svc)
            {
                SetError("Ambalaj barkod servisi bulunamadı.");
                return;
            }

            try
            {
                IsLoading = true;
                // The card's current `EditingProductId` is passed as it stands. The returned
                // barcode overwrites `CaseGTIN`, and the returned description becomes the status
                // text.
                var r = await svc.PeekAsync(EditingProductId, "KOL", false, CancellationToken.None);
                if (!r.Basarili)
                {
                    SetError(r.HataMesaji ?? "Koli barkodu türetilemedi.");
                    return;
                }
                CaseGTIN = r.Barkod;
                CaseGtinDurumMesaji = r.Aciklama;
            }
            catch (Exception ex)
            {
                SetError("Koli barkodu üretim hatası: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Lookup verilerini yükler (kategori, marka, birim, para birimi, vergi, muhasebe grubu,
        /// ürün sınıfı, ambalaj tipi, tedarikçi)
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            // All lookups share one context that is disposed at the end. An exception stops the
            // remaining queries, while collections already assigned keep their new contents.
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Kategoriler
                var categoriesList = await context.ProductCategories
                    .Where(c => c.IsActive && !c.IsDeleted)
                    .Include(c => c.ChildCategories)
                    .OrderBy(c => c.CategoryName)
                    .ToListAsync();

                // `Categories` holds every active, non-deleted category with its children
                // included, and `_parentCategories` keeps only the roots, those with no
                // `ParentCategoryId`.
                Categories = new ObservableCollection<ProductCategory>(categoriesList);
                _parentCategories = categoriesList.Where(c => c.ParentCategoryId == null).ToList();

                // Markalar
                var brandsList = await context.Brands
                    .Where(b => b.IsActive)
                    .OrderBy(b => b.BrandName)
                    .ToListAsync();
                Brands = new ObservableCollection<Brand>(brandsList);

                // Birimler
                var unitsList = await context.Units
                    .Where(u => u.IsActive)
                    .OrderBy(u => u.UnitName)
                    .ToListAsync();
                // `unitsList` is reused below for `PackageTypeUnits`, filtered to `UnitType`
                // "Miktar" and ordered by code, so package types are always a subset of the active
                // units and need no second query.
                Units = new ObservableCollection<Unit>(unitsList);

                // Para Birimleri
                var currenciesList = await context.Currencies
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.CurrencyCode)
                    .ToListAsync();
                Currencies = new ObservableCollection<Currency>(currenciesList);

                // Vergiler
                var taxesList = await context.Taxes
                    .Where(t => t.IsActive)
                    .OrderBy(t => t.TaxCode)
                    .ToListAsync();
                Taxes = new ObservableCollection<Tax>(taxesList);

                // Muhasebe Grupları (ürün tipleri)
                var accountingGroupsList = await context.AccountingGroups
                    .Where(a => a.IsActive && a.GroupType == "Product")
                    .OrderBy(a => a.GroupCode)
                    .ToListAsync();
                AccountingGroups = new ObservableCollection<AccountingGroup>(accountingGroupsList);

                // Ürün Sınıfları (DISTINCT from Product.ProductClass + common defaults)
                var distinctClasses = await context.Products
                    .Where(p => !p.IsDeleted && !string.IsNullOrEmpty(p.ProductClass))
                    .Select(p => p.ProductClass!)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToListAsync();
                // The three default classes are merged with the classes found in the database. The
                // `HashSet` removes exact duplicates, so a stored "Stok" appears once, and the
                // result is re-sorted.
                var classSet = new HashSet<string>(distinctClasses) { "Stok", "Hizmet", "Sabit" };
                ProductClasses = new ObservableCollection<string>(classSet.OrderBy(c => c));

                // Ambalaj Tipi (UnitType == 'Miktar' olanlar)
                PackageTypeUnits = new ObservableCollection<Unit>(
                    unitsList.Where(u => u.UnitType == "Miktar").OrderBy(u => u.UnitCode));

                // Tedarikçiler (satın alma partneri)
                var suppliersList = await context.BusinessPartners
                    .Where(b => b.IsActive && !b.IsDeleted &&
                                (b.PartnerType == BusinessPartnerType.Supplier ||
                                 b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName)
                    .ToListAsync();
                // Only active, non-deleted partners whose type is `Supplier` or `Both` are
                // offered, ordered by company name.
                Suppliers = new ObservableCollection<BusinessPartner>(suppliersList);
            }
            catch (Exception ex)
            {
                // Lookups not reached before the failure keep whatever values they had before this
                // call.
                SetError($"Lookup verileri yuklenirken hata: {ex.Message}");
            }
        }
    }
}
