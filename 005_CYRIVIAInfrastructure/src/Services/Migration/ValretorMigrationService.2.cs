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
        var groupCode = valretor.STK_GRUP.Trim();
        var categoryId = categories.GetValueOrDefault(groupCode, options.DefaultCategoryId);
        var productType = DetermineProductType(groupCode);
        var productClass = DetermineProductClass(groupCode);
        int? accountingGroupId = accountingGroups.TryGetValue(groupCode, out var groupId) ? groupId : null;
        var unitCode = valretor.STK_BIRIM.Trim();
        var baseUnitId = unitLookup.GetValueOrDefault(unitCode, options.DefaultUnitId);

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
        var groupCode = valretor.STK_GRUP.Trim();
        existing.ProductName = valretor.STK_STADI.Trim();
        existing.LegacyCode = valretor.STK_STNO.Trim();
        existing.ProductType = DetermineProductType(groupCode);
        existing.ProductClass = DetermineProductClass(groupCode);
        if (categories.TryGetValue(groupCode, out var categoryId))
            existing.CategoryId = categoryId;
        if (accountingGroups.TryGetValue(groupCode, out var accountingGroupId))
            existing.AccountingGroupId = accountingGroupId;
        var unitCode = valretor.STK_BIRIM.Trim();
        if (unitLookup.TryGetValue(unitCode, out var unitId))
            existing.BaseUnitId = unitId;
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
        if (!string.IsNullOrWhiteSpace(valretor.STK_BCNO))
            existing.GTIN = valretor.STK_BCNO.Trim();
        if (!string.IsNullOrWhiteSpace(valretor.STK_KBCNO))
            existing.CaseGTIN = valretor.STK_KBCNO.Trim();
        existing.ModifiedDate = DateTime.UtcNow;
    }

    private static string NormalizeGroupCode(string groupCode)
    {
        // Turkish letters are mapped to ASCII before ToUpperInvariant and spaces are removed. For
        // example, "Ticari Mal", "TİCARİ MAL" and "ticari mal" all become "TICARIMAL", so one
        // switch arm matches them all.
        return groupCode.Trim()
            .Replace("İ", "I").Replace("Ü", "U").Replace("Ş", "S")
            .Replace("Ğ", "G").Replace("Ö", "O").Replace("Ç", "C")
            .Replace("ı", "i").Replace("ü", "u").Replace("ş", "s")
            .Replace("ğ", "g").Replace("ö", "o").Replace("ç", "c")
            .ToUpperInvariant()
            .Replace(" ", "");
    }

    /// <summary>
    /// Returns the type name from the normalized group code. Both numeric account codes
    /// ("150".."153") and written names are accepted. Unknown or empty codes fall back to "Mamul".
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
    /// Same mapping as DetermineProductType, except that group 153 yields "TicariMal" here and
    /// "Ticari" there.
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
    public async Task<MigrationResult> MigrateProductPriceListsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Loads every VALRETOR product in pages of 500, closes all open "Standart" prices, then adds
        // new prices dated today.
        var result = new MigrationResult { Module = "Ürün Fiyat Listeleri", StartTime = DateTime.Now };

        try
        {
            // 1. VALRETOR2013'den ürünleri çek
            var allValretorProducts = new List<ValretorProductDto>();
            int batchOffset = 0;
            const int batchSize = 500;

            while (true)
            {
                // Paging stops on the first empty page. The offset moves by the rows actually
                // returned, so a short page does not skip rows.
                var batch = await GetValretorProductsAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorProducts.Count;

            // 2. PriceList tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'PriceList' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[PriceList] (
                        [Id] int IDENTITY(1,1) NOT NULL,
                        [ProductId] int NOT NULL,
                        [PriceListType] nvarchar(30) NOT NULL,
                        [Price] decimal(18,4) NOT NULL,
                        [BaseCurrencyId] int NOT NULL,
                        [ValidFrom] datetime2 NOT NULL,
                        [ValidTo] datetime2 NULL,
                        [IsActive] bit NOT NULL,
                        [Priority] int NOT NULL DEFAULT 100,
                        [CreatedDate] datetime2 NOT NULL,
                        [ModifiedDate] datetime2 NULL,
                        CONSTRAINT [PK_PriceList] PRIMARY KEY ([Id])
                    );
                    CREATE INDEX [IX_PriceList_ProductId] ON [mdm].[PriceList] ([ProductId]);
                END
            ", ct);

            // 3. Ürünleri CYRIVIA'den çek
            var productList = await context.Set<Product>().ToListAsync(ct);
            // Products are keyed by both code and legacy code, case-insensitively. TryAdd keeps
            // the first product for a key, so a legacy code that equals another product's code
            // does not replace that entry.
            var productByCode = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in productList)
            {
                productByCode.TryAdd(p.ProductCode.Trim(), p);
                if (!string.IsNullOrWhiteSpace(p.LegacyCode))
                    productByCode.TryAdd(p.LegacyCode.Trim(), p);
            }

            // 4. Mevcut standart fiyatların geçerliliğini bugün itibarıyla kapat
            var existingPrices = await context.PriceLists
                .Where(pl => pl.PriceListType == "Standart" && pl.ValidTo == null)
                .ToListAsync(ct);
            // Open standard prices end today and are saved before any new rows are added. This
            // closure stays in place even if the later save fails.
            foreach (var ep in existingPrices)
            {
                ep.ValidTo = DateTime.Today;
                ep.ModifiedDate = DateTime.UtcNow;
            }
            await context.SaveChangesAsync(ct);

            // 5. Fiyatları TOPLU oluştur (SaveChanges tek seferinde)
            int pricesCreated = 0;
            int notFoundProducts = 0;

            foreach (var valretorProduct in allValretorProducts)
            {
                var productCode = valretorProduct.STK_STNO.Trim();
                if (string.IsNullOrWhiteSpace(productCode)) continue;

                if (!productByCode.TryGetValue(productCode, out var product))
                {
                    notFoundProducts++;
                    result.SkippedCount++;
                    continue;
                }

                // Para birimi belirleme: Döviz fiyatı > 0 ise ilgili döviz, yoksa TL
                int currencyId = 1; // TL default
                decimal priceToUse = valretorProduct.STK_LFIY;
                bool isDefault = true;

                // A foreign-currency price above zero replaces the list price, and the row is then
                // not marked as the default list. VALRETOR currency 1, 2 and 3 map to ids 1, 2 and 3.
                // Any other value falls back to 1.
                if (valretorProduct.STK_DOVFIY > 0)
                {
                    priceToUse = valretorProduct.STK_DOVFIY;
                    isDefault = false;
                    switch (valretorProduct.STK_DOVALT)
                    {
                        case 1: currencyId = 1; break; // TL
                        case 2: currencyId = 2; break; // USD
                        case 3: currencyId = 3; break; // EUR
                        default: currencyId = 1; break;
                    }
                }

                // A product whose chosen price is zero or less gets no standard row but can still
                // get a cost row. It is counted as a success either way.
                if (priceToUse > 0)
                {
                    context.PriceLists.Add(new PriceList
                    {
                        ProductId = product.Id,
                        PriceListType = "Standart",
                        Price = priceToUse,
                        BaseCurrencyId = currencyId,
                        ValidFrom = DateTime.Today,
                        IsActive = true,
                        IsDefaultList = isDefault,
                        CreatedDate = DateTime.UtcNow
                    });
                    pricesCreated++;
                }

                // The cost price is always stored in currency 1 and never as the default list.
                if (valretorProduct.STK_KOSTAJ > 0)
                {
                    context.PriceLists.Add(new PriceList
                    {
                        ProductId = product.Id,
                        PriceListType = "Maliyet",
                        Price = valretorProduct.STK_KOSTAJ,
                        BaseCurrencyId = 1,
                        ValidFrom = DateTime.Today,
                        IsActive = true,
                        IsDefaultList = false,
                        CreatedDate = DateTime.UtcNow
                    });
                    pricesCreated++;
                }

                result.SuccessCount++;
            }

            // Both ranges add the same message, so any missing count above zero is reported once.
            if (notFoundProducts > 0 && notFoundProducts <= 10)
                result.Warnings.Add($"⚠️ {notFoundProducts} ürün CYRIVIA'de bulunamadı (önce ürün migration çalıştırın)");
            else if (notFoundProducts > 10)
                result.Warnings.Add($"⚠️ {notFoundProducts} ürün CYRIVIA'de bulunamadı (önce ürün migration çalıştırın)");
            result.Warnings.Add($"{pricesCreated} fiyat listesi kaydı oluşturuldu");

            // All new price rows are written in this single save.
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

            var allValretorProducts = new List<ValretorProductDto>();
            int batchOffset = 0;
            const int batchSize = 500;

            while (true)
            {
                var batch = await GetValretorProductsAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorProducts.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorProducts.Count;

            // 2. CYRIVIA'deki tax kayıtlarını çek (KdvRate → TaxId mapping)
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var taxLookup = await EnsureTaxRecordsAsync(context, ct);

            // 3. CYRIVIA'deki ürünleri çek
            var productList = await context.Set<Product>().ToListAsync(ct);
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
                if (string.IsNullOrWhiteSpace(productCode)) continue;

                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Ürün KDV güncelleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = updatedCount + result.SkippedCount + alreadySetCount,
                    CurrentItem = $"{productCode} - KDV%{valretorProduct.STK_KDVY:0}"
                });

                if (!productByCode.TryGetValue(productCode, out var product))
                {
                    result.SkippedCount++;
                    continue;
                }

                try
                {
                    decimal kdvRate = valretorProduct.STK_KDVY;

                    // The lookup uses decimal keys, and decimal equality ignores scale, so 18m and
                    // 18.00m hit the same entry.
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
                        // The new tax is saved at once so that its identity Id is available for
                        // the products that follow. It is then cached, so each new rate is
                        // inserted only once per run.
                        context.Set<Tax>().Add(newTax);
                        await context.SaveChangesAsync(ct);
                        taxLookup[kdvRate] = newTax.Id;
                        taxId = newTax.Id;
                        result.Warnings.Add($"Yeni KDV oranı oluşturuldu: %{kdvRate:0} (TaxId={taxId})");
                    }

                    // Sadece TaxId henüz set edilmemiş veya farklı olanları güncelle
                    if (product.TaxId == taxId)
                    {
                        alreadySetCount++;
                        continue;
                    }

                    product.TaxId = taxId;
                    product.ModifiedDate = DateTime.UtcNow;
                    updatedCount++;
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    // At most 50 per-product messages are kept. FailedCount still counts every
                    // failure.
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Ürün {productCode}: {ex.Message}");
                }
            }

            await context.SaveChangesAsync(ct);

            result.IsSuccess = true;
            // The summary lines are inserted ahead of any "new rate" warnings added during the
            // loop.
            result.Warnings.Insert(0, $"Güncellenen ürünler: {updatedCount}");
            result.Warnings.Insert(1, $"Zaten doğru TaxId olan: {alreadySetCount}");
            result.Warnings.Insert(2, $"CYRIVIA'de bulunamayan: {result.SkippedCount}");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    // ==========================================
    // 17. CARİ KARTLARI (CS_NUM → S-xxx formatına çevir)
    // ==========================================
    public async Task<MigrationResult> MigrateCustomersAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Loads all VALRETOR cari cards in pages of 1000. Each one is matched to an existing partner
        // by several code forms, or created with a new code.
        var result = new MigrationResult { Module = "Cari Kartlar", StartTime = DateTime.Now };

        try
        {
            // 1. Tüm VALRETOR müşterilerini çek (batch)
            var allValretorCustomers = new List<ValretorCustomerDto>();
            int batchOffset = 0;
            const int batchSize = 1000;

            while (true)
            {
                var batch = await GetValretorCustomersAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorCustomers.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorCustomers.Count;

            // 2. BusinessPartner tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'BusinessPartner' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[BusinessPartner] (
                        [Id] int IDENTITY(1,1) NOT NULL,
                        [PartnerCode] nvarchar(50) NOT NULL,
                        [PartnerType] nvarchar(30) NOT NULL,
                        [CompanyName] nvarchar(250) NOT NULL,
                        [TaxOffice] nvarchar(100) NULL,
                        [TaxNumber] nvarchar(50) NULL,
                        [IdentificationType] nvarchar(20) NULL,
                        [Phone] nvarchar(30) NULL,
                        [MobilePhone] nvarchar(30) NULL,
                        [Fax] nvarchar(30) NULL,
                        [Email] nvarchar(100) NULL,
                        [CurrencyId] int NOT NULL,
                        [CustomerType] nvarchar(30) NULL,
                        [PaymentDueDays] int NULL,
                        [RegionCode] nvarchar(20) NULL,
                        [SpecialCode] nvarchar(20) NULL,
                        [DeliveryNotes] nvarchar(200) NULL,
                        [IsActive] bit NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [ModifiedDate] datetime2 NULL,
                        CONSTRAINT [PK_BusinessPartner] PRIMARY KEY ([Id])
                    );
                    CREATE INDEX [IX_BusinessPartner_PartnerCode] ON [mdm].[BusinessPartner] ([PartnerCode]);
                    CREATE INDEX [IX_BusinessPartner_PartnerType] ON [mdm].[BusinessPartner] ([PartnerType]);
                    CREATE INDEX [IX_BusinessPartner_TaxNumber] ON [mdm].[BusinessPartner] ([TaxNumber]);
                END
            ", ct);

            // 3. Referans verisi cache
            var cities = await context.Set<City>().ToDictionaryAsync(c => c.CityCode, c => c.Id, ct);

            // 3.5 S- prefix kodu hesapla: Silinen + Canlı CYRIVIA cari → batch'le çek
            var existingCodes = await context.BusinessPartners
                .Select(b => b.PartnerCode)
                .ToListAsync(ct);

            // Finds the highest numeric suffix among existing codes so new "S-" codes continue
            // after it. "S-15" gives 15 and "S_C_1298" gives 1298. "S_P_N006" gives "N006", which
            // does not parse and is ignored.
            int maxCodeIndex = 0;
            foreach (var code in existingCodes)
            {
                // S-xxx, S_xxx veya S_P_xxx patternine uyan kodları tara
                if (code.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ||
                    code.StartsWith("S_P_", StringComparison.OrdinalIgnoreCase) ||
                    code.StartsWith("S_C_", StringComparison.OrdinalIgnoreCase))
                {
                    // Son underscore/dash sonrası numeric değeri al
                    var lastPart = code.Contains('_')
                        ? code[(code.LastIndexOf('_') + 1)..]
                        : code[(code.LastIndexOf('-') + 1)..];
                    if (int.TryParse(lastPart, out var numericVal) && numericVal > maxCodeIndex)
                        maxCodeIndex = numericVal;
                }
            }

            // 4. Batch olarak migrate et
            const int saveBatch = 200;

            foreach (var valretorCustomer in allValretorCustomers)
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Müşteri işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                    CurrentItem = $"{valretorCustomer.CS_NUM} - {valretorCustomer.CS_ADI.Trim()}"
                });

                try
                {
                    var valretorCode = valretorCustomer.CS_NUM.Trim();
                    // Blank codes and the "<Belirsiz>" placeholder are skipped before any lookup,
                    // so they never get a partner or an alias.
                    if (string.IsNullOrWhiteSpace(valretorCode) || valretorCode == "<Belirsiz>") { result.SkippedCount++; continue; }

                    // VALRETOR kodunu regex normalize et: _S_X_0000001298 → S_X_1298, S_P_N006 → S_P_N006, S-15 → S-15
                    var normalizedCode = NormalizeValretorCode(valretorCode);

                    bool isSupplierPrefix = valretorCode.StartsWith("S_P_", StringComparison.OrdinalIgnoreCase);
                    bool isCustomerPrefix = valretorCode.StartsWith("S_C_", StringComparison.OrdinalIgnoreCase);

                    BusinessPartner? existing = null;

                    // The lookup order matters. It tries the normalized code first, then the S-N
                    // form, then the "_PP_"/"_PC_" form, and stops at the first hit. The found
                    // partner's own code becomes generatedCode.
                    if (isSupplierPrefix || isCustomerPrefix)
                    {
                        // S_P_ veya S_C_ prefix → normalize edilmiş hali ile ara (S_P_1298 / S_C_1298)
                        var normCode = normalizedCode;
                        existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == normCode, ct);

                        // Bulunamazsa S-N{num} formatında ara (silinip yeniden oluşturulmuş cariler)
                        if (existing == null)
                        {
                            // Takes the trailing digits after any leading zeros, e.g.
                            // "S_P_0000001298" gives "1298". int.Parse then yields 1298 and the
                            // format gives "S-N0000001298". A digit run beyond the int range
                            // throws, and the per-record catch counts it as failed.
                            var leadingZerosS = System.Text.RegularExpressions.Regex.Match(valretorCode, @"0*(\d+)$");
                            if (leadingZerosS.Success)
                            {
                                var sPrefixCode = $"S-N{int.Parse(leadingZerosS.Groups[1].Value):0000000000}";
                                existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sPrefixCode, ct);
                            }
                        }

                        // Hala bulunamazsa legacy _PP ve _PC formatını dene (eski VALRETOR formatı)
                        if (existing == null)
                        {
                            // Keeps everything after the four-character "S_P_" or "S_C_" prefix,
                            // e.g. "S_P_1298" becomes "_PP_1298" and "S_C_1298" becomes
                            // "_PC_1298".
                            var legacyCode = isSupplierPrefix
                                ? "_PP_" + valretorCode[4..]
                                : "_PC_" + valretorCode[4..];
                            var legCode = legacyCode;
                            existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == legCode, ct);
                        }
                    }
                    else if (valretorCode.StartsWith("_P"))
                    {
                        // _PP0000_0000002936 formatı → S-N0000002936
                        var digits = System.Text.RegularExpressions.Regex.Match(valretorCode, @"(\d+)$");
                        if (digits.Success)
                        {
                            var sCode = $"S-N{int.Parse(digits.Groups[1].Value):0000000000}";
                            existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sCode, ct);
                        }
                    }
                    else
                    {
                        // Normal normalize edilmiş kod: S_X_1298, S_P_N006
                        var normCode = normalizedCode;
                        existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == normCode, ct);

                        // Bulunamadıysa _KC0000_0000002936 formatı → S-N0000002936
                        if (existing == null)
                        {
                            // This second lookup runs only when the normalized code found nothing.
                            // Codes with no trailing digits stay unmatched and fall through to
                            // creation.
                            var digits = System.Text.RegularExpressions.Regex.Match(valretorCode, @"(\d+)$");
                            if (digits.Success)
                            {
                                var sCode = $"S-N{int.Parse(digits.Groups[1].Value):0000000000}";
                                existing = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == sCode, ct);
                            }
                        }
                    }

                    string generatedCode;

                    if (existing != null)
                    {
                        generatedCode = existing.PartnerCode;

                        // A matched partner is only counted as skipped when updates are off. Its
                        // alias handling below is then bypassed by the continue.
                        if (options.UpdateExisting)
                        {
                            UpdateCustomerFromValretor(existing, valretorCustomer, cities);
                        }
                        else
                        {
                            result.SkippedCount++;
                            continue;
                        }
                    }
                    else
                    {
                        if (isSupplierPrefix || isCustomerPrefix)
                        {
                            // VALRETOR'daki kodu kullan: normalize edilmiş haliyle (S_P_1298 / S_C_1298)
                            generatedCode = normalizedCode;
                        }
                        else
                        {
                            // CYRIVIA'de pasif/faaliyetsiz olanlara yeni kod al (mevcut davranış)
                            maxCodeIndex++;
                            // Takes the next number after the highest suffix seen. With
                            // CustomerCodeDigits = 10 and a highest suffix of 15, this gives
                            // "S-0000000016". The counter lives only in memory for this run.
                            generatedCode = $"S-{maxCodeIndex.ToString($"D{options.CustomerCodeDigits}")}";
                        }

                        var newPartner = CreateCustomerFromValretor(valretorCustomer, cities, options, generatedCode);
                        context.Set<BusinessPartner>().Add(newPartner);
                    }

                    result.SuccessCount++;

                    // Define VALRETOR'ın asıl müşteri koduna alias ekle (ayrı kayıt olarak, örn: 600.K.NTCG00H0000000600)
                    // Define migration'daki MusteriKoduAliasMap(2 parametre) ile uyumlu olması için
                    if (valretorCustomer.IsCustomer && valretorCode != generatedCode && !string.IsNullOrWhiteSpace(valretorCode))
                    {
                        var existingAlias = await context.Set<BusinessPartnerAlias>().FirstOrDefaultAsync(a => a.PartnerCode == valretorCode, ct);
                        var genCode = generatedCode;
                        if (existingAlias == null)
                        {
                            var customerBP = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => p.PartnerCode == genCode, ct);
                            context.Set<BusinessPartnerAlias>().Add(new BusinessPartnerAlias
                            {
                                PartnerCode = valretorCode,
                                BusinessPartnerId = customerBP?.Id ?? 0,
                                AliasType = 0,
                                Description = $"Cari kodu: {valretorCode}, Bilgi: {valretorCustomer.CS_BILGI.Trim()[..Math.Min(100, valretorCustomer.CS_BILGI.Trim().Length)]}",
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                        else
                        {
                            existingAlias.SetIgnoreConflict(true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Müşteri {valretorCustomer.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // NTCG00H suffix'li masaüstü/web satış VKN'leri icin BusinessPartnerAlias kayitlari
            var cs3Alias = await context.Set<BusinessPartner>().FirstOrDefaultAsync(p => (p.PartnerCode == "S-CS3" || p.PartnerCode == "S-0000000600"), ct);
            // Either of the two codes identifies the template customer. When neither exists, no
            // web sales aliases are added.
            if (cs3Alias != null)
            {
                var webSatisAliases = new[] { "600.K.NTCG00H0000000600", "600.K.NTCG00I0000000600", "600.K.NTCG00J0000000600" };
                foreach (var alias in webSatisAliases)
                {
                    // An alias that already exists is left as is, so rerunning adds each of the
                    // three codes at most once.
                    var existing = await context.Set<BusinessPartnerAlias>().FirstOrDefaultAsync(a => a.PartnerCode == alias, ct);
                    if (existing == null)
                    {
                        context.Set<BusinessPartnerAlias>().Add(new BusinessPartnerAlias
                        {
                            PartnerCode = alias,
                            BusinessPartnerId = cs3Alias.Id,
                            AliasType = 0,
                            Description = "Web/Masaüstü satış VKN suffix — şablon müşteri",
                            CreatedDate = DateTime.UtcNow
                        });
                    }
                }
            }

            // Migration tamamlanınca cari kart cache'ini yeniden doldur
            try
            {
                // The context is disposed before the warm-up, and the warm-up is given the factory
                // so it can build its own context. A warm-up failure is only logged and does not
                // change IsSuccess.
                await context.DisposeAsync();
                var warmUp = new CYRIVIA.Infrastructure.Services.MDM.BusinessPartnerCacheWarmUp(_contextFactory, _logger);
                await warmUp.StartAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Cari kart cache warm-up başarısız (müşteriler)");
            }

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

    /// <summary>VALRETOR müşteri/tedarikçi bayraklarından müşteri tipini belirler.
    /// Tedarikçi (CS_FIY2=1) → Distribütör, Müşteri (CS_FIY1=1) → TOPTAN, diğerleri → PERAKENDE.</summary>
    private static string DetermineCustomerType(ValretorCustomerDto valretor)
    {
        if (valretor.CS_FIY2 == 1)
            return "Distribütör";

        if (valretor.CS_FIY1 == 1)
            return "TOPTAN";

        return "PERAKENDE";
    }

    private BusinessPartner CreateCustomerFromValretor(ValretorCustomerDto valretor, Dictionary<string, int> cities, MigrationOptions options, string? generatedCode = null)
    {
        var taxNo = valretor.CS_VN.Trim();
        // An 11-character tax number is treated as TCKN. Any other length, including empty, is
        // treated as VKN.
        var identType = taxNo.Length == 11 ? IdentificationType.TCKN : IdentificationType.VKN;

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

    /// <summary>
    /// Optional fields are overwritten only when the source is not blank. PartnerType stays
    /// unchanged when the card is neither supplier nor customer. The partner is always reactivated.
    /// </summary>
    private void UpdateCustomerFromValretor(BusinessPartner existing, ValretorCustomerDto valretor, Dictionary<string, int> cities)
    {
        existing.CompanyName = valretor.CS_ADI.Trim();
        if (valretor.IsSupplier)
            existing.PartnerType = Domain.Enums.BusinessPartnerType.Supplier;
        else if (valretor.IsCustomer)
            existing.PartnerType = Domain.Enums.BusinessPartnerType.Customer;
        if (!string.IsNullOrWhiteSpace(valretor.CS_VD))
            existing.TaxOffice = valretor.CS_VD.Trim();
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
        if (valretor.IsCustomer)
            existing.CustomerType = DetermineCustomerType(valretor);
        // Zero or negative due days are stored as 0.
        existing.PaymentDueDays = valretor.CS_VADE_GUN > 0 ? valretor.CS_VADE_GUN : 0;
        existing.IsActive = true; // VALRETOR'da kayıtlı → aktif
        existing.ModifiedDate = DateTime.UtcNow;
    }

    /// <summary>
    /// Drops leading zeros from the middle part of 120/320 codes but keeps at least two digits. For
    /// example, "120.005.X" becomes "120.05.X", "320.123.X" stays "320.123.X", and "120.000.X"
    /// becomes "120.00.X". Other codes are returned as is.
    /// </summary>
    private static string NormalizeAccountCode(string code)
    {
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
    /// Adds one account per partner. TCKN partners get a 600 code, and all others get a numbered
    /// 320.0 code. A failure is reported only as a warning.
    /// </summary>
    private async Task CreateAccountsForBusinessPartnersAsync(CancellationToken ct, MigrationResult result)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        try
        {
            // Müşteri + Her ikisi → 600, Tedarikçi-only → 320
            var customerPartners = await context.Set<BusinessPartner>()
                .Where(p => p.IdentificationType == IdentificationType.TCKN)
                .OrderBy(p => p.Id).ToListAsync(ct);

            int maxIndex = 0;
            foreach (var partner in customerPartners)
            {
                // Keeps the partner's own code only when it starts with "600.". Otherwise every
                // such partner shares "600.K.1".
                var accountCode = !string.IsNullOrWhiteSpace(partner.AccountCode) && partner.AccountCode.StartsWith("600.")
                    ? partner.AccountCode
                    : "600.K.1";

                var natureOfAccount = accountCode.StartsWith("320.") ? "B" : "A";
                var kebirBuKodun = accountCode.Length >= 3 ? accountCode[..3] : "600";

                context.Set<Account>().Add(new Account
                {
                    AccountCode = accountCode,
                    AccountName = partner.CompanyName.Trim(),
                    AccountType = "ALT",
                    NatureOfAccount = natureOfAccount,
                    KebirBuKodun = kebirBuKodun,
                    IsAccountTracking = true,
                    BorFazDevri = 0,
                    AlFazDevri = 0,
                    RaporAlanı = "TR",
                    IsActive = true,
                    IdentitiationType = 0,
                    CreatedDate = DateTime.UtcNow,
                    TaxNumber = partner.TaxNumber ?? "",
                    TaxOffice = partner.TaxOffice ?? ""
                });
                maxIndex++;
            }

            var supplierPartners = await context.Set<BusinessPartner>()
                .Where(p => p.IdentificationType != IdentificationType.TCKN)
                .OrderBy(p => p.Id).ToListAsync(ct);
            maxIndex = 0;

            foreach (var partner in supplierPartners)
            {
                maxIndex++;
                // The counter starts at 1 for the first non-TCKN partner in Id order, e.g.
                // "320.0.0000000001.{TaxOffice}". The company name is used when there is no tax
                // office. KebirBuKodun is the first five characters, "320.0".
                var accountCode = $"320.0.{(maxIndex).ToString($"D10")}.{partner.TaxOffice ?? partner.CompanyName.Trim()}";
                var natureOfAccount = partner.PartnerType == Domain.Enums.BusinessPartnerType.Customer ? "A" : "B";
                var kebirBuKodun = accountCode.Length >= 5 ? accountCode[..5] : "320.0";

                context.Set<Account>().Add(new Account
                {
                    AccountCode = accountCode,
                    AccountName = partner.CompanyName.Trim(),
                    AccountType = "ALT",
                    NatureOfAccount = natureOfAccount,
                    KebirBuKodun = kebirBuKodun,
                    IsAccountTracking = true,
                    BorFazDevri = 0,
                    AlFazDevri = 0,
                    RaporAlanı = "TR",
                    IsActive = true,
                    IdentitiationType = 0,
                    CreatedDate = DateTime.UtcNow,
                    TaxNumber = partner.TaxNumber ?? "",
                    TaxOffice = partner.TaxOffice ?? ""
                });
            }

            await context.SaveChangesAsync(ct);
            // maxIndex here holds the supplier count, because it was reset before the second loop.
            result.Warnings.Add($"✅ {maxIndex} adet müşteri (600.0) + {supplierPartners.Count} tedarikçi (320.0) hesap satırı oluşturuldu.");
        }
        catch (Exception ex)
        {
            result.Warnings.Add($"⚠️ Hesap satırı oluşturma hatası: {ex.Message}");
        }
    }

    // ==========================================
    // 17b. CARİ ŞUBELERİ (VALRETOR'da ayrı tablo yok, cari kodlarından türetilir)
    // ==========================================

    public async Task<MigrationResult> MigrateCustomerBranchesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Derives branch records from the VALRETOR cari codes. There is no separate source table. Each
        // branch is linked to the partner whose code equals the derived alias.
        var result = new MigrationResult { Module = "Cari Şubeleri", StartTime = DateTime.Now };

        try
        {
            // 1. Tüm VALRETOR müşterilerini çek
            var allValretorCustomers = new List<ValretorCustomerDto>();
            int batchOffset = 0;
            const int batchSize = 1000;

            while (true)
            {
                var batch = await GetValretorCustomersAsync(settings, batchOffset, batchSize, ct);
                if (batch.Count == 0) break;
                allValretorCustomers.AddRange(batch);
                batchOffset += batch.Count;
            }

            result.TotalRecords = allValretorCustomers.Count;

            // 2. BranchCode tablosunun var olduğundan emin ol
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'BranchCode' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[BranchCode] (
                        [BranchId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        [BranchCode] NVARCHAR(20) NOT NULL,
                        [BranchName] NVARCHAR(200) NOT NULL,
                        [TaxOffice] NVARCHAR(100) NULL,
                        [TaxNumber] NVARCHAR(20) NULL,
                        [CityId] INT NULL,
                        [DistrictId] INT NULL,
                        [AlternativeBusinessPartnerId] INT NULL,
                        [IsActive] BIT NOT NULL DEFAULT 1,
                        [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                        [ModifiedDate] DATETIME2 NULL
                    );
                    CREATE INDEX [IX_BranchCode_BranchCode] ON [mdm].[BranchCode] ([BranchCode]);
                END
            ", ct);

            // 3. Cari ve cache
            var cities = await context.Set<City>().ToDictionaryAsync(c => c.CityCode, c => c.Id, ct);
            var partners = await context.Set<BusinessPartner>().ToListAsync(ct);
            // Keys are trimmed and upper-cased, so the alias lookup is case-insensitive as long as
            // the alias itself has no spaces or lower-case letters. Two partners with the same
            // normalized code make ToDictionary throw and fail the whole run.
            var partnerByCode = partners.ToDictionary(p => p.PartnerCode.Trim().ToUpperInvariant(), p => p);

            // Kural: Fallback tipler — bunlar cari için şube OLMAZ (CS_BILGI genelde şube ismi değil tip tanımı)
            var branchNamesToIgnore = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "NORMAL", "TOPTAN", "PERAKENDE", "DOĞRUDAN SATIŞ"
            };

            int created = 0, updated = 0;

            foreach (var valretorCustomer in allValretorCustomers)
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Cari şubesi işleniyor",
                    TotalRecords = result.TotalRecords,
                    ProcessedRecords = created + updated + result.SkippedCount,
                    CurrentItem = $"{valretorCustomer.CS_NUM}"
                });

                try
                {
                    var valretorCode = valretorCustomer.CS_NUM.Trim();
                    if (string.IsNullOrWhiteSpace(valretorCode) || valretorCode == "<Belirsiz>") { result.SkippedCount++; continue; }

                    // Alias çıkarımı: cari kodunun önekine göre
                    string? partnerPartnerAlias = null;

                    // For codes longer than nine characters that start with "600.BP", the alias is
                    // everything from index 9 on.
                    if (valretorCode.StartsWith("600.BP") && valretorCode.Length > 9)
                    {
                        partnerPartnerAlias = valretorCode[9..];
                    }
                    else if (valretorCode.StartsWith("600.BP", StringComparison.OrdinalIgnoreCase))
                    {
                        partnerPartnerAlias = valretorCode[7..];
                    }
                    else if (valretorCode.StartsWith("320.0.") && valretorCode.Length > 6)
                    {
                        // 320.0.0000011008 → cari kısmı strip et, base alias
                        var vNo = "";
                        // Collects the trailing digits after "320.0.". For "320.0.0000011008" the
                        // digits are "0000011008". Dropping the last three gives "0000011", and
                        // the alias becomes "NTCG00000110".
                        for (int i = valretorCode.Length - 1; i >= 6 && char.IsDigit(valretorCode[i]); i--)
                            vNo = valretorCode[i] + vNo;
                        if (vNo.Length > 0)
                            partnerPartnerAlias = $"NTCG{vNo[..^3]}0";
                        else
                            partnerPartnerAlias = valretorCode[6..];
                    }

                    // Eğer partnerPartnerAlias yoksa — CS_ADI name bazlı fallback (tam bulunamayan alias)
                    if (string.IsNullOrWhiteSpace(partnerPartnerAlias))
                    {
                        partnerPartnerAlias = valretorCustomer.CS_ADI.Trim();
                        if (string.IsNullOrWhiteSpace(partnerPartnerAlias))
                        {
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // Schema: BusinessPartner'ın PartnerCode'unda alias yoksa skip (şubesi altında olmalı)
                    var partner = partnerByCode.GetValueOrDefault(partnerPartnerAlias);
                    if (partner == null)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Blacklist: fallback type adları ("NORMAL", "TOPTAN" vb.) cari branch'i olamaz
                    var branchName = valretorCustomer.CS_ADI.Trim();
                    // Type names such as "NORMAL" or "TOPTAN" are not real branch names, so those
                    // cards are skipped after the partner is found.
                    if (branchNamesToIgnore.Contains(branchName))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var identificationType = partner.IdentificationType switch
                    {
                        IdentificationType.TCKN => 1,
                        IdentificationType.VKN => 2,
                        IdentificationType.ABROAD => 3,
                        IdentificationType.SIGORTA => 4,
                        _ => 0
                    };

                    var existing = await context.Set<BranchCode>()
                        .FirstOrDefaultAsync(b => b.BranchCode == partnerPartnerAlias, ct);

                    // The branch name is also stored as the tax office.
                    var taxOffice = branchName;

                    if (existing != null)
                    {
                        if (!options.UpdateExisting)
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        existing.BranchName = branchName;
                        existing.TaxOffice = taxOffice;
                        existing.TaxNumber = valretorCustomer.CS_VN.Trim();
                        existing.IdentificationType = identificationType;
                        existing.ModifiedDate = DateTime.UtcNow;
                        updated++;
                    }
                    else
                    {
                        context.Set<BranchCode>().Add(new BranchCode
                        {
                            BranchCode = partnerPartnerAlias,
                            BranchName = branchName,
                            TaxOffice = taxOffice,
                            TaxNumber = valretorCustomer.CS_VN.Trim(),
                            CityId = !string.IsNullOrWhiteSpace(valretorCustomer.CS_BKOD) && cities.ContainsKey(valretorCustomer.CS_BKOD.Trim())
                                ? cities[valretorCustomer.CS_BKOD.Trim()] : null,
                            AlternativeBusinessPartnerId = partner.Id,
                            ModifiedDate = DateTime.UtcNow,
                            IsActive = true
                        });
                        created++;
                    }

                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Cari Şube {valretorCustomer.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            result.IsSuccess = true;
            result.Warnings.Add($"✅ {created} yeni şube oluşturuldu, {updated} güncellendi");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    // ==========================================
    // ŞUBE-HATA EŞLEŞTİRMELERİ (CS_OKOD_TIC bazlı)
    // ==========================================
    public async Task<MigrationResult> SeedChainOrderMappingsAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Links "CA" branch cards of group 649 to other web cards that refer to them, and stores
        // each link as a text key in ChainOrder.
        var result = new MigrationResult { Module = "Şube-Hata Eşleştirmesi", StartTime = DateTime.Now };

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 1. ChainOrder tablosunu oluştur
            await context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = 'ChainOrder' AND schema_id = SCHEMA_ID('mdm'))
                BEGIN
                    CREATE TABLE [mdm].[ChainOrder] (
                        [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                        [BranchBusinessPartnerId] INT NOT NULL,
                        [URL] NVARCHAR(500) NOT NULL,
                        [IsActive] BIT NOT NULL DEFAULT 1,
                        [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE()
                    );
                END
            ", ct);

            // 2. VALRETOR'den web müşterileri çek (kod 649)
            var valretorCustomers = await GetValretorCustomersAsync(settings, forWebFilter: true);
            result.TotalRecords = valretorCustomers.Count;

            // 3. MDM'de şube (CS_OKOD_TIC == "CA") ve hata (CS_OKOD_TIC starts with "H") mappings
            var partners = await context.Set<BusinessPartner>().ToListAsync(ct);
            int createdCount = 0;

            // 4. Her CA-kodlu cari ile (Şube) compatible Hata cariyi bul ve mapping oluştur
            var caBranches = valretorCustomers.Where(c =>
                c.CS_OKOD_TIC?.Trim() == "CA" && c.CS_GRUPKODU == "649").ToList();

            foreach (var branch in caBranches)
            {
                try
                {
                    // CA caride CS_BKOD veya CS_BILGI'nda referans olan web müşterilere bul
                    var branchNum = branch.CS_NUM.Trim();
                    var branchName = branch.CS_ADI.Trim();
                    var branchBilgi = branch.CS_BILGI.Trim();
                    var branchBKOD = branch.CS_BKOD?.Trim();

                    // Bu CA caride referans olan web müşterilere bul (CS_BKOD veya CS_BILGI eşleşmesi)
                    var orderCaris = valretorCustomers.Where(c =>
                        c.CS_NUM.Trim() != branchNum && // Kendisi değil
                        (c.CS_BKOD?.Trim().Equals(branchNum, StringComparison.OrdinalIgnoreCase) == true ||
                         c.CS_BILGI.Trim().Contains(branchName, StringComparison.OrdinalIgnoreCase))
                    ).ToList();

                    // CYRIVIA'de şube carisi bulunur
                    BusinessPartner? branchBP = partners.FirstOrDefault(p => p.PartnerCode == branchNum);

                    // The exact code match is tried first. After that, a partner is matched by
                    // equal company name, company name starting with the branch name, or partner
                    // code equal to the upper-cased BKOD, taking the first hit in load order.
                    if (branchBP == null)
                    {
                        // Ad veya BKOD üzerinden büyük/küçük harf duyarsız eşleştir
                        var branchNameUpper = branchName.ToUpperInvariant();
                        var branchBKOD_upper = branchBKOD?.ToUpperInvariant() ?? "";
                        branchBP = partners.FirstOrDefault(p =>
                            p.CompanyName.Trim().Equals(branchName, StringComparison.OrdinalIgnoreCase) ||
                            p.CompanyName.Trim().StartsWith(branchNameUpper, StringComparison.OrdinalIgnoreCase) ||
                            (!string.IsNullOrWhiteSpace(branchBKOD_upper) && p.PartnerCode.Trim().Equals(branchBKOD_upper)));
                    }

                    if (branchBP == null)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // Her web müşteri için mapping oluştur
                    foreach (var order in orderCaris.Take(10)) // Her şube için en fazla 10 mapping
                    {
                        var orderNum = order.CS_NUM.Trim();

                        // Zaten var mı?
                        var existingMapping = await context.Set<ChainOrder>()
                            .FirstOrDefaultAsync(m => m.BranchBusinessPartnerId == branchBP.Id
                                && m.URL == $"shube:{branchName} | cari:{orderNum}", ct);
                        if (existingMapping != null) continue;

                        // Mapping URL'si oluştur
                        var chainUrl = $"shube:{branchName} | cari:{orderNum}";
                        if (!string.IsNullOrWhiteSpace(branchBKOD))
                            chainUrl += $" | BKOD:{branchBKOD.Trim()}";

                        context.Set<ChainOrder>().Add(new ChainOrder
                        {
                            BranchBusinessPartnerId = branchBP.Id,
                            URL = chainUrl,
                            IsActive = true,
                            CreatedDate = DateTime.UtcNow
                        });

                        createdCount++;
                        result.SuccessCount++;
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Şube-Hata Kural {branch.CS_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // All new links are written in one save at the end.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
            result.Warnings.Add($"✅ {createdCount} Şube-Hata kuralı oluşturuldu");
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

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
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            const string sql = "SELECT DP_NUM, DP_ADI FROM DB_DEPOLAR";
            await using var cmd = new SqlCommand(sql, connection);
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            var warehouses = new List<ValretorWarehouseDto>();
            while (await reader.ReadAsync(ct))
            {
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
                    var existing = await context.Set<Warehouse>()
                        .FirstOrDefaultAsync(w => w.WarehouseCode == warehouseCode, ct);

                    if (existing != null)
                    {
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

                    var newWarehouse = new Warehouse
                    {
                        WarehouseCode = warehouseCode,
                        WarehouseName = warehouse.DP_ADI.Trim(),
                        WarehouseType = DetermineWarehouseType(),
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<Warehouse>().Add(newWarehouse);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    result.Errors.Add($"Depo {warehouse.DP_NUM}: {ex.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            // New and updated warehouses are written in this single save after the loop.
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

    private Domain.Enums.WarehouseType DetermineWarehouseType() => Domain.Enums.WarehouseType.Main;
}
