namespace CYRIVIA.Infrastructure.Data;

using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Extended seeder with 35 CYRIVIA products across multiple brands
/// </summary>
public partial class DbSeeder
{
    /// <summary>
    /// Adds the extended product catalogue to the master data in one pass. It returns early when
    /// the table already holds more than ten products, or when the currency or either unit is
    /// missing. Each brand and category pair is checked on its own, so a missing brand or category
    /// drops only that group. Every other group is still seeded.
    /// </summary>
    private async Task SeedExtendedProductsAsync()
    {
        // Check if already seeded
        var existingCount = await _context.Products.CountAsync();
        // The threshold is "more than ten", not "any". A table with up to ten rows from an
        // earlier, smaller seed still gets the extended set. Codes that already exist are filtered
        // out again before saving, so rows are not added twice.
        if (existingCount > 10)
        {
            // Logs the count found and skips the rest of the method. Nothing is written to the
            // database on this path.
            Console.WriteLine($"[SEEDER] Extended products already seeded ({existingCount} products exist), skipping...");
            return;
        }

        // This message is printed before the reference data is looked up. It appears even when the
        // seeding is skipped a few lines later.
        Console.WriteLine("[SEEDER] Seeding extended products (35 products)...");

        // Each lookup is a separate query and returns null when no row has the code. Only the
        // currency and the two units stop the whole seeding. The brand, category, tax and
        // accounting group lookups are allowed to come back empty.
        var tryBirimi = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
        // PKT is the base unit of almost every product below. KG is used only by the bulk and B2B
        // items, whose base unit is by weight.
        var pktBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "PKT");
        var kgBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KG");

