/*
 * Copies customer branch records from an external SQL Server table into the BusinessPartners set
 * as child partners of existing top-level customers, then gives each new branch one default
 * shipping address. The method reads lookup data and every source row first, then writes in two
 * passes: branches are saved in batches so their keys exist, and only then are the addresses built
 * that point at those keys. Text from the source is trimmed and empty values become null or a
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    private async Task SeedCustomerBranchesAsync()
    {
        // Any partner that already has a parent counts as proof that the branches were seeded, so
        // a later run skips everything, even if an earlier run stopped partway.
        if (await _context.BusinessPartners.AnyAsync(bp => bp.ParentCustomerId != null))
        {
            Console.WriteLine("[SEEDER] Customer branches already seeded, skipping...");
            return;
        }

        Console.WriteLine("[SEEDER] Seeding customer branches from VALRETOR2013 DB_CARALT_ADRES...");

        var country = await _context.Countries.FirstOrDefaultAsync(c => c.CountryCode == "TR");
        var defaultCity = await _context.Cities.FirstOrDefaultAsync(c => c.CityName == "Ankara");
        var currency = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
        // All three lookups are needed later: the country and currency go on every record, and the
        // city is the fallback for addresses whose city text has no match.
        if (country == null || defaultCity == null || currency == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Required lookup data not found, skipping branch seeding");
            return;
        }

        // Only top-level partners with a code can be parents. ToDictionaryAsync throws if two of
        // them share a PartnerCode.
        var parentCustomers = await _context.BusinessPartners
            .Where(bp => bp.ParentCustomerId == null && bp.PartnerCode != null)
            .ToDictionaryAsync(bp => bp.PartnerCode, bp => new { bp.Id, bp.CompanyName });

        var cities = await _context.Cities.ToListAsync();
        var cityLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var city in cities)
        {
            // Keys are trimmed and upper-cased to match how branch city text is normalised below.
            // TryAdd keeps the first id when two cities share a name.
            cityLookup.TryAdd(city.CityName.Trim().ToUpper(), city.Id);
        }

        var districts = await _context.Districts.ToListAsync();
        var districtLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var district in districts)
        {
            districtLookup.TryAdd(district.DistrictName.Trim().ToUpper(), district.Id);
        }

        var countryId = country.Id;
        var currencyId = currency.Id;
        Console.WriteLine($"[SEEDER] {parentCustomers.Count} parent customers available for branch matching");

        // Every source row is buffered here, so the source connection is disposed before any save
        // to the context begins.
        var branchRows = new List<(string Chno, string Num, string Name, string Address, string Phone, string Fax, string Email, string Gsm, string City, string District)>();

        // A failure while connecting or reading ends the method before anything is added, so no
        // partial branch set is written.
        try
        {
            await using var connection = new SqlConnection("Server=localhost;Database=VALRETOR2013;Integrated Security=True;TrustServerCertificate=True");
            await connection.OpenAsync();

            await using var command = new SqlCommand(
                "SELECT ALT_CHNO, ALT_NUM, ALT_ADI, ALT_ADRES, ALT_TEL, ALT_FAX, ALT_MAIL, ALT_GSM, ALT_SEHIR, ALT_ILCE FROM DB_CARALT_ADRES WITH (NOLOCK) ORDER BY ALT_CHNO, ALT_NUM", connection);

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The `as string` cast turns DBNull into null, which then becomes an empty string,
                // so every tuple field is a non-null trimmed string.
                branchRows.Add((
                    (reader["ALT_CHNO"] as string ?? "").Trim(),
                    (reader["ALT_NUM"] as string ?? "").Trim(),
                    (reader["ALT_ADI"] as string ?? "").Trim(),
                    (reader["ALT_ADRES"] as string ?? "").Trim(),
                    (reader["ALT_TEL"] as string ?? "").Trim(),
                    (reader["ALT_FAX"] as string ?? "").Trim(),
                    (reader["ALT_MAIL"] as string ?? "").Trim(),
                    (reader["ALT_GSM"] as string ?? "").Trim(),
                    (reader["ALT_SEHIR"] as string ?? "").Trim(),
                    (reader["ALT_ILCE"] as string ?? "").Trim()));
            }

            Console.WriteLine($"[SEEDER] Read {branchRows.Count} branch records from VALRETOR2013");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SEEDER] WARNING: Could not connect to VALRETOR2013: " + ex.Message);
            Console.WriteLine("[SEEDER] Skipping branch migration from VALRETOR2013");
            return;
        }

        var createdBranches = new List<(BusinessPartner Branch, string Address, string City, string District)>();
        var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        var batchCount = 0;

        foreach (var row in branchRows)
        {
            // A row is dropped when its customer code is blank or does not match a top-level
            // partner code exactly, as the dictionary uses the default comparer.
            if (string.IsNullOrWhiteSpace(row.Chno) || !parentCustomers.ContainsKey(row.Chno))
            {
                skipped++;
                continue;
            }

            var parent = parentCustomers[row.Chno];
            // Example: Chno "120-01-0045" with Num "3" gives "01-0045-3". "ABC" has one part and
            // gives "000-ABC-3". "A-B" has two parts, so the whole code is the last part and the
            // result is "B-A-B-3".
            var codeParts = row.Chno.Split('-');
            var middlePart = codeParts.Length >= 2 ? codeParts[1] : "000";
            var lastPart = codeParts.Length >= 3 ? codeParts[^1] : row.Chno;
            var branchCode = $"{middlePart}-{lastPart}-{row.Num}";
            // A repeated code is skipped case-insensitively, and it adds to the same skipped count
            // as rows with no parent.
            if (!usedCodes.Add(branchCode))
            {
                skipped++;
                continue;
            }

            var branchName = !string.IsNullOrWhiteSpace(row.Name)
                ? row.Name
                : parent.CompanyName + " - Sube " + row.Num;

            var branch = new BusinessPartner
            {
                PartnerCode = branchCode,
                PartnerType = BusinessPartnerType.Customer,
                CompanyName = branchName,
                ParentCustomerId = parent.Id,
                Phone = !string.IsNullOrWhiteSpace(row.Phone) ? row.Phone : null,
                Fax = !string.IsNullOrWhiteSpace(row.Fax) ? row.Fax : null,
                Email = !string.IsNullOrWhiteSpace(row.Email) ? row.Email : null,
                IsRealPerson = false,
                CustomerType = "SUBE",
                CurrencyId = currencyId,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            _context.BusinessPartners.Add(branch);
            createdBranches.Add((branch, row.Address, row.City, row.District));

            batchCount++;
            // Saves every 500 branches. These saves also fill in branch.Id, which the address pass
            // below relies on.
            if (batchCount >= 500)
            {
                await _context.SaveChangesAsync();
                batchCount = 0;
            }
        }

        // Saves the leftover branches when the count is not a multiple of 500.
        if (batchCount > 0)
        {
            await _context.SaveChangesAsync();
        }

        Console.WriteLine($"[SEEDER] {createdBranches.Count} branches saved (skipped {skipped} with no parent match)");

        batchCount = 0;
        // Runs only after every branch has been saved, so each branch.Id refers to a stored row.
        foreach (var (branch, addressText, cityName, districtName) in createdBranches)
        {
            int? cityId = null;
            if (!string.IsNullOrWhiteSpace(cityName))
            {
                var cityKey = cityName.ToUpper().Trim();
                if (cityLookup.TryGetValue(cityKey, out var foundCityId))
                    cityId = foundCityId;
            }

            int? districtId = null;
            string? regionText = null;
            // District text that has no match is kept as free text in Region rather than lost.
            // DistrictId stays null in that case.
            if (!string.IsNullOrWhiteSpace(districtName))
            {
                var districtKey = districtName.ToUpper().Trim();
                if (districtLookup.TryGetValue(districtKey, out var foundDistrictId))
                    districtId = foundDistrictId;
                else
                    regionText = districtName;
            }

            // An unmatched or blank city falls back to the default city, and a blank address line
            // gets a fixed placeholder literal.
            var shippingAddress = new Address
            {
                AddressType = "SEVKIYAT",
                IsShippingAddress = true,
                EntityType = "BusinessPartner",
                EntityId = branch.Id,
                AddressLine1 = !string.IsNullOrWhiteSpace(addressText) ? addressText : "Adres bilgisi yok",
                CityId = cityId ?? defaultCity.Id,
                DistrictId = districtId,
                Region = regionText,
                CountryId = countryId,
                IsDefault = true
            };
            _context.Addresses.Add(shippingAddress);
            // BusinessPartnerId is set through the entry's property API. This only works after
            // Add, once the context tracks the address.
            _context.Entry(shippingAddress).Property("BusinessPartnerId").CurrentValue = branch.Id;

            batchCount++;
            if (batchCount >= 500)
            {
                await _context.SaveChangesAsync();
                batchCount = 0;
            }
        }

        // Saves the leftover addresses, with the same batching as the branch pass.
        if (batchCount > 0)
        {
            await _context.SaveChangesAsync();
        }

        Console.WriteLine($"[SEEDER] {createdBranches.Count} branches + addresses seeded from VALRETOR2013 DB_CARALT_ADRES");
    }
}
