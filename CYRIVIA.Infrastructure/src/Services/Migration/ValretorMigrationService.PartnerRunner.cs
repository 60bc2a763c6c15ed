/*
 * Copies open stakeholder rows from a source SQL Server table into the application's master-data
 * tables. RunMigrationAsync first reads every matching source row into memory through
 * ReadValretorStakeholdersAsync, and only then opens an EF Core context on DefaultConnection.
 * Before the loop it loads existing LogoRef keys, the own-company partner and the city names. Each
 * row is then skipped as already migrated, routed to the own company when StkId is 595, or turned
 * into a partner, a main branch and a relationship record that link to each other. Saves happen in
 * batches, a fresh context follows each save, and DryRun turns every save off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration
{
    /// <summary>
    /// VALRETOR PBNAV1 → CYRIVIA MDMPartners migration servisi.
    ///
    /// Mimari:
    /// - ValretorCompanyId NULL olan kayıt = KENDİ FİRMA
    /// - ValretorCompanyId SET olan kayıt = MÜŞTERİ (VALRETOR firması BusinessPartnerCompanies'a eklendi)
    /// - Her müşteri için BusinessPartnerBranch otomatik oluşturulur (1:1 link için zorunlu)
    /// - BranchId artık NULL OLMAYACAK
    /// </summary>
    public class ValretorMigrationService : IValretorMigrationService
    {
        /// <summary>
        /// Read again each time a context is created, so the DefaultConnection string decides both
        /// the provider and the target database.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly ILogger<ValretorMigrationService> _logger;

        public ValretorMigrationService(IConfiguration config, ILogger<ValretorMigrationService> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// The order matters: a failed source read or a missing own-company partner throws before
        /// anything is saved. A later exception, including cancellation, propagates after any
        /// earlier batches are already committed, and those rows stay in the database. The progress
        /// parameter is not reported to.
        /// </summary>
        public async Task<MigrationResult> RunMigrationAsync(
            ValretorConnectionSettings settings,
            CancellationToken ct,
            MigrationOptions? options = null,
            IProgress<MigrationProgress>? progress = null)
        {
            // CompletedAt and IsSuccess are only set after the whole loop finishes, so a thrown
            // run never returns a result.
            var result = new MigrationResult { StartedAt = DateTime.UtcNow };

            // VALRETOR SQL'den oku
            var valretorCustomers = await ReadValretorStakeholdersAsync(settings, ct);
            // This count includes rows that are later skipped as existing or mapped to the own
            // company.
            _logger.LogInformation("VALRETOR'dan {Count} stakeholder okundu", valretorCustomers.Count);

            // ═══ KRITIK: Mevcut MDMPartners ve Kendi Firma'yı oku ═══
            var context = _config.GetConnectionString("DefaultConnection")!.StartsWith("Host=") || _config.GetConnectionString("DefaultConnection")!.Contains("PostgreSQL")
                ? CreatePostgresContext()
                : CreateSqlServerContext();

            // Mevcut SQL Server partner'larını oku (LogoRef → PartnerId lookup için)
            var existingPartnerByLogoRef = await context.MDMPartners
                .Where(p => p.LogoRef != null)
                .ToDictionaryAsync(p => p.LogoRef!, p => p.Id, ct);

            // PostgreSQL BPRs → Partner UUID cross-ref (ValretorMasterRef uyumu)
            var existingBprPartnerByValretorMasterRef = await context.MDMBusinessPartnerCompanies
                .Where(bpr => bpr.ValretorMasterRef != null)
                .ToDictionaryAsync(bpr => bpr.ValretorMasterRef!, bpr => bpr.PartnerId, ct);

            // Kendi firmanın ID'sini bul (ValretorCompanyId = NULL)
            var selfCompanyId = await context.MDMBusinessPartners
                .Where(p => p.ValretorCompanyId == null && p.IsDeleted == false)
                .Select(p => (Guid?)p.Id)
                .FirstOrDefaultAsync(ct);

            // Every customer relies on an existing own-company partner that is not deleted and has
            // a null ValretorCompanyId. Without one, the run stops before reading any city or writing
            // anything.
            if (selfCompanyId == null)
                throw new InvalidOperationException("Kendi firma (ValretorCompanyId=NULL) MDMPartners'ta bulunamadı!");

            // This id stands in for StkId 595 rows, so no new partner is created for the own
            // company.
            _logger.LogInformation("Kendi firma: Id={SelfId}", selfCompanyId);

            // ═══ BATCH LOOKUP: Customer → City (TaxOfficeCode veya Name matching) ═══
            var cityByTaxCode = new Dictionary<string, int>(); // TaxOfficeCode → CityId
            // Keys are the exact NameTR text, and a later city with the same NameTR overwrites an
            // earlier one. MatchCity compares them ignoring case.
            var cityByName = new Dictionary<string, int>();    // normalize(cityName) → CityId
            var cityNameById = new Dictionary<int, string>();
            // A failed city load is only logged. cityByName then stays empty, so every customer
            // row is counted as noMatch instead of stopping the run.
            try
            {
                // AsNoTracking keeps city rows out of the change tracker, so they are never part
                // of a later SaveChangesAsync.
                var cities = await context.MDMCities.AsNoTracking().ToListAsync(ct);
                foreach (var c in cities)
                {
                    cityNameById[c.Id] = c.NameTR ?? "";
                    if (!string.IsNullOrEmpty(c.NameTR))
                        cityByName[c.NameTR] = c.Id;
                }
                _logger.LogInformation("Şehir tablosu yüklendi: {Count}", cities.Count);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MDMCities tablosu okunamadı — şehir matching atlanacak");
            }

            // These counters feed only the final log line.
            int taxCodeMatches = 0, nameMatches = 0, noMatch = 0;

            var batch = new List<BusinessPartner>();
            // A missing option gives 100. The batch holds only partner entities, yet each customer
            // also tracks a branch and a relationship, so 100 customers mean 300 inserts per save.
            // With a size of 0 or less, the check passes on every row, own-company rows included.
            var batchSize = options?.BatchSize ?? 100;
            var inserted = 0;
            // Tracks result.Skipped so the final log can report it without reading the result.
            var skippedExisting = 0;
            // Incremented once for each created customer, the same as inserted.
            var branchCached = 0;

            foreach (var k in valretorCustomers)
            {
                // Checked once per row. Cancelling discards the tracked but unsaved part of the
                // current batch, while earlier batches stay saved.
                ct.ThrowIfCancellationRequested();

                // ═══ Mükerrer LogoRef kontrolü ═══
                var logoRefKey = $"VALRETOR-STK-{k.StkId}";
                // The skip check looks only at LogoRef values loaded before the loop, and the key
                // "VALRETOR-STK-{StkId}" is the same one written to new partners. A rerun therefore
                // skips rows already saved, but two source rows with the same StkId in one run
                // would both be inserted.
                if (existingPartnerByLogoRef.ContainsKey(logoRefKey))
                {
                    // Skipped rows reach neither the batch nor the batch-size check because of the
                    // continue below.
                    skippedExisting++;
                    result.Skipped++;
                    continue;
                }

                // ═══ KRITIK: Kendi firma kontrolü ═══
                bool isSelfCompany = k.StkId == 595; // VALRETOR STK ID 595 = kendi firma

                Guid partnerId;

                // The own-company row adds no entities, but the batch-size check after this
                // if/else still runs for it.
                if (isSelfCompany)
                {
                    // Kendi firma — zaten MDMPartners'ta ValretorCompanyId=NULL ile var
                    _logger.LogWarning("VALRETOR STK {StkId} ({Name}) SELF COMPANY — skipping as customer, branch'a bağlanıyor",
                        k.StkId, k.Name);
                    partnerId = selfCompanyId.Value;
                    // Customer olarak eklenmiyor — mevcut firma kullanılıyor
                }
                else
                {
                    // ═══ MÜŞTERİ ═══
                    // 1. VALRETOR firması olarak ekle (ValretorCompanyId ile)
                    var partner = new BusinessPartner
                    {
                        Id = Guid.NewGuid(),
                        PartnerType = "OTHER", // BPR'de ValretorMasterRef üzerinden müşteri olarak bilinecek, Partner tablosunda OTHER tipinde
                        Name = k.Name ?? "İsimsiz",
                        ShortName = k.Name?.Length <= 50 ? k.Name : k.Name?.Substring(0, 47) + "...",
                        TaxNo = k.TaxNo,
                        TaxOffice = k.TaxOffice,
                        Country = "TR",
                        IsActive = !k.Closed,
                        LogoRef = logoRefKey,
                        ValretorCompanyId = k.StkId, // MÜŞTERİ: VALRETOR STK ID bağlı
                        CreatedAt = DateTime.UtcNow
                    };

                    // ═══ CITY MATCHING ═══
                    var matchedCityId = MatchCity(k.Name, k.TaxOffice, k.District, k.City, k.Region, cityByName);
                    // The matched id only decides which counter and which AddedInfos text the row
                    // gets. Every customer row adds exactly one info message.
                    if (matchedCityId != null)
                    {
                        nameMatches++;
                        result.AddedInfos.Add($"{k.Name}: Customer → MDMCities match (nameMatch)");
                    }
                    else
                    {
                        noMatch++;
                        result.AddedInfos.Add($"{k.Name}: Customer → no city match (name+TaxOffice)");
                    }

                    // 2. Batch'e ekle
                    batch.Add(partner);
                    // Counted when queued, not when saved, so a DryRun or a later failed save
                    // still reports these rows as inserted.
                    inserted++;
                    result.Inserted++;

                    // ═══ 3. Branch oluştur ═══
                    // Invariants:
                    //  - Branch.AssignedPartnerId == BPR.PartnerId
                    //  - BPR.BranchIds contains Branch.id
                    var branch = new BusinessPartnerBranch
                    {
                        Id = Guid.NewGuid(),
                        Code = $"VALRETOR-BRANCH-{k.StkId}",
                        Name = k.Name ?? "İsimsiz",
                        IsMainBranch = true,
                        IsActive = !k.Closed,
                        AssignedPartnerId = partner.Id, // KRİTİK: Bu branch ↔ customer bağlantısı
                        BranchType = "MAIN",
                        CreatedAt = DateTime.UtcNow,
                        Partner = partner,
                    };

                    // Three states: true gives "Passive", false gives "Active", and a NULL
                    // STK_PASSIVE gives "Unknown".
                    var valretorStatus = k.StkPassive == true ? "Passive" : k.StkPassive == false ? "Active" : "Unknown";

                    // These three fixed maps are rebuilt for every customer row. Each map has its
                    // own numbering, so "Customer" is 1 in the unified map and 7 in the movement
                    // map.
                    var unifiedGroupMap = new Dictionary<string, int>
                    {
                        ["Customer"] = 1, ["Agency"] = 2, ["Shipping"] = 3,
                        ["TonofiyatFirma"] = 4, ["Supplier"] = 5, ["TariffCustomer"] = 6,
                        ["CustomerBranch"] = 7, ["AgentBranch"] = 8, ["StaffClass"] = 9,
                    };
                    var movementGroupMap = new Dictionary<string, int>
                    {
                        ["CyriviaCustomer"] = 1, ["LimanBaskanligi"] = 2, ["Siga"] = 3,
                        ["Gumruk"] = 4, ["Agency"] = 5, ["Isletme"] = 6,
                        ["Customer"] = 7, ["Shipping"] = 8, ["IskeleOperatoru"] = 9, ["FreeZone"] = 10,
                    };
                    var roroGroupMap = new Dictionary<string, int>
                    {
                        ["Customer"] = 1, ["Agency"] = 2,
                        ["Shipping"] = 3, ["Siga"] = 4, ["Tariff"] = 5,
                    };

                    // An asset group string maps to an id only on an exact, case-sensitive key
                    // match. For example "Customer" gives 1, but "customer" or an unknown value
                    // gives null. The raw strings are still kept in ValretorAssetGroupsRaw.
                    int? unifiedGroupId = k.AssetGroup != null && unifiedGroupMap.TryGetValue(k.AssetGroup, out var ugi) ? ugi : null;
                    int? movementGroupId = k.AssetGroup2 != null && movementGroupMap.TryGetValue(k.AssetGroup2, out var mgi) ? mgi : null;
                    int? roroGroupId = k.AssetGroup3 != null && roroGroupMap.TryGetValue(k.AssetGroup3, out var rgi) ? rgi : null;

                    // Since the source query keeps only STK_CLOSED = 0 rows, Closed is false here,
                    // which makes EndDate null and every active flag true. STK_RISKLIMIT fills
                    // both CyriviaCreditLimit and ValretorRiskLimit. The raw JSON is null only
                    // when all three groups are null. For example, only AssetGroup "Customer"
                    // gives
                    // {"unifiedServices":"Customer","movementGroups":null,"roroAssetGroups":null}.
                    var bpr = new BusinessPartnerRelationship
                    {
                        Id = Guid.NewGuid(),
                        PartnerId = partner.Id,
                        RelationTypes = new[] { "Customer" },
                        StartDate = k.StartDate,
                        EndDate = k.Closed ? DateTime.UtcNow.AddDays(-1) : (DateTime?)null,
                        CyriviaCreditLimit = k.CyriviaRiskLimit.HasValue ? (decimal)k.CyriviaRiskLimit.Value : (decimal?)null,
                        BranchIds = new[] { branch.Id }, // Branch'i BPR'e bağla
                        ValretorRiskLimit = k.CyriviaRiskLimit,
                        ValretorMasterRef = k.ValretorRef,
                        ValretorStatus = valretorStatus,
                        ValretorIsActive = !k.Closed,
                        ValretorIsDeleted = false,
                        ValretorAssetGroupsRaw = k.AssetGroup != null || k.AssetGroup2 != null || k.AssetGroup3 != null
                            ? System.Text.Json.JsonSerializer.Serialize(new
                            {
                                unifiedServices = k.AssetGroup,
                                movementGroups = k.AssetGroup2,
                                roroAssetGroups = k.AssetGroup3
                            })
                            : null,
                        ValretorUnifiedGroupId = unifiedGroupId,
                        ValretorMovementGroupId = movementGroupId,
                        ValretorRoroGroupId = roroGroupId,
                        IsActive = !k.Closed,
                        IsReady = false, // Schedule engine: Manual update için
                        IsValretorDataMigrated = true,
                        ValretorMigrationDate = DateTime.UtcNow,
                        CreatedAt = DateTime.UtcNow
                    };

                    // All three entities join the same context, so they are inserted by the same
                    // SaveChangesAsync call. The branch's Partner navigation lets EF Core insert
                    // the partner before the branch.
                    context.MDMBusinessPartners.Add(partner);
                    context.MDMBranches.Add(branch);
                    context.MDMBusinessPartnerCompanies.Add(bpr);

                    branchCached++;
                    // Logged at Information for every customer, so a large run writes one line per
                    // created branch.
                    _logger.LogInformation("Branch created: Code={Code}, PartnerId={PartnerId}, BranchIds=[{BranchId}]",
                        branch.Code, partner.Id, string.Join(",", bpr.BranchIds));
                }

                // Batch boyutuna ulaştıysa save
                if (batch.Count >= batchSize)
                {
                    // A null options object counts as a real run. In a DryRun, the Clear below
                    // throws away the tracked entities, so nothing is written.
                    if (options?.DryRun != true)
                        await context.SaveChangesAsync(ct);
                    // Clearing and then replacing the context keeps the change tracker from
                    // growing across the whole run. The next batch starts with no tracked
                    // entities.
                    context.ChangeTracker.Clear(); // Detach all tracked entities
                    await context.DisposeAsync();
                    // Uses the same provider test as the first context. A connection string that
                    // starts with "Host=" or contains "PostgreSQL" selects Npgsql.
                    context = _config.GetConnectionString("DefaultConnection")!.StartsWith("Host=") || _config.GetConnectionString("DefaultConnection")!.Contains("PostgreSQL")
                        ? CreatePostgresContext()
                        : CreateSqlServerContext(); // Fresh context

                    // Reports only the partner count, which is a third of the entities actually
                    // saved.
                    _logger.LogInformation("Batch saved: {Count} entities", batch.Count);
                    // Must follow the save, because the batch count alone triggers the next save.
                    batch.Clear();
                }
            }

            // Kalan batch'i kaydet
            if (options?.DryRun != true && batch.Count > 0)
            {
                // Saves the remainder below batchSize. For example, 250 customers with size 100
                // leave 50 here, while own-company rows alone never trigger this save.
                await context.SaveChangesAsync(ct);
                context.ChangeTracker.Clear();
            }
            // Disposed whether or not the final save ran, including in a DryRun.
            await context.DisposeAsync();

            // ═══ SONUÇ ═══
            var successCount = inserted;
            _logger.LogInformation("Migration COMPLETE: inserted={Inserted}, cached_branches={CachedBranches}, skipped={Skipped}",
                successCount, branchCached, skippedExisting);

            result.CompletedAt = DateTime.UtcNow;
            // No path returns false. Every failure leaves this method as an exception instead.
            result.IsSuccess = true;
            _logger.LogInformation("City match: taxCode={TaxCode}, name={Name}, noMatch={NoMatch}", taxCodeMatches, nameMatches, noMatch);
            return result;
        }

        /// <summary>
        /// City match for VALRETOR stakeholder — ilk dolu alan ile şehir adı arasında case-insensitive eşleştirme.
        /// </summary>
        private int? MatchCity(string? customerName, string? taxOfficeName, string? district, string? region,
            string? district8Name, Dictionary<string, int> cityByName)
        {
            // The first non-null argument wins, not the first non-empty one. Any non-null name
            // means the other fields are never consulted, and an empty name "" returns null even
            // when a tax office is present.
            var content = customerName ?? taxOfficeName ?? district ?? region ?? district8Name;
            if (string.IsNullOrEmpty(content)) return null;

            // Cache-check — comparer looping
            foreach (var kvp in cityByName)
            {
                // Scans every city for each row, so lookups cost one pass over cityByName. If two
                // keys differ only in case, the first one in dictionary enumeration order wins.
                if (string.Equals(kvp.Key, content, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// A null Host falls back to "localhost" and a null Database to "PBNAV1". The connection
        /// gets a 30-second connect timeout.
        /// </summary>
        private Microsoft.Data.SqlClient.SqlConnection CreateSqlServerConnection(ValretorConnectionSettings settings)
        {
            // Integrated security signs in with the identity of the running process. No user name
            // or password from the settings is used.
            var connStr = new SqlConnectionStringBuilder
            {
                DataSource = settings.Host ?? "localhost",
                InitialCatalog = settings.Database ?? "PBNAV1",
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                ConnectTimeout = 30
            }.ConnectionString;

            var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr);
            // The connection is opened synchronously before the async query. The caller owns it,
            // and ReadValretorStakeholdersAsync disposes it.
            conn.Open();
            // Returns an already open connection, so the caller can run commands at once.
            return conn;
        }

        /// <summary>
        /// Loads every matching row into a list before returning, so the whole source table is held
        /// in memory during the migration.
        /// </summary>
        private async Task<List<ValretorCustomerBranchDto>> ReadValretorStakeholdersAsync(
            ValretorConnectionSettings settings, CancellationToken ct)
        {
            var result = new List<ValretorCustomerBranchDto>();
            using (var conn = CreateSqlServerConnection(settings))
            {
                // STK_CLOSED = 0 excludes both nonzero and NULL values. ORDER BY STK_ID fixes the
                // processing order, and with it where the batch boundaries fall on a rerun.
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                    SELECT STK_ID, STK_REF, STK_NAME, STK_TAXNR, STK_TAXOFFICE,
                           STK_STARTDATE, STK_CLOSED,
                           STK_RISKLIMIT, STK_RISK, STK_DEADLINE,
                           STK_PASSIVE, STK_UOF, STK_BIRTHDATE,
                           STK_ASSETGROUP1, STK_ASSETGROUP2, STK_ASSETGROUP3,
                           STK_CITY_ID,
                           STK_DISTRICT1_DESC, STK_DISTRICT2_DESC, STK_DISTRICT3_DESC,
                           STK_DISTRICT4_DESC, STK_DISTRICT5_DESC, STK_DISTRICT6_DESC,
                           STK_DISTRICT7_DESC, STK_DISTRICT8_DESC
                    FROM STAKHOLDER
                    WHERE STK_CLOSED = 0
                    ORDER BY STK_ID", conn);

                // The cast casts below unbox column values, so they need the exact CLR types: int
                // for STK_ID and decimal for the risk columns. Any other type throws
                // InvalidCastException.
                using var reader = await cmd.ExecuteReaderAsync(ct);
                // The token is passed to each read, so cancellation can stop the source read
                // between rows.
                while (await reader.ReadAsync(ct))
                {
                    // Each column is checked with IsDBNull before its cast. A null STK_ID becomes
                    // 0, which then produces the key "VALRETOR-STK-0".
                    result.Add(new ValretorCustomerBranchDto
                    {
                        StkId = reader.IsDBNull(0) ? 0 : (int)reader["STK_ID"],
                        ValretorRef = reader.IsDBNull(1) ? null : reader["STK_REF"]?.ToString(),
                        Name = reader.IsDBNull(2) ? null : reader["STK_NAME"]?.ToString(),
                        TaxNo = reader.IsDBNull(3) ? null : reader["STK_TAXNR"]?.ToString(),
                        TaxOffice = reader.IsDBNull(4) ? null : reader["STK_TAXOFFICE"]?.ToString(),
                        StartDate = reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                        Closed = reader.IsDBNull(6) ? false : Convert.ToBoolean(reader["STK_CLOSED"]),
                        CyriviaRiskLimit = reader.IsDBNull(7) ? null : (decimal?)reader["STK_RISKLIMIT"],
                        Risk = reader.IsDBNull(8) ? null : (decimal?)reader["STK_RISK"],
                        DeadlineDays = reader.IsDBNull(9) ? null : (int?)reader["STK_DEADLINE"],
                        StkPassive = reader.IsDBNull(10) ? null : Convert.ToBoolean(reader["STK_PASSIVE"]),
                        StkUof = reader.IsDBNull(11) ? null : (decimal?)reader["STK_UOF"],
                        StkBirthDate = reader.IsDBNull(12) ? null : reader.GetDateTime(12),
                        AssetGroup = reader.IsDBNull(13) ? null : reader["STK_ASSETGROUP1"]?.ToString(),
                        AssetGroup2 = reader.IsDBNull(14) ? null : reader["STK_ASSETGROUP2"]?.ToString(),
                        AssetGroup3 = reader.IsDBNull(15) ? null : reader["STK_ASSETGROUP3"]?.ToString(),
                        Supply = reader.IsDBNull(16) ? null : (int?)reader["STK_CITY_ID"],
                        CityStk = reader.IsDBNull(17) ? null : reader["STK_DISTRICT1_DESC"]?.ToString(),
                        DistrictStk = reader.IsDBNull(18) ? null : reader["STK_DISTRICT2_DESC"]?.ToString(),
                        RegionStk = reader.IsDBNull(19) ? null : reader["STK_DISTRICT3_DESC"]?.ToString(),
                        Dist4Stk = reader.IsDBNull(20) ? null : reader["STK_DISTRICT4_DESC"]?.ToString(),
                        Dist5Stk = reader.IsDBNull(21) ? null : reader["STK_DISTRICT5_DESC"]?.ToString(),
                        Dist6Stk = reader.IsDBNull(22) ? null : reader["STK_DISTRICT6_DESC"]?.ToString(),
                        Dist7Stk = reader.IsDBNull(23) ? null : reader["STK_DISTRICT7_DESC"]?.ToString(),
                        Dist8Stk = reader.IsDBNull(24) ? null : reader["STK_DISTRICT8_DESC"]?.ToString()
                    });
                }
            }
            // An empty list is possible. RunMigrationAsync still checks for the own-company
            // partner afterwards and throws if it is missing.
            return result;
        }

        /// <summary>
        /// Built directly from configuration instead of injected, so RunMigrationAsync owns each
        /// context and disposes it itself.
        /// </summary>
        private CyriviaDbContext CreatePostgresContext()
        {
            var dbContextOptions = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<CyriviaDbContext>()
                .UseNpgsql(_config.GetConnectionString("DefaultConnection")!)
                .Options;
            return new CyriviaDbContext(dbContextOptions);
        }

        /// <summary>
        /// Same as CreatePostgresContext but with the SQL Server provider. This is chosen for any
        /// connection string without "Host=" at the start or "PostgreSQL" in it.
        /// </summary>
        private CyriviaDbContext CreateSqlServerContext()
        {
            var dbContextOptions = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<CyriviaDbContext>()
                .UseSqlServer(_config.GetConnectionString("DefaultConnection")!)
                .Options;
            return new CyriviaDbContext(dbContextOptions);
        }
    }
}