        // The brand codes KR, BK, KS, LT, TL and DK gate whole groups. If one is missing, every
        // product of that brand is skipped without any message.
        var valretorMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "KR");
        var beykokMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "BK");
        var koksalMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "KS");
        var lutemMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "LT");
        var tortillaMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "TL");
        var frozenMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "DK");

        // Category codes are matched exactly. A product is added only when both its brand and its
        // category were found.
        var glcKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "GLC");
        var skpKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "SKP");
        var smbKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "SMB");
        var kmpKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "KMP");
        var kdyKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "KDY");
        var kdsKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "KDS");
        var ekdKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "EKD");
        var byfKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "BYF");
        var brkKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "BRK");
        var yftKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "YFT");
        var trtKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "TRT");
        var ersKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "ERS");
        var mntKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "MNT");
        var trhKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "TRH");

        // Tax and accounting group are optional. Products are built with TaxId and
        // AccountingGroupId set through ?., so they are saved with null there when these rows are
        // missing.
        var kdv10 = await _context.Taxes.FirstOrDefaultAsync(t => t.TaxCode == "KDV-10");
        var mamulGrubu = await _context.AccountingGroups.FirstOrDefaultAsync(a => a.GroupCode == "MAMUL");

        // These three are dereferenced in every product initializer below (tryBirimi.Id,
        // pktBirim.Id, kgBirim.Id). Returning here keeps those accesses from throwing a
        // NullReferenceException.
        if (tryBirimi == null || pktBirim == null || kgBirim == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Required reference data not found. Skipping extended product seeding.");
            return;
        }

        // Collects every candidate product first. The list is checked against the codes already
        // stored, and only then written in a single save.
        var products = new List<Product>();

        // ============================================
        // Güllaç (6 products)
        // ============================================
        if (valretorMarka != null && glcKategori != null)
        {
            // NetWeight and GrossWeight are in grams, as the names show: 250 for a 250g pack, 1000
            // for 1kg. GrossWeight minus NetWeight gives the packaging weight, here 280 - 250 = 30
            // g.
            products.AddRange(new[]
            {
                new Product
                {
                    // ShelfLifeDays and ShelfLifeDescription are set separately and must be kept
                    // in step by hand: 730 days is "2 YIL". ListPrice 70.00 against StandardCost
                    // 45.00 leaves 25.00, about 35.7% of the list price. PackQuantity 16 times
                    // CasesPerPallet 80 gives 1280.
                    ProductCode = "KR-GLC-250S", ProductName = "Valretor Güllaç 250g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = glcKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000100",
                    BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 280,
                    ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 16, InnerPackQuantity = 1, CasesPerPallet = 80,
                    ListPrice = 70.00m, StandardCost = 45.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    CertificationNumber = "TS 12345", ProductionLicenseNumber = "TR-06-K-000123",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-GLC-1KS", ProductName = "Valretor Güllaç 1kg", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = glcKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000101",
                    BaseUnitId = pktBirim.Id, NetWeight = 1000, GrossWeight = 1100,
                    ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 8, InnerPackQuantity = 1, CasesPerPallet = 48,
                    ListPrice = 280.00m, StandardCost = 180.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-GLC-15KB", ProductName = "Valretor Güllaç 15kg Bulk", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = glcKategori.Id, BrandId = valretorMarka.Id, GTIN = null,
                    BaseUnitId = kgBirim.Id, NetWeight = 15000, GrossWeight = 15500,
                    ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 1, InnerPackQuantity = 1, CasesPerPallet = 30,
                    ListPrice = 850.00m, StandardCost = 550.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,HRC", SalesChannels = "HRC,B2B",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // A single premium item for brand LT in the same category. It adds the GF market and the
        // EXP channel that the KR items do not have.
        if (lutemMarka != null && glcKategori != null)
        {
            // Same 730-day shelf life and 15 to 25 storage range as the other items in this
            // category.
            products.Add(new Product
            {
                ProductCode = "LT-GLC-500P", ProductName = "Lutem Güllaç Premium 500g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = glcKategori.Id, BrandId = lutemMarka.Id, GTIN = "8690941000102",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 550,
                ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 12, InnerPackQuantity = 1, CasesPerPallet = 60,
                ListPrice = 195.00m, StandardCost = 125.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME,GF", SalesChannels = "RET,HRC,EXP",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // The BK items carry certificate number 002, the KR and LT items 001, and the KS items
        // 003. Each brand keeps the same number across all of its categories.
        if (beykokMarka != null && glcKategori != null)
        {
            // Only the TR market and the RET channel are set for this brand.
            products.Add(new Product
            {
                ProductCode = "BK-GLC-200S", ProductName = "Beykök Güllaç 200g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = glcKategori.Id, BrandId = beykokMarka.Id, GTIN = "8690941000103",
                BaseUnitId = pktBirim.Id, NetWeight = 200, GrossWeight = 230,
                ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 100,
                ListPrice = 48.00m, StandardCost = 30.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-002",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // The KS items are the low-price line. Here 65.00 list price against 42.00 cost leaves
        // 23.00.
        if (koksalMarka != null && glcKategori != null)
        {
            // The 300g pack weighs 330 g gross, so 30 g of packaging.
            products.Add(new Product
            {
                ProductCode = "KS-GLC-300E", ProductName = "Köksal Güllaç 300g Ekonomik", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = glcKategori.Id, BrandId = koksalMarka.Id, GTIN = "8690941000104",
                BaseUnitId = pktBirim.Id, NetWeight = 300, GrossWeight = 330,
                ShelfLifeDays = 730, ShelfLifeDescription = "2 YIL", PackQuantity = 18, InnerPackQuantity = 1, CasesPerPallet = 90,
                ListPrice = 65.00m, StandardCost = 42.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-003",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Şekerpare (5 variants)
        // ============================================
        if (valretorMarka != null && skpKategori != null)
        {
            // This category uses 365 days ("12 AY") and a storage range of 18 to 25. The lower
            // bound is 18, not the 15 used for the previous category.
            products.AddRange(new[]
            {
                new Product
                {
                    // A 200g pack with 24 per case and 72 cases gives 24 × 72 = 1728.
                    ProductCode = "KR-SKP-200S", ProductName = "Valretor Şekerpare 200g Sade", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = skpKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000110",
                    BaseUnitId = pktBirim.Id, NetWeight = 200, GrossWeight = 230,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 24, InnerPackQuantity = 1, CasesPerPallet = 72,
                    ListPrice = 65.00m, StandardCost = 42.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-SKP-300F", ProductName = "Valretor Şekerpare 300g Fındıklı", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = skpKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000111",
                    BaseUnitId = pktBirim.Id, NetWeight = 300, GrossWeight = 340,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 60,
                    ListPrice = 115.00m, StandardCost = 75.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // The LT variant is priced 145.00 against a cost of 95.00, which leaves 50.00.
        if (lutemMarka != null && skpKategori != null)
        {
            // This product carries the same export markets and channels as the other LT items.
            products.Add(new Product
            {
                ProductCode = "LT-SKP-250A", ProductName = "Lutem Şekerpare 250g Antep Fıstıklı", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = skpKategori.Id, BrandId = lutemMarka.Id, GTIN = "8690941000112",
                BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 290,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 18, InnerPackQuantity = 1, CasesPerPallet = 54,
                ListPrice = 145.00m, StandardCost = 95.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME,GF", SalesChannels = "RET,HRC,EXP",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // A BK single item with certificate number 002.
        if (beykokMarka != null && skpKategori != null)
        {
            // PackQuantity 20 with 80 cases per pallet gives 1600.
            products.Add(new Product
            {
                ProductCode = "BK-SKP-250S", ProductName = "Beykök Şekerpare 250g Sade", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = skpKategori.Id, BrandId = beykokMarka.Id, GTIN = "8690941000113",
                BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 290,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 72.00m, StandardCost = 46.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-002",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // The KS 180g pack has the highest pack count in this category, 30 per case.
        if (koksalMarka != null && skpKategori != null)
        {
            // The list price of 45.00 against a cost of 28.00 leaves 17.00, about 37.8% of the
            // list price.
            products.Add(new Product
            {
                ProductCode = "KS-SKP-180E", ProductName = "Köksal Şekerpare 180g Ekonomik", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = skpKategori.Id, BrandId = koksalMarka.Id, GTIN = "8690941000114",
                BaseUnitId = pktBirim.Id, NetWeight = 180, GrossWeight = 210,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 30, InnerPackQuantity = 1, CasesPerPallet = 90,
                ListPrice = 45.00m, StandardCost = 28.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-003",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Şambaba (4 variants)
        // ============================================
        if (valretorMarka != null && smbKategori != null)
        {
            // The same 365-day shelf life and 18 to 25 storage range apply to this category.
            products.AddRange(new[]
            {
                new Product
                {
                    // The 150g pack lists at 18.50 with a cost of 12.00. A 6.50 difference is
                    // about 35.1% of the list price.
                    ProductCode = "KR-SMB-150S", ProductName = "Valretor Şambaba 150g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = smbKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000120",
                    BaseUnitId = pktBirim.Id, NetWeight = 150, GrossWeight = 175,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 30, InnerPackQuantity = 1, CasesPerPallet = 90,
                    ListPrice = 18.50m, StandardCost = 12.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-SMB-300S", ProductName = "Valretor Şambaba 300g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = smbKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000121",
                    BaseUnitId = pktBirim.Id, NetWeight = 300, GrossWeight = 340,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 24, InnerPackQuantity = 1, CasesPerPallet = 72,
                    ListPrice = 35.00m, StandardCost = 22.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // The LT item is added here only when both lutemMarka and smbKategori were found.
        if (lutemMarka != null && smbKategori != null)
        {
            // The 200g pack lists at 38.00 with a cost of 24.00.
            products.Add(new Product
            {
                ProductCode = "LT-SMB-200P", ProductName = "Lutem Şambaba 200g Premium", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = smbKategori.Id, BrandId = lutemMarka.Id, GTIN = "8690941000122",
                BaseUnitId = pktBirim.Id, NetWeight = 200, GrossWeight = 230,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 24, InnerPackQuantity = 1, CasesPerPallet = 72,
                ListPrice = 38.00m, StandardCost = 24.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME,GF", SalesChannels = "RET,HRC,EXP",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // No KS item exists for this category, so only three brands are seeded here.
        if (beykokMarka != null && smbKategori != null)
        {
            // The BK 220g pack weighs 250 g gross.
            products.Add(new Product
            {
                ProductCode = "BK-SMB-220S", ProductName = "Beykök Şambaba 220g", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = smbKategori.Id, BrandId = beykokMarka.Id, GTIN = "8690941000123",
                BaseUnitId = pktBirim.Id, NetWeight = 220, GrossWeight = 250,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 24, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 22.00m, StandardCost = 14.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-002",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Kemalpaşa (4 variants)
        // ============================================
        if (valretorMarka != null && kmpKategori != null)
        {
            // The same storage rules as the previous two categories apply: 365 days and 18 to 25.
            products.AddRange(new[]
            {
                new Product
                {
                    // The 250g and 500g KR packs are priced at 85.00 and 165.00. The larger pack
                    // is not exactly double the smaller one.
                    ProductCode = "KR-KMP-250S", ProductName = "Valretor Kemalpaşa 250g Sade", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = kmpKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000130",
                    BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 290,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 60,
                    ListPrice = 85.00m, StandardCost = 55.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-KMP-500S", ProductName = "Valretor Kemalpaşa 500g Sade", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                    CategoryId = kmpKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000131",
                    BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 560,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 12, InnerPackQuantity = 1, CasesPerPallet = 48,
                    ListPrice = 165.00m, StandardCost = 105.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // The LT item uses the same kmpKategori as the KR items.
        if (lutemMarka != null && kmpKategori != null)
        {
            // The 250g pack lists at 125.00 with a cost of 80.00.
            products.Add(new Product
            {
                ProductCode = "LT-KMP-250F", ProductName = "Lutem Kemalpaşa 250g Fıstıklı", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = kmpKategori.Id, BrandId = lutemMarka.Id, GTIN = "8690941000132",
                BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 290,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 18, InnerPackQuantity = 1, CasesPerPallet = 54,
                ListPrice = 125.00m, StandardCost = 80.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME,GF", SalesChannels = "RET,HRC,EXP",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // This is the last item of the category and uses certificate number 003.
        if (koksalMarka != null && kmpKategori != null)
        {
            // The 200g pack weighs 230 g gross.
            products.Add(new Product
            {
                ProductCode = "KS-KMP-200E", ProductName = "Köksal Kemalpaşa 200g Ekonomik", ProductType = "Mamul", ProductClass = "Şerbetli Tatlı",
                CategoryId = kmpKategori.Id, BrandId = koksalMarka.Id, GTIN = "8690941000133",
                BaseUnitId = pktBirim.Id, NetWeight = 200, GrossWeight = 230,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 24, InnerPackQuantity = 1, CasesPerPallet = 72,
                ListPrice = 55.00m, StandardCost = 35.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 18, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-003",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Kadayıf (4 variants + Ekmek Kadayıfı)
        // ============================================
        if (valretorMarka != null && kdyKategori != null)
        {
            // From this group on ProductClass is "Hamur İşi", and the storage range goes back to
            // 15 to 25.
            products.AddRange(new[]
            {
                new Product
                {
                    // The 500g pack with 12 per case and 60 cases gives 720.
                    ProductCode = "KR-KDY-500S", ProductName = "Valretor Kadayıf 500g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = kdyKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000140",
                    BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 550,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 12, InnerPackQuantity = 1, CasesPerPallet = 60,
                    ListPrice = 95.00m, StandardCost = 62.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "KR-KDY-1KS", ProductName = "Valretor Kadayıf 1kg", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = kdyKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000141",
                    BaseUnitId = pktBirim.Id, NetWeight = 1000, GrossWeight = 1100,
                    ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 8, InnerPackQuantity = 1, CasesPerPallet = 40,
                    ListPrice = 185.00m, StandardCost = 120.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // This item is gated by kdsKategori, not kdyKategori. It is added even when KDY is
        // missing, and skipped when KDS is missing.
        if (lutemMarka != null && kdsKategori != null)
        {
            // The 500g LT item lists at 145.00 with a cost of 95.00.
            products.Add(new Product
            {
                ProductCode = "LT-KDS-500P", ProductName = "Lutem Kadayıf Özel 500g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = kdsKategori.Id, BrandId = lutemMarka.Id, GTIN = "8690941000142",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 560,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 10, InnerPackQuantity = 1, CasesPerPallet = 50,
                ListPrice = 145.00m, StandardCost = 95.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME,GF", SalesChannels = "RET,HRC,EXP",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // This item is gated by ekdKategori. It is added only when that category and the KR brand
        // were both found.
        if (valretorMarka != null && ekdKategori != null)
        {
            // The 400g pack weighs 450 g gross, so 50 g of packaging.
            products.Add(new Product
            {
                ProductCode = "KR-EKD-400S", ProductName = "Valretor Ekmek Kadayıfı 400g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = ekdKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000143",
                BaseUnitId = pktBirim.Id, NetWeight = 400, GrossWeight = 450,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 16, InnerPackQuantity = 1, CasesPerPallet = 64,
                ListPrice = 78.00m, StandardCost = 50.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // The BK item shares kdyKategori with the KR items above.
        if (beykokMarka != null && kdyKategori != null)
        {
            // The 300g pack lists at 55.00 with a cost of 35.00.
            products.Add(new Product
            {
                ProductCode = "BK-KDY-300S", ProductName = "Beykök Kadayıf 300g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = kdyKategori.Id, BrandId = beykokMarka.Id, GTIN = "8690941000144",
                BaseUnitId = pktBirim.Id, NetWeight = 300, GrossWeight = 340,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 55.00m, StandardCost = 35.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-002",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // VALRETOR BRAND - Baklavalık Yufka (1 variant)
        // ============================================
        if (valretorMarka != null && byfKategori != null)
        {
            // This category uses a 270-day shelf life, matching the description "9 AY" at 30 days
            // a month.
            products.Add(new Product
            {
                ProductCode = "KR-BYF-500S", ProductName = "Valretor Baklavalık Yufka 500g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = byfKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000150",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 540,
                ShelfLifeDays = 270, ShelfLifeDescription = "9 AY", PackQuantity = 10, InnerPackQuantity = 1, CasesPerPallet = 60,
                ListPrice = 65.00m, StandardCost = 42.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Böreklik Yufka (2 variants)
        // ============================================
        if (valretorMarka != null && brkKategori != null)
        {
            // AddRange is given a single-element array here. It behaves the same as Add.
            products.AddRange(new[]
            {
                new Product
                {
                    // The 400g pack with 12 per case and 72 cases gives 864.
                    ProductCode = "KR-BRK-400S", ProductName = "Valretor Böreklik Yufka 400g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = brkKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000151",
                    BaseUnitId = pktBirim.Id, NetWeight = 400, GrossWeight = 430,
                    ShelfLifeDays = 270, ShelfLifeDescription = "9 AY", PackQuantity = 12, InnerPackQuantity = 1, CasesPerPallet = 72,
                    ListPrice = 48.00m, StandardCost = 30.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // The BK item in this category uses the same 270-day shelf life as the KR item.
        if (beykokMarka != null && brkKategori != null)
        {
            // The 300g pack lists at 32.00 with a cost of 20.00.
            products.Add(new Product
            {
                ProductCode = "BK-BRK-300S", ProductName = "Beykök Böreklik Yufka 300g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = brkKategori.Id, BrandId = beykokMarka.Id, GTIN = "8690941000152",
                BaseUnitId = pktBirim.Id, NetWeight = 300, GrossWeight = 330,
                ShelfLifeDays = 270, ShelfLifeDescription = "9 AY", PackQuantity = 16, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 32.00m, StandardCost = 20.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-002",
                TargetMarkets = "TR", SalesChannels = "RET",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // VALRETOR BRAND - Yufka Triangle (1 variant)
        // ============================================
        if (valretorMarka != null && yftKategori != null)
        {
            // This item is gated by yftKategori together with the KR brand.
            products.Add(new Product
            {
                ProductCode = "KR-YFT-250T", ProductName = "Valretor Yufka Triangle 250g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = yftKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000153",
                BaseUnitId = pktBirim.Id, NetWeight = 250, GrossWeight = 280,
                ShelfLifeDays = 270, ShelfLifeDescription = "9 AY", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 42.00m, StandardCost = 27.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // TORTILLA BRAND (3 variants)
        // ============================================
        if (tortillaMarka != null && trtKategori != null)
        {
            // This group has a 45-day shelf life and a chilled storage range of 4 to 8. Both
            // differ from every other group here.
            products.AddRange(new[]
            {
                new Product
                {
                    // The 6-pack weighs 240 g net and 260 g gross.
                    ProductCode = "TL-TRT-6LI", ProductName = "Valretor Tortilla 6'lı 25cm", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = trtKategori.Id, BrandId = tortillaMarka.Id, GTIN = "8690941000160",
                    BaseUnitId = pktBirim.Id, NetWeight = 240, GrossWeight = 260,
                    ShelfLifeDays = 45, ShelfLifeDescription = "45 GÜN", PackQuantity = 20, InnerPackQuantity = 1, CasesPerPallet = 100,
                    ListPrice = 28.00m, StandardCost = 18.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 4, MaxTemperature = 8,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "TL-TRT-10L", ProductName = "Valretor Tortilla 10'lu 20cm", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = trtKategori.Id, BrandId = tortillaMarka.Id, GTIN = "8690941000161",
                    BaseUnitId = pktBirim.Id, NetWeight = 350, GrossWeight = 380,
                    ShelfLifeDays = 45, ShelfLifeDescription = "45 GÜN", PackQuantity = 16, InnerPackQuantity = 1, CasesPerPallet = 80,
                    ListPrice = 38.00m, StandardCost = 24.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 4, MaxTemperature = 8,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR,EU", SalesChannels = "RET,HRC",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                },
                new Product
                {
                    ProductCode = "TL-TRT-30L", ProductName = "Valretor Tortilla 30'lu Gastro", ProductType = "Mamul", ProductClass = "Hamur İşi",
                    CategoryId = trtKategori.Id, BrandId = tortillaMarka.Id, GTIN = "8690941000162",
                    BaseUnitId = pktBirim.Id, NetWeight = 900, GrossWeight = 950,
                    ShelfLifeDays = 45, ShelfLifeDescription = "45 GÜN", PackQuantity = 8, InnerPackQuantity = 1, CasesPerPallet = 48,
                    ListPrice = 85.00m, StandardCost = 55.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                    RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = 4, MaxTemperature = 8,
                    ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                    TargetMarkets = "TR", SalesChannels = "HRC,B2B",
                    IsActive = true, CreatedDate = DateTime.UtcNow
                }
            });
        }

        // ============================================
        // VALRETOR BRAND - Mantı & Erişte (2 variants)
        // ============================================
        if (valretorMarka != null && mntKategori != null)
        {
            // This item is gated by mntKategori. It has a frozen range of -18 to -12, so
            // MinTemperature is the lower, more negative value.
            products.Add(new Product
            {
                ProductCode = "KR-MNT-500S", ProductName = "Valretor Mantı 500g", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = mntKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000170",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 550,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 12, InnerPackQuantity = 1, CasesPerPallet = 60,
                ListPrice = 75.00m, StandardCost = 48.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = -18, MaxTemperature = -12,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // RequiresTemperatureControl is false here, yet the 15 to 25 range is still stored on the
        // row.
        if (valretorMarka != null && ersKategori != null)
        {
            // ShelfLifeDays 540 matches "18 AY" at 30 days a month.
            products.Add(new Product
            {
                ProductCode = "KR-ERS-500S", ProductName = "Valretor Erişte 500g", ProductType = "Mamul", ProductClass = "Makarna",
                CategoryId = ersKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000171",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 530,
                ShelfLifeDays = 540, ShelfLifeDescription = "18 AY", PackQuantity = 16, InnerPackQuantity = 1, CasesPerPallet = 80,
                ListPrice = 42.00m, StandardCost = 27.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = false, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // VALRETOR BRAND - Çorbalık (1 variant)
        // ============================================
        if (valretorMarka != null && trhKategori != null)
        {
            // This item also has RequiresTemperatureControl set to false, with the 15 to 25 range
            // still stored.
            products.Add(new Product
            {
                ProductCode = "KR-TRH-500S", ProductName = "Valretor Tarhana 500g", ProductType = "Mamul", ProductClass = "Çorbalık",
                CategoryId = trhKategori.Id, BrandId = valretorMarka.Id, GTIN = "8690941000172",
                BaseUnitId = pktBirim.Id, NetWeight = 500, GrossWeight = 540,
                ShelfLifeDays = 540, ShelfLifeDescription = "18 AY", PackQuantity = 14, InnerPackQuantity = 1, CasesPerPallet = 70,
                ListPrice = 65.00m, StandardCost = 42.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = false, MinTemperature = 15, MaxTemperature = 25,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR,EU,ME", SalesChannels = "RET,HRC",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // DONDURULMUŞ - Frozen Mantı (1 variant)
        // ============================================
        if (frozenMarka != null && mntKategori != null)
        {
            // This item also needs mntKategori. It uses the KG base unit with NetWeight 2000,
            // which is 2 kg.
            products.Add(new Product
            {
                ProductCode = "DK-MNT-2KB", ProductName = "Dondurulmuş Mantı 2kg B2B", ProductType = "Mamul", ProductClass = "Hamur İşi",
                CategoryId = mntKategori.Id, BrandId = frozenMarka.Id, GTIN = "8690941000173",
                BaseUnitId = kgBirim.Id, NetWeight = 2000, GrossWeight = 2200,
                ShelfLifeDays = 365, ShelfLifeDescription = "12 AY", PackQuantity = 6, InnerPackQuantity = 1, CasesPerPallet = 36,
                ListPrice = 180.00m, StandardCost = 115.00m, CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = mamulGrubu?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true, MinTemperature = -18, MaxTemperature = -12,
                ContainsGluten = true, IsHalalCertified = true, HalalCertificateNumber = "GIMDES-2024-001",
                TargetMarkets = "TR", SalesChannels = "HRC,B2B",
                IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // ============================================
        // Save Products
        // ============================================
        var existingCodes = await _context.Products.Select(p => p.ProductCode).ToListAsync();
        // Product codes already in the table are removed from the list, so a rerun adds only the
        // missing codes. The match is an exact, case-sensitive string comparison. Duplicate codes
        // inside the list itself are not removed at this step.
        var newProducts = products.Where(p => !existingCodes.Contains(p.ProductCode)).ToList();

        // With nothing new to add, the method skips the save entirely and only logs.
        if (newProducts.Any())
        {
            // AddRange only marks the entities as Added. No rows exist in the database until the
            // save on the next line.
            _context.Products.AddRange(newProducts);
            // A single SaveChangesAsync writes all new products together. If it throws, none of
            // them are saved by this call.
            await _context.SaveChangesAsync();
            // The count logged is the number of products actually added, after the filter. It can
            // be less than the number of products built above.
            Console.WriteLine($"[SEEDER] {newProducts.Count} extended products seeded");
        }
        else
        {
            Console.WriteLine("[SEEDER] No new products to seed (all already exist)");
        }
    }
}
