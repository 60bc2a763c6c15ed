/*
 * Seeds HR and finance reference data and repairs existing product records, all through the shared
 * _context of this partial DbSeeder. Leave types are added one by one for each missing code.
 * Public holidays and banks are inserted only when their tables are empty, so once seeded,
 * repeated runs add nothing. The product repair loads top-level categories with their direct
 * children, active brands and all products, rewrites ProductType and BrandId in memory, then saves
 * once. Each step reports its count to the console.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// İş Kanunu izin tipleri ve resmi tatil takvimi seed
    /// </summary>
    private async Task SeedLeaveTypesAndHolidaysAsync()
    {
        // Only the codes are loaded. The check below runs against this in-memory list, so a code
        // counts as present only on an exact, case-sensitive string match.
        var existingCodes = await _context.LeaveTypes.Select(lt => lt.Code).ToListAsync();

        // Eleven definitions. Several share a Category: YI, BI, EI, OI and MI all sit under
        // Annual. Only SI skips approval, only UI and DSI are unpaid, and only HI, DI and RI set
        // RequiresDocument.
        var leaveTypes = new List<LeaveType>
        {
            new LeaveType { Code = "YI", Name = "Yıllık Ücretli İzin", Category = LeaveCategory.Annual, DefaultDays = 14, MaxDays = 26, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, Description = "İş Kanunu Md.53 — Kıdeme göre 14/20/26 gün", Color = "#4CAF50", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "HI", Name = "Hastalık İzni (Raporlu)", Category = LeaveCategory.Sick, DefaultDays = 0, MaxDays = 365, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, RequiresDocument = true, Description = "SGK geçici iş göremezlik, hekim raporu gerekli", Color = "#F44336", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "DI", Name = "Doğum İzni (Analık)", Category = LeaveCategory.Maternity, DefaultDays = 112, MaxDays = 112, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, RequiresDocument = true, Description = "İş Kanunu Md.74 — 8+8 hafta analık izni", Color = "#E91E63", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "BI", Name = "Babalık İzni", Category = LeaveCategory.Annual, DefaultDays = 5, MaxDays = 5, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, Description = "İş Kanunu Md.46/3 — Eşin doğum yapması halinde 5 gün", Color = "#2196F3", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "EI", Name = "Evlenme İzni", Category = LeaveCategory.Annual, DefaultDays = 3, MaxDays = 3, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, Description = "İş Kanunu Md.46/3 — Evlenme halinde 3 gün", Color = "#FF9800", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "OI", Name = "Ölüm İzni", Category = LeaveCategory.Annual, DefaultDays = 3, MaxDays = 3, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, Description = "İş Kanunu Md.46/3 — Anne, baba, eş, çocuk, kardeş vefatı", Color = "#607D8B", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "UI", Name = "Ücretsiz İzin", Category = LeaveCategory.Unpaid, DefaultDays = 0, MaxDays = 180, IsPaid = false, IsSgkPaid = false, RequiresApproval = true, Description = "İş Kanunu Md.56 — SGK primi ödenmez, işveren onayı gerekli", Color = "#9E9E9E", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "MI", Name = "Mazeret İzni", Category = LeaveCategory.Annual, DefaultDays = 0, MaxDays = 5, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, Description = "Kısa süreli zorunlu nedenlerle (taşınma, resmi işlem vb.)", Color = "#795548", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "SI", Name = "Süt İzni (Emzirme)", Category = LeaveCategory.Maternity, DefaultDays = 0, MaxDays = 180, IsPaid = true, IsSgkPaid = true, RequiresApproval = false, Description = "İş Kanunu Md.74/6 — Doğum sonrası 6 ay, günde 1.5 saat", Color = "#F48FB1", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "RI", Name = "Refakat İzni", Category = LeaveCategory.Sick, DefaultDays = 0, MaxDays = 90, IsPaid = true, IsSgkPaid = true, RequiresApproval = true, RequiresDocument = true, Description = "Ağır hastalık/kaza halinde yakın bakımı, hekim raporu gerekli", Color = "#00BCD4", CreatedDate = DateTime.UtcNow },
            new LeaveType { Code = "DSI", Name = "Doğum Sonrası Ücretsiz İzin", Category = LeaveCategory.Unpaid, DefaultDays = 0, MaxDays = 180, IsPaid = false, IsSgkPaid = false, RequiresApproval = true, Description = "İş Kanunu Md.74/5 — Analık izni sonrası 6 aya kadar ücretsiz", Color = "#CE93D8", CreatedDate = DateTime.UtcNow },
        };

        // Keeps only codes not yet in the table. For example, if YI and HI already exist, the
        // other nine are added. Existing rows are never updated, so changing a definition here
        // does not reach a database that already holds that code.
        var toAdd = leaveTypes.Where(lt => !existingCodes.Contains(lt.Code)).ToList();
        // When every code already exists, nothing is added and no save happens.
        if (toAdd.Count > 0)
        {
            _context.LeaveTypes.AddRange(toAdd);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {toAdd.Count} leave type(s) created");
        }

        // The holiday set is all-or-nothing: a single existing row, even one entered by hand,
        // blocks all 28 entries below.
        if (!await _context.PublicHolidays.AnyAsync())
        {
            // Fourteen entries for each of two years. Fixed-date holidays set IsRecurring to true.
            // The multi-day festival entries leave it unset and are listed separately for each
            // year with their own dates. These dates are built without a DateTimeKind, so their
            // Kind is Unspecified, unlike the UTC CreatedDate.
            var holidays = new List<PublicHoliday>
            {
                new PublicHoliday { Name = "Yılbaşı", Date = new DateTime(2025, 1, 1), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 1. Gün", Date = new DateTime(2025, 3, 30), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 2. Gün", Date = new DateTime(2025, 3, 31), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 3. Gün", Date = new DateTime(2025, 4, 1), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ulusal Egemenlik ve Çocuk Bayramı", Date = new DateTime(2025, 4, 23), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Emek ve Dayanışma Günü", Date = new DateTime(2025, 5, 1), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Atatürk'ü Anma, Gençlik ve Spor Bayramı", Date = new DateTime(2025, 5, 19), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 1. Gün", Date = new DateTime(2025, 6, 6), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 2. Gün", Date = new DateTime(2025, 6, 7), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 3. Gün", Date = new DateTime(2025, 6, 8), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 4. Gün", Date = new DateTime(2025, 6, 9), Year = 2025, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Demokrasi ve Milli Birlik Günü", Date = new DateTime(2025, 7, 15), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Zafer Bayramı", Date = new DateTime(2025, 8, 30), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Cumhuriyet Bayramı", Date = new DateTime(2025, 10, 29), Year = 2025, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Yılbaşı", Date = new DateTime(2026, 1, 1), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 1. Gün", Date = new DateTime(2026, 3, 20), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 2. Gün", Date = new DateTime(2026, 3, 21), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ramazan Bayramı 3. Gün", Date = new DateTime(2026, 3, 22), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Ulusal Egemenlik ve Çocuk Bayramı", Date = new DateTime(2026, 4, 23), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Emek ve Dayanışma Günü", Date = new DateTime(2026, 5, 1), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Atatürk'ü Anma, Gençlik ve Spor Bayramı", Date = new DateTime(2026, 5, 19), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 1. Gün", Date = new DateTime(2026, 5, 27), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 2. Gün", Date = new DateTime(2026, 5, 28), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 3. Gün", Date = new DateTime(2026, 5, 29), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Kurban Bayramı 4. Gün", Date = new DateTime(2026, 5, 30), Year = 2026, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Demokrasi ve Milli Birlik Günü", Date = new DateTime(2026, 7, 15), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Zafer Bayramı", Date = new DateTime(2026, 8, 30), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
                new PublicHoliday { Name = "Cumhuriyet Bayramı", Date = new DateTime(2026, 10, 29), Year = 2026, IsRecurring = true, CreatedDate = DateTime.UtcNow },
            };

            // All holidays are written in one SaveChangesAsync call.
            _context.PublicHolidays.AddRange(holidays);
            await _context.SaveChangesAsync();
            Console.WriteLine($"[SEEDER] {holidays.Count} public holiday(s) created");
        }
    }

    /// <summary>
    /// Migration fix: ProductType ve BrandId alanlarını mevcut ürünler için düzelt
    /// </summary>
    public async Task FixProductTypesAndBrandsAsync()
    {
        // Everything below runs as three loads followed by one in-memory pass. Every loaded
        // product is tracked, and the single save at the end writes only the properties that were
        // changed.
        Console.WriteLine("[SEEDER] Fixing product types and brand assignments...");

        // Ana kategorileri al (ParentCategoryId == null)
        var mainCategories = await _context.ProductCategories
            .Where(c => c.ParentCategoryId == null && !c.IsDeleted)
            .Include(c => c.ChildCategories)
            .ToListAsync();

        // Maps each top-level category id and each of its direct child ids to the top-level name.
        // For example, root 1 named "TİCARİ MAL" with child 7 gives {1: "TİCARİ MAL", 7: "TİCARİ
        // MAL"}. Categories two or more levels below a root are not keys, so their products keep
        // their current ProductType. The IsDeleted filter above applies to roots only; the
        // included children are not filtered here.
        var categoryParentMap = new Dictionary<int, string>();
        foreach (var mc in mainCategories)
        {
            categoryParentMap[mc.Id] = mc.CategoryName;
            foreach (var child in mc.ChildCategories)
            {
                // The indexer assignment overwrites a repeated key instead of throwing, as Add
                // would.
                categoryParentMap[child.Id] = mc.CategoryName;
            }
        }

        // Markaları yükle
        var brands = await _context.Brands
            .Where(b => b.IsActive)
            .ToListAsync();

        // Ürünleri al
        var products = await _context.Products.ToListAsync();

        // Both counters grow only when a value actually changes, so the final log reports real
        // edits, not products visited.
        int updatedTypeCount = 0;
        int updatedBrandCount = 0;

        // Keys include both the display spellings of root names and the target codes themselves,
        // so a root already named with a code maps to itself. Lookups ignore case using ordinal
        // comparison.
        var productTypeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "HAMM MADDE", "Hammadde" },
            { "Hammadde", "Hammadde" },
            { "YARI MAMUL", "YariMamul" },
            { "YariMamul", "YariMamul" },
            { "MAMÜLLER", "Mamul" },
            { "Mamul", "Mamul" },
            { "TİCARİ MAL", "Ticari" },
            { "Ticari", "Ticari" },
            { "DİĞER İŞLETME MALZEMELERİ", "DigerIsletme" },
            { "DigerIsletme", "DigerIsletme" },
            { "ENVANTER DIŞI", "EnvanterDisi" },
            { "EnvanterDisi", "EnvanterDisi" }
        };

        foreach (var product in products)
        {
            // 1. ProductType Düzeltme
            if (categoryParentMap.TryGetValue(product.CategoryId, out var parentName))
            {
                // The root name is trimmed before lookup, and any name not in the map falls back
                // to "Mamul". For example, " YARI MAMUL " becomes "YariMamul", while a root named
                // "Hizmet" becomes "Mamul".
                var newType = productTypeMap.GetValueOrDefault(parentName.Trim(), "Mamul");
                // The default string equality is ordinal and case-sensitive, so "mamul" stored on
                // a product would be rewritten to "Mamul" and counted.
                if (product.ProductType != newType)
                {
                    product.ProductType = newType;
                    updatedTypeCount++;
                }
            }

            // 2. BrandId Düzeltme
            // Önce ürün kodu ile marka kodunu eşleştir
            Brand? matchedBrand = null;
            // First pass: a product code must start with the brand code followed immediately by a
            // hyphen, ignoring case. The first brand in load order wins. For brand code "ABC",
            // "abc-1001" matches, but "ABC1001" and "ABCD-1" do not.
            foreach (var brand in brands)
            {
                if (product.ProductCode.StartsWith(brand.BrandCode + "-", StringComparison.OrdinalIgnoreCase))
                {
                    matchedBrand = brand;
                    break;
                }
            }

            // Eğer kod ile eşleşmezse, ürün adında marka adı geçiyor mu diye kontrol et
            if (matchedBrand == null)
            {
                // Fallback pass: brand names are checked longest first, so a name that contains a
                // shorter brand name wins. For brands "Star" and "Star Pro", the product "Star Pro
                // Kit" gets "Star Pro". OrderByDescending is stable, so names of equal length keep
                // their load order.
                foreach (var brand in brands.OrderByDescending(b => b.BrandName.Length)) // Uzun adlı markaları önce kontrol et
                {
                    if (product.ProductName.Contains(brand.BrandName, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedBrand = brand;
                        break;
                    }
                }
            }

            // When neither pass matches, BrandId is left as it was; it is never cleared.
            if (matchedBrand != null)
            {
                if (product.BrandId != matchedBrand.Id)
                {
                    product.BrandId = matchedBrand.Id;
                    updatedBrandCount++;
                }
            }
        }

        // Saved unconditionally. When nothing was changed, EF Core has no modified entities to
        // write.
        await _context.SaveChangesAsync();
        Console.WriteLine($"[SEEDER] Fixed {updatedTypeCount} product type(s) and {updatedBrandCount} brand assignment(s)");
    }




    /// <summary>
    /// Yerli ve yabancı banka tanımlarını oluşturur
    /// </summary>
    private async Task SeedBanksAsync()
    {
        // Any existing bank row skips the whole seed, so entries added to the list below never
        // reach a database that already has banks.
        if (await _context.Banks.AnyAsync()) return;

        // Each tuple holds code, full name, short name, logo initials, color, SWIFT code, country
        // and sort order. There are 38 entries, and two have a null SWIFT code. Sort values run in
        // groups of 1–3, 10–24, 30–35, 40–42, 90 and 100–109, so each group sorts as a block in
        // that order.
        var banks = new[]
        {
            // ── Kamu Bankaları ───────────────────────────────────────────────
            ("ZIRAAT",       "T.C. Ziraat Bankası A.Ş.",            "Ziraat",       "ZB", "#e30613", "TCZBTR2A",   "TR", 1),
            ("HALKBANK",     "Türkiye Halk Bankası A.Ş.",            "Halkbank",     "HB", "#004b93", "TRHBTR2A",   "TR", 2),
            ("VAKIFBANK",    "Türkiye Vakıflar Bankası T.A.O.",      "VakıfBank",    "VB", "#ffc107", "TVBATR2A",   "TR", 3),

            // ── Özel Banklar ─────────────────────────────────────────────────
            ("ISBANK",       "Türkiye İş Bankası A.Ş.",              "İş Bankası",   "İŞ", "#003399", "ISBKTRIS",   "TR", 10),
            ("GARANTI",      "Garanti BBVA",                          "Garanti",      "GB", "#00854a", "GAABORUAK",  "TR", 11),
            ("AKBANK",       "Akbank T.A.Ş.",                         "Akbank",       "AK", "#e30613", "AKBKTRIS",   "TR", 12),
            ("YAPIKREDI",    "Yapı ve Kredi Bankası A.Ş.",            "Yapı Kredi",   "YK", "#004990", "YAPITRIS",   "TR", 13),
            ("DENIZBANK",    "DenizBank A.Ş.",                        "DenizBank",    "DB", "#0099cc", "DENITRIS",   "TR", 14),
            ("QNB",          "QNB Finansbank A.Ş.",                   "QNB Finans",   "QN", "#6e2585", "FABORUAK",   "TR", 15),
            ("TEB",          "Türk Ekonomi Bankası A.Ş.",             "TEB",          "TB", "#00a650", "TEBUTRIS",   "TR", 16),
            ("ING",          "ING Bank A.Ş.",                         "ING",          "IG", "#ff6200", "INGBTRIS",   "TR", 17),
            ("SEKERBANK",    "Şekerbank T.A.Ş.",                      "Şekerbank",    "ŞB", "#8dc63f", "SHBKTRIS",   "TR", 18),
            ("ANADOLUBANK",  "Anadolubank A.Ş.",                      "Anadolubank",  "AB", "#e4002b", "ANDLTRIS",   "TR", 19),
            ("FIBABANKA",    "Fibabanka A.Ş.",                        "Fibabanka",    "FB", "#ed1c24", "FBHLTRIS",   "TR", 20),
            ("ODEABANK",     "Odeabank A.Ş.",                         "Odeabank",     "OB", "#003e6b", "ODEATRIS",   "TR", 21),
            ("TURKISHBANK",  "Turkish Bank A.Ş.",                     "Turkish Bank", "TK", "#1a237e", "TURKTRIS",   "TR", 22),
            ("ICBC",         "ICBC Turkey Bank A.Ş.",                 "ICBC Turkey",  "IC", "#c8102e", "ICBKTRIS",   "TR", 23),
            ("BURGAN",       "Burgan Bank A.Ş.",                      "Burgan",       "BG", "#00447c", "ABORUAK",    "TR", 24),

            // ── Katılım Bankaları ─────────────────────────────────────────────
            ("KUVEYTTURK",   "Kuveyt Türk Katılım Bankası A.Ş.",      "Kuveyt Türk",      "KT", "#006838", "KTEFTRIS",  "TR", 30),
            ("TURKIYEFINANS","Türkiye Finans Katılım Bankası A.Ş.",   "Türkiye Finans",   "TF", "#00338d", "AFKBTRIS",  "TR", 31),
            ("ALBARAKA",     "Albaraka Türk Katılım Bankası A.Ş.",    "Albaraka",         "AL", "#00a651", "BTFHTRIS",  "TR", 32),
            ("VAKIFKATILIM", "Vakıf Katılım Bankası A.Ş.",            "Vakıf Katılım",    "VK", "#1b5e20", "VAKTTR2I",  "TR", 33),
            ("ZIRAATKATILIM","Ziraat Katılım Bankası A.Ş.",           "Ziraat Katılım",   "ZK", "#b71c1c", "ZTKMTR2A",  "TR", 34),
            ("EMLAKKATILIM", "Emlak Katılım Bankası A.Ş.",            "Emlak Katılım",    "EK", "#0d47a1", "EMKTTR2A",  "TR", 35),

            // ── Kalkınma / Yatırım ────────────────────────────────────────────
            ("TURKEXIM",     "Türk Eximbank",                         "Eximbank",         "EX", "#002855", "EXBATRIS",  "TR", 40),
            ("ILBANK",       "İller Bankası A.Ş.",                    "İller Bankası",    "İB", "#1565c0", null,        "TR", 41),
            ("TKYB",         "Türkiye Kalkınma ve Yatırım Bankası A.Ş.","TKYB",            "TY", "#004d40", "TKYBTR2A",  "TR", 42),

            // ── Kapatılan Banka ───────────────────────────────────────────────
            ("BANKASYA",     "Bank Asya (Kapatıldı)",                 "Bank Asya",        "BA", "#607d8b", null,        "TR", 90),

            // ── Yabancı Bankalar ─────────────────────────────────────────────
            ("HSBC",         "HSBC",                                  "HSBC",             "HS", "#db0011", "HSBCGB2L",  "GB", 100),
            ("CITIBANK",     "Citibank N.A.",                         "Citibank",         "CT", "#003b70", "CITIUS33",  "US", 101),
            ("JPMORGAN",     "JPMorgan Chase & Co.",                  "JPMorgan",         "JP", "#003087", "CHASUS33",  "US", 102),
            ("DEUTSCHE",     "Deutsche Bank AG",                      "Deutsche",         "DE", "#0018a8", "DEUTDEFF",  "DE", 103),
            ("BNP",          "BNP Paribas S.A.",                      "BNP Paribas",      "BN", "#00915a", "BNPAFRPP",  "FR", 104),
            ("BARCLAYS",     "Barclays plc",                          "Barclays",         "BC", "#00aeef", "BARCGB22",  "GB", 105),
            ("UBS",          "UBS Group AG",                          "UBS",              "UB", "#e60000", "UBSWCHZH",  "CH", 106),
            ("GOLDMANSACHS", "Goldman Sachs Group Inc.",              "Goldman Sachs",    "GS", "#6f9fd8", "GSCMUS33",  "US", 107),
            ("SANTANDER",    "Banco Santander S.A.",                  "Santander",        "SN", "#ec0000", "BSCHESMM",  "ES", 108),
            ("UNICREDIT",    "UniCredit S.p.A.",                      "UniCredit",        "UC", "#e0001a", "UNCRITMM",  "IT", 109),
        };

        // The deconstruction is positional: the variable order must match the tuple order exactly.
        // Swapping two string columns would still compile and store values in the wrong
        // properties.
        foreach (var (code, name, shortName, logoInitials, color, swift, country, sortOrder) in banks)
        {
            // The type is written fully qualified because the usings at the top do not import its
            // namespace. IsActive is false only for the single entry in the closed-bank group.
            _context.Banks.Add(new CYRIVIA.Domain.Entities.Finance.Bank
            {
                Code = code,
                Name = name,
                ShortName = shortName,
                LogoInitials = logoInitials,
                Color = color,
                SwiftCode = swift,
                Country = country,
                SortOrder = sortOrder,
                IsActive = code != "BANKASYA", // Bank Asya aktif değil
                CreatedDate = DateTime.UtcNow
            });
        }

        // One save for all rows. The logged count is the array length, which equals the rows added
        // because the method returns early whenever the table already has data.
        await _context.SaveChangesAsync();
        Console.WriteLine($"[SEEDER] {banks.Length} banka tanımı oluşturuldu");
    }
}
