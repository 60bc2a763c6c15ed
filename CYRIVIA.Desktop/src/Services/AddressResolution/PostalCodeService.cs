/*
 * Resolves postal codes from folded city, district and neighbourhood names. The first call to
 * either public method loads override rows into an in-memory list and district postal codes into a
 * dictionary. Later calls reuse both for the life of the instance, so database changes made after
 * loading are not seen. Neighbourhood resolution needs a unique match, and LookupAsync falls back
 * to the district's code when the neighbourhood yields none or several.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// Posta kodu listesi: PostalCodeOverrides tablosundaki il/ilçe/mahalle kayıtları ve ilçe
/// kartlarındaki posta kodları. Adlar katlanarak (Türkçe harf/büyük-küçük farkı gözetmeden)
/// karşılaştırılır; liste ilk kullanımda bir kez yüklenir.
/// </summary>
public sealed class PostalCodeService : IPostalCodeService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Null until loaded. YukleAsync assigns it last, so a non-null value means both caches are
    /// ready.
    /// </summary>
    private List<(string Il, string Ilce, string IlceAdi, string Mahalle, string Kod)>? _kayitlar;
    private Dictionary<string, string>? _ilceKodlari;
    /// <summary>
    /// A one-permit semaphore, so only one caller at a time runs the database load.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public PostalCodeService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<(string? Ilce, string? PostaKodu)> ResolveByNeighborhoodAsync(string il, string mahalle)
    {
        await YukleAsync();
        var i = AdresKatalogu.Katla(il);
        var m = MahalleKatla(mahalle);
        // An empty candidate list also ends in (null, null), since zero distinct districts is not
        // one.
        var adaylar = _kayitlar!.Where(k => k.Il == i && k.Mahalle == m).ToList();
        // The same neighbourhood name in two districts of a city is ambiguous.
        if (adaylar.Select(a => a.Ilce).Distinct().Count() != 1) return (null, null);
        var kodlar = adaylar.Select(a => a.Kod).Distinct().ToList();
        // A single district with several codes still returns the district name, but no code.
        // IlceAdi is the trimmed original spelling, not the folded key.
        return (adaylar[0].IlceAdi, kodlar.Count == 1 ? kodlar[0] : null);
    }

    public async Task<PostalCodeLookupResult?> LookupAsync(string il, string ilce, string mahalle, string? cityCode = null)
    {
        await YukleAsync();
        var i = AdresKatalogu.Katla(il);
        var d = AdresKatalogu.Katla(ilce);
        var m = MahalleKatla(mahalle);
        var kodlar = _kayitlar!.Where(k => k.Il == i && k.Ilce == d && k.Mahalle == m)
            .Select(k => k.Kod).Distinct().ToList();
        // true marks an exact neighbourhood match, while the district fallback returns false, so
        // callers can tell a precise code from a general one.
        if (kodlar.Count == 1) return new PostalCodeLookupResult(kodlar[0], true);
        // District codes are keyed as the folded city, a '|' and the folded district, the same
        // format YukleAsync builds.
        return _ilceKodlari!.TryGetValue(i + "|" + d, out var ilceKodu)
            ? new PostalCodeLookupResult(ilceKodu, false)
            : null;
    }

    /// <summary>"X MAH.", "X MAHALLESİ" ve "X" aynı mahalle sayılır.</summary>
    private static string MahalleKatla(string? mahalle)
    {
        var k = AdresKatalogu.Katla(mahalle);
        // Only the first matching suffix is removed, and the remainder is then trimmed. Longer
        // forms come before shorter ones, so " MAH." is cut with its dot instead of leaving the
        // dot behind.
        foreach (var ek in new[] { " MAHALLESI", " MAH.", " MAH", " MH.", " MH" })
            if (k.EndsWith(ek, StringComparison.Ordinal)) return k[..^ek.Length].Trim();
        return k;
    }

    private async Task YukleAsync()
    {
        // Double-checked loading: the fast path skips the lock once data is present, and the
        // second check stops a caller that waited on the lock from loading again.
        if (_kayitlar != null) return;
        await _kilit.WaitAsync();
        // The release sits in a finally block, so a failing query still frees the lock and leaves
        // _kayitlar null, which lets a later call retry the load.
        try
        {
            if (_kayitlar != null) return;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var ozel = await ctx.Set<PostalCodeOverride>().AsNoTracking()
                .Where(p => p.Code != null && p.City != null && p.District != null && p.Neighborhood != null)
                .Select(p => new { p.City, p.District, p.Neighborhood, p.Code })
                .ToListAsync();
            var ilceler = await ctx.Set<District>().AsNoTracking()
                .Where(x => x.PostalCode != null && !x.IsDeleted)
                .Select(x => new { x.DistrictName, x.PostalCode, x.City!.CityName })
                .ToListAsync();
            // Built before _kayitlar is assigned, because the fast path checks only _kayitlar and
            // LookupAsync reads this dictionary right after loading.
            _ilceKodlari = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var x in ilceler)
                _ilceKodlari.TryAdd(AdresKatalogu.Katla(x.CityName) + "|" + AdresKatalogu.Katla(x.DistrictName), x.PostalCode!.Trim());
            _kayitlar = ozel.Select(p => (AdresKatalogu.Katla(p.City), AdresKatalogu.Katla(p.District),
                p.District!.Trim(), MahalleKatla(p.Neighborhood), p.Code!.Trim())).ToList();
        }
        finally { _kilit.Release(); }
    }
}
