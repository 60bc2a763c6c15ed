/*
 * Maps rows from the VALRETOR source database onto CYRIVIA products, business partners, ledger
 * accounts, taxes and warehouses, writing through DbContexts made by _contextFactory. Create
 * helpers build new entities, falling back to option defaults. Update helpers patch existing ones
 * and mostly keep stored values when the source field is empty or unmapped. Group codes are
 * normalized once and matched to product type and class strings. The public migration methods read
 * the source rows first, open one context, stage changes per row while counting successes, skips
 * and failures on a MigrationResult, and save at the end. A failure outside the per-row handlers
 * becomes a general error on the result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Builds a new product from a VALRETOR stock row. Zero or negative numbers and blank strings
    /// become null. Unmapped group and unit codes fall back to the option defaults, while an
    /// unmapped accounting group stays null.
    /// </summary>
    private Product CreateProductFromValretor(
        ValretorProductDto valretor,
        Dictionary<string, int> categories,
        Dictionary<string, int> accountingGroups,
        Dictionary<string, int> unitLookup,
        MigrationOptions options)
    {
        // The category and accounting-group dictionaries are looked up with this trimmed code
        // unchanged. Only the type and class matching normalizes it.
        var groupCode = valretor.STK_GRUP.Trim();
        var categoryId = categories.GetValueOrDefault(groupCode, options.DefaultCategoryId);
        var productType = DetermineProductType(groupCode);
        var productClass = DetermineProductClass(groupCode);
        // TryGetValue with a ternary yields null for an unmapped code instead of the int default
        // 0.
        int? accountingGroupId = accountingGroups.TryGetValue(groupCode, out var groupId) ? groupId : null;
        var unitCode = valretor.STK_BIRIM.Trim();
        // An unmapped unit code, including a blank one, takes options.DefaultUnitId.
        var baseUnitId = unitLookup.GetValueOrDefault(unitCode, options.DefaultUnitId);

        // Both ProductCode and LegacyCode come from the same trimmed STK_STNO. The (int) casts
        // drop any fractional part, so a pack count of 12.7 would store 12. Lot and expiry
        // tracking are switched on for every new product whatever the source says.
        return new Product
        {
            ProductCode = valretor.STK_STNO.Trim(),
            ProductName = valretor.STK_STADI.Trim(),
            LegacyCode = valretor.STK_STNO.Trim(),
            ProductType = productType,
            ProductClass = productClass,
            CategoryId = categoryId,
            AccountingGroupId = accountingGroupId,
            BrandId = options.DefaultBrandId,
            BaseUnitId = baseUnitId,
            CurrencyId = options.DefaultCurrencyId,
            ListPrice = valretor.STK_LFIY > 0 ? valretor.STK_LFIY : null,
            StandardCost = valretor.STK_FIY1 > 0 ? valretor.STK_FIY1 : null,
            NetWeight = valretor.STK_NET > 0 ? valretor.STK_NET : null,
            GrossWeight = valretor.STK_BRUT > 0 ? valretor.STK_BRUT : null,
            PackQuantity = valretor.STK_KOLI_ICI > 0 ? (int)valretor.STK_KOLI_ICI : null,
            InnerPackQuantity = valretor.STK_PAKET_ICI > 0 ? (int)valretor.STK_PAKET_ICI : null,
            GTIN = !string.IsNullOrWhiteSpace(valretor.STK_BCNO) ? valretor.STK_BCNO.Trim() : null,
            CaseGTIN = !string.IsNullOrWhiteSpace(valretor.STK_KBCNO) ? valretor.STK_KBCNO.Trim() : null,
            CertificationNumber = !string.IsNullOrWhiteSpace(valretor.STK_TSE) ? valretor.STK_TSE.Trim() : null,
            ProductionLicenseNumber = !string.IsNullOrWhiteSpace(valretor.STK_UIZIN) ? valretor.STK_UIZIN.Trim() : null,
            ShelfLifeDescription = !string.IsNullOrWhiteSpace(valretor.STK_RAF) ? valretor.STK_RAF.Trim() : null,
            RequiresLotTracking = true,
            RequiresExpiryDate = true,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Unlike CreateProductFromValretor, this keeps the current value whenever the source field is
    /// zero, negative, blank or unmapped, so a rerun never clears stored data. Name, legacy code,
    /// type and class are always overwritten.
    /// </summary>
    private void UpdateProductFromValretor(
        Product existing,
        ValretorProductDto valretor,
        Dictionary<string, int> categories,
        Dictionary<string, int> accountingGroups,
        Dictionary<string, int> unitLookup,
        MigrationOptions options)
    {
        // ProductCode is never reassigned here, so the key the product was found by stays as
        // stored.
        var groupCode = valretor.STK_GRUP.Trim();
        existing.ProductName = valretor.STK_STADI.Trim();
        existing.LegacyCode = valretor.STK_STNO.Trim();
        existing.ProductType = DetermineProductType(groupCode);
        existing.ProductClass = DetermineProductClass(groupCode);
        // An unmapped group leaves CategoryId as it is, unlike the create path, which falls back
        // to options.DefaultCategoryId.
        if (categories.TryGetValue(groupCode, out var categoryId))
            existing.CategoryId = categoryId;
        if (accountingGroups.TryGetValue(groupCode, out var accountingGroupId))
            existing.AccountingGroupId = accountingGroupId;
        var unitCode = valretor.STK_BIRIM.Trim();
        // A unit code missing from unitLookup keeps the current BaseUnitId.
        if (unitLookup.TryGetValue(unitCode, out var unitId))
            existing.BaseUnitId = unitId;
        // A price of 0 keeps the existing ListPrice, so a rerun against a source row without a
        // price leaves the stored one.
        if (valretor.STK_LFIY > 0)
            existing.ListPrice = valretor.STK_LFIY;
        if (valretor.STK_FIY1 > 0)
            existing.StandardCost = valretor.STK_FIY1;
        if (valretor.STK_NET > 0)
            existing.NetWeight = valretor.STK_NET;
        if (valretor.STK_BRUT > 0)
            existing.GrossWeight = valretor.STK_BRUT;
        if (valretor.STK_KOLI_ICI > 0)
            existing.PackQuantity = (int)valretor.STK_KOLI_ICI;
        if (valretor.STK_PAKET_ICI > 0)
            existing.InnerPackQuantity = (int)valretor.STK_PAKET_ICI;
        // Certification, license, shelf-life, brand, currency and tracking flags are not touched
        // by updates, only by CreateProductFromValretor.
        if (!string.IsNullOrWhiteSpace(valretor.STK_BCNO))
            existing.GTIN = valretor.STK_BCNO.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.STK_KBCNO))
            existing.CaseGTIN = valretor.STK_KBCNO.Trim();
        existing.ModifiedDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Swaps Turkish letters for ASCII before ToUpperInvariant, then strips spaces, so both
    /// spellings reach the same switch label. Example: " Ticari Mal " gives "TICARIMAL", and "Diğer
    /// İşletme Malzemeleri" gives "DIGERISLETMEMALZEMELERI". Only plain spaces are removed, not
    /// tabs.
    /// </summary>
    private static string NormalizeGroupCode(string groupCode)
    {
        return groupCode.Trim()
            .Replace("İ", "I").Replace("Ü", "U").Replace("Ş", "S")
            .Replace("Ğ", "G").Replace("Ö", "O").Replace("Ç", "C")
            .Replace("ı", "i").Replace("ü", "u").Replace("ş", "s")
            .Replace("ğ", "g").Replace("ö", "o").Replace("ç", "c")
            .ToUpperInvariant()
            .Replace(" ", "");
    }

    /// <summary>
    /// Any code not listed, including an empty one, maps to "Mamul". The labels match
    /// DetermineProductClass except for the 153 group, which gives "Ticari" here.
    /// </summary>
    private string DetermineProductType(string groupCode)
    {
        return NormalizeGroupCode(groupCode) switch
        {
            "150" or "HAMMMADDE" or "HAMMADDE" => "Hammadde",
            "151" or "YARIMAMUL" => "YariMamul",
            "152" or "MAMULLER" or "MAMUL" => "Mamul",
            "153" or "TICARIMAL" or "TICARIIMAL" or "TICARI" => "Ticari",
            "DIGERISLETMEMALZEMELERI" => "DigerIsletme",
            "ENVANTERDISI" => "EnvanterDisi",
            _ => "Mamul"
        };
    }

    /// <summary>
    /// Same matching as DetermineProductType, but the 153 group yields "TicariMal". Unknown codes
    /// also default to "Mamul".
    /// </summary>
    private string DetermineProductClass(string groupCode)
    {
        return NormalizeGroupCode(groupCode) switch
        {
            "150" or "HAMMMADDE" or "HAMMADDE" => "Hammadde",
            "151" or "YARIMAMUL" => "YariMamul",
            "152" or "MAMULLER" or "MAMUL" => "Mamul",
            "153" or "TICARIMAL" or "TICARIIMAL" or "TICARI" => "TicariMal",
            "DIGERISLETMEMALZEMELERI" => "DigerIsletme",
            "ENVANTERDISI" => "EnvanterDisi",
            _ => "Mamul"
        };
    }

    // ==========================================
    // 18. ÜRÜN FİYAT LİSTELERİ (VALRETOR2013 ÜRÜN tablosundan)
    // PRG: Ürün fiyatları VALRETOR2013 ÜRÜN tablosundaki liste fiyatlarından alınır.
    // Para birimi TL default, döviz fiyatı 0 olanlar TL olarak ayarlanır.
    // ==========================================

    // ==========================================
    // ÜRÜN KDV GÜNCELLEME (VALRETOR2013 STOKLAR_DB'den)
    // Migration'daki mapping eksik olduğu için mevcut CYRIVIA verilerini günceller
    // ==========================================
    public async Task<MigrationResult> UpdateProductTaxFromValretorAsync(
        ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Sets TaxId on existing CYRIVIA products from the VALRETOR VAT rate. It creates a Tax row
        // for any rate not yet present.
        var result = new MigrationResult { Module = "Ürün KDV Güncelleme", StartTime = DateTime.Now };

        try
        {
            // 1. VALRETOR2013'den tüm ürünleri KDV bilgisiyle çek
            progress?.Report(new MigrationProgress
            {
                Module = result.Module,
                CurrentOperation = "VALRETOR2013 ürünleri okunuyor",
                TotalRecords = 0,
                ProcessedRecords = 0
            });

            // Pages through GetValretorProductsAsync until a call returns no rows, holding every
            // row in memory before any update starts.
            var allValretorProducts = new List<ValretorProductDto>();
            int batchOffset = 0;
            const int batchSize = 500;

            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                // The offset advances by the rows actually returned, so a short final batch still
                // ends at the right position.
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorProducts.Count;

            // 2. CYRIVIA'deki tax kayıtlarını çek (KdvRate → TaxId mapping)
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // taxLookup is keyed by rate. It is extended below when a rate has no Tax row, so
            // later products with that rate reuse the new Id.
            var taxLookup = await EnsureTaxRecordsAsync(context, ct);

            // 3. CYRIVIA'deki ürünleri çek
            var productList = await context.Set<Product>().ToListAsync(ct);
            // Both ProductCode and LegacyCode are keys, compared case-insensitively. TryAdd keeps
            // the first product for a key, and the query has no ordering, so when one product's
            // legacy code equals another's code, the winner depends on row order.
            var productByCode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in productList)
            {
                productByCode.TryAdd(p.ProductCode.Trim(), p);
                if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                    productByCode.TryAdd(p.LegacyCode.Trim(), p);
            }

            // 4. Ürünleri güncelle
            int updatedCount = 0;
            int alreadySetCount = 0;

            foreach (var valretorProduct in allValretorProducts)
            {
                var productCode = valretorProduct.STK_STNO.Trim();
                // Blank source codes are passed over without touching any counter, so the
                // processed total can end below TotalRecords.
                if (string.IsNullOrWhiteSpace(productCode)) continue;

                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Ürün KDV güncelleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = updatedCount + result.SkippedCount + alreadySetCount,
                    CurrentItem = $"{productCode} - KDV%{valretorProduct.STK_KDVY:0}"
                });

                // Source products with no matching CYRIVIA code or legacy code count as skipped.
                if (!productByCode.TryGetValue(productCode, out var product))
                {
                    result.SkippedCount++;
                    continue;
                }

                try
                {
                    decimal kdvRate = valretorProduct.STK_KDVY;

                    // The new Tax is saved at once so its database Id exists for this product.
                    // That save also writes any TaxId changes staged on earlier products. TaxCode
                    // shows the rate with no decimals, while Rate keeps the exact value.
                    if (!taxLookup.TryGetValue(kdvRate, out var taxId))
                    {
                        // Bu KDV oranı için tax kaydı oluştur
                        var newTax = new Tax
                        {
                            TaxCode = $"KDV{kdvRate:0}",
                            TaxName = $"KDV %{kdvRate:0}",
                            Rate = kdvRate,
                            TaxType = "KDV",
                            IsDefault = false,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        };
                        context.Set<Tax>().Add(newTax);
                        await context.SaveChangesAsync(ct);
                        taxLookup[kdvRate] = newTax.Id;
                        taxId = newTax.Id;
                        result.Warnings.Add($"Yeni KDV oranı oluşturuldu: %{kdvRate:0} (TaxId={taxId})");
                    }

                    // Sadece TaxId henüz set edilmemiş veya farklı olanları güncelle
                    if (product.TaxId == taxId)
                    {
                        // Products whose TaxId already matches are counted apart and not given a
                        // new ModifiedDate.
                        alreadySetCount++;
                        continue;
                    }

                    product.TaxId = taxId;
                    product.ModifiedDate = DateTime.UtcNow;
                    updatedCount++;
                    // SuccessCount and updatedCount always rise together in this method.
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // FailedCount counts every failure, but only the first 50 messages are kept in
                    // Errors.
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Ürün {productCode}: {ex.Message}");
                }
            }

            // One save writes all TaxId changes staged in the loop.
            await context.SaveChangesAsync(ct);

            result.IsSuccess = true;
            // Inserted at positions 0 to 2 so the summary counts appear before any new-rate
            // warnings added during the loop.
            result.Warnings.Insert(0, $"Güncellenen ürünler: {updatedCount}");
            result.Warnings.Insert(1, $"Zaten doğru TaxId olan: {alreadySetCount}");
            result.Warnings.Insert(2, $"CYRIVIA'de bulunamayan: {result.SkippedCount}");
        }
        catch (Exception ex)
        {
            // Reached when reading the source, loading lookups or the final save fails. TaxId
            // changes staged since the last save are then not written.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // StartTime and EndTime use local time, while entity timestamps in this file use UTC.
        result.EndTime = DateTime.Now;
        return result;
    }

    // ==========================================
    // 17. CARİ KARTLARI (CS_NUM → S-xxx formatına çevir)
    // ==========================================

    /// <summary>VALRETOR müşteri/tedarikçi bayraklarından müşteri tipini belirler.
    /// Tedarikçi (CS_FIY2=1) → Distribütör, Müşteri (CS_FIY1=1) → TOPTAN, diğerleri → PERAKENDE.</summary>
    private static string DetermineCustomerType(ValretorCustomerDto valretor)
    {
        // The CS_FIY2 flag is checked first, so a row with both flags set to 1 becomes
        // "Distribütör".
        if (valretor.CS_FIY2 == 1)
            return "Distribütör";

        if (valretor.CS_FIY1 == 1)
            return "TOPTAN";

        return "PERAKENDE";
    }

    private BusinessPartner CreateCustomerFromValretor(ValretorCustomerDto valretor, Dictionary<string, int> cities, MigrationOptions options, string? generatedCode = null)
    {
        var taxNo = valretor.CS_VN.Trim();
        // An 11-character tax number is treated as TCKN. Any other length, including an empty one,
        // is treated as VKN, and an empty number is then stored as a null TaxNumber.
        var identType = taxNo.Length == 11 ? IdentificationType.TCKN : IdentificationType.VKN;

        // A supplied generatedCode overrides the normalized CS_NUM. IsSupplier wins over
        // IsCustomer for PartnerType. CustomerType is set only for customers, and non-positive due
        // days become 0.
        return new BusinessPartner
        {
            PartnerCode = generatedCode ?? NormalizeValretorCode(valretor.CS_NUM),
            PartnerType = valretor.IsSupplier ? Domain.Enums.BusinessPartnerType.Supplier : Domain.Enums.BusinessPartnerType.Customer,
            CompanyName = valretor.CS_ADI.Trim(),
            TaxOffice = !string.IsNullOrWhiteSpace(valretor.CS_VD) ? valretor.CS_VD.Trim() : null,
            TaxNumber = !string.IsNullOrWhiteSpace(taxNo) ? taxNo : null,
            IdentificationType = identType,
            Phone = !string.IsNullOrWhiteSpace(valretor.CS_TEL) ? valretor.CS_TEL.Trim() : null,
            MobilePhone = !string.IsNullOrWhiteSpace(valretor.CS_GSM) ? valretor.CS_GSM.Trim() : null,
            Fax = !string.IsNullOrWhiteSpace(valretor.CS_FAX) ? valretor.CS_FAX.Trim() : null,
            Email = !string.IsNullOrWhiteSpace(valretor.CS_MAIL) ? valretor.CS_MAIL.Trim() : null,
            CurrencyId = options.DefaultCurrencyId,
            CustomerType = valretor.IsCustomer ? DetermineCustomerType(valretor) : null,
            PaymentDueDays = valretor.CS_VADE_GUN > 0 ? valretor.CS_VADE_GUN : 0,
            RegionCode = !string.IsNullOrWhiteSpace(valretor.CS_BKOD) ? valretor.CS_BKOD.Trim() : null,
            SpecialCode = !string.IsNullOrWhiteSpace(valretor.CS_OZKOD1) ? valretor.CS_OZKOD1.Trim() : null,
            DeliveryNotes = !string.IsNullOrWhiteSpace(valretor.CS_NOT1) ? valretor.CS_NOT1.Trim() : null,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        };
    }

    private void UpdateCustomerFromValretor(BusinessPartner existing, ValretorCustomerDto valretor, Dictionary<string, int> cities)
    {
        existing.CompanyName = valretor.CS_ADI.Trim();
        // When neither flag is set, the stored PartnerType is left as it is.
        if (valretor.IsSupplier)
            existing.PartnerType = Domain.Enums.BusinessPartnerType.Supplier;
        else if (valretor.IsCustomer)
            existing.PartnerType = Domain.Enums.BusinessPartnerType.Customer;
        if (!string.IsNullOrWhiteSpace(valretor.CS_VD))
            existing.TaxOffice = valretor.CS_VD.Trim();
        // TaxNumber may change here, but IdentificationType is not recomputed from its new length.
        if (!string.IsNullOrWhiteSpace(valretor.CS_VN))
            existing.TaxNumber = valretor.CS_VN.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_TEL))
            existing.Phone = valretor.CS_TEL.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_GSM))
            existing.MobilePhone = valretor.CS_GSM.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_FAX))
            existing.Fax = valretor.CS_FAX.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_MAIL))
            existing.Email = valretor.CS_MAIL.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_BKOD))
            existing.RegionCode = valretor.CS_BKOD.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_OZKOD1))
            existing.SpecialCode = valretor.CS_OZKOD1.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.CS_NOT1))
            existing.DeliveryNotes = valretor.CS_NOT1.Trim();
        // For a non-customer row, the stored CustomerType is kept.
        if (valretor.IsCustomer)
            existing.CustomerType = DetermineCustomerType(valretor);
        // Unlike the fields above, due days are always overwritten, with 0 when the source value
        // is not positive.
        existing.PaymentDueDays = valretor.CS_VADE_GUN > 0 ? valretor.CS_VADE_GUN : 0;
        existing.IsActive = true; // VALRETOR'da kayıtlı → aktif
        existing.ModifiedDate = DateTime.UtcNow;
    }

    private static string NormalizeAccountCode(string code)
    {
        // Matches only 120 or 320 codes with exactly three middle digits. It strips the middle
        // part's leading zeros and pads it back to at least two digits. Example: "120.007.X" gives
        // "120.07.X", "320.000.X" gives "320.00.X", and "320.123.X" keeps "123". Any other code is
        // returned unchanged.
        var match = System.Text.RegularExpressions.Regex.Match(code, @"^(120|320)\.(\d{3})\.(.+)$");
        if (match.Success)
        {
            var middlePart = match.Groups[2].Value.TrimStart('0');
            if (middlePart.Length < 2) middlePart = middlePart.PadLeft(2, '0');
            return $"{match.Groups[1].Value}.{middlePart}.{match.Groups[3].Value}";
        }
        return code;
    }

    /// <summary>
    /// Adds one Account row per business partner in two passes, split on identification type.
    /// Everything is saved together at the end.
    /// </summary>
    private async Task CreateAccountsForBusinessPartnersAsync(CancellationToken ct, MigrationResult result)
    {
        // This method opens its own context, so it sees only partners already saved by the caller.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        try
        {
            // Müşteri + Her ikisi → 600, Tedarikçi-only → 320
            var customerPartners = await context.Set<BusinessPartner>()
                .Where(p => p.IdentificationType == IdentificationType.TCKN)
                .OrderBy(p => p.Id).ToListAsync(ct);

            // First pass: partners with TCKN identification, in Id order.
            int maxIndex = 0;
            foreach (var partner in customerPartners)
            {
                // A stored code is kept only if it starts with "600."; otherwise "600.K.1" is
                // used, so several partners can end up with that same code.
                var accountCode = !string.IsNullOrWhiteSpace(partner.AccountCode) && partner.AccountCode.StartsWith("600.")
                    ? partner.AccountCode
                    : "600.K.1";

                // In this pass every code starts with "600.", so the nature is always "A" and each
                // account gets CREDIT.
                var natureOfAccount = accountCode.StartsWith("320.") ? "B" : "A";
                var kebirBuKodun = accountCode.Length >= 3 ? accountCode[..3] : "600";

                // AccountType and Category come from ClassifyAccount, keyed on the code's first
                // character, here '6'.
                ClassifyAccount(accountCode[0], out var accountType, out _, out var category);
                context.Set<Domain.Entities.Finance.Account>().Add(new Domain.Entities.Finance.Account
                {
                    Code = accountCode,
                    Name = partner.CompanyName.Trim(),
                    AccountType = accountType,
                    Nature = natureOfAccount == "B" ? Domain.Entities.Finance.AccountNature.DEBIT : Domain.Entities.Finance.AccountNature.CREDIT,
                    Category = category,
                    AllowPosting = true,
                    OpeningDebit = 0,
                    OpeningCredit = 0,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow,
                    Description = $"{partner.TaxOffice} {partner.TaxNumber}".Trim()
                });
                maxIndex++;
            }

            // Second pass: every partner whose identification type is not TCKN, VKN included.
            var supplierPartners = await context.Set<BusinessPartner>()
                .Where(p => p.IdentificationType != IdentificationType.TCKN)
                .OrderBy(p => p.Id).ToListAsync(ct);
            maxIndex = 0;

            foreach (var partner in supplierPartners)
            {
                // The counter is increased before use, so numbering starts at 1. Example: the
                // third partner with no tax office and company name "X" gets "320.0.0000000003.X".
                maxIndex++;
                var accountCode = $"320.0.{(maxIndex).ToString($"D10")}.{partner.TaxOffice ?? partner.CompanyName.Trim()}";
                // Partners typed as Customer get "A" and so CREDIT; all other types get DEBIT.
                var natureOfAccount = partner.PartnerType == Domain.Enums.BusinessPartnerType.Customer ? "A" : "B";
                var kebirBuKodun = accountCode.Length >= 5 ? accountCode[..5] : "320.0";

                ClassifyAccount(accountCode[0], out var accountType, out _, out var category);
                context.Set<Domain.Entities.Finance.Account>().Add(new Domain.Entities.Finance.Account
                {
                    Code = accountCode,
                    Name = partner.CompanyName.Trim(),
                    AccountType = accountType,
                    Nature = natureOfAccount == "B" ? Domain.Entities.Finance.AccountNature.DEBIT : Domain.Entities.Finance.AccountNature.CREDIT,
                    Category = category,
                    AllowPosting = true,
                    OpeningDebit = 0,
                    OpeningCredit = 0,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow,
                    Description = $"{partner.TaxOffice} {partner.TaxNumber}".Trim()
                });
            }

            // A single save writes the accounts from both passes.
            await context.SaveChangesAsync(ct);
            result.Warnings.Add($"✅ {maxIndex} adet müşteri (600.0) + {supplierPartners.Count} tedarikçi (320.0) hesap satırı oluşturuldu.");
        }
        catch (Exception ex)
        {
            // A failure is reported as a warning on the caller's result and not rethrown, so the
            // caller carries on and its IsSuccess is untouched.
            result.Warnings.Add($"⚠️ Hesap satırı oluşturma hatası: {ex.Message}");
        }
    }

    // ==========================================
    // 17b. CARİ ŞUBELERİ (VALRETOR'da ayrı tablo yok, cari kodlarından türetilir)
    // ==========================================

    // ==========================================
    // ŞUBE-HATA EŞLEŞTİRMELERİ (CS_OKOD_TIC bazlı)
    // ==========================================

    // ==========================================
    // DEPOLAR
    // ==========================================
    public async Task<MigrationResult> MigrateWarehousesAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Copies VALRETOR warehouses by code. Existing codes are renamed only when updates are on. New
        // ones always get the Main type.
        var result = new MigrationResult { Module = "Depolar", StartTime = DateTime.Now };

        try
        {
            // Reads straight from the source database with a plain SqlConnection built from the
            // connection settings, not through EF.
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // The whole warehouse table is read in one query with no filter or paging.
            const string sql = "SELECT DP_NUM, DP_ADI FROM DB_DEPOLAR";
            await using var cmd = new SqlCommand(sql, connection);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            var warehouses = new List<ValretorWarehouseDto>();
            while (await reader.ReadAsync(ct))
            {
                // A null name becomes an empty string so the later Trim calls work.
                warehouses.Add(new ValretorWarehouseDto
                {
                    DP_NUM = reader.GetString(0),
                    DP_ADI = reader.IsDBNull(1) ? "" : reader.GetString(1)
                });
            }

            result.TotalRecords = warehouses.Count;

            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            foreach (var warehouse in warehouses)
            {
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Depo işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = warehouse.DP_ADI.Trim()
                    });

                    var warehouseCode = warehouse.DP_NUM.Trim();
                    // This query goes to the database, so it sees only warehouses saved before
                    // this run, not ones added earlier in this loop.
                    var existing = await context.Set<Domain.Entities.MDM.Warehouse>()
                        .FirstOrDefaultAsync(w => w.WarehouseCode == warehouseCode, ct);

                    if (existing != null)
                    {
                        // With UpdateExisting off, existing warehouses are counted as skipped and
                        // left unchanged. With it on, only the name is refreshed.
                        if (options.UpdateExisting)
                        {
                            existing.WarehouseName = warehouse.DP_ADI.Trim();
                            existing.ModifiedDate = DateTime.UtcNow;
                            result.SuccessCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                        continue;
                    }

                    var newWarehouse = new Domain.Entities.MDM.Warehouse
                    {
                        WarehouseCode = warehouseCode,
                        WarehouseName = warehouse.DP_ADI.Trim(),
                        WarehouseType = DetermineWarehouseType(),
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<Domain.Entities.MDM.Warehouse>().Add(newWarehouse);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Depo {warehouse.DP_NUM}: {ex.Message}");
                    // With SkipErrors off, the exception reaches the outer catch before
                    // SaveChangesAsync, so nothing from this run is written.
                    if (!options.SkipErrors) throw;
                }
            }

            // All new and renamed warehouses are written in one save after the loop.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Takes no source data and returns FinishedGoods for every new warehouse.
    /// </summary>
    private Domain.Enums.WarehouseType DetermineWarehouseType() => Domain.Enums.WarehouseType.FinishedGoods;
}
