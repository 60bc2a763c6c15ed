/*
 * Pulls Turkish provinces and their districts from a configured JSON web service and merges them
 * into the database through Entity Framework Core. SyncFromOnlineAsync opens its own context and
 * loads every City with its Districts. It then fetches and deserialises the province list into the
 * private Turkey* classes. From that list it adds missing cities, fills empty fields of existing
 * ones and adds missing districts. District postal codes come from GeneratePostalCode, which looks
 * in a fixed table and otherwise builds a code from the city's plate code.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Each call to SyncFromOnlineAsync creates and disposes its own DbContext from the factory, so the
/// service keeps no tracked entities between calls.
/// </summary>
public class CityDistrictService : ICityDistrictService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Created once per service instance; its 30-second timeout limits the fetch in
    /// SyncFromOnlineAsync.
    /// </summary>
    private readonly HttpClient _httpClient;
    // İl/ilçe servisinin adresi ayardan okunur (appsettings.json "TurkiyeApi:ProvincesUrl").
    public const string ApiUrlAyari = "TurkiyeApi:ProvincesUrl";
    /// <summary>
    /// Read once in the constructor from the setting named by ApiUrlAyari; it is null when the
    /// setting is missing.
    /// </summary>
    private readonly string? ApiUrl;

    public CityDistrictService(IDbContextFactory<CyriviaDbContext> contextFactory, IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _contextFactory = contextFactory;
        ApiUrl = configuration[ApiUrlAyari];
        _httpClient = httpClientFactory.CreateClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Returns the number of cities added or filled and the number of districts added. A country
    /// coded "TR" must exist and the fetch must yield a non-empty list, otherwise it returns (0, 0)
    /// without writing anything. cityAdded also counts existing cities whose empty fields get
    /// filled.
    /// </summary>
    public async Task<(int yeniIl, int yeniIlce)> SyncFromOnlineAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // All cities are loaded with their Districts up front, so each lookup below runs in memory
        // against tracked entities. Changes to those entities are written by the later
        // SaveChangesAsync calls.
        var allCities = await context.Set<City>()
            .Include(c => c.Districts)
            .ToListAsync(ct);

        // New cities need this country's Id; without it nothing is synced.
        var turkey = await context.Set<Country>().FirstOrDefaultAsync(c => c.CountryCode == "TR", ct);
        if (turkey == null) return (0, 0);

        List<TurkeyApiProvince>? provinces = null;
        // Any network, timeout, cancellation or JSON error is swallowed here, which leaves
        // provinces null so the method returns (0, 0).
        try
        {
            var json = await _httpClient.GetStringAsync(ApiUrl, ct);
            // Case-insensitive matching lets camelCase JSON names bind to the PascalCase
            // properties below. The list is read from the Data property of the wrapper.
            var response = JsonSerializer.Deserialize<TurkeyApiResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            provinces = response?.Data;
        }
        catch { }

        if (provinces == null || provinces.Count == 0) return (0, 0);

        int cityAdded = 0, districtAdded = 0;

        foreach (var province in provinces)
        {
            // Only ids 1 to 81 that have a name are used, because the id becomes the two-digit
            // city code.
            if (province.Id < 1 || province.Id > 81 || string.IsNullOrEmpty(province.Name)) continue;

            // "D2" pads to two digits, e.g. Id 6 becomes "06", which matches CityCode and the key
            // prefix used in KnownPostalCodes.
            var plateCode = province.Id.ToString("D2");
            var existing = allCities.FirstOrDefault(c => c.CityCode == plateCode);

            if (existing == null)
            {
                // Yeni şehir ekle
                var city = new City
                {
                    CountryId = turkey.Id,
                    CityCode = plateCode,
                    CityName = province.Name,
                    Population = province.Population,
                    Area = province.Area,
                    Altitude = province.Altitude,
                    PhoneAreaCode = province.AreaCode?.FirstOrDefault().ToString(),
                    IsCoastal = province.IsCoastal ?? false,
                    IsMetropolitan = province.IsMetropolitan ?? false,
                    Region = province.Region?.Tr,
                    Latitude = province.Coordinates?.Latitude,
                    Longitude = province.Coordinates?.Longitude,
                    GoogleMapsUrl = province.Maps?.GoogleMaps,
                    OpenStreetMapUrl = province.Maps?.OpenStreetMap,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                };
                // Saved at once so the database assigns city.Id before new districts below use it
                // as CityId. Setting existing to the new city lets the district step treat new and
                // old cities alike.
                context.Set<City>().Add(city);
                await context.SaveChangesAsync(ct);
                existing = city;
                cityAdded++;
            }
            else
            {
                // Mevcut şehrin boş alanlarını doldur
                if (!existing.Population.HasValue && province.Population > 0)
                {
                    // Reached only when the stored Population has no value and the service reports
                    // a positive one; a null population fails that comparison. Every listed field
                    // is then overwritten, even with nulls from the service.
                    existing.Population = province.Population;
                    existing.Area = province.Area;
                    existing.Altitude = province.Altitude;
                    existing.PhoneAreaCode = province.AreaCode?.FirstOrDefault().ToString();
                    existing.IsCoastal = province.IsCoastal ?? false;
                    existing.IsMetropolitan = province.IsMetropolitan ?? false;
                    existing.Region = province.Region?.Tr;
                    existing.Latitude = province.Coordinates?.Latitude;
                    existing.Longitude = province.Coordinates?.Longitude;
                    existing.GoogleMapsUrl = province.Maps?.GoogleMaps;
                    existing.OpenStreetMapUrl = province.Maps?.OpenStreetMap;
                    existing.ModifiedDate = DateTime.UtcNow;
                    cityAdded++;
                }
            }

            // İlçeler
            if (province.Districts == null) continue;

            // Names are trimmed and upper-cased invariantly, so " Çankaya" and "ÇANKAYA" count as
            // the same district.
            var existingDistrictNames = existing.Districts
                .Select(d => d.DistrictName.Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var dist in province.Districts)
            {
                if (string.IsNullOrEmpty(dist.Name)) continue;

                var distName = dist.Name.Trim();
                var distUpper = distName.ToUpperInvariant();

                // For a district that already exists, only a missing postal code is filled in.
                // Nothing else changes and districtAdded is not incremented.
                if (existingDistrictNames.Contains(distUpper))
                {
                    // Mevcut ilçeye posta kodu ekle (eksikse)
                    var existingDist = existing.Districts.FirstOrDefault(d =>
                        d.DistrictName.Trim().Equals(distName, StringComparison.OrdinalIgnoreCase));
                    if (existingDist != null && string.IsNullOrEmpty(existingDist.PostalCode))
                    {
                        existingDist.PostalCode = GeneratePostalCode(plateCode, distName);
                        existingDist.ModifiedDate = DateTime.UtcNow;
                    }
                    continue;
                }

                // Yeni ilçe ekle
                context.Set<District>().Add(new District
                {
                    CityId = existing.Id,
                    DistrictName = distName,
                    PostalCode = GeneratePostalCode(plateCode, distName),
                    Population = dist.Population,
                    Area = dist.Area,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
                districtAdded++;
            }

            // Pending inserts are flushed after a province only when the running district total is
            // an exact multiple of 100, e.g. 200. Any other total waits for the final save.
            if (districtAdded > 0 && districtAdded % 100 == 0)
                await context.SaveChangesAsync(ct);
        }

        // Writes the remaining new districts and field updates. Updates to existing cities are
        // only written here or by a batch save.
        await context.SaveChangesAsync(ct);

        // cityAdded includes filled existing cities; districtAdded counts only inserted districts.
        return (cityAdded, districtAdded);
    }

    /// <summary>
    /// Keys are "plateCode:DistrictName" and are compared ignoring case. A district not listed here
    /// gets the fallback code from GeneratePostalCode.
    /// </summary>
    private static readonly Dictionary<string, string> KnownPostalCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Ankara
        ["06:Altındağ"] = "06110", ["06:Çankaya"] = "06690", ["06:Keçiören"] = "06280", ["06:Mamak"] = "06620",
        ["06:Yenimahalle"] = "06370", ["06:Etimesgut"] = "06790", ["06:Sincan"] = "06930", ["06:Pursaklar"] = "06145",
        ["06:Gölbaşı"] = "06830", ["06:Polatlı"] = "06900", ["06:Çubuk"] = "06750", ["06:Beypazarı"] = "06730",
        ["06:Haymana"] = "06860", ["06:Kalecik"] = "06870", ["06:Kızılcahamam"] = "06890", ["06:Nallıhan"] = "06920",
        ["06:Akyurt"] = "06750", ["06:Elmadağ"] = "06780", ["06:Kazan"] = "06980", ["06:Ayaş"] = "06710",
        // İstanbul
        ["34:Kadıköy"] = "34710", ["34:Beşiktaş"] = "34340", ["34:Şişli"] = "34360", ["34:Fatih"] = "34080",
        ["34:Beyoğlu"] = "34420", ["34:Üsküdar"] = "34660", ["34:Bakırköy"] = "34140", ["34:Ataşehir"] = "34750",
        ["34:Maltepe"] = "34840", ["34:Ümraniye"] = "34760", ["34:Pendik"] = "34890", ["34:Kartal"] = "34860",
        ["34:Esenyurt"] = "34510", ["34:Başakşehir"] = "34480", ["34:Bağcılar"] = "34200", ["34:Küçükçekmece"] = "34290",
        ["34:Sarıyer"] = "34450", ["34:Bahçelievler"] = "34180", ["34:Beylikdüzü"] = "34520", ["34:Tuzla"] = "34940",
        ["34:Sultanbeyli"] = "34935", ["34:Çekmeköy"] = "34782", ["34:Sancaktepe"] = "34785", ["34:Arnavutköy"] = "34275",
        ["34:Bayrampaşa"] = "34040", ["34:Beykoz"] = "34800", ["34:Eyüpsultan"] = "34050", ["34:Gaziosmanpaşa"] = "34245",
        ["34:Güngören"] = "34160", ["34:Kağıthane"] = "34406", ["34:Sultangazi"] = "34260", ["34:Zeytinburnu"] = "34020",
        ["34:Esenler"] = "34220", ["34:Avcılar"] = "34310", ["34:Büyükçekmece"] = "34500", ["34:Çatalca"] = "34540",
        ["34:Silivri"] = "34570", ["34:Şile"] = "34980", ["34:Adalar"] = "34970",
        // İzmir
        ["35:Konak"] = "35250", ["35:Karşıyaka"] = "35060", ["35:Bornova"] = "35040", ["35:Buca"] = "35380",
        ["35:Karabağlar"] = "35130", ["35:Bayraklı"] = "35530", ["35:Çiğli"] = "35580", ["35:Gaziemir"] = "35410",
        ["35:Balçova"] = "35330", ["35:Narlıdere"] = "35320", ["35:Menemen"] = "35660", ["35:Torbalı"] = "35860",
        ["35:Kemalpaşa"] = "35730", ["35:Ödemiş"] = "35750", ["35:Bergama"] = "35700",
        // Diğer büyükşehirler
        ["16:Osmangazi"] = "16040", ["16:Nilüfer"] = "16110", ["16:Yıldırım"] = "16350", ["16:İnegöl"] = "16400",
        ["16:Gemlik"] = "16600", ["16:Mudanya"] = "16940",
        ["07:Muratpaşa"] = "07040", ["07:Kepez"] = "07060", ["07:Konyaaltı"] = "07070", ["07:Aksu"] = "07112",
        ["07:Döşemealtı"] = "07190", ["07:Alanya"] = "07400", ["07:Manavgat"] = "07600", ["07:Serik"] = "07500",
        ["27:Şahinbey"] = "27060", ["27:Şehitkamil"] = "27090",
        ["42:Selçuklu"] = "42060", ["42:Meram"] = "42040", ["42:Karatay"] = "42020",
        ["01:Seyhan"] = "01060", ["01:Çukurova"] = "01330", ["01:Yüreğir"] = "01220", ["01:Sarıçam"] = "01321",
        ["38:Kocasinan"] = "38040", ["38:Melikgazi"] = "38030", ["38:Talas"] = "38280",
        ["33:Akdeniz"] = "33070", ["33:Mezitli"] = "33330", ["33:Toroslar"] = "33220", ["33:Yenişehir"] = "33130",
    };

    private static string GeneratePostalCode(string plateCode, string districtName)
    {
        // The key is built the same way as the table keys, e.g. "06" and " Çankaya " give
        // "06:Çankaya".
        var key = plateCode + ":" + districtName.Trim();
        if (KnownPostalCodes.TryGetValue(key, out var known)) return known;
        // The fallback is the plate code plus "000", e.g. "42" becomes "42000". PadLeft only
        // changes codes shorter than two characters, and the D2 format never produces one here.
        return plateCode.PadLeft(2, '0') + "000";
    }

    /// <summary>
    /// Shapes used only to deserialise the service's JSON; the province list comes from Data.
    /// </summary>
    private class TurkeyApiResponse { public string? Status { get; set; } public List<TurkeyApiProvince>? Data { get; set; } }
    private class TurkeyApiProvince
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int? Population { get; set; }
        public int? Area { get; set; }
        public int? Altitude { get; set; }
        /// <summary>
        /// Only the first entry is stored, as text, in PhoneAreaCode.
        /// </summary>
        public List<int>? AreaCode { get; set; }
        public bool? IsCoastal { get; set; }
        public bool? IsMetropolitan { get; set; }
        public TurkeyApiRegion? Region { get; set; }
        public TurkeyApiCoordinates? Coordinates { get; set; }
        public TurkeyApiMaps? Maps { get; set; }
        public List<TurkeyApiDistrict>? Districts { get; set; }
    }
    /// <summary>
    /// Districts are matched to stored rows by trimmed name, not by this Id.
    /// </summary>
    private class TurkeyApiDistrict { public int Id { get; set; } public string? Name { get; set; } public int? Population { get; set; } public int? Area { get; set; } }
    /// <summary>
    /// Only the Tr name is copied into City.Region.
    /// </summary>
    private class TurkeyApiRegion { public string? En { get; set; } public string? Tr { get; set; } }
    private class TurkeyApiCoordinates { public decimal? Latitude { get; set; } public decimal? Longitude { get; set; } }
    private class TurkeyApiMaps { public string? GoogleMaps { get; set; } public string? OpenStreetMap { get; set; } }
}
