/*
 * Resolves a raw address text into proposed province, district, neighborhood, street, door number
 * and postal code values, returned as a list of field diffs with warnings or a skip reason;
 * nothing is persisted. CozAsync parses the text once through Ayristir, then picks the province,
 * applies the free-text fields, picks the district, and finally the postal code. The order
 * matters: district search needs the resolved province, and the dataset lookups need province,
 * neighborhood and (for the full lookup) district. Three per-instance dictionaries cache parse
 * results, neighborhood lookups and full postal code lookups, so one instance reused over a batch
 * avoids repeated parsing and service calls.
 */
using System.Text.RegularExpressions;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// Ham adres metninden il/ilçe/mahalle/posta kodu çıkarır. Sonuç DB'ye yazılmaz.
/// </summary>
public sealed class AdresCozumleyici
{
    private readonly AdresKatalogu _katalog;
    private readonly IPostalCodeService? _postaKodu;
    /// <summary>
    /// Keyed by the exact raw text with ordinal comparison, so texts differing only in case or
    /// spacing are parsed and cached separately.
    /// </summary>
    private readonly Dictionary<string, ParsedAddressParts> _ayristirmaOnbellek = new(StringComparer.Ordinal);
    /// <summary>
    /// Key is folded province + "|" + folded neighborhood; whatever tuple the service returns is
    /// stored, including empty results.
    /// </summary>
    private readonly Dictionary<string, (string? Ilce, string? PostaKodu)> _mahalleOnbellek = new(StringComparer.Ordinal);
    /// <summary>
    /// Key is folded province|district|neighborhood; null is stored when no exact five-digit code
    /// came back, so misses are cached too.
    /// </summary>
    private readonly Dictionary<string, string?> _postaOnbellek = new(StringComparer.Ordinal);

    /// <summary>Aynı metnin ayrıştırma sonucu önbellekten döndü — isabet sayısı.</summary>
    public int OnbellekIsabeti { get; private set; }

    public AdresKatalogu Katalog => _katalog;

    public AdresCozumleyici(AdresKatalogu katalog, IPostalCodeService? postaKodu)
    {
        _katalog = katalog;
        _postaKodu = postaKodu;
    }

