/*
 * Brings a database to a usable starting state at startup. It creates the database when no
 * connection can be made, applies schema updates, and then fills empty reference tables with
 * default rows. A stored setting whose value is "1" cuts off everything after the schema step, and
 * SeedAsync reports that case by returning true, while a full pass returns false. The full pass
 * runs guarded blocks in a fixed order on one shared context, saving after each block so that
 * generated keys can feed later rows, and then awaits a long chain of seed helpers.
 * MarkSeededAsync writes that setting so later startups take the short path; SeedAsync does not
 * write it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data
{
    public partial class DbSeeder
    {
        /// <summary>
        /// The context handed to the constructor. Every query and save in SeedAsync goes through
        /// it, and the static seeders receive it as an argument.
        /// </summary>
        private readonly CyriviaDbContext _context;

        public DbSeeder(CyriviaDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns true when the DbSeeded flag made it skip data seeding, and false after a full
        /// pass. Each data block checks before inserting, so a full pass over a partly filled
        /// database adds only what is missing, mostly per table: a table that has any row is left
        /// as it is, even if some default rows are absent.
        /// </summary>
        public async Task<bool> SeedAsync()
        {
            Console.WriteLine("[SEEDER] Starting database seeding...");

            // Per-hour capacities for the five production lines created further down. They feed
            // CapacityPerHour and nothing else in this method.
            const int yufkaLineCapacity = 500;       // Yufka hatı
            const int gullacLineCapacity = 400;      // Güllaç hatı
            const int dessertLineCapacity = 600;     // Tatlı hatı
            const int packagingLine1Capacity = 1200; // Paketleme 1
            const int packagingLine2Capacity = 1000; // Paketleme 2

            // 1) Database Creation and Connection Check
            bool canConnect = await _context.Database.CanConnectAsync();
            // When no connection succeeds, EnsureCreatedAsync builds the database and all tables
            // from the current EF model; it does not migrate an existing database.
            if (!canConnect)
            {
                Console.WriteLine("[SEEDER] Database not found, creating...");
                await _context.Database.EnsureCreatedAsync();
                Console.WriteLine("[SEEDER] Database created");
            }
            else
            {
                Console.WriteLine("[SEEDER] Database connection successful");
            }

            // Runs before the flag check, so schema updates also reach databases that are already
            // seeded and will skip everything below.
            await ApplySchemaUpdatesAsync();

            // Performans: tüm seed blokları her açılışta `AnyAsync` ile DB'ye gidiyordu.
            // `DbSeeded=1` bayrağı (başarılı bir tam seed'den sonra) varsa tam seed'i atla.
            var fullySeeded = await IsFullySeededAsync();
            // Only the exact value "1" counts; a missing row, any other value or a failed read
            // falls through to the full pass. On this path the role and admin-user checks below
            // are skipped too, so a deleted admin is not recreated while the flag is set.
            if (fullySeeded)
            {
                Console.WriteLine("[SEEDER] DbSeeded=1 → tam veri seed atlandı (dolu DB).");
                return true; // bayrak var → admin/rol kurtarıcısı atlanır
            }

            // Seeds the three shifts only when the table is empty. The night shift starts at 23:30
            // and ends at 07:30, so its EndTime is earlier than its StartTime. Any duration worked
            // out from these values must wrap past midnight: 23:30 to 07:30 is 8 hours, matching
            // WorkingHours.
            if (!await _context.ShiftDefinitions.AnyAsync())
            {
                var shifts = new[]
                {
                    new ShiftDefinition { ShiftCode = "SABAH", ShiftName = "Sabah Vardiyasi", StartTime = new TimeSpan(7,30,0), EndTime = new TimeSpan(15,30,0), WorkingHours = 8, ShiftLetter = 'A', SortOrder = 1, BreakDurationMinutes = 60, IsActive = true, Description = "07:30 - 15:30", CreatedBy = null, CreatedDate = DateTime.UtcNow },
                    new ShiftDefinition { ShiftCode = "AKSAM", ShiftName = "Aksam Vardiyasi", StartTime = new TimeSpan(15,30,0), EndTime = new TimeSpan(23,30,0), WorkingHours = 8, ShiftLetter = 'B', SortOrder = 2, BreakDurationMinutes = 60, IsActive = true, Description = "15:30 - 23:30", CreatedBy = null, CreatedDate = DateTime.UtcNow },
                    new ShiftDefinition { ShiftCode = "GECE",  ShiftName = "Gece Vardiyasi", StartTime = new TimeSpan(23,30,0), EndTime = new TimeSpan(7,30,0), WorkingHours = 8, ShiftLetter = 'C', SortOrder = 3, BreakDurationMinutes = 60, IsActive = true, Description = "23:30 - 07:30", CreatedBy = null, CreatedDate = DateTime.UtcNow }
                };
                _context.ShiftDefinitions.AddRange(shifts);
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] 3 shift definitions seeded (Sabah/Aksam/Gece)");
            }

            // Virtual warehouse: Üretim Ara Deposu (WarehouseType.ProductionService = 9, IsVirtual = true)
            if (!await _context.Warehouses.AnyAsync(w => (int)w.WarehouseType == 9 || w.IsVirtual))
            {
                // The guard skips this block when any warehouse is virtual or has type value 9, so
                // an existing virtual warehouse with a different code also stops this one from
                // being created. The enum is cast to int so the filter compares the stored number.
                var virtualWarehouse = new Warehouse
                {
                    WarehouseCode = "URT-ARA",
                    WarehouseName = "Üretim Ara Deposu",
                    WarehouseType = CYRIVIA.Domain.Enums.WarehouseType.ProductionService,
                    IsVirtual = true,
                    IsMainWarehouse = false,
                    IsActive = true,
                    Description = "Tamamlanan üretim geçici olarak burada bekler; paketleme buradan tüketir.",
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Warehouses.Add(virtualWarehouse);
                // Saved on its own so the database assigns virtualWarehouse.Id, which the location
                // row below needs as its WarehouseId.
                await _context.SaveChangesAsync();

                // İç saha (fiziki lokasyon)
                _context.WarehouseLocations.Add(new WarehouseLocation
                {
                    WarehouseId = virtualWarehouse.Id,
                    LocationCode = "URT-ARA-01",
                    LocationName = "Üretim Ara Saha",
                    LocationType = "BULK",
                    Zone = "PRODUCTION",
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                });
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] Virtual production warehouse seeded (URT-ARA)");
            }

            // VALRETOR seed: Work Centers
            if (!await _context.WorkCenters.AnyAsync())
            {
                // DailyCapacity units differ by row: the HM center is measured in KG and every
                // other center in Quantity, so capacities compare only within the same
                // CapacityUnit.
                var workCenters = new[]
                {
                    new WorkCenter { Code = "HM", Name = "Hamur Hazırlama", Type = WorkCenterType.Assembly, Status = WorkCenterStatus.Active, DailyCapacity = 2000, CapacityUnit = CapacityUnit.KG, EfficiencyRate = 90, HourlyCost = 150, MinOperators = 2, MaxOperators = 4, WorkingDaysPerWeek = 6, Location = "Üretim - Hamurhane", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "AP", Name = "Açma / Yufka Serme", Type = WorkCenterType.Production, Status = WorkCenterStatus.Active, DailyCapacity = 8000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 85, HourlyCost = 250, MinOperators = 2, MaxOperators = 3, WorkingDaysPerWeek = 6, Location = "Üretim - Yufka", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "GL", Name = "Güllaç Serme", Type = WorkCenterType.Production, Status = WorkCenterStatus.Active, DailyCapacity = 5000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 85, HourlyCost = 300, MinOperators = 2, MaxOperators = 3, WorkingDaysPerWeek = 6, Location = "Üretim - Güllaç", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "FR", Name = "Fırın / Pişirme", Type = WorkCenterType.Production, Status = WorkCenterStatus.Active, DailyCapacity = 6000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 90, HourlyCost = 500, MinOperators = 1, MaxOperators = 2, WorkingDaysPerWeek = 6, Location = "Üretim - Fırın", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "SK", Name = "Soğutma / Kurutma", Type = WorkCenterType.Production, Status = WorkCenterStatus.Active, DailyCapacity = 8000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 95, HourlyCost = 120, MinOperators = 1, MaxOperators = 2, WorkingDaysPerWeek = 6, Location = "Üretim - Soğutma", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "PK", Name = "Paketleme", Type = WorkCenterType.QualityControl, Status = WorkCenterStatus.Active, DailyCapacity = 10000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 88, HourlyCost = 300, MinOperators = 3, MaxOperators = 6, WorkingDaysPerWeek = 6, Location = "Paketleme Salonu", IsActive = true, CreatedDate = DateTime.UtcNow },
                    new WorkCenter { Code = "KL", Name = "Koli / Paletleme", Type = WorkCenterType.QualityControl, Status = WorkCenterStatus.Active, DailyCapacity = 12000, CapacityUnit = CapacityUnit.Quantity, EfficiencyRate = 92, HourlyCost = 200, MinOperators = 2, MaxOperators = 4, WorkingDaysPerWeek = 6, Location = "Sevkiyat", IsActive = true, CreatedDate = DateTime.UtcNow }
                };
                _context.WorkCenters.AddRange(workCenters);
                await _context.SaveChangesAsync();
                // The count in this message is typed by hand and has to be kept in step with the
                // array above; the same holds for the other messages that report a seeded count.
                Console.WriteLine("[SEEDER] 7 work centers seeded (VALRETOR)");
            }

            // VALRETOR seed: Production Lines
            if (!await _context.ProductionLines.AnyAsync())
            {
                // ProductionLine.WarehouseId NOT NULL — ana (varsayılan) depoyu bul, yoksa ilk depo
                var mainWhId = (await _context.Warehouses
                    .OrderByDescending(w => w.IsMainWarehouse)
                    .ThenBy(w => w.Id)
                    .Select(w => (int?)w.Id)
                    .FirstOrDefaultAsync());
                // ProductionLine needs a warehouse, so the query takes IsMainWarehouse rows first
                // (descending order puts true before false) and then the lowest Id. If no
                // warehouse is flagged as main, the pick can be the virtual warehouse created
                // above. With no warehouse at all nothing is added, and because the guard only
                // checks for an empty table, the lines are tried again on the next full pass.
                if (mainWhId.HasValue)
                {
                    // All five lines start IDLE and share one warehouse; CapacityPerHour comes
                    // from the constants declared at the start of the method.
                    var lines = new[]
                    {
                        new ProductionLine { LineCode = "HAT-YF-01", LineName = "Yufka Hattı", WarehouseId = mainWhId.Value, CapacityPerHour = yufkaLineCapacity, Status = "IDLE", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new ProductionLine { LineCode = "HAT-GL-01", LineName = "Güllaç Hattı", WarehouseId = mainWhId.Value, CapacityPerHour = gullacLineCapacity, Status = "IDLE", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new ProductionLine { LineCode = "HAT-TT-01", LineName = "Tatlı Hattı", WarehouseId = mainWhId.Value, CapacityPerHour = dessertLineCapacity, Status = "IDLE", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new ProductionLine { LineCode = "HAT-PK-01", LineName = "Paketleme Hattı 1", WarehouseId = mainWhId.Value, CapacityPerHour = packagingLine1Capacity, Status = "IDLE", IsActive = true, CreatedDate = DateTime.UtcNow },
                        new ProductionLine { LineCode = "HAT-PK-02", LineName = "Paketleme Hattı 2", WarehouseId = mainWhId.Value, CapacityPerHour = packagingLine2Capacity, Status = "IDLE", IsActive = true, CreatedDate = DateTime.UtcNow }
                    };
                    _context.ProductionLines.AddRange(lines);
                    await _context.SaveChangesAsync();
                    Console.WriteLine("[SEEDER] 5 production lines seeded (VALRETOR)");
                }
            }

            // VALRETOR seed: Production Groups
            if (!await _context.ProductionGroups.AnyAsync())
            {
                // GroupCode, ShortCode and SortOrder follow one pattern: the ShortCode equals the
                // GroupCode suffix, and SortOrder runs from 1 to 6 in the order shown.
                var groups = new[]
                {
                    new ProductionGroup { GroupCode = "GRP-YF", GroupName = "Yufka (Baklavalık/Böreklik)", ShortCode = "YF", SortOrder = 1, IsActive = true, CreatedDate = DateTime.UtcNow },
                    new ProductionGroup { GroupCode = "GRP-GL", GroupName = "Güllaç", ShortCode = "GL", SortOrder = 2, IsActive = true, CreatedDate = DateTime.UtcNow },
                    new ProductionGroup { GroupCode = "GRP-TT", GroupName = "Şerbetli Tatlı (Kemalpaşa/Şekerpare/Kadayıf)", ShortCode = "TT", SortOrder = 3, IsActive = true, CreatedDate = DateTime.UtcNow },
                    new ProductionGroup { GroupCode = "GRP-EM", GroupName = "Erişte / Mantı", ShortCode = "EM", SortOrder = 4, IsActive = true, CreatedDate = DateTime.UtcNow },
                    new ProductionGroup { GroupCode = "GRP-KR", GroupName = "Fırın / Kurabiye", ShortCode = "KR", SortOrder = 5, IsActive = true, CreatedDate = DateTime.UtcNow },
                    new ProductionGroup { GroupCode = "GRP-TR", GroupName = "Tarhana", ShortCode = "TR", SortOrder = 6, IsActive = true, CreatedDate = DateTime.UtcNow }
                };
                _context.ProductionGroups.AddRange(groups);
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] 6 production groups seeded (VALRETOR)");
            }

            // Create roles if not exist
            var adminRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "ADMIN");

            // Roles are matched by RoleCode, so renaming RoleName is harmless, but changing the
            // ADMIN code makes the next full pass create a new ADMIN role. The immediate save sets
            // adminRole.Id before the admin user's UserRole refers to it.
            if (adminRole == null)
            {
                adminRole = new Role
                {
                    RoleCode = "ADMIN",
                    RoleName = "Sistem Yoneticisi",
                    RoleDescription = "Tam yetkili sistem yoneticisi",
                    RoleLevel = 100,
                    IsSystemRole = true,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Roles.Add(adminRole);
                await _context.SaveChangesAsync();
            }

            // VALRETOR seed: QC and WH roles
            var qualityRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "QUALITY_CONTROL");
            // QUALITY_CONTROL and WAREHOUSE are created at level 50, against 100 for ADMIN, but
            // neither is given to any user here.
            if (qualityRole == null)
            {
                qualityRole = new Role
                {
                    RoleCode = "QUALITY_CONTROL",
                    RoleName = "Kalite Kontrol",
                    RoleDescription = "Kalite kontrol ve muayene operasyonlari",
                    RoleLevel = 50,
                    IsSystemRole = true,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Roles.Add(qualityRole);
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] QUALITY_CONTROL role created");
            }
            var warehouseRole = await _context.Roles.FirstOrDefaultAsync(r => r.RoleCode == "WAREHOUSE");
            if (warehouseRole == null)
            {
                warehouseRole = new Role
                {
                    RoleCode = "WAREHOUSE",
                    RoleName = "Depo Yonetimi",
                    RoleDescription = "Depo operasyonlari ve stok yonetimi",
                    RoleLevel = 50,
                    IsSystemRole = true,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Roles.Add(warehouseRole);
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] WAREHOUSE role created");
            }

            // Create admin user if not exist
            Console.WriteLine("[SEEDER] Looking for admin user...");
            // IgnoreQueryFilters lets the lookup see rows that global query filters on Users would
            // hide, so such a row still counts as the existing admin and no second "admin" user is
            // inserted.
            var adminUser = await _context.Users
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.Username == "admin");

            Console.WriteLine($"[SEEDER] Admin user found: {adminUser != null}");

            // The default password goes only to a new admin or one without a password; a changed
            // password and a lockout stay as they are.
            var expectedHash = HashPassword("admin123");
            Console.WriteLine("[SEEDER] Expected admin password hash computed");
            // There are three outcomes. If no admin exists, one is created with the default hash
            // and the ADMIN role. An admin with an empty hash is reset. Any other admin, including
            // an inactive one, is not touched. The role link is made only on the create path, so
            // an existing admin without the ADMIN role does not get it back here.
            if (adminUser == null)
            {
                Console.WriteLine("[SEEDER] Creating new admin user...");
                adminUser = new User
                {
                    Username = "admin",
                    PasswordHash = expectedHash,  // Always use correct hash
                    Email = "admin@kralgida.example",
                    FirstName = "System",
                    LastName = "Administrator",
                    IsActive = true,
                    PreferredLanguage = "tr-TR",
                    TimeZone = "Turkey Standard Time",
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Users.Add(adminUser);
                // This save fills adminUser.Id, which the UserRole row below needs as its UserId.
                await _context.SaveChangesAsync();
                Console.WriteLine($"[SEEDER] New admin user created with ID: {adminUser.Id}");
                Console.WriteLine("[SEEDER] Admin user password hash set");

                var userRole = new UserRole
                {
                    UserId = adminUser.Id,
                    RoleId = adminRole.Id,
                    ValidFrom = DateTime.UtcNow,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.UserRoles.Add(userRole);
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] Admin role assigned to user");
            }
            else if (string.IsNullOrEmpty(adminUser.PasswordHash))
            {
                // An admin without a password could not log in at all
                Console.WriteLine("[SEEDER] Existing admin user found.");
                Console.WriteLine("[SEEDER] Resetting password to default...");
                // Besides setting the password, the reset clears the failed-attempt counter and
                // the lockout end and reactivates the account, so the admin can log in right after
                // this start.
                adminUser.PasswordHash = expectedHash;
                adminUser.FailedLoginAttempts = 0;
                adminUser.AccountLockedUntil = null;
                adminUser.IsActive = true;
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] Password reset complete.");
                Console.WriteLine($"[SEEDER] IsActive: {adminUser.IsActive}, FailedLoginAttempts: {adminUser.FailedLoginAttempts}");
            }

            // Create default company if not exist
            var defaultCompany = await _context.Companies.FirstOrDefaultAsync(c => c.IsDefault);

            // The default company is looked up by IsDefault alone. The branch is created only
            // together with a new company, so an existing default company that has no branch does
            // not get one here. The save before the branch fills defaultCompany.Id for the
            // branch's CompanyId.
            if (defaultCompany == null)
            {
                defaultCompany = new Company
                {
                    CompanyCode = "VALRETOR",
                    CompanyName = "Valretor Gida Sanayi ve Ticaret A.S.",
                    TaxNumber = "1234567890",
                    TaxOffice = "Merkez",
                    Address = "Organize Sanayi Bolgesi",
                    City = "Istanbul",
                    Country = "Turkiye",
                    IsDefault = true,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Companies.Add(defaultCompany);
                await _context.SaveChangesAsync();

                // Create default branch
                var defaultBranch = new Branch
                {
                    CompanyId = defaultCompany.Id,
                    BranchCode = "MERKEZ",
                    BranchName = "Merkez Sube",
                    City = "Istanbul",
                    IsHeadquarters = true,
                    IsActive = true,
                    CreatedBy = null,
                    CreatedDate = DateTime.UtcNow
                };
                _context.Branches.Add(defaultBranch);
                await _context.SaveChangesAsync();
            }

            // Seed Permissions
            await SeedPermissionsAsync();

            // Seed MDM Reference Data
            await SeedCurrenciesAsync();
            // The helpers run one after another, each awaited, on the same context. They must not
            // be started in parallel, because a DbContext allows only one operation at a time.
            await SeedCountriesAsync();
            await SeedCitiesAsync();
            await SeedDistrictsAsync();
            // WorldGeoSeeder is static and receives the context directly. It runs after the
            // country, city and district seeds above.
            await WorldGeoSeeder.EnsureAsync(_context);   // Dünya ülke + il + ilçeleri
            await SeedTaxesAsync();
            await SeedPaymentTermsAsync();
            await SeedUnitsAsync();
            await SeedBrandsAsync();
            await SeedProductCategoriesAsync();
            await SeedAccountingGroupsAsync();
            await SeedGeneralLedgerAccountsAsync();
            await SeedAllergensAsync();
            await SeedProductsAsync();
            await SeedExtendedProductsAsync();
            await SeedProductCartonsAsync();
            await SeedAllTypesProductsAsync();
            await SeedProductionRecipesAsync();
            await SeedCustomersAsync();
            await SeedCustomerBranchesAsync();
            await SeedProductLegacyCodesAsync();
            await SeedSalesOrdersFromValretor2013Async();
            await SeedPriceListsAsync();
            await SeedCustomerDiscountsAsync();
            await SeedCampaignPriceListAsync();
            await CYRIVIA.Infrastructure.Data.Seeds.IntegratorSettingsSeed.SeedValretorGidaIntegratorAsync(_context);
            // This message is printed whenever the call returns, whether or not anything was
            // inserted.
            Console.WriteLine("[SEEDER] VALRETOR GIDA Gartevia integrator settings seeded");
            await SeedCodeSequencesAsync();
            await SeedBanksAsync();
            await SeedBankAccountsAsync();
            await SeedHRAsync();
            await SeedLeaveTypesAndHolidaysAsync();
            await SeedWarehouseLocationsAsync();
            await SeedNotificationChannelsAsync();
            await SeedNotificationTemplatesAsync();

            Console.WriteLine("[SEEDER] Database seeding completed successfully!");

            // false tells the caller that a full pass ran. This method does not set the DbSeeded
            // flag, so MarkSeededAsync has to be called afterwards for the next start to skip
            // seeding.
            return false;
        }

        private const string ShowcaseSentinelKey = "Seed.ProductionShowcase.v1";

        /// <summary>
        /// `DbSeeded` ayarı "1" ise true döner; okuma hata verirse false.
        /// </summary>
        private async Task<bool> IsFullySeededAsync()
        {
            // Any exception, for example when the settings table does not exist yet, is swallowed
            // and read as not seeded, so the full pass runs instead of startup failing. If several
            // rows share the key, FirstOrDefaultAsync takes whichever row the database returns
            // first.
            try
            {
                var v = await _context.SystemSettings
                    .Where(s => s.SettingKey == "DbSeeded")
                    .Select(s => s.SettingValue)
                    .FirstOrDefaultAsync();
                // The comparison is an exact string match: "true" or " 1" read as not seeded, and
                // a missing row gives null and therefore false.
                return v == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Tam seed bitince çağrılır → sonraki açılışlarda atlanır.</summary>
        public async Task MarkSeededAsync()
        {
            // Works as an upsert on the DbSeeded key: it adds the row when absent, and otherwise
            // overwrites the value with "1" and stamps ModifiedDate. Errors are only logged, so a
            // failed write does not stop startup, and the next start simply runs the full pass
            // again.
            try
            {
                var row = await _context.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == "DbSeeded");
                if (row == null)
                {
                    // The row is marked read-only and typed Bool, yet the stored value is the text
                    // "1", which is exactly what IsFullySeededAsync compares against.
                    _context.SystemSettings.Add(new CYRIVIA.Domain.Entities.System.SystemSetting
                    {
                        SettingKey = "DbSeeded",
                        SettingValue = "1",
                        SettingGroup = "System",
                        DataType = "Bool",
                        Description = "Başlangıç seed verisi uygulandı (açılış hızlandırma bayrağı).",
                        IsReadOnly = true,
                        CreatedDate = DateTime.UtcNow,
                        IsActive = true
                    });
                }
                else
                {
                    row.SettingValue = "1";
                    row.ModifiedDate = DateTime.UtcNow;
                }
                await _context.SaveChangesAsync();
                Console.WriteLine("[SEEDER] DbSeeded=1 yazıldı (sonraki açılışlarda tam seed atlanır).");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SEEDER] DbSeeded bayrağı yazılamadı: {ex.Message}");
            }
        }
    }
}
