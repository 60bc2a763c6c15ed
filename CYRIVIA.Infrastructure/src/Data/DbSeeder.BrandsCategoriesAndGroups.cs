/*
 * Seeds master data into the EF Core context: seven brands, a two-level product category tree and
 * seven accounting groups. Each seeding method runs only when its table is empty. Each builds
 * entities in memory, adds them with AddRange, writes them with SaveChangesAsync and logs its
 * progress to the console. The category method saves the root categories before creating their
 * children, because each child takes its ParentCategoryId from a root's stored Id, found again by
 * CategoryCode. All three methods use the same _context.
 */
using CYRIVIA.Domain.Entities.Identity;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Inserts the seven brands in one save, each pairing a BrandSegment value with a free-text
    /// PricePosition.
    /// </summary>
    private async Task SeedBrandsAsync()
    {
        // Skips when any brand row exists, so reruns leave the table alone; it does not check
        // individual codes, so a table holding even one unrelated brand receives none of these.
        if (await _context.Brands.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding Norvia Foods brands...");
        // Each CreatedDate reads DateTime.UtcNow as its initializer runs, so the timestamps can
        // differ slightly. Three brands share the Specialty segment and differ only in
        // PricePosition.
        var brands = new[]
        {
            new Brand
            {
                BrandCode = "KR", BrandName = "Norvia", Segment = BrandSegment.Premium,
                PricePosition = "Premium-Orta", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "BK", BrandName = "Beykök", Segment = BrandSegment.Mid,
                PricePosition = "Orta", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "KS", BrandName = "Veltor", Segment = BrandSegment.Economy,
                PricePosition = "Ekonomik", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "LT", BrandName = "Lutem", Segment = BrandSegment.Specialty,
                PricePosition = "Premium/Özel", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "RZ", BrandName = "Ramazan", Segment = BrandSegment.Seasonal,
                PricePosition = "Sezonluk", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "TL", BrandName = "Norvia Tortilla", Segment = BrandSegment.Specialty,
                PricePosition = "Niche", IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new Brand
            {
                BrandCode = "DK", BrandName = "Frozen", Segment = BrandSegment.Specialty,
                PricePosition = "B2B", IsActive = true, CreatedDate = DateTime.UtcNow
            }
        };

        // One AddRange and one SaveChangesAsync write all seven rows together; if the save throws,
        // the table is still empty and the next run tries again.
        _context.Brands.AddRange(brands);
        await _context.SaveChangesAsync();
        // The count is fixed text matching the seven array entries, not a count read back from the
        // database.
        Console.WriteLine("[SEEDER] 7 Norvia Foods brands seeded");
    }

    /// <summary>
    /// Builds the category tree in three saves: the roots first, then the sweet-products children,
    /// then the raw-material and packaging children together.
    /// </summary>
    private async Task SeedProductCategoriesAsync()
    {
        // Same empty-table guard. If a run stops after the roots are saved, later runs see rows
        // and skip the whole method, so the subcategories are not added then.
        if (await _context.ProductCategories.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding product categories...");

        // Level 1 - Root Categories
        var rootCategories = new[]
        {
            new ProductCategory
            {
                // CategoryLevel 1 and no ParentCategoryId mark a root. Roots set no
                // DefaultShelfLifeDays.
                CategoryCode = "TATLI", CategoryName = "Tatlı ve Hamur Ürünleri",
                CategoryLevel = 1, IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new ProductCategory
            {
                CategoryCode = "HAMMADDE", CategoryName = "Hammaddeler",
                CategoryLevel = 1, IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new ProductCategory
            {
                CategoryCode = "AMBALAJ", CategoryName = "Ambalaj Malzemeleri",
                CategoryLevel = 1, IsActive = true, CreatedDate = DateTime.UtcNow
            }
        };

        // The roots must be saved here because each level-2 row copies its parent's Id, which is
        // only the stored key after the database has assigned it.
        _context.ProductCategories.AddRange(rootCategories);
        // After this save the three roots can be found by CategoryCode in the queries below.
        await _context.SaveChangesAsync();

        // Level 2 - Tatlı Ürünler Subcategories
        var tatlıCategory = await _context.ProductCategories
            .FirstOrDefaultAsync(c => c.CategoryCode == "TATLI");

        // The lookup queries the database by code, so it finds the root saved above. If it
        // returned null, the 18 sweet subcategories would be skipped without an error and the
        // method would go on to the other roots.
        if (tatlıCategory != null)
        {
            // Eighteen children of TATLI, each with its own DefaultShelfLifeDays, ranging from 45
            // days (TRT) to 730 days (GLC).
            var tatliSubcategories = new[]
            {
                new ProductCategory { CategoryCode = "GLC", CategoryName = "Güllaç", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 730, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "KMP", CategoryName = "Kemalpaşa", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "SKP", CategoryName = "Şekerpare", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "SMB", CategoryName = "Şambaba", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "CNB", CategoryName = "Cinbaba", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "KLB", CategoryName = "Kalburabastı", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "KDY", CategoryName = "Kadayıf", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "KDS", CategoryName = "Kadayıf Özel", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "EKD", CategoryName = "Ekmek Kadayıfı", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "BYF", CategoryName = "Baklavalik Yufka", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 270, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "BRK", CategoryName = "Böreklik Yufka", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 270, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "YFT", CategoryName = "Yufka Triangle", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 270, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "TRT", CategoryName = "Tortilla", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 45, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "ERS", CategoryName = "Erişte", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 540, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "MNT", CategoryName = "Mantı", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "TRH", CategoryName = "Tarhana", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 540, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "KRB", CategoryName = "Kurabiye", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 270, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "PDS", CategoryName = "Pandispanya", ParentCategoryId = tatlıCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 270, IsActive = true, CreatedDate = DateTime.UtcNow }
            };
            // AddRange only marks the rows for insert; they are written by the save that follows.
            _context.ProductCategories.AddRange(tatliSubcategories);
        }

        // Writes the sweet subcategories. The two lookups that follow read only roots already
        // stored, so they do not depend on this save.
        await _context.SaveChangesAsync();

        // Level 2 - Hammaddeler Subcategories
        var hammaddeCategory = await _context.ProductCategories
            .FirstOrDefaultAsync(c => c.CategoryCode == "HAMMADDE");

        // Same handling for the HAMMADDE root: a null lookup skips its nine children.
        if (hammaddeCategory != null)
        {
            // Nine raw-material children, with shelf lives from 30 days (HM-SUT, HM-YUMURTA) to
            // 730 days (HM-SEKER).
            var hammaddeSubcategories = new[]
            {
                new ProductCategory { CategoryCode = "HM-UN", CategoryName = "Un ve Unlu Mamuller", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-SEKER", CategoryName = "Şeker ve Tatlandırıcılar", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 730, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-YAG", CategoryName = "Yağlar", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-SUT", CategoryName = "Süt ve Süt Ürünleri", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 30, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-YUMURTA", CategoryName = "Yumurta ve Türevleri", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 30, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-NISASTA", CategoryName = "Nişasta ve Bağlayıcılar", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-BAHARAT", CategoryName = "Baharat ve Aroma", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 540, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-KATKI", CategoryName = "Katkı Maddeleri", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 365, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "HM-KURUYEMIS", CategoryName = "Kuru Yemiş ve Meyveler", ParentCategoryId = hammaddeCategory.Id, CategoryLevel = 2, DefaultShelfLifeDays = 180, IsActive = true, CreatedDate = DateTime.UtcNow }
            };
            // These rows stay pending until the final SaveChangesAsync, which writes them together
            // with the packaging rows.
            _context.ProductCategories.AddRange(hammaddeSubcategories);
        }

        // Level 2 - Ambalaj Subcategories
        var ambalajCategory = await _context.ProductCategories
            .FirstOrDefaultAsync(c => c.CategoryCode == "AMBALAJ");

        // The pending raw-material rows do not affect this query, which reads only the AMBALAJ
        // root already stored.
        if (ambalajCategory != null)
        {
            // The six packaging children leave DefaultShelfLifeDays unset, so they keep the
            // entity's default value.
            var ambalajSubcategories = new[]
            {
                new ProductCategory { CategoryCode = "AMB-PLASTIK", CategoryName = "Plastik Ambalaj", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "AMB-KARTON", CategoryName = "Karton Kutu", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "AMB-FILM", CategoryName = "Streç ve Shrink Film", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "AMB-ETIKET", CategoryName = "Etiket ve Baskı", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "AMB-TEPSI", CategoryName = "Tepsi ve Kap", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                new ProductCategory { CategoryCode = "AMB-BANT", CategoryName = "Bant ve Yapıştırıcı", ParentCategoryId = ambalajCategory.Id, CategoryLevel = 2, IsActive = true, CreatedDate = DateTime.UtcNow }
            };
            _context.ProductCategories.AddRange(ambalajSubcategories);
        }

        // Writes the raw-material and packaging children in one save. With every root found, the
        // method inserts 3 + 18 + 9 + 6 = 36 rows.
        await _context.SaveChangesAsync();
        // The numbers in the message are fixed text. They are printed even if a root lookup
        // returned null and its children were skipped.
        Console.WriteLine("[SEEDER] 36 Norvia Foods product categories seeded (21 tatlı + 9 hammadde + 6 ambalaj)");
    }

    /// <summary>
    /// Returns the salted hash that login verifies (CYRIVIA.Shared.Security.PasswordHasher); the
    /// same password yields a different string each time.
    /// </summary>
    private static string HashPassword(string password)
    {
        return CYRIVIA.Shared.Security.PasswordHasher.Hash(password);
    }

    /// <summary>
    /// Seeds seven accounting groups, each mapping one kind of stock or service to ledger account
    /// codes stored as strings, in one save guarded by the same empty-table check.
    /// </summary>
    private async Task SeedAccountingGroupsAsync()
    {
        // Any existing group row stops the whole seed, even if none of these codes is present.
        if (await _context.AccountingGroups.AnyAsync())
            return;

        // Logged before the insert starts, so the message appears even if the save later fails.
        Console.WriteLine("[SEEDER] Seeding accounting groups...");

        // Each of the six "Product" groups uses its StockAccountCode also as PurchaseAccountCode
        // and PurchaseReturnAccountCode. For example, HAMMADDE uses "150" for all three. Every
        // group shares SalesReturnAccountCode "610" and DiscountAccountCode "611". MAMUL and
        // IHRACAT share stock code "152" and differ only in SalesAccountCode, "600" versus "601".
        // HIZMET is the only "Service" group. It sets no stock, purchase or purchase-return code,
        // so those fields keep the entity's defaults.
        var groups = new[]
        {
            new AccountingGroup
            {
                // GroupType is plain text ("Product" or "Service"), not an enum, so any code that
                // reads it must match these exact strings.
                GroupCode = "TICARI", GroupName = "Ticari Mallar", GroupType = "Product",
                StockAccountCode = "153", SalesAccountCode = "600", SalesCostAccountCode = "621",
                PurchaseAccountCode = "153", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "153",
                DiscountAccountCode = "611", Description = "Ticari mal alimlari ve satislari icin muhasebe grubu",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "HAMMADDE", GroupName = "Hammaddeler", GroupType = "Product",
                StockAccountCode = "150", SalesAccountCode = "600", SalesCostAccountCode = "620",
                PurchaseAccountCode = "150", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "150",
                DiscountAccountCode = "611", Description = "Uretimde kullanilan hammaddeler icin muhasebe grubu (un, seker, yag, vb.)",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "MAMUL", GroupName = "Mamuller", GroupType = "Product",
                StockAccountCode = "152", SalesAccountCode = "600", SalesCostAccountCode = "620",
                PurchaseAccountCode = "152", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "152",
                DiscountAccountCode = "611", Description = "Uretilen mamul urunler icin muhasebe grubu (ekmek, pasta, kurabiye, vb.)",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "YARIMAMUL", GroupName = "Yari Mamuller", GroupType = "Product",
                StockAccountCode = "151", SalesAccountCode = "600", SalesCostAccountCode = "620",
                PurchaseAccountCode = "151", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "151",
                DiscountAccountCode = "611", Description = "Uretim surecindeki yari mamuller icin muhasebe grubu (hamur, ara urunler)",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "HIZMET", GroupName = "Hizmetler", GroupType = "Service",
                SalesAccountCode = "600", SalesCostAccountCode = "622",
                SalesReturnAccountCode = "610", DiscountAccountCode = "611",
                Description = "Verilen hizmetler icin muhasebe grubu",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "IHRACAT", GroupName = "İhracat Ürünleri", GroupType = "Product",
                StockAccountCode = "152", SalesAccountCode = "601", SalesCostAccountCode = "620",
                PurchaseAccountCode = "152", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "152",
                DiscountAccountCode = "611", Description = "Yurt disi satislar icin muhasebe grubu (ihracat)",
                IsActive = true, CreatedDate = DateTime.UtcNow
            },
            new AccountingGroup
            {
                GroupCode = "DIGERSTOK", GroupName = "Diger Stoklar", GroupType = "Product",
                StockAccountCode = "157", SalesAccountCode = "600", SalesCostAccountCode = "621",
                PurchaseAccountCode = "157", SalesReturnAccountCode = "610", PurchaseReturnAccountCode = "157",
                DiscountAccountCode = "611", Description = "Yedek parca, sarf malzemesi vb. icin muhasebe grubu",
                IsActive = true, CreatedDate = DateTime.UtcNow
            }
        };

        // All seven groups are added and written in a single save; if the save throws, the table
        // stays empty and the next run tries again.
        _context.AccountingGroups.AddRange(groups);
        await _context.SaveChangesAsync();
        // The count is fixed text matching the seven entries, not read back from the database.
        Console.WriteLine("[SEEDER] 7 accounting groups seeded");
    }
}