    public async Task<AdresCozumSonucu> CozAsync(
        AdresGirdisi girdi, AdresCozumSecenekleri s, CancellationToken ct = default)
    {
        var sonuc = new AdresCozumSonucu();
        var ham = girdi.HamMetin;
        // Empty or whitespace input yields a result carrying only the skip reason, with no diffs.
        if (string.IsNullOrWhiteSpace(ham))
        {
            sonuc.AtlanmaGerekcesi = "Ham adres metni boş — çözümlenecek bir şey yok.";
            return sonuc;
        }

        var parcalar = Ayristir(ham);
        // Trimmed, non-empty parsed city, district and neighborhood, in that order.
        var yapisal = new[] { parcalar.City, parcalar.District, parcalar.Neighborhood }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .ToList();
        var adaylar = yapisal;
        // Free tokens come from splitting on whitespace, slash, comma and semicolon and dropping
        // one-character pieces; they go after the parsed parts, so those are tried first. Example:
        // "Moda Mah. / Kadıköy, İstanbul" adds "Moda", "Mah.", "Kadıköy", "İstanbul".
        if (s.SerbestTokenTaramasi)
        {
            var tokenlar = System.Text.RegularExpressions.Regex.Split(ham, @"[\s/,;]+")
                .Where(t => t.Length >= 2);
            adaylar = yapisal.Concat(tokenlar).ToList();
        }

        // ---- İl ----------------------------------------------------
        var mevcutIl = _katalog.Il(girdi.CityId);
        var il = mevcutIl;
        string? ilGerekce = null;
        var ilGuven = AdresCozumGuveni.Kesin;
        // The province is searched only when the input has none or overwriting is enabled.
        if (mevcutIl == null || s.MevcutDegerleriEz)
        {
            // With validation required, parsed parts naming two different provinces abort the
            // whole resolution, so no field is proposed at all.
            if (s.IlDogrulamaZorunlu
                && yapisal.Select(_katalog.IlBulTam).Where(c => c != null).Select(c => c!.Id)
                    .Distinct().Count() > 1)
            {
                sonuc.AtlanmaGerekcesi = "Metinde birden çok il adı geçiyor — belirsiz, il yazılmadı.";
                return sonuc;
            }

            foreach (var aday in adaylar)
            {
                ct.ThrowIfCancellationRequested();
                var c = _katalog.IlBulTam(aday);
                if (c == null) continue;
                // A candidate equal to the current province keeps it unchanged; no diff follows
                // because the ids match.
                if (mevcutIl != null && c.Id == mevcutIl.Id) { il = mevcutIl; break; }
                if (s.IlDogrulamaZorunlu)
                {
                    // Aday, bu ildeki bir ilçe adıyla birlikte mi geçiyor?
                    var dogrulandi = yapisal.Any(o =>
                        !string.Equals(AdresKatalogu.Katla(o), AdresKatalogu.Katla(c.CityName), StringComparison.Ordinal)
                        && _katalog.IlceBulTam(c.Id, o, s.IkizIlceyeIlkiniSec) != null);
                    var gerekce = "il+ilçe birlikte doğrulandı";
                    // Fallback: the dataset must map this province plus the parsed neighborhood to
                    // a non-empty district.
                    if (!dogrulandi && !string.IsNullOrWhiteSpace(parcalar.Neighborhood))
                    {
                        dogrulandi = !string.IsNullOrWhiteSpace((await MahalleCozAsync(c.CityName, parcalar.Neighborhood, ct)).Ilce);
                        gerekce = "il+mahalle dataset'te doğrulandı";
                    }
                    if (!dogrulandi)
                    {
                        sonuc.Uyarilar.Add($"İl adayı '{c.CityName}' doğrulanamadı — yazılmadı.");
                        // An unvalidated candidate only adds a warning; the loop moves on to the
                        // next candidate.
                        continue;
                    }
                    ilGerekce = gerekce;
                    ilGuven = AdresCozumGuveni.Kesin;
                }
                else
                {
                    // Without validation, the first exact name match is taken at medium
                    // confidence.
                    ilGerekce = "il adı TAM eşleşme";
                    ilGuven = AdresCozumGuveni.Orta;
                }
                il = c;
                break;
            }
        }

        if (il != null)
        {
            sonuc.IlAdi = il.CityName;
            // A diff is produced only when the chosen id differs from the input CityId; the last
            // argument records whether a value existed before.
            if (il.Id != girdi.CityId)
            {
                sonuc.CityId = il.Id;
                sonuc.Farklar.Add(new AdresAlanFarki("İl", mevcutIl?.CityName, il.CityName,
                    ilGuven, ilGerekce ?? "il adı TAM eşleşme", mevcutIl != null));
            }
        }

        // ---- Düz metin alanları (mahalle / sokak / kapı — serbest format) --
        var mahalle = AlanUygula(sonuc, "Mahalle", girdi.Mahalle, parcalar.Neighborhood,
            AdresCozumGuveni.Orta, "MAH. deseni", s);
        AlanUygula(sonuc, "Sokak", girdi.Sokak, parcalar.Street, AdresCozumGuveni.Orta, "SK./CAD./BLV. deseni", s);
        AlanUygula(sonuc, "Kapı No", girdi.KapiNo, parcalar.DoorNo, AdresCozumGuveni.Orta, "NO: / İÇ KAPI NO: deseni", s);
        // These are read back from the diffs, so they stay null whenever AlanUygula kept the
        // current value.
        sonuc.Mahalle = sonuc.Farklar.FirstOrDefault(f => f.Alan == "Mahalle")?.Sonrasi;
        sonuc.Sokak = sonuc.Farklar.FirstOrDefault(f => f.Alan == "Sokak")?.Sonrasi;
        sonuc.KapiNo = sonuc.Farklar.FirstOrDefault(f => f.Alan == "Kapı No")?.Sonrasi;

        // ---- İlçe --------------------------------------------------
        // The current district is looked up by id, so a diff shows it even when the province
        // changes; it is kept only when it belongs to the resolved province.
        District? mevcutIlce = null;
        if (girdi.DistrictId is { } did && il != null)
            mevcutIlce = _katalog.IlceId(did);
        var ilce = mevcutIlce?.CityId == il?.Id ? mevcutIlce : null;
        string? ilceGerekce = null;
        var ilceGuven = AdresCozumGuveni.Kesin;
        string? tamPostaAday = null;
        // District search needs a province and either no current district or overwriting enabled.
        if (il != null && (girdi.DistrictId == null || s.MevcutDegerleriEz))
        {
            // Parsed district, neighborhood and city are tried first; with free-token scanning the
            // general candidate list is appended, which may repeat entries.
            var ilceAdaylari = s.SerbestTokenTaramasi
                ? new[] { parcalar.District, parcalar.Neighborhood, parcalar.City }
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim())
                    .Concat(adaylar).ToList()
                : new[] { parcalar.District, parcalar.Neighborhood, parcalar.City }
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToList();
            District? bulunan = null;
            foreach (var aday in ilceAdaylari)
            {
                ct.ThrowIfCancellationRequested();
                // Skipping the province's own name keeps a province text from being taken as a
                // same-named district.
                if (AdresKatalogu.Katla(aday) == AdresKatalogu.Katla(il.CityName)) continue;
                var d = _katalog.IlceBulTam(il.Id, aday, s.IkizIlceyeIlkiniSec);
                if (d != null)
                {
                    bulunan = d;
                    ilceGerekce = "ilçe adı TAM eşleşme";
                    ilceGuven = AdresCozumGuveni.Kesin;
                    break;
                }
                // An ambiguous name, with twin picking off, only warns; later candidates are still
                // tried.
                if (!s.IkizIlceyeIlkiniSec
                    && _katalog.Ilceler(il.Id).Count(x => AdresKatalogu.Katla(x.DistrictName) == AdresKatalogu.Katla(aday)) > 1)
                {
                    sonuc.Uyarilar.Add($"'{aday}' bu ilde birden çok ilçeyle eşleşiyor — ilçe yazılmadı.");
                }
            }
            string? dsIlce = null;
            // The dataset is consulted only when no name matched and a neighborhood is known,
            // either from the input or from the parsed text.
            if (bulunan == null && !string.IsNullOrWhiteSpace(mahalle))
            {
                // Mahalle, il seçildikten SONRA — İl+Mahalle ile dataset'ten ilçe + kod.
                (dsIlce, var kod) = await MahalleCozAsync(il.CityName, mahalle, ct);
                if (!string.IsNullOrWhiteSpace(dsIlce))
                {
                    var d = _katalog.IlceBulTam(il.Id, dsIlce, s.IkizIlceyeIlkiniSec);
                    // If the exact match fails and the containment fallback is off, d stays null
                    // and the warning below is added.
                    if (d == null && s.IlceIcerirYedegi)
                    {
                        d = _katalog.IlceBulIcerir(il.Id, dsIlce);
                        if (d != null)
                        {
                            ilceGerekce = "dataset ilçesi 'içerir' eşleşmesi";
                            ilceGuven = AdresCozumGuveni.Zayif;
                        }
                    }
                    else if (d != null)
                    {
                        ilceGerekce = "İl+Mahalle dataset çözümü";
                        ilceGuven = AdresCozumGuveni.Kesin;
                    }
                    if (d != null) bulunan = d;
                    else sonuc.Uyarilar.Add($"Dataset ilçesi '{dsIlce}' İlçeler kataloğunda bulunamadı — ilçe yazılmadı.");
                }
                // The dataset code is kept even when its district could not be matched in the
                // catalog.
                tamPostaAday = kod;   // dataset'in İl+Mahalle kodu
            }
            if (bulunan != null) ilce = bulunan;
            if (ilce != null && ilce.Id != girdi.DistrictId)
            {
                sonuc.DistrictId = ilce.Id;
                sonuc.Farklar.Add(new AdresAlanFarki("İlçe", mevcutIlce?.DistrictName, ilce.DistrictName,
                    ilceGuven, ilceGerekce ?? "ilçe adı TAM eşleşme", girdi.DistrictId != null));
            }
            // A dataset code applied here wins, because PostaKoduUygula accepts only the first
            // postal code diff.
            if (tamPostaAday is { Length: 5 } && Regex.IsMatch(tamPostaAday, @"^\d{5}$"))
                PostaKoduUygula(sonuc, girdi.PostaKodu, tamPostaAday, "İl+Mahalle dataset kodu", s);
        }

