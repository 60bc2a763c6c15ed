/*
 * Seeds production master data in three stages. First it adds any missing raw-material and
 * semi-finished products, matched by product code. Then, only while the bill-of-materials table is
 * empty, it creates recipe headers, their component lines and their output rows. Units,
 * categories, brand, tax, accounting groups and currency are read by code once at the start and
 * reused as foreign keys throughout. Each stage collects rows in a list and saves them with one
 * SaveChangesAsync, and later stages look up earlier rows by code, so headers must be saved before
 * details and outputs can use their Ids. Products are skipped one by one when their code already
 * exists, so repeated runs add only what is missing, while recipes are seeded only once.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Security;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Services.Mapping;
using CYRIVIA.Domain.ValueObjects;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Constants;
using CYRIVIA.Infrastructure.Services;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Services.EInvoice;
using CYRIVIA.Application.Services.AccountingCode;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Runs as one sequential pass over the shared context: every query is awaited before the next
    /// starts, and each stage commits through its own SaveChangesAsync call. The method returns
    /// early, without throwing, when required reference data is missing or when any recipe header
    /// already exists.
    /// </summary>
    private async Task SeedProductionRecipesAsync()
    {
        // 1. Gerekli verileri kontrol et ve al
        var kgBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KG");
        // adBirim is used without a null check for the egg product below, which is why the opening
        // guard requires it alongside kgBirim.
        var adBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "AD");
        var pktBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "PKT");
        // The litre unit is optional: water, vanilla and syrup use it when present and fall back
        // to the KG unit when no LT unit exists.
        var ltBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "LT");

        // KG and AD are dereferenced unconditionally later, since every recipe quantity uses KG
        // and the egg product uses AD. The method therefore stops here, silently and before any
        // write, rather than fail on a null reference.
        if (kgBirim == null || adBirim == null)
        {
            return;
        }

        // 2. Hammaddeleri getir veya oluştur
        var hammaddeKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "HAMMADDE");
        // HAMMADDE is the fallback category for every product created in this method, so it must
        // exist; the more specific categories looked up next are all optional.
        if (hammaddeKategori == null)
        {
            Console.WriteLine("[SEEDER] WARNING: HAMMADDE category not found. Skipping production recipe seeding.");
            // Returning here skips every later stage, including the recipe stages, even though
            // those stages do not use this category themselves.
            return;
        }
        // Each sub-category lookup may return null. The product initializers use the ?. and ??
        // pattern, so water, for example, lands in HM-SUT when that category exists and in
        // HAMMADDE otherwise.
        var sutKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "HM-SUT");
        var yumurtaKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "HM-YUMURTA");
        var baharatKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "HM-BAHARAT");
        var katkiKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "HM-KATKI");
        // Looked up by brand code KR; the same brand Id is stamped on every raw material and
        // semi-finished product created here.
        var valretorMarka = await _context.Brands.FirstOrDefaultAsync(b => b.BrandCode == "KR");
        // The KDV-10 tax and the HAMMADDE accounting group are optional; when either is missing,
        // TaxId or AccountingGroupId is left null on the new products instead of blocking
        // creation.
        var kdv10 = await _context.Taxes.FirstOrDefaultAsync(t => t.TaxCode == "KDV-10");
        var hammaddeGrup = await _context.AccountingGroups.FirstOrDefaultAsync(g => g.GroupCode == "HAMMADDE");
        var tryBirimi = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
        // Products need both the brand and the currency; without them no product is created below.
        var urunOlusturulabilir = valretorMarka != null && tryBirimi != null;

        // Eksik hammaddeleri ekle
        var eksikHammaddeler = new List<Product>();

        // Su
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-SU"))
        {
            // Added only when its code is absent, checked with a separate AnyAsync per product, so
            // a rerun skips products already saved and adds just the missing ones. BaseUnitId uses
            // LT when available, otherwise KG.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-SU", ProductName = "İçme Suyu (1000lt)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = sutKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = ltBirim?.Id ?? kgBirim.Id,
                NetWeight = 1000, GrossWeight = 1000, ShelfLifeDays = 365, ListPrice = 5.00m, StandardCost = 3.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,RequiresLotTracking = false, RequiresExpiryDate = false, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Yumurta
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-YUMURTA-30"))
        {
            // The egg carton is counted in AD pieces, which the opening guard already proved
            // non-null, and it switches on both lot and expiry tracking.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-YUMURTA-30", ProductName = "Yumurta (30'lu Koli)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = yumurtaKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = adBirim.Id,
                NetWeight = 1.8m, GrossWeight = 2.0m, ShelfLifeDays = 28, ListPrice = 150.00m, StandardCost = 120.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Yaş Maya
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-MAYA"))
        {
            // Yeast is marked for temperature control with a 2 to 8 range. In this method
            // MinTemperature and MaxTemperature are set only on products that also set
            // RequiresTemperatureControl.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-MAYA", ProductName = "Yaş Maya (500g)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = katkiKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 0.5m, GrossWeight = 0.55m, ShelfLifeDays = 45, ListPrice = 25.00m, StandardCost = 18.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 2, MaxTemperature = 8, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Dana Kıyma (10kg)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-KIYMA"))
        {
            // Minced meat has no sub-category lookup and always goes straight to HAMMADDE. At 3
            // days it has the shortest shelf life among the raw materials, with a 0 to 4
            // temperature range.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-KIYMA", ProductName = "Dana Kıyma (10kg)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 3, ListPrice = 550.00m, StandardCost = 450.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 0, MaxTemperature = 4, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Soğan (25kg)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-SOGAN"))
        {
            // Onion, like minced meat, uses HAMMADDE directly, but it disables lot and expiry
            // tracking and sets no temperature range.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-SOGAN", ProductName = "Kuru Soğan (25kg)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 25.0m, GrossWeight = 26.0m, ShelfLifeDays = 90, ListPrice = 75.00m, StandardCost = 55.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = false, RequiresExpiryDate = false, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Mantı Baharatı Karışımı
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-BAHARAT-KRS"))
        {
            // The meat-filling recipe later looks up this spice blend by HM-BAHARAT-KRS. If the
            // blend is neither created here nor already present, that recipe line falls back to
            // the minced meat product.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-BAHARAT-KRS", ProductName = "Mantı Baharatı Karışımı (1kg)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = baharatKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 1.0m, GrossWeight = 1.1m, ShelfLifeDays = 365, ListPrice = 120.00m, StandardCost = 90.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Vanilya Özütü
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-VANILYA"))
        {
            // Vanilla extract uses the litre unit when present, but the şekerpare recipe line for
            // it still records its 0.02 quantity in KG.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-VANILYA", ProductName = "Vanilya Özütü (1lt)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = baharatKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = ltBirim?.Id ?? kgBirim.Id,
                NetWeight = 1.0m, GrossWeight = 1.1m, ShelfLifeDays = 730, ListPrice = 350.00m, StandardCost = 280.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Kabartma Tozu
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "HM-KABARTMA"))
        {
            // The şekerpare and şambaba recipes look up baking powder by HM-KABARTMA; without it,
            // those lines fall back to the flour product.
            eksikHammaddeler.Add(new Product
            {
                ProductCode = "HM-KABARTMA", ProductName = "Kabartma Tozu (5kg)", ProductType = "Hammadde", ProductClass = "Stok",
                CategoryId = katkiKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 5.0m, GrossWeight = 5.2m, ShelfLifeDays = 365, ListPrice = 85.00m, StandardCost = 65.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = hammaddeGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // When every raw material already exists, or the brand or currency is missing, the list is
        // empty and neither a save nor a log line happens.
        if (eksikHammaddeler.Any())
        {
            // All new raw materials are written in one AddRange and one SaveChangesAsync, before
            // the recipe stage queries them by code further down.
            _context.Products.AddRange(eksikHammaddeler);
            await _context.SaveChangesAsync();
            // The count is the number of raw materials actually added in this call, not the total
            // in the database.
            Console.WriteLine($"[SEEDER] {eksikHammaddeler.Count} ek hammadde eklendi");
        }

        // 3. Yarı Mamul (Yeni) - Ana ürünler için yarı mamul seed
        var yarimamulGrup = await _context.AccountingGroups.FirstOrDefaultAsync(g => g.GroupCode == "YARIMAMUL");
        // These category lookups serve only the semi-finished products. Each missing one falls
        // back to HAMMADDE, not to any semi-finished category.
        var mntKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "MNT");
        var glcKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "GLC");
        var skpKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "SKP");
        var smbKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "SMB");
        var kdyKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "KDY");
        var trtKategori = await _context.ProductCategories.FirstOrDefaultAsync(c => c.CategoryCode == "TRT");

        // Follows the same pattern as the raw materials: one list, an existence check per code,
        // and one save.
        var yeniYarimamul = new List<Product>();

        // Pişmiş Mantı (Dökme)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-MNT-PISMIS-10"))
        {
            // Semi-finished products take their accounting group from YARIMAMUL instead of
            // HAMMADDE; when that group is absent, AccountingGroupId stays null. This one is held
            // chilled at 2 to 6 with a 5-day shelf life.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-MNT-PISMIS-10", ProductName = "Pişmiş Mantı Dökme 10kg", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = mntKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 5, ListPrice = 350.00m, StandardCost = 280.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 2, MaxTemperature = 6, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Kurutulmuş Güllaç Yaprağı (Dökme)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-GLC-KURU-10"))
        {
            // Unlike the chilled semi-finished doughs, the dried güllaç product is stored without
            // temperature control and keeps a 365-day shelf life.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-GLC-KURU-10", ProductName = "Kurutulmuş Güllaç Dökme 10kg", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = glcKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 365, ListPrice = 420.00m, StandardCost = 320.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Çiğ Şekerpare Hamuru (Dökme - Dozlanmış, şekere bulanacak)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-SKP-CIG-10"))
        {
            // Raw şekerpare dough is held chilled at 2 to 6 with a 7-day shelf life and both lot
            // and expiry tracking.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-SKP-CIG-10", ProductName = "Şekerpare Çiğ Hamur 10kg", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = skpKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 7, ListPrice = 180.00m, StandardCost = 140.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 2, MaxTemperature = 6, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Şambaba Şerbeti
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-SMB-SERBET-10"))
        {
            // The syrup is measured in litres when the LT unit exists, falling back to KG as the
            // water and vanilla products do; it has no temperature control.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-SMB-SERBET-10", ProductName = "Şambaba Şerbeti 10lt", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = smbKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = ltBirim?.Id ?? kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 30, ListPrice = 120.00m, StandardCost = 85.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Kadayıf Hamuru (Çiğ)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-KDY-HAMUR-10"))
        {
            // Chilled at 2 to 6 with a 3-day shelf life, the same settings as the tortilla dough
            // below.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-KDY-HAMUR-10", ProductName = "Kadayıf Hamuru Çiğ 10kg", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = kdyKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 3, ListPrice = 150.00m, StandardCost = 110.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 2, MaxTemperature = 6, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Tortilla Hamuru (Mayalı Fermente)
        if (urunOlusturulabilir && !await _context.Products.AnyAsync(p => p.ProductCode == "YM-TRT-MAYALI-10"))
        {
            // Fermented tortilla dough shares the kadayıf dough's 3-day shelf life and 2 to 6
            // temperature range.
            yeniYarimamul.Add(new Product
            {
                ProductCode = "YM-TRT-MAYALI-10", ProductName = "Tortilla Hamuru Mayalı 10kg", ProductType = "YariMamul", ProductClass = "Stok",
                CategoryId = trtKategori?.Id ?? hammaddeKategori.Id, BrandId = valretorMarka.Id, BaseUnitId = kgBirim.Id,
                NetWeight = 10.0m, GrossWeight = 10.5m, ShelfLifeDays = 3, ListPrice = 120.00m, StandardCost = 90.00m,
                CurrencyId = tryBirimi.Id, TaxId = kdv10?.Id, AccountingGroupId = yarimamulGrup?.Id,
                RequiresLotTracking = true, RequiresExpiryDate = true, RequiresTemperatureControl = true,
                MinTemperature = 2, MaxTemperature = 6, IsActive = true, CreatedDate = DateTime.UtcNow
            });
        }

        // Saved in its own SaveChangesAsync after the raw materials, with the same empty-list skip
        // and a count of only the rows added now.
        if (yeniYarimamul.Any())
        {
            _context.Products.AddRange(yeniYarimamul);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {yeniYarimamul.Count} yeni yarımamül eklendi");
        }

        // 5. Reçeteleri (BOM) ve Detaylarını Oluştur
        if (await _context.BillOfMaterials.AnyAsync())
        {
            // Any existing BillOfMaterials row, whatever its code, ends seeding here, so recipes
            // are created only into an empty table. The product stages above still run on every
            // call.
            Console.WriteLine("[SEEDER] Reçeteler zaten mevcut, atlanıyor...");
            return;
        }

        // Hammaddeleri veritabanından bul
        var unUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-UN-50");
        // Components are fetched by product code. Codes such as HM-UN-50, HM-SEKER-TOZ,
        // HM-TUZ-SOFRA or HM-NISASTA-MISIR are not created in this method and must already be in
        // the database, otherwise the lookup returns null.
        var sekerUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-SEKER-TOZ");
        var yagUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-YAG-TEREYAG");
        var sutUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-SUT-TAM");
        var yumurtaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-YUMURTA-30");
        var suUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-SU");
        var tuzUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-TUZ-SOFRA");
        var kiymaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-KIYMA");
        var soganUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-SOGAN");
        var baharatUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-BAHARAT-KRS");
        var mayaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-MAYA");
        var nisastaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-NISASTA-MISIR");
        var vanilyaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-VANILYA");
        var kabartmaUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-KABARTMA");
        var findikUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-FINDIK");
        var antepUrun = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "HM-ANTEP");

        // Yarı mamulleri veritabanından bul
        var mantiHamur = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-MNT-HAMUR-10");
        // A recipe header is created only for each of these codes that is found. None of them is
        // among the semi-finished codes added earlier in this method, so those earlier inserts do
        // not make any header appear.
        var mantiIcHarci = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-MNT-IC-HARCI");
        // The bulk mantı, şekerpare and şambaba products get no recipe of their own; they appear
        // only as output products of the dough recipes.
        var mantiDokme = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-MNT-DOKME-10");
        var glcYaprak = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-GLC-YAPRAK-10");
        var skpHamur = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-SKP-HAMUR-10");
        var skpDokme = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-SKP-DOKME-10");
        var smbHamur = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-SMB-HAMUR-10");
        var smbDokme = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-SMB-DOKME-10");
        var kdyTel = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-KDY-TEL");
        var trtHamur = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "YM-TRT-HAMUR-10");

        // Mamülleri veritabanından bul
        var mantiMamul = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-MNT-500S");
        // mantiMamul and glcMamul act as extra conditions on the mantı and güllaç output rows, but
        // those rows still record the semi-finished products as their output, not these.
        var glcMamul = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-GLC-250S");
        var skpMamul = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-SKP-200S");
        var smbMamul = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "KR-SMB-150S");
        var kdyMamul = await _context.Products.FirstOrDefaultAsync(p => p.ProductCode == "TL-TRT-6LI");

        // kgBirim is already known to be non-null from the opening guard, so in effect this
        // requires the flour product, which every detail block below uses as its fallback
        // component.
        if (unUrun == null || kgBirim == null)
        {
            Console.WriteLine("[SEEDER] Gerekli ürünler bulunamadı, reçeteler atlanıyor...");
            return;
        }

        // ========== 5.1. Reçeteleri (BOM Headers) Oluştur ==========
        var bomList = new List<BillOfMaterials>();

        // Mantı Hamuru Reçetesi
        if (mantiHamur != null)
        {
            // BatchSize and ExpectedYield describe one production run: here 10 kg of input
            // expected to give 98 percent, matching the 9.8 kg output row added later for this
            // recipe. ValidFrom uses the local date from DateTime.Today, while CreatedDate is UTC.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-MNT-HAMUR-001",
                ProductId = mantiHamur.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 98.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Mantı İç Harcı Reçetesi
        if (mantiIcHarci != null)
        {
            // The filling recipe is the only one with a 5 kg batch; its four component lines below
            // add up to 4.0 + 0.7 + 0.2 + 0.1 = 5.0 kg.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-MNT-IC-001",
                ProductId = mantiIcHarci.Id,
                BOMVersion = "1.0",
                BatchSize = 5.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 95.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Güllaç Yaprağı Reçetesi
        if (glcYaprak != null)
        {
            // This header is for the güllaç sheet product itself, and the output row added later
            // for this recipe also points to glcYaprak, so its input recipe and output product are
            // the same.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-GLC-YAPRAK-001",
                ProductId = glcYaprak.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 96.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Şekerpare Hamurluğu Reçetesi
        if (skpHamur != null)
        {
            // The şekerpare and şambaba headers share 10 kg batches at 97 percent expected yield,
            // which the output stage mirrors as 9.7 kg each.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-SKP-HAMUR-001",
                ProductId = skpHamur.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 97.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Şambaba Hamuru Reçetesi
        if (smbHamur != null)
        {
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-SMB-HAMUR-001",
                ProductId = smbHamur.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 97.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Tortilla Hamuru Reçetesi
        if (trtHamur != null)
        {
            // The tortilla dough header expects 98 percent of its 10 kg batch, the same settings
            // as the mantı dough.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-TRT-HAMUR-001",
                ProductId = trtHamur.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 98.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // Kadayıf Telli Hamur Reçetesi
        if (kdyTel != null)
        {
            // The kadayıf header uses 10 kg at 95 percent, which becomes the 9.5 kg output row
            // later.
            var bom = new BillOfMaterials
            {
                BOMCode = "REC-KDY-TEL-001",
                ProductId = kdyTel.Id,
                BOMVersion = "1.0",
                BatchSize = 10.0m,
                BatchSizeUnitId = kgBirim.Id,
                ExpectedYield = 95.0m,
                ValidFrom = DateTime.Today,
                BOMType = "Standard",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            bomList.Add(bom);
        }

        // All found headers are saved in one call, even when the list is empty. The logged count
        // is then 0, and every detail and output lookup below finds nothing.
        _context.BillOfMaterials.AddRange(bomList);
        await _context.SaveChangesAsync();
        Console.WriteLine($"[SEEDER] {bomList.Count} reçete (BOM) eklendi");

        // ========== 5.2. Reçete Detaylarını (BOMDetail) Oluştur ==========
        var bomDetailList = new List<BOMDetail>();

        // Mantı Hamuru Reçetesi Detayları
        var recMantiHamur = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-MNT-HAMUR-001");
        // Headers are read back by BOMCode after saving to get their Ids. Because the table was
        // empty before this stage, a match can only be a header added in this run.
        if (recMantiHamur != null && unUrun != null)
        {
            // The five lines total 6.5 + 2.5 + 0.8 + 0.1 + 0.1 = 10.0 kg, equal to the 10 kg batch
            // size.
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    // ItemSequence numbers the lines from 1 within each recipe. If the water, egg,
                    // salt or butter product is missing, that line points to the flour product
                    // instead of being dropped. Every quantity is recorded in kgBirim regardless
                    // of the component's own base unit, such as AD for eggs.
                    BOMId = recMantiHamur.Id, ItemSequence = 1,
                    ComponentProductId = unUrun.Id, Quantity = 6.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 1
                },
                new BOMDetail
                {
                    BOMId = recMantiHamur.Id, ItemSequence = 2,
                    ComponentProductId = suUrun?.Id ?? unUrun.Id, Quantity = 2.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recMantiHamur.Id, ItemSequence = 3,
                    ComponentProductId = yumurtaUrun?.Id ?? unUrun.Id, Quantity = 0.8m, UnitId = kgBirim.Id,
                    ScrapPercentage = 2
                },
                new BOMDetail
                {
                    BOMId = recMantiHamur.Id, ItemSequence = 4,
                    ComponentProductId = tuzUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recMantiHamur.Id, ItemSequence = 5,
                    ComponentProductId = yagUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Mantı İç Harcı Reçetesi Detayları
        var recMantiIc = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-MNT-IC-001");
        // This recipe requires the minced meat product rather than flour, and its optional
        // components fall back to minced meat.
        if (recMantiIc != null && kiymaUrun != null)
        {
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    // ScrapPercentage is stored per line: 2 for minced meat and 5 for onion, the
                    // highest value in this method, while spices and salt carry 0.
                    BOMId = recMantiIc.Id, ItemSequence = 1,
                    ComponentProductId = kiymaUrun.Id, Quantity = 4.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 2
                },
                new BOMDetail
                {
                    BOMId = recMantiIc.Id, ItemSequence = 2,
                    ComponentProductId = soganUrun?.Id ?? kiymaUrun.Id, Quantity = 0.7m, UnitId = kgBirim.Id,
                    ScrapPercentage = 5
                },
                new BOMDetail
                {
                    BOMId = recMantiIc.Id, ItemSequence = 3,
                    ComponentProductId = baharatUrun?.Id ?? kiymaUrun.Id, Quantity = 0.2m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recMantiIc.Id, ItemSequence = 4,
                    ComponentProductId = tuzUrun?.Id ?? kiymaUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Güllaç Yaprağı Reçetesi Detayları
        var recGullac = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-GLC-YAPRAK-001");
        // Starch is the main güllaç component, but its line uses the flour product when
        // HM-NISASTA-MISIR is missing, so the block needs only flour to run.
        if (recGullac != null && unUrun != null)
        {
            // The lines total 5.0 + 4.5 + 0.05 = 9.55 kg against the 10 kg batch.
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    BOMId = recGullac.Id, ItemSequence = 1,
                    ComponentProductId = nisastaUrun?.Id ?? unUrun.Id, Quantity = 5.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 1
                },
                new BOMDetail
                {
                    BOMId = recGullac.Id, ItemSequence = 2,
                    ComponentProductId = suUrun?.Id ?? unUrun.Id, Quantity = 4.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recGullac.Id, ItemSequence = 3,
                    ComponentProductId = tuzUrun?.Id ?? unUrun.Id, Quantity = 0.05m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Şekerpare Hamurluğu Reçetesi Detayları (Un+Yağ+Şeker+Yumurta)
        var recSekerpare = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-SKP-HAMUR-001");
        // The six lines total 4.0 + 2.5 + 1.5 + 1.0 + 0.1 + 0.02 = 9.12 kg. The 0.02 vanilla line
        // is the smallest quantity in this method.
        if (recSekerpare != null && unUrun != null)
        {
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 1,
                    ComponentProductId = unUrun.Id, Quantity = 4.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 1
                },
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 2,
                    ComponentProductId = yagUrun?.Id ?? unUrun.Id, Quantity = 2.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 3,
                    ComponentProductId = sekerUrun?.Id ?? unUrun.Id, Quantity = 1.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 4,
                    ComponentProductId = yumurtaUrun?.Id ?? unUrun.Id, Quantity = 1.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 2
                },
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 5,
                    ComponentProductId = kabartmaUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSekerpare.Id, ItemSequence = 6,
                    ComponentProductId = vanilyaUrun?.Id ?? unUrun.Id, Quantity = 0.02m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Şambaba Hamurluğu Reçetesi Detayları
        var recSambaba = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-SMB-HAMUR-001");
        // Şambaba is the only recipe that uses the milk product HM-SUT-TAM; its lines total 4.5 +
        // 2.0 + 2.0 + 1.0 + 0.1 = 9.6 kg.
        if (recSambaba != null && unUrun != null)
        {
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    BOMId = recSambaba.Id, ItemSequence = 1,
                    ComponentProductId = unUrun.Id, Quantity = 4.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 1
                },
                new BOMDetail
                {
                    BOMId = recSambaba.Id, ItemSequence = 2,
                    ComponentProductId = yagUrun?.Id ?? unUrun.Id, Quantity = 2.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSambaba.Id, ItemSequence = 3,
                    ComponentProductId = sekerUrun?.Id ?? unUrun.Id, Quantity = 2.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSambaba.Id, ItemSequence = 4,
                    ComponentProductId = sutUrun?.Id ?? unUrun.Id, Quantity = 1.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recSambaba.Id, ItemSequence = 5,
                    ComponentProductId = kabartmaUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Tortilla Hamuru Reçetesi Detayları
        var recTortilla = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-TRT-HAMUR-001");
        // Tortilla is the only recipe that uses the yeast product HM-MAYA, at 0.1 kg; its lines
        // total 6.0 + 3.0 + 0.5 + 0.1 + 0.1 = 9.7 kg.
        if (recTortilla != null && unUrun != null)
        {
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    BOMId = recTortilla.Id, ItemSequence = 1,
                    ComponentProductId = unUrun.Id, Quantity = 6.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 1
                },
                new BOMDetail
                {
                    BOMId = recTortilla.Id, ItemSequence = 2,
                    ComponentProductId = suUrun?.Id ?? unUrun.Id, Quantity = 3.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recTortilla.Id, ItemSequence = 3,
                    ComponentProductId = yagUrun?.Id ?? unUrun.Id, Quantity = 0.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recTortilla.Id, ItemSequence = 4,
                    ComponentProductId = tuzUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recTortilla.Id, ItemSequence = 5,
                    ComponentProductId = mayaUrun?.Id ?? unUrun.Id, Quantity = 0.1m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Kadayıf Reçetesi Detayları
        var recKadayif = await _context.BillOfMaterials.FirstOrDefaultAsync(b => b.BOMCode == "REC-KDY-TEL-001");
        // Flour carries a 2 percent scrap rate here, against 1 percent in the other recipes that
        // list flour directly; the lines total 5.5 + 4.0 + 0.05 = 9.55 kg.
        if (recKadayif != null && unUrun != null)
        {
            bomDetailList.AddRange(new[]
            {
                new BOMDetail
                {
                    BOMId = recKadayif.Id, ItemSequence = 1,
                    ComponentProductId = unUrun.Id, Quantity = 5.5m, UnitId = kgBirim.Id,
                    ScrapPercentage = 2
                },
                new BOMDetail
                {
                    BOMId = recKadayif.Id, ItemSequence = 2,
                    ComponentProductId = suUrun?.Id ?? unUrun.Id, Quantity = 4.0m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                },
                new BOMDetail
                {
                    BOMId = recKadayif.Id, ItemSequence = 3,
                    ComponentProductId = tuzUrun?.Id ?? unUrun.Id, Quantity = 0.05m, UnitId = kgBirim.Id,
                    ScrapPercentage = 0
                }
            });
        }

        // Detail lines from every recipe are saved together in one call. When no headers were
        // found, an empty range is saved and 0 is logged.
        _context.BOMDetails.AddRange(bomDetailList);
        await _context.SaveChangesAsync();
        Console.WriteLine($"[SEEDER] {bomDetailList.Count} reçete detayı (BOMDetail) eklendi");

        // ========== 5.3. Reçete Çıktılarını (BOMOutput) Oluştur ==========
        var bomOutputList = new List<BOMOutput>();

        // Mantı Hamuru → Mantı Dökme (Ana çıktı - satılabilir mamul)
        if (recMantiHamur != null && mantiMamul != null && mantiDokme != null)
        {
            // OutputQuantity follows from the header: BatchSize 10 kg times YieldPercentage 98
            // gives 9.8 kg. The row is added only when the recipe, the finished mantı product and
            // the bulk mantı product all exist, and the output product it records is the bulk one.
            bomOutputList.Add(new BOMOutput
            {
                BillOfMaterialsId = recMantiHamur.Id,
                ProductId = mantiDokme.Id, // Mantı Dökme
                OutputQuantity = 9.8m, // 10kg hammadde → ~9.8kg mamul (2% fire)
                UnitId = kgBirim.Id,
                IsPrimaryOutput = true,
                YieldPercentage = 98,
                SortOrder = 1,
                Notes = "Ana çıktı - Horeca dökme satış"
            });
        }

        // Güllaç Yaprağı → Güllaç Yaprağı (Kurutulmuş)
        if (recGullac != null && glcMamul != null && glcYaprak != null)
        {
            // As with mantı, 10 kg times 96 percent gives 9.6 kg, and the row also requires the
            // finished güllaç product to exist.
            bomOutputList.Add(new BOMOutput
            {
                BillOfMaterialsId = recGullac.Id,
                ProductId = glcYaprak.Id, // Güllaç Yaprağı
                OutputQuantity = 9.6m, // 10kg hammadde → ~9.6kg mamul (4% kuruma)
                UnitId = kgBirim.Id,
                IsPrimaryOutput = true,
                YieldPercentage = 96,
                SortOrder = 1,
                Notes = "Ana çıktı - Güllaç yaprağı"
            });
        }

        // Şekerpare Hamuru → Şekerpare (Dökme - şekere bulanacak, mamule hazır)
        if (recSekerpare != null && skpDokme != null)
        {
            // Unlike the mantı and güllaç outputs, this one depends only on the recipe and the
            // bulk şekerpare product; 10 kg at 97 percent gives 9.7 kg.
            bomOutputList.Add(new BOMOutput
            {
                BillOfMaterialsId = recSekerpare.Id,
                ProductId = skpDokme.Id, // Şekerpare Dökme
                OutputQuantity = 9.7m,
                UnitId = kgBirim.Id,
                IsPrimaryOutput = true,
                YieldPercentage = 97,
                SortOrder = 1,
                Notes = "Ana çıktı - Şekerpare dökme"
            });
        }

        // Şambaba Hamuru → Şambaba (Dökme)
        if (recSambaba != null && smbDokme != null)
        {
            // The same 9.7 kg comes from 10 kg at 97 percent, conditioned only on the recipe and
            // the bulk şambaba product.
            bomOutputList.Add(new BOMOutput
            {
                BillOfMaterialsId = recSambaba.Id,
                ProductId = smbDokme.Id,
                OutputQuantity = 9.7m,
                UnitId = kgBirim.Id,
                IsPrimaryOutput = true,
                YieldPercentage = 97,
                SortOrder = 1,
                Notes = "Ana çıktı - Şambaba dökme"
            });
        }

        // Kadayıf Telli Hamur → Kadayıf Teli (Çiğ)
        if (recKadayif != null && kdyTel != null)
        {
            // The output product is kdyTel, the product this header was created for, at 10 kg
            // times 95 percent, which gives 9.5 kg.
            bomOutputList.Add(new BOMOutput
            {
                BillOfMaterialsId = recKadayif.Id,
                ProductId = kdyTel.Id,
                OutputQuantity = 9.5m,
                UnitId = kgBirim.Id,
                IsPrimaryOutput = true,
                YieldPercentage = 95,
                SortOrder = 1,
                Notes = "Ana çıktı - Kadayıf teli"
            });
        }

        // Each output row built here is the primary output of its recipe with SortOrder 1, and the
        // save runs only when at least one row was built.
        if (bomOutputList.Any())
        {
            _context.BOMOutputs.AddRange(bomOutputList);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {bomOutputList.Count} reçete çıktısı (BOMOutput) eklendi");
        }

        // Printed whenever the method reaches its end, including when some headers, details or
        // outputs were skipped because their products were missing.
        Console.WriteLine("[SEEDER] Üretim reçeteleri başarıyla seed edildi!");
    }
}
