/*
 * Copies customer addresses from the VALRETOR SQL Server source into the Address table, adding a
 * FATURA (billing) and a SEVKIYAT (shipping) address for each matched business partner that lacks
 * one. It calls EnsureValretorCodeBridgeAsync, pages all source customers into memory, then loads
 * lookup maps of partner codes, existing address keys and city names from the target database.
 * Each customer is matched by code; unmatched customers and partners that already have both
 * address types are skipped. Changes are saved every 500 processed customers and once at the end,
 * and any exception ends the run with one error entry.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR SQL Server'dan migration servisi.
/// VALRETOR'daki kod formatında '-' var, CYRIVIA'de '.' var - normalize ederek eşleştirir.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Adres aktarımı.
    /// VALRETOR: ADRES + CARI_TANIMLAR (CS_SEHR, CS_ADR1, CS_ADR2).
    /// BP zaten varsa ama adresi yoksa ekler.
    /// </summary>
    public async Task<MigrationResult> MigrateAddressesAsync(
        ValretorConnectionSettings settings, MigrationOptions? options = null,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        options ??= new();
        var result = new MigrationResult { Module = "Adresler", StartTime = DateTime.Now };

        try
        {
            await EnsureValretorCodeBridgeAsync(settings, ct);

            var valretorCustomers = new List<ValretorCustomerDto>();
            // Offset paging advances by the rows actually returned and stops on the first empty
            // batch, e.g. 12,000 rows arrive as 5000, 5000 and 2000.
            int offset = 0;
            while (true)
            {
                var batch = await GetValretorCustomersAsync(settings, offset, 5000, ct);
                if (batch.Count == 0) break;
                valretorCustomers.AddRange(batch);
                offset += batch.Count;
            }
            result.TotalRecords = valretorCustomers.Count;

            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Partner codes containing ':' are never matched.
            var existingPartners = await context.Set<BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))
                .Select(p => new { p.Id, p.PartnerCode })
                .AsNoTracking()
                .ToListAsync(ct);

            // Each partner is keyed by its trimmed code, its NormalizeValretorCode form and its
            // dash-to-dot form, case-insensitively; TryAdd keeps the first partner when two codes
            // produce the same key.
            var partnerDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in existingPartners)
            {
                var @norm = p.PartnerCode.Trim();
                partnerDict.TryAdd(@norm, p.Id);
                var k1 = NormalizeValretorCode(@norm);
                if (k1 != @norm) partnerDict.TryAdd(k1, p.Id);
                var k2 = @norm.Replace("-", ".");
                if (k2 != @norm && k2 != k1) partnerDict.TryAdd(k2, p.Id);
            }
            // Entries from _valretorCodeToPartnerId overwrite any key built from the table, so
            // they win over it.
            foreach (var kvp in _valretorCodeToPartnerId)
                partnerDict[kvp.Key] = kvp.Value;

            var existingAddresses = await context.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner")
                .Select(a => new { a.EntityId, a.AddressType })
                .ToListAsync(ct);
            // Keys look like "42:FATURA", so a single lookup shows whether partner 42 already has
            // that address type.
            var existingSet = new HashSet<string>(
                existingAddresses.Select(a => $"{a.EntityId}:{a.AddressType}"));

            var cityDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var cities = await context.Set<City>().AsNoTracking().ToListAsync(ct);
            foreach (var c in cities) cityDict.TryAdd(c.CityName.Trim(), c.Id);

            // FirstOrDefaultAsync yields 0 when no "TR" country row exists, which triggers the
            // fallback to options.DefaultCountryId.
            int defaultCountryId = await context.Set<Country>()
                .Where(c => c.CountryCode == "TR").Select(c => c.Id)
                .FirstOrDefaultAsync(ct);
            if (defaultCountryId == 0) defaultCountryId = options.DefaultCountryId;

            int processedCount = 0;

            foreach (var valretor in valretorCustomers)
            {
                var valretorCodeNorm = NormalizeValretorCode(valretor.CS_NUM);
                var valretorCodeOrig = valretor.CS_NUM.Trim();
                // The normalized code is tried first, then the trimmed original code.
                if (!partnerDict.TryGetValue(valretorCodeNorm, out int partnerId) &&
                    !partnerDict.TryGetValue(valretorCodeOrig, out partnerId))
                {
                    result.SkippedCount++;
                    continue;
                }

                bool hasFatura = existingSet.Contains($"{partnerId}:FATURA");
                bool hasSevkiyat = existingSet.Contains($"{partnerId}:SEVKIYAT");
                if (hasFatura && hasSevkiyat) { result.SkippedCount++; continue; }

                var sehir = valretor.CS_SEHR.Trim();
                // City names not found in the table fall back to options.DefaultCityId.
                int cityId = cityDict.GetValueOrDefault(sehir, options.DefaultCityId);

                // The first address line falls back from CS_ADR1 to the customer name, then to a
                // fixed placeholder, and is cut to 200 characters.
                var adres = valretor.CS_ADR1.Trim();
                if (string.IsNullOrWhiteSpace(adres)) adres = valretor.CS_ADI.Trim();
                if (string.IsNullOrWhiteSpace(adres)) adres = "Adres bilgisi yok";

                if (!hasFatura)
                {
                    context.Set<Address>().Add(new Address
                    {
                        AddressType = "FATURA", IsBillingAddress = true,
                        EntityType = "BusinessPartner", EntityId = partnerId,
                        AddressLine1 = adres.Length > 200 ? adres[..200] : adres,
                        AddressLine2 = !string.IsNullOrWhiteSpace(valretor.CS_ADR2) ? valretor.CS_ADR2.Trim() : null,
                        CityId = cityId, CountryId = defaultCountryId,
                        IsDefault = true, IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                    // Recording the new key makes a later customer that maps to the same partner
                    // skip this type, so two source codes mapping to one partner still yield a
                    // single billing address.
                    existingSet.Add($"{partnerId}:FATURA");
                }

                if (!hasSevkiyat)
                {
                    context.Set<Address>().Add(new Address
                    {
                        AddressType = "SEVKIYAT", IsShippingAddress = true,
                        EntityType = "BusinessPartner", EntityId = partnerId,
                        AddressLine1 = adres.Length > 200 ? adres[..200] : adres,
                        AddressLine2 = !string.IsNullOrWhiteSpace(valretor.CS_ADR2) ? valretor.CS_ADR2.Trim() : null,
                        CityId = cityId, CountryId = defaultCountryId,
                        IsDefault = true, IsActive = true, CreatedDate = DateTime.UtcNow
                    });
                    existingSet.Add($"{partnerId}:SEVKIYAT");
                }

                // SuccessCount counts customers, each of which added one or two address rows.
                result.SuccessCount++;
                processedCount++;

                // Progress is reported only at these save points, e.g. after 500, 1000 and 1500
                // customers, not after the final save.
                if (processedCount % 500 == 0)
                {
                    await context.SaveChangesAsync(ct);
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module, CurrentOperation = "Adresler oluşturuluyor",
                        TotalRecords = result.TotalRecords, ProcessedRecords = processedCount,
                        CurrentItem = valretorCodeNorm
                    });
                }
            }

            // Flushes the rows left after the last multiple of 500; batches saved earlier remain
            // in place if this save or a later step fails.
            await context.SaveChangesAsync(ct);
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // Only the exception message is kept, and the counts gathered before the failure stay
            // in the result.
            result.Errors.Add($"Genel hata: {ex.Message}");
        }
        finally { result.EndTime = DateTime.Now; }

        return result;
    }
}