        if (ilce != null) sonuc.IlceAdi = ilce.DistrictName;

        // ---- TAM aday: 3'lü dataset çözümü (il+ilçe+mahalle) ----------
        if (sonuc.PostaKodu == null && _postaKodu != null && il != null
            && (string.IsNullOrWhiteSpace(girdi.PostaKodu) || s.MevcutDegerleriEz))
        {
            var tam = await TamPostaKoduAsync(il, ilce?.DistrictName, mahalle, ct);
            if (tam != null) PostaKoduUygula(sonuc, girdi.PostaKodu, tam, "dataset/override TAM eşleşme", s);
        }

        return sonuc;
    }

    /// <summary>
    /// Public so callers can parse directly; each cache hit increments OnbellekIsabeti.
    /// </summary>
    public ParsedAddressParts Ayristir(string ham)
    {
        // Aynı ham metin toplu çözümlemede birden çok alana sorulur; tek metin için tek ayrıştırma.
        if (_ayristirmaOnbellek.TryGetValue(ham, out var onbellekte))
        {
            OnbellekIsabeti++;
            return onbellekte;
        }
        var sonuc = TurkishAddressParser.Parse(ham);
        _ayristirmaOnbellek[ham] = sonuc;
        return sonuc;
    }

    /// <summary>
    /// Returns the value to use downstream: the trimmed new value when a diff is added, otherwise
    /// the current one. Example: current "Moda", parsed " Moda " with overwriting on compares equal
    /// after trimming, so no diff and "Moda" is returned.
    /// </summary>
    private static string? AlanUygula(AdresCozumSonucu sonuc, string alan, string? mevcut, string? yeni,
        AdresCozumGuveni guven, string gerekce, AdresCozumSecenekleri s)
    {
        if (string.IsNullOrWhiteSpace(yeni)) return mevcut;
        var dolu = !string.IsNullOrWhiteSpace(mevcut);
        if (dolu && !s.MevcutDegerleriEz) return mevcut;          // doluya dokunma
        if (dolu && string.Equals(mevcut!.Trim(), yeni.Trim(), StringComparison.Ordinal)) return mevcut;
        sonuc.Farklar.Add(new AdresAlanFarki(alan, mevcut, yeni.Trim(), guven, gerekce, dolu));
        return yeni.Trim();
    }

    private static void PostaKoduUygula(AdresCozumSonucu sonuc, string? mevcut, string kod,
        string gerekce, AdresCozumSecenekleri s)
    {
        // Anything other than exactly five digits is ignored.
        if (!Regex.IsMatch(kod, @"^\d{5}$")) return;
        var dolu = !string.IsNullOrWhiteSpace(mevcut);
        if (dolu && !s.MevcutDegerleriEz) return;
        if (dolu && string.Equals(mevcut!.Trim(), kod, StringComparison.Ordinal)) return;
        // Only the first postal code decision is recorded; later calls for the same result are
        // dropped.
        if (sonuc.Farklar.Any(f => f.Alan == "Posta Kodu")) return;   // tek karar noktası
        sonuc.PostaKodu = kod;
        sonuc.Farklar.Add(new AdresAlanFarki("Posta Kodu", mevcut, kod,
            AdresCozumGuveni.Kesin, gerekce, dolu));
    }

    private async Task<(string? Ilce, string? PostaKodu)> MahalleCozAsync(string il, string mahalle, CancellationToken ct)
    {
        // Missing service or empty input returns (null, null) without touching the cache.
        if (_postaKodu == null || string.IsNullOrWhiteSpace(il) || string.IsNullOrWhiteSpace(mahalle))
            return (null, null);
        var key = AdresKatalogu.Katla(il) + "|" + AdresKatalogu.Katla(mahalle);
        if (_mahalleOnbellek.TryGetValue(key, out var hit)) return hit;
        // Cancellation is checked only before a real service call; cache hits return even after
        // cancellation.
        ct.ThrowIfCancellationRequested();
        var sonuc = await _postaKodu.ResolveByNeighborhoodAsync(il, mahalle);
        _mahalleOnbellek[key] = sonuc;
        return sonuc;
    }

    private async Task<string?> TamPostaKoduAsync(City il, string? ilce, string? mahalle, CancellationToken ct)
    {
        if (_postaKodu == null || string.IsNullOrWhiteSpace(ilce) || string.IsNullOrWhiteSpace(mahalle)) return null;
        var key = AdresKatalogu.Katla(il.CityName) + "|" + AdresKatalogu.Katla(ilce) + "|" + AdresKatalogu.Katla(mahalle);
        if (_postaOnbellek.TryGetValue(key, out var hit)) return hit;
        ct.ThrowIfCancellationRequested();
        var sonuc = await _postaKodu.LookupAsync(il.CityName, ilce, mahalle, il.CityCode);
        // Only an exact result whose code is five digits counts.
        string? kod = sonuc is { IsExact: true, Code: { } c } && Regex.IsMatch(c, @"^\d{5}$") ? c : null;
        _postaOnbellek[key] = kod;
        return kod;
    }
}
