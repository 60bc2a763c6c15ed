/*
 * Finds coordinates for customer addresses and driving routes between stops, using HTTP services
 * whose URLs come from configuration. GeocodeCustomerAddressesAsync loads the selected addresses
 * and builds a search text for each with AdresMetni. It sends that text to Google geocoding when a
 * Maps key resolves, or to Nominatim when none does, then writes the rounded coordinates back in a
 * single save. ComputeRouteAsync posts the stops to Google Routes and turns the reply into
 * kilometres, minutes and points decoded by PolylineCoz. Every provider failure ends as a null
 * result, with its message left in SonSaglayiciUyarisi for the caller to read after the call.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Services;

/// <summary>
/// Adres → koordinat ve duraklar arası gerçek yol rotası.
/// Konum: Google Geocoding (anahtar <see cref="GoogleMapsAnahtari"/>'ndan), anahtar yoksa
/// OpenStreetMap Nominatim. Rota: Google Routes; alınamazsa null (çağıran kuş uçuşu hesaplar).
/// Servis adresleri ayardan okunur: Google:GeocodingUrl, Google:RoutesUrl, Nominatim:Url.
/// Adresi tanımlı olmayan sağlayıcı çağrılmaz.
/// </summary>
public class GeocodingService : IGeocodingService
{
    /// <summary>
    /// These are configuration keys, looked up through IConfiguration on every call rather than
    /// stored; a blank value stops calls to that provider.
    /// </summary>
    public const string GeocodingUrlAyari = "Google:GeocodingUrl";
    public const string RoutesUrlAyari = "Google:RoutesUrl";
    public const string NominatimUrlAyari = "Nominatim:Url";

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public GeocodingService(IDbContextFactory<CyriviaDbContext> contextFactory, IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _contextFactory = contextFactory;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    /// <summary>
    /// Holds the message from the latest provider call on this instance. Only a successful route
    /// clears it: a successful geocode leaves the previous text, and every Nominatim lookup sets
    /// the missing-key message first. After a batch it therefore reflects whichever call wrote
    /// last.
    /// </summary>
    public string? SonSaglayiciUyarisi { get; private set; }

    public async Task<int> GeocodeCustomerAddressesAsync(IReadOnlyCollection<int> addressIds, CancellationToken ct = default)
    {
        // Null or empty input returns 0 before a database context is opened.
        if (addressIds == null || addressIds.Count == 0) return 0;
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // City and District are included because AdresMetni reads their names; the entities stay
        // tracked so the coordinate changes below are saved.
        var adresler = await context.Set<Address>()
            .Include(a => a.City)
            .Include(a => a.District)
            .Where(a => addressIds.Contains(a.Id))
            .ToListAsync(ct);

        // The key is resolved once per batch, so every address in the batch uses the same
        // provider.
        var anahtar = await GoogleMapsAnahtari.CozAsync(_configuration, ct);
        var yazilan = 0;
        // Only addresses missing a latitude or longitude are looked up, with 0 counting as
        // missing; addresses that already have both are skipped and not counted.
        foreach (var adres in adresler.Where(a => a.Latitude is null or 0 || a.Longitude is null or 0))
        {
            var sorgu = AdresMetni(adres);
            // An address with no usable parts gets an empty text and is skipped without a request.
            if (string.IsNullOrWhiteSpace(sorgu)) continue;
            var konum = anahtar != null
                ? await GoogleIleBulAsync(sorgu, anahtar, ct)
                : await NominatimIleBulAsync(sorgu, ct);
            // A failed lookup leaves the address untouched; the reason is in SonSaglayiciUyarisi.
            if (konum is not { } k) continue;
            // Coordinates are rounded to six decimal places, e.g. 41.0082376 becomes 41.008238.
            adres.Latitude = Math.Round(k.Lat, 6);
            adres.Longitude = Math.Round(k.Lng, 6);
            adres.ModifiedDate = DateTime.UtcNow;
            yazilan++;
        }
        // Nothing is saved when no address got coordinates; the return value is the number of
        // addresses written.
        if (yazilan > 0) await context.SaveChangesAsync(ct);
        return yazilan;
    }

    public async Task<RoadRoute?> ComputeRouteAsync(IReadOnlyList<RouteWaypoint> waypoints, CancellationToken ct = default)
    {
        // Fewer than two stops give null without touching SonSaglayiciUyarisi.
        if (waypoints == null || waypoints.Count < 2) return null;
        var anahtar = await GoogleMapsAnahtari.CozAsync(_configuration, ct);
        if (anahtar == null)
        {
            SonSaglayiciUyarisi = GoogleMapsAnahtari.AnahtarYokMesaji;
            return null;
        }
        var url = _configuration[RoutesUrlAyari];
        if (string.IsNullOrWhiteSpace(url))
        {
            SonSaglayiciUyarisi = "Rota servisi adresi tanımlı değil (" + RoutesUrlAyari + ").";
            return null;
        }

        // Builds the latLng location object that the Routes request expects for one stop, with
        // both coordinates cast to double.
        static object Nokta(RouteWaypoint w) => new
        {
            location = new { latLng = new { latitude = (double)w.Latitude, longitude = (double)w.Longitude } }
        };
        var govde = new
        {
            origin = Nokta(waypoints[0]),
            destination = Nokta(waypoints[^1]),
            intermediates = waypoints.Skip(1).Take(waypoints.Count - 2).Select(Nokta).ToArray(),
            travelMode = "DRIVE",
            languageCode = "tr-TR",
        };
        try
        {
            using var istek = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(govde) };
            istek.Headers.Add("X-Goog-Api-Key", anahtar);
            // The field mask limits the reply to distance, duration and the encoded polyline,
            // which are the only route fields read below.
            istek.Headers.Add("X-Goog-FieldMask", "routes.distanceMeters,routes.duration,routes.polyline.encodedPolyline");
            using var yanit = await _httpClientFactory.CreateClient().SendAsync(istek, ct);
            // The body is parsed before the status is checked so that an error object in a failed
            // reply can be read; a non-JSON body raises JsonException, which the catch handles.
            using var belge = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
            var kok = belge.RootElement;
            if (!yanit.IsSuccessStatusCode || !kok.TryGetProperty("routes", out var rotalar) || rotalar.GetArrayLength() == 0)
            {
                string? durum = null, mesaj = null;
                if (kok.TryGetProperty("error", out var hata))
                {
                    durum = hata.TryGetProperty("status", out var s) ? s.GetString() : null;
                    mesaj = hata.TryGetProperty("message", out var m) ? m.GetString() : null;
                }
                // The status passed on is the error status from the body when present, otherwise
                // NOT_FOUND for a successful reply with no routes, otherwise null.
                SonSaglayiciUyarisi = GoogleMapsAnahtari.RotaDurumMesaji((int)yanit.StatusCode,
                    durum ?? (yanit.IsSuccessStatusCode ? "NOT_FOUND" : null), mesaj);
                return null;
            }
            // Only the first route is used; a missing distance or duration counts as 0.
            var rota = rotalar[0];
            var metre = rota.TryGetProperty("distanceMeters", out var d) ? d.GetDouble() : 0;
            var saniye = rota.TryGetProperty("duration", out var sure)
                ? double.Parse(sure.GetString()!.TrimEnd('s'), CultureInfo.InvariantCulture) : 0;
            var kodlu = rota.TryGetProperty("polyline", out var p) && p.TryGetProperty("encodedPolyline", out var e)
                ? e.GetString() : null;
            SonSaglayiciUyarisi = null;
            // Distance is converted from metres to kilometres; the encoded polyline is returned
            // both decoded and as received.
            return new RoadRoute(metre / 1000.0, saniye / 60.0, PolylineCoz(kodlu), kodlu);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            SonSaglayiciUyarisi = GoogleMapsAnahtari.RotaDurumMesaji(0, "AG_HATASI", ex.Message);
            return null;
        }
    }

    /// <summary>Mahalle, sokak, kapı no, adres satırı, ilçe, il, ülke — boşlar atlanır.</summary>
    private static string AdresMetni(Address a)
    {
        // Blank parts are dropped and the rest trimmed, e.g. parts X, blank, Y, Z give X, Y, Z,
        // Türkiye. An empty result gets no country suffix, so the caller can detect it.
        var parcalar = new List<string?>
        {
            a.GetFullAddress(), a.AddressLine1, a.District?.DistrictName, a.City?.CityName
        };
        var metin = string.Join(", ", parcalar.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        return metin.Length == 0 ? metin : metin + ", Türkiye";
    }

    private async Task<(decimal Lat, decimal Lng)?> GoogleIleBulAsync(string sorgu, string anahtar, CancellationToken ct)
    {
        // A missing geocoding URL sets the warning and returns null for each address in turn, so
        // the batch writes nothing.
        var url = _configuration[GeocodingUrlAyari];
        if (string.IsNullOrWhiteSpace(url))
        {
            SonSaglayiciUyarisi = "Konum servisi adresi tanımlı değil (" + GeocodingUrlAyari + ").";
            return null;
        }
        try
        {
            // Address and key are URL-escaped; the region and language parameters bias results
            // toward Turkey.
            var tam = $"{url}?address={Uri.EscapeDataString(sorgu)}&region=tr&language=tr&key={Uri.EscapeDataString(anahtar)}";
            using var belge = JsonDocument.Parse(await _httpClientFactory.CreateClient().GetStringAsync(tam, ct));
            var kok = belge.RootElement;
            var durum = kok.TryGetProperty("status", out var s) ? s.GetString() : null;
            // Any status other than OK, or an empty results array, yields null with a message
            // built from the status and error_message. A reply without a results property raises
            // KeyNotFoundException, which is caught below.
            if (durum != "OK" || kok.GetProperty("results").GetArrayLength() == 0)
            {
                SonSaglayiciUyarisi = GoogleMapsAnahtari.GeocodeDurumMesaji(durum,
                    kok.TryGetProperty("error_message", out var m) ? m.GetString() : null);
                return null;
            }
            var konum = kok.GetProperty("results")[0].GetProperty("geometry").GetProperty("location");
            // Coordinates come from the first result's geometry.location and are read as decimal.
            return (konum.GetProperty("lat").GetDecimal(), konum.GetProperty("lng").GetDecimal());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            SonSaglayiciUyarisi = GoogleMapsAnahtari.GeocodeDurumMesaji("AG_HATASI", ex.Message);
            return null;
        }
    }

    private async Task<(decimal Lat, decimal Lng)?> NominatimIleBulAsync(string sorgu, CancellationToken ct)
    {
        // This is set before anything else, so every Nominatim attempt, successful or not, leaves
        // the missing-key message as the warning.
        SonSaglayiciUyarisi = GoogleMapsAnahtari.AnahtarYokMesaji;
        var url = _configuration[NominatimUrlAyari];
        // Without a Nominatim URL the lookup returns null, with no message beyond the one just
        // set.
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var istek = new HttpRequestMessage(HttpMethod.Get,
                $"{url}?q={Uri.EscapeDataString(sorgu)}&format=json&limit=1&countrycodes=tr");
            // Nominatim kullanım kuralı: istek tanımlı bir User-Agent taşımalı.
            istek.Headers.UserAgent.ParseAdd("CYRIVIA-ERP/1.0");
            using var yanit = await _httpClientFactory.CreateClient().SendAsync(istek, ct);
            if (!yanit.IsSuccessStatusCode) return null;
            using var belge = JsonDocument.Parse(await yanit.Content.ReadAsStringAsync(ct));
            if (belge.RootElement.GetArrayLength() == 0) return null;
            var ilk = belge.RootElement[0];
            // The reply is a JSON array whose first element carries lat and lon as strings, parsed
            // with the invariant culture; a malformed number raises FormatException and yields
            // null.
            return (decimal.Parse(ilk.GetProperty("lat").GetString()!, CultureInfo.InvariantCulture),
                decimal.Parse(ilk.GetProperty("lon").GetString()!, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Google kodlanmış çoklu çizgi (encoded polyline) çözümü.</summary>
    public static List<(double Lat, double Lng)> PolylineCoz(string? kod)
    {
        // Decodes the encoded polyline format, in which each coordinate is a signed delta from the
        // previous point, scaled by 1e5.
        var noktalar = new List<(double Lat, double Lng)>();
        // Null or empty input gives an empty list.
        if (string.IsNullOrEmpty(kod)) return noktalar;
        int indeks = 0, enlem = 0, boylam = 0;
        while (indeks < kod.Length)
        {
            // Latitude and longitude deltas alternate, so each pair read adds one point. The
            // running sums hold integer units of 1e-5 degrees, e.g. 3850000 becomes 38.5.
            enlem += Sonraki(kod, ref indeks);
            boylam += Sonraki(kod, ref indeks);
            noktalar.Add((enlem / 1e5, boylam / 1e5));
        }
        return noktalar;

        // Reads one variable-length value. Each character minus 63 gives six bits, of which the
        // low five are data, least significant chunk first, and bit 0x20 marks that another chunk
        // follows.
        static int Sonraki(string s, ref int i)
        {
            int sonuc = 0, kaydirma = 0, b;
            do
            {
                b = s[i++] - 63;
                // Each chunk is placed five bits higher than the last; the loop also stops at the
                // end of the string.
                sonuc |= (b & 0x1f) << kaydirma;
                kaydirma += 5;
            } while (b >= 0x20 && i < s.Length);
            // This is zigzag sign decoding, where an odd value is negative: 3 gives ~1 = -2, and 4
            // gives 2.
            return (sonuc & 1) != 0 ? ~(sonuc >> 1) : sonuc >> 1;
        }
    }
}
