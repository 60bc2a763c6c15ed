/*
 * Builds city and district lookups in a single constructor pass, then answers queries by id or by
 * folded name. Every key and query goes through Katla, which trims and then applies
 * TurkishAddressParser.Fold. City names shared by several cities are never resolved by name.
 * District names are keyed per city, and a name that is ambiguous within one city is returned only
 * on request. District names that also fold to a city name are tracked so callers can detect that
 * clash.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// İl/ilçe kataloğu. İlleri ve ilçeleri kimliğe ve katlanmış ada göre dizinler;
/// ikiz il adları ve muallak ilçe adları eşlemede atlanır.
/// </summary>
public sealed class AdresKatalogu
{
    private readonly Dictionary<string, City> _ilAdaGore = new(StringComparer.Ordinal);
    /// <summary>
    /// Folded city names seen more than once; _ilAdaGore keeps the first such city, but IlBulTam
    /// checks this set first and returns null.
    /// </summary>
    private readonly HashSet<string> _ikizIlAdlari = new(StringComparer.Ordinal);
    private readonly Dictionary<int, City> _ilIdeGore = [];
    private readonly Dictionary<int, List<District>> _ilceler = [];
    private readonly Dictionary<int, District> _ilceIdeGore = [];
    private readonly Dictionary<string, List<District>> _ilceAdaGore = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ilAdiylaCakisanIlceAdlari = new(StringComparer.Ordinal);

    public AdresKatalogu(IEnumerable<City> iller, IEnumerable<District> ilceler)
    {
        foreach (var il in iller)
        {
            _ilIdeGore[il.Id] = il;
            var k = Katla(il.CityName);
            // A city whose name folds to empty stays reachable by id but not by name.
            if (k.Length == 0) continue;
            if (!_ilAdaGore.TryAdd(k, il))
                _ikizIlAdlari.Add(k); // ikiz il adı varsayımsız atlanır
        }

        foreach (var ic in ilceler)
        {
            if (!_ilceler.TryGetValue(ic.CityId, out var liste))
                _ilceler[ic.CityId] = liste = new List<District>();
            liste.Add(ic);
            _ilceIdeGore[ic.Id] = ic;

            var k = Katla(ic.DistrictName);
            if (k.Length == 0) continue;
            // A district of city 34 whose name folds to k is keyed "34|k", so equal names in
            // different cities stay apart.
            var anahtar = ic.CityId + "|" + k;
            if (!_ilceAdaGore.TryGetValue(anahtar, out var aday))
                _ilceAdaGore[anahtar] = aday = new List<District>();
            aday.Add(ic);

            // il adıyla çakışan ilçe adları ayrıca tutulur
            if (_ilAdaGore.ContainsKey(k)) _ilAdiylaCakisanIlceAdlari.Add(k);
        }
    }

    public static string Katla(string? s) => TurkishAddressParser.Fold(s?.Trim());

    public int IlSayisi => _ilIdeGore.Count;
    /// <summary>
    /// Counts list entries, so a district id given twice counts twice, while IlceId returns only
    /// the later one.
    /// </summary>
    public int IlceSayisi => _ilceler.Values.Sum(v => v.Count);

    public City? Il(int? id) => id is { } x && _ilIdeGore.TryGetValue(x, out var il) ? il : null;
    public City? IlBulTam(string? ad)
    {
        var k = Katla(ad);
        if (k.Length == 0 || _ikizIlAdlari.Contains(k)) return null;
        return _ilAdaGore.TryGetValue(k, out var il) ? il : null;
    }

    public IReadOnlyList<District> Ilceler(int? cityId) =>
        cityId is { } x && _ilceler.TryGetValue(x, out var l) ? l : [];

    public IEnumerable<City> TumIller => _ilIdeGore.Values;
    public IEnumerable<District> TumIlceler => _ilceIdeGore.Values;
    public District? IlceId(int id) => _ilceIdeGore.TryGetValue(id, out var ic) ? ic : null;

    public District? IlceBulTam(int cityId, string? ad, bool ikizeIlkiniSec = false)
    {
        var k = Katla(ad);
        if (k.Length == 0) return null;
        if (!_ilceAdaGore.TryGetValue(cityId + "|" + k, out var aday) || aday.Count == 0) return null;
        if (aday.Count > 1 && !ikizeIlkiniSec) return null; // muallak → düşür
        return aday[0];
    }

    /// <summary>
    /// İldeki ilçelerden adı aranan adı içeren ya da aranan adın içinde geçen ilk ilçeyi döndürür.
    /// </summary>
    public District? IlceBulIcerir(int cityId, string ad)
    {
        var f = Katla(ad);
        if (f.Length == 0) return null;
        // Returns the first match in input order; a district whose name folds to "ab" matches a
        // query folding to "abc" or to "a".
        return Ilceler(cityId).FirstOrDefault(d =>
        {
            var k = Katla(d.DistrictName);
            return k.Length > 0 && (k.Contains(f, StringComparison.Ordinal) || f.Contains(k, StringComparison.Ordinal));
        });
    }

    /// <summary>Verilen ad, bir il adıyla da çakışan bir ilçe adı mı?</summary>
    public bool IlceAdiIlAdiylaCakisiyor(string? ad)
    {
        var k = Katla(ad);
        return k.Length > 0 && _ilAdiylaCakisanIlceAdlari.Contains(k);
    }
}
