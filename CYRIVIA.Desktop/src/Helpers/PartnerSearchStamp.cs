/*
 * Fills two search-only fields in place on each given business partner: SearchLocation, built as
 * "district / city" from its address, and SearchParentName, the parent company's name. One query
 * fetches every non-deleted partner address, with default addresses first and then shipping
 * addresses. Parent names come from parentNameOverride when it is non-blank, and otherwise from a
 * second query keyed by parent id. Any exception is swallowed, so partners keep whatever values
 * they had.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Is Ortagi listelerinde arama metninin taranabilmesi icin her satira iki alan yazar:
/// varsayilan/sevk adresinden SearchLocation (Ilce / Il) ve ust cariden SearchParentName.
/// Hata olursa sessizce gecilir; liste bu alanlar olmadan calismaya devam eder.
/// </summary>
public static class PartnerSearchStamp
{
    public static async Task StampAsync(CyriviaDbContext context, IReadOnlyCollection<BusinessPartner> partners,
        string? parentNameOverride = null, CancellationToken ct = default)
    {
        // Returns without touching the database when the context or list is null, or when the list
        // is empty.
        if (context is null || partners is null || partners.Count == 0) return;
        try
        {
            var ids = partners.Select(p => p.Id).Distinct().ToList();
            var adreslerDuz = await context.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner" && ids.Contains(a.EntityId) && !a.IsDeleted)
                .OrderByDescending(a => a.IsDefault)
                .ThenByDescending(a => a.IsShippingAddress)
                .Select(a => new
                {
                    a.EntityId,
                    Ilce = a.District != null ? a.District.DistrictName : null,
                    Il = a.City != null ? a.City.CityName : null
                })
                .AsNoTracking()
                .ToListAsync(ct);
            var konum = new Dictionary<int, string>();
            foreach (var a in adreslerDuz)
            {
                // Skips a partner that already has a location from a higher-priority address. A
                // row with no district or city name adds nothing, so a later address can still
                // fill the slot: a default address with no names followed by a shipping address
                // with district D and city C gives "D / C", and a city alone gives just "C".
                if (konum.ContainsKey(a.EntityId)) continue;
                var parcalar = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(a.Ilce)) parcalar.Add(a.Ilce);
                if (!string.IsNullOrWhiteSpace(a.Il)) parcalar.Add(a.Il);
                if (parcalar.Count > 0) konum[a.EntityId] = string.Join(" / ", parcalar);
            }

            var anaIsimleri = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(parentNameOverride))
            {
                // Only partners whose ParentCustomer navigation is null are looked up, so a
                // partner with a loaded ParentCustomer gets no SearchParentName from this method.
                var anaIds = partners.Where(p => p.ParentCustomerId.HasValue && p.ParentCustomer is null)
                    .Select(p => p.ParentCustomerId!.Value).Distinct().ToList();
                if (anaIds.Count > 0)
                    anaIsimleri = await context.Set<BusinessPartner>()
                        .Where(p => anaIds.Contains(p.Id))
                        .Select(p => new { p.Id, p.CompanyName })
                        .AsNoTracking()
                        .ToDictionaryAsync(x => x.Id, x => x.CompanyName, ct);
            }

            foreach (var p in partners)
            {
                if (konum.TryGetValue(p.Id, out var konumMetni))
                    p.SearchLocation = konumMetni;
                // With an override, every partner that has a ParentCustomerId gets the override.
                // Without one, only partners whose parent id was found get a name, so the
                // dictionary indexer below cannot throw.
                if (p.ParentCustomerId.HasValue &&
                    (!string.IsNullOrWhiteSpace(parentNameOverride)
                        ? true : anaIsimleri.TryGetValue(p.ParentCustomerId.Value, out _)))
                    p.SearchParentName = string.IsNullOrWhiteSpace(parentNameOverride)
                        ? anaIsimleri[p.ParentCustomerId.Value] : parentNameOverride;
            }
        }
        catch (Exception)
        {
            // Salt okunur arama alanlari icin hata yutulur; liste bu alanlar olmadan kalir.
        }
    }
}
