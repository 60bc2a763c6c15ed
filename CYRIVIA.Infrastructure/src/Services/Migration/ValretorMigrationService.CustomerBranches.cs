/*
 * Copies customer branch rows from the legacy SQL Server table DB_CARALT_ADRES into
 * BusinessPartner records, each with two Address rows. It first deletes branches left by earlier
 * runs, then reads the matching legacy rows into memory. Next it builds a case-insensitive map
 * from legacy customer codes to parent partner Ids, using the database and the shared
 * _valretorCodeToPartnerId map. Each branch is saved on its own: the partner first, then its
 * billing and shipping addresses, which need the generated Id. Counts, warnings and up to 50 row
 * errors go into a MigrationResult, which the method returns instead of throwing, because the
 * outer catch handles every exception.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR SQL Server'dan CYRIVIA PostgreSQL'e veri göçü servisi
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Takes the legacy connection settings and migration options and reports progress per row. A
    /// row is skipped when its customer or branch number is blank, when no parent is found, or when
    /// its name or code already exists.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomerBranchesAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult
        {
            Module = "Müşteri Şubeleri",
            StartTime = DateTime.Now
        };

        try
        {
            // This runs before any deletion or read, so if it throws, the outer catch records a
            // general error and nothing has been deleted yet.
            await EnsureValretorCodeBridgeAsync(settings, ct);

            // hmrdb'deki eski şubeleri sil (çoklu çalıştırmada tekrarı engellemek için)
            await using (var cleanupCtx = await _contextFactory.CreateDbContextAsync(ct))
            {
                // Branch codes built below have the form "parent:cityNN", so a colon marks a
                // branch. ExecuteDeleteAsync commits this delete at once, outside change tracking,
                // so the rows stay deleted even if a later step fails.
                var deleted = await cleanupCtx.Set<BusinessPartner>()
                    .Where(p => p.PartnerCode.Contains(":"))
                    .ExecuteDeleteAsync(ct);
                if (deleted > 0)
                    result.Warnings.Add($"Silinen mevcut şube: {deleted}");
            }

            // VALRETOR'dan şube verilerini oku
            List<ValretorCustomerBranchDto> valretorBranches = [];

            using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // Tablo varlık kontrolü — DB_CARALT_ADRES yoksa göç atlanır (sert fail yerine zarif çıkış)
            var tableExists = await new SqlCommand(
                @"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'DB_CARALT_ADRES'",
                connection).ExecuteScalarAsync(ct);

            // COUNT(*) comes back as an int, so null or 0 means the table is missing. The run then
            // ends as a success with only a warning.
            if ((int?)tableExists is null or 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_CARALT_ADRES tablosu bulunamadı — şube göçü atlandı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // Göç edilen cari hesapların şube kayıtları
            var valretorChnoInClause = await GetValretorChnoInClauseAsync(
                settings.GetConnectionString(), options, ct);

            // When the IN-clause helper returns null, no WHERE is added and every branch row is
            // read. Sorting by ALT_CHNO and ALT_NUM makes the sequence numbers given below follow
            // ALT_NUM order within each customer.
            var query = $@"
                  SELECT ALT_CHNO, ALT_NUM, ALT_SUBE, ALT_ADI, ALT_ADRES,
                         ALT_TEL, ALT_FAX, ALT_MAIL, ALT_GSM, ALT_SEHIR, ALT_ILCE
                  FROM DB_CARALT_ADRES WITH (NOLOCK)
                  {(valretorChnoInClause != null ? $"WHERE ALT_CHNO IN ({valretorChnoInClause})" : "")}
                  ORDER BY ALT_CHNO, ALT_NUM";

            var cmd = new SqlCommand(query, connection);
            using var reader = await cmd.ExecuteReaderAsync(ct);

            while (await reader.ReadAsync(ct))
            {
                // DBNull.ToString() gives an empty string, so missing columns become "" rather
                // than null. Every later blank check relies on that.
                valretorBranches.Add(new ValretorCustomerBranchDto
                {
                    ALT_CHNO = reader["ALT_CHNO"]?.ToString()?.Trim() ?? "",
                    ALT_NUM = reader["ALT_NUM"]?.ToString()?.Trim() ?? "",
                    ALT_SUBE = reader["ALT_SUBE"]?.ToString()?.Trim() ?? "",
                    ALT_ADI = reader["ALT_ADI"]?.ToString()?.Trim() ?? "",
                    ALT_ADRES = reader["ALT_ADRES"]?.ToString()?.Trim() ?? "",
                    ALT_TEL = reader["ALT_TEL"]?.ToString()?.Trim() ?? "",
                    ALT_FAX = reader["ALT_FAX"]?.ToString()?.Trim() ?? "",
                    ALT_MAIL = reader["ALT_MAIL"]?.ToString()?.Trim() ?? "",
                    ALT_GSM = reader["ALT_GSM"]?.ToString()?.Trim() ?? "",
                    ALT_SEHIR = reader["ALT_SEHIR"]?.ToString()?.Trim() ?? "",
                    ALT_ILCE = reader["ALT_ILCE"]?.ToString()?.Trim() ?? ""
                });
            }

            // All rows are already buffered in valretorBranches, so the reader is closed before
            // any PostgreSQL work starts.
            await reader.CloseAsync();

            result.TotalRecords = valretorBranches.Count;

            // An empty source table, or a filter that matches nothing, is treated as success with
            // a warning.
            if (result.TotalRecords == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("DB_CARALT_ADRES tablosunda kayıt bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            result.Warnings.Add($"VALRETOR'dan {result.TotalRecords} şube kaydı okundu.");

            // CYRIVIA'den parent BusinessPartner'lar ve lookup tablolar
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Göç edilen müşterilerin VALRETOR kodu → Id eşlemesi — önce DB'deki şube olmayan
            // kayıtlar okunur, ardından mevcut eşleme üzerine eklenir.
            var map = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode })
                .ToListAsync(ct);

            // Up to three keys are added per non-branch partner: the trimmed code, its normalized
            // form and a hyphen-to-dot variant (for example "120-01285.50" gives "120.01285.50").
            // TryAdd keeps the first Id when two partners produce the same key.
            var partnerByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in map)
            {
                // Standart kod (ör. "120-01285.50")
                var standard = r.PartnerCode.Trim();
                partnerByCode.TryAdd(standard, r.Id);

                // Normalize edilmiş kod
                var noDot = NormalizeValretorCode(standard);
                if (noDot != standard)
                    partnerByCode.TryAdd(noDot, r.Id);

                // Eski numaralandırma "120.01285" geldiyse nokta ile dene
                var dotVariant = standard.Replace("-", ".");
                if (dotVariant != standard && dotVariant != noDot)
                    partnerByCode.TryAdd(dotVariant, r.Id);
            }

            // Migrator'ın zaten eşlediklerini ekle (aynı anahtar varsa üzerine yazılır)
            foreach (var kv in _valretorCodeToPartnerId)
                partnerByCode[kv.Key] = kv.Value;

            // Şehir lookup
            var cityMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Cities are loaded once and feed both the name-to-Id map and the name-to-plate-code
            // map.
            var cities = await context.Set<City>().AsNoTracking().ToListAsync(ct);
            foreach (var c in cities)
                cityMap.TryAdd(c.CityName.Trim(), c.Id);

            // City code lookup: şehir adı → plaka kodu ("ANKARA" → "06")
            var cityCodeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Cities without a CityCode are left out of this map, so ResolveCityCode can return an
            // empty result, and the fallback below then applies.
            foreach (var c in cities)
                if (!string.IsNullOrWhiteSpace(c.CityCode))
                    cityCodeMap.TryAdd(c.CityName.Trim().ToUpper(), c.CityCode.Trim());

            // Ülke: veritabanındaki Türkiye, yoksa ayarlardaki varsayılan
            var defaultCountryId = await context.Set<Country>()
                .Where(c => c.CountryCode == "TR")
                .Select(c => c.Id)
                .FirstOrDefaultAsync(ct);

            // FirstOrDefaultAsync returns 0 when no country has code "TR", and the configured
            // default country is used instead.
            if (defaultCountryId == 0)
                defaultCountryId = options.DefaultCountryId;

            // Default şehir ID
            var defaultCityId = cityMap.Values.FirstOrDefault();
            // This takes whichever city Id the dictionary yields first. options.DefaultCityId is
            // used only when the City table is empty.
            if (defaultCityId == 0)
                defaultCityId = options.DefaultCityId;

            // CustomerCode = VALRETOR kodu + arttırımlı seçimle numara (ör. 120-01285.50:0601, 120-01285.50:0602, ...)
            var branchCounterPerClient = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts only rows that were inserted, so ProcessedRecords in progress reports can
            // stay below TotalRecords when rows are skipped or fail.
            int processed = 0;

            foreach (var branch in valretorBranches)
            {
                try
                {
                    // Parent müşteriyi bul — "120-NNNNN.SUB" (standart) veya "120.NNNNN" (eski) ile ara
                    if (string.IsNullOrWhiteSpace(branch.ALT_CHNO) || string.IsNullOrWhiteSpace(branch.ALT_NUM))
                    {
                        // Rows without a customer number or branch number count as skipped, not
                        // failed.
                        result.SkippedCount++;
                        continue;
                    }

                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Müşteri şubeleri göç ediliyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = processed,
                        CurrentItem = $"{branch.ALT_CHNO} - {branch.ALT_ADI}"
                    });

                    // Standart "120-NNNNN.SS" formatındaki kod; ham kod da denenir
                    var standardChno = NormalizeValretorCode(branch.ALT_CHNO);
                    var bridgedChno = branch.ALT_CHNO.Trim();

                    // The normalized code is tried first, then the raw trimmed code. If neither
                    // matches a partner, the row is skipped.
                    if (!partnerByCode.TryGetValue(standardChno, out var parentId) &&
                        !partnerByCode.TryGetValue(bridgedChno, out parentId))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // CustomerCode = KODU:plaka + sıra no — sıralı + deterministik
                    var cityCode = ResolveCityCode(branch.ALT_SEHIR, cityCodeMap);
                    // When no plate code is found, the segment after the first dot of the
                    // normalized code is used: "120-01285.50" gives "50". A code with no dot gives
                    // "00".
                    if (string.IsNullOrEmpty(cityCode))
                    {
                        var parts = standardChno.Split('.');
                        cityCode = parts.Length >= 2 ? parts[1] : "00";
                    }
                    // The counter is kept per customer and city. For example, two ANKARA branches
                    // (plate "06") of "120-01285.50" become "120-01285.50:0601" and
                    // "120-01285.50:0602". The counter goes up before the duplicate checks below,
                    // so a skipped row still uses up a number.
                    var plateKey = $"{standardChno}:{cityCode}";
                    if (!branchCounterPerClient.TryGetValue(plateKey, out var plateSeq))
                        plateSeq = 0;

                    plateSeq++;
                    branchCounterPerClient[plateKey] = plateSeq;
                    var customerCode = $"{standardChno}:{cityCode}{plateSeq:D2}";
                    // The code is cut to 50 characters.
                    if (customerCode.Length > 50) customerCode = customerCode[..50];

                    // Aynı parent altında aynı unvanda şube varsa atla
                    var branchName = !string.IsNullOrWhiteSpace(branch.ALT_ADI)
                        ? branch.ALT_ADI.Trim()
                        : $"Şube {branch.ALT_NUM}";

                    // This queries the database once per row, looking for an existing child of the
                    // same parent with exactly the same name. If one exists, its Id is mapped
                    // under the new code and the row counts as skipped.
                    var existing = await context.Set<BusinessPartner>()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p => p.ParentCustomerId == parentId && p.CompanyName == branchName, ct);
                    if (existing != null) {
                        partnerByCode.TryAdd(customerCode, existing.Id); result.SkippedCount++; continue;
                    }
                    // Skips the row when the built code already matches a key, whether from the
                    // parent map or from a branch inserted earlier in this run.
                    if (partnerByCode.ContainsKey(customerCode))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var branchPartner = new BusinessPartner
                    {
                        PartnerCode = customerCode,
                        PartnerType = BusinessPartnerType.Customer,
                        CustomerType = "SUBE",
                        ParentCustomerId = parentId,
                        CompanyName = branchName,
                        Phone = !string.IsNullOrWhiteSpace(branch.ALT_TEL) ? branch.ALT_TEL : null,
                        Fax = !string.IsNullOrWhiteSpace(branch.ALT_FAX) ? branch.ALT_FAX : null,
                        Email = !string.IsNullOrWhiteSpace(branch.ALT_MAIL) ? branch.ALT_MAIL : null,
                        CurrencyId = options.DefaultCurrencyId,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<BusinessPartner>().Add(branchPartner);
                    // The partner is saved by itself so the database assigns its Id before the
                    // addresses refer to it through EntityId.
                    await context.SaveChangesAsync(ct);

                    // Records the new code so that a later row producing the same code is skipped.
                    partnerByCode[customerCode] = branchPartner.Id;

                    // Adres oluştur — Fatura ve Sevkiyat
                    var address = !string.IsNullOrWhiteSpace(branch.ALT_ADRES) ? branch.ALT_ADRES : branchName;
                    // The address text falls back to the branch name when ALT_ADRES is blank, and
                    // is cut to 200 characters.
                    if (address.Length > 200) address = address[..200];

                    // Şehir Id: şehir adına göre, bulunamazsa varsayılan
                    var cityIdResolved = !string.IsNullOrWhiteSpace(branch.ALT_SEHIR)
                        ? cityMap.GetValueOrDefault(branch.ALT_SEHIR, defaultCityId)
                        : defaultCityId;

                    var district = !string.IsNullOrWhiteSpace(branch.ALT_ILCE) ? branch.ALT_ILCE : null;

                    // The billing and shipping addresses are identical apart from AddressType and
                    // their billing or shipping flag. Both are marked IsDefault.
                    context.Set<Address>().Add(new Address
                    {
                        AddressType = "FATURA",
                        IsBillingAddress = true,
                        EntityType = "BusinessPartner",
                        EntityId = branchPartner.Id,
                        AddressLine1 = address,
                        AddressLine2 = district,
                        CityId = cityIdResolved,
                        CountryId = defaultCountryId,
                        IsDefault = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });

                    context.Set<Address>().Add(new Address
                    {
                        AddressType = "SEVKIYAT",
                        IsShippingAddress = true,
                        EntityType = "BusinessPartner",
                        EntityId = branchPartner.Id,
                        AddressLine1 = address,
                        AddressLine2 = district,
                        CityId = cityIdResolved,
                        CountryId = defaultCountryId,
                        IsDefault = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    });

                    // The partner from the first save stays committed even if this save fails. The
                    // catch below then clears only the unsaved addresses.
                    await context.SaveChangesAsync(ct);

                    result.SuccessCount++;
                    processed++;

                    // This adds a report after every 100th insert, on top of the report sent at
                    // the start of each row.
                    if (processed % 100 == 0)
                    {
                        progress?.Report(new MigrationProgress
                        {
                            Module = result.Module,
                            CurrentOperation = "Müşteri şubeleri göç ediliyor",
                            TotalRecords = result.TotalRecords,
                            ProcessedRecords = processed,
                            CurrentItem = $"{branch.ALT_CHNO} - {branch.ALT_ADI}"
                        });
                    }
                }
                catch (Exception ex)
                {
                    result.FailedCount++;
                    // Clearing the tracker drops the failed row's unsaved entities, so the next
                    // SaveChangesAsync does not try them again. FailedCount keeps rising after the
                    // error list stops growing at 50.
                    context.ChangeTracker.Clear();
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Şube {branch.ALT_CHNO}-S{branch.ALT_NUM}: {ex.Message}");

                    // Rethrowing sends the error to the outer catch, which marks the run failed.
                    // Rows saved before the error remain in the database.
                    if (!options.SkipErrors)
                        throw;
                }
            }

            // With SkipErrors enabled, the run reports success even when some rows failed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // Every path that does not return early sets the end time here, including the
        // general-error path.
        result.EndTime = DateTime.Now;
        return result;
    }
}
