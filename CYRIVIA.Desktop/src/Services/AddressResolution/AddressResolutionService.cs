/*
 * Builds a preview of how classified invoice addresses would be resolved, and later writes the
 * chosen field values back to Address records. Both paths load active cities and districts into an
 * AdresKatalogu and call BelgeKullanimAsync to find addresses already used in documents. The
 * preview reads only and turns each classified item into a display row with owner details. The
 * apply step opens a fresh context for every batch of 200, checks each item against the options,
 * writes the allowed fields, adds an audit entry and saves once per batch. Both paths report
 * progress once at the end of each batch.
 */
using System.Text.Json;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services.AddressResolution;

/// <summary>
/// Kırık/eksik fatura adreslerini alanları bozmadan çözer (il-ilçe, mahalle/sokak/kapı no, posta kodu).
/// Önizleme DB'ye yazmaz; uygulama 200'lük partilerde ayrı context'te yapar.
/// </summary>
public sealed class AddressResolutionService : IAddressResolutionService
{
    /// <summary>
    /// A factory rather than one context: apply loads reference data in a short-lived context and
    /// then opens a new one for each batch, so each SaveChangesAsync covers only that batch's
    /// tracked addresses.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; the constructor defaults it to null and the preview passes it as is to
    /// AdresCozumleyici.
    /// </summary>
    private readonly IPostalCodeService? _postaKodu;
    private readonly IGeocodingService? _geocoding;
    /// <summary>
    /// Batch size used by both preview and apply; for example 450 items split into batches of 200,
    /// 200 and 50, and progress is reported as 200, 400, 450.
    /// </summary>
    private const int PartiBoyutu = 200;

    public AddressResolutionService(IDbContextFactory<CyriviaDbContext> contextFactory,
        IPostalCodeService? postaKodu = null, IGeocodingService? geocoding = null)
    {
        _contextFactory = contextFactory;
        _postaKodu      = postaKodu;
        _geocoding      = geocoding;
    }

    /// <summary>
    /// Uses AsNoTracking queries and never calls SaveChanges, so the preview leaves the database
    /// unchanged.
    /// </summary>
    public async Task<AdresCozumRaporu> AdresCozumlemeOnizleAsync(AdresCozumFiltresi filtre,
        AdresUygulamaSecenekleri secenekler, IProgress<(int cozulen, int toplam)>? ilerleme = null,
        CancellationToken ct = default)
    {
        var satirlar = new List<AdresCozumSatiri>();
        // Counts per category name, compared ordinally; every input item is counted, even when its
        // category produces no row.
        var ozet = new Dictionary<string, int>(StringComparer.Ordinal);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Inactive or soft-deleted cities and districts are left out of the catalog, so an address
        // pointing to one gets a null current city or district in YazmaPlanla.
        var iller = await ctx.Cities.AsNoTracking().Where(c => c.IsActive && !c.IsDeleted).ToListAsync(ct);
        var ilceler = await ctx.Districts.AsNoTracking().Where(d => d.IsActive && !d.IsDeleted).ToListAsync(ct);
        var katalog = new AdresKatalogu(iller, ilceler);

        // Sahip adı (partner ticari unvan/ad-soyad; depo adı) — yalnız gösterim için.
        var partnerler = await ctx.BusinessPartners.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted)
            .Select(p => new { p.Id, p.CompanyName, p.FirstName, p.LastName, p.ParentCustomerId })
            .ToDictionaryAsync(p => p.Id, p => (CariUnvan: p.CompanyName ?? "", AdiSoyadi: (p.FirstName + " " + p.LastName).Trim(),
                Alt: p.ParentCustomerId != null), ct);
        var depolar = await ctx.Warehouses.AsNoTracking()
            .Where(w => w.IsActive && !w.IsDeleted)
            .Select(w => new { w.Id, w.WarehouseCode, w.WarehouseName })
            .ToDictionaryAsync(w => w.Id, w => (Kod: w.WarehouseCode ?? "", Ad: w.WarehouseName ?? ""), ct);

        // One resolver instance serves every address in the preview.
        var cozumleyici = new AdresCozumleyici(katalog, _postaKodu);

        // Belgede kullanılanlar (yalnız yazma adayı adresler için)
        var yazmaAdaylari = filtre.Kategoriler
            .Where(k => k.Kategori is AdresCozumKategorisi.Eksik or AdresCozumKategorisi.YapisinaGoreSecilebilir)
            .Select(k => k.Adres.Id).ToList();
        // Document usage is queried only for the two writable categories, which are the only ones
        // that get rows.
        var (belgede, gibde) = await BelgeKullanimAsync(ctx, yazmaAdaylari, ct);

        // Progress is measured over all classified items, not over produced rows, so the final
        // report always equals toplam.
        var toplam = filtre.Kategoriler.Count;
        var islenen = 0;
        foreach (var parti in filtre.Kategoriler.Chunk(PartiBoyutu))
        {
            // Cancellation is checked between batches; inside a batch only CozAsync receives the
            // token.
            ct.ThrowIfCancellationRequested();
            foreach (var sinif in parti)
            {
                var adres = sinif.Adres;
                // The resolver runs for every item, including categories that produce no row
                // below.
                var cozum = await cozumleyici.CozAsync(new AdresGirdisi(adres.AddressLine1, adres.CityId, adres.DistrictId,
                    adres.Neighborhood, adres.StreetName, adres.BuildingNumber, adres.PostalCode), secenekler, ct);

                // Sahip bilgisi (gösterim + ayıklama için)
                String? sahipTur = null, sahipAdi = null;
                bool? sahipAlt = null;
                // A partner counts as a branch ("Şube") when ParentCustomerId is set. Its display
                // name is the company title, or the trimmed first and last name when the title is
                // blank. An owner missing from the active partner or warehouse maps, or of another
                // entity type, gets "(kayıp)" with no type.
                if (adres.EntityType == "BusinessPartner" && partnerler.TryGetValue(adres.EntityId, out var p))
                {
                    sahipTur = p.Alt ? "Şube" : "Ana Cari";
                    sahipAdi = !string.IsNullOrWhiteSpace(p.CariUnvan) ? p.CariUnvan : p.AdiSoyadi;
                    sahipAlt = p.Alt;
                }
                else if (adres.EntityType == "Warehouse" && depolar.TryGetValue(adres.EntityId, out var d))
                {
                    sahipTur = "Depo";
                    sahipAdi = string.IsNullOrWhiteSpace(d.Ad) ? d.Kod : d.Ad;
                }
                else
                    sahipAdi = "(kayıp)";

                // Yazma planı (yalnız Eksik ve YapisinaGoreSecilebilir)
                if (sinif.Kategori is AdresCozumKategorisi.Eksik or AdresCozumKategorisi.YapisinaGoreSecilebilir)
                {
                    // Current values come from the stored address and are trimmed, with blanks
                    // turned to null; the source city and district come from the resolver result.
                    var yaz = YazmaPlanla(adres, cozum, katalog);
                    satirlar.Add(new AdresCozumSatiri(
                        AdresId: adres.Id, Sinif: sinif.Kategori, SinifGerekce: sinif.Gerekce,
                        BulunanYazim: sinif.BulunanYazim,
                        MevcutIl: yaz.MevcutIl, MevcutIlce: yaz.MevcutIlce,
                        Mahalle: yaz.Mahalle, Sokak: yaz.Sokak, KapiNo: yaz.KapiNo, PostaKodu: yaz.Posta,
                        KaynakIl: yaz.KaynakIl, KaynakIlce: yaz.KaynakIlce, Cozum: cozum, HamMetin: adres.AddressLine1 ?? "",
                        Belgede: belgede.Contains(adres.Id), GibdeGonderilmis: gibde.Contains(adres.Id),
                        SahipTur: sahipTur, SahipAdi: sahipAdi, SahipAlt: sahipAlt,
                        EntityType: adres.EntityType, EntityId: adres.EntityId));
                }

                // Keyed by the enum member name, so all items of one category add to the same
                // counter.
                var anahtar = sinif.Kategori.ToString();
                ozet[anahtar] = ozet.GetValueOrDefault(anahtar) + 1;
            }
            // Uses the batch length, so a last batch shorter than 200 still brings islenen to
            // toplam.
            islenen += parti.Length;
            ilerleme?.Report((islenen, toplam));
        }

        return new AdresCozumRaporu { Satirlar = satirlar, Ozet = ozet };
    }

    /// <summary>
    /// Verilen adres id'lerinden belgelerde (sipariş, irsaliye, sevkiyat, satış faturası) kullanılanları ve
    /// GİB'e gönderilmiş faturada kullanılanları döndürür.
    /// </summary>
    private static async Task<(HashSet<int> belgede, HashSet<int> gibde)> BelgeKullanimAsync(CyriviaDbContext ctx,
        List<int> ids, CancellationToken ct)
    {
        // Both sets start empty; when there are no ids they are returned without any query.
        var belgede = new HashSet<int>();
        var gibde = new HashSet<int>();
        if (ids.Count == 0)
            return (belgede, gibde);

        // Each document type is queried separately, limited to the given ids, and the distinct
        // matches are merged into belgede.
        var siparis = await ctx.SalesOrders.AsNoTracking()
            .Where(o => ids.Contains(o.ShippingAddressId))
            .Select(o => o.ShippingAddressId).Distinct().ToListAsync(ct);
        foreach (var a in siparis) belgede.Add(a);

        var irsaliye = await ctx.DeliveryNotes.AsNoTracking()
            .Where(n => n.ShippingAddressId != null && ids.Contains(n.ShippingAddressId.Value))
            .Select(n => n.ShippingAddressId!.Value).Distinct().ToListAsync(ct);
        foreach (var a in irsaliye) belgede.Add(a);

        var sevkiyat = await ctx.Set<CYRIVIA.Domain.Entities.Warehouse.Shipment>().AsNoTracking()
            .Where(sh => ids.Contains(sh.ShippingAddressId))
            .Select(sh => sh.ShippingAddressId).Distinct().ToListAsync(ct);
        foreach (var a in sevkiyat) belgede.Add(a);

        // Any sales invoice billed to the address marks it as used in a document; only invoices
        // with a non-empty EInvoiceUUID also add it to gibde.
        var efatura = await ctx.SalesInvoices.AsNoTracking()
            .Where(i => i.BillingAddressId != null && ids.Contains(i.BillingAddressId.Value))
            .Select(i => new { BillingAddressId = i.BillingAddressId!.Value,
                               GibDondu = i.EInvoiceUUID != null && i.EInvoiceUUID != "" })
            .ToListAsync(ct);
        foreach (var f in efatura)
        {
            belgede.Add(f.BillingAddressId);
            if (f.GibDondu) gibde.Add(f.BillingAddressId);
        }
        return (belgede, gibde);
    }

    private static (String? MevcutIl, String? MevcutIlce, String? Mahalle, String? Sokak, String? KapiNo,
        String? Posta, String? KaynakIl, String? KaynakIlce) YazmaPlanla(
        CYRIVIA.Domain.Entities.MDM.Address a, AdresCozumSonucu cozum, AdresKatalogu katalog)
    {
        // Turns blank values into null and trims the others, so a stored "  " appears as null in
        // the preview.
        String? Bos(String? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        var il = katalog.Il(a.CityId);
        // The district is searched only within the address's own city, so a district id from
        // another city, or an inactive one, gives null.
        var ilce = a.DistrictId.HasValue ? katalog.Ilceler(a.CityId).FirstOrDefault(d => d.Id == a.DistrictId.Value) : null;
        return (Bos(il?.CityName), Bos(ilce?.DistrictName), Bos(a.Neighborhood), Bos(a.StreetName),
                Bos(a.BuildingNumber), Bos(a.PostalCode), cozum.IlAdi, cozum.IlceAdi);
    }

    public async Task<AdresUygulamaRaporu> AdresCozumlemeUygulaAsync(
        IReadOnlyList<AdresUygulamaKalemi> kalemler, AdresUygulamaSecenekleri secenekler,
        int? userId, string? userName, IProgress<(int islenen, int toplam)>? ilerleme = null,
        CancellationToken ct = default)
    {
        var sonuclar = new List<AdresUygulamaSatirSonucu>();
        var uygulanan = 0; var atlanan = 0; var degisen = 0;
        // Empty input returns an error report without opening any context.
        if (kalemler.Count == 0)
            return new AdresUygulamaRaporu { HataMesaji = "Uygulanacak satır seçilmedi." };

        try
        {
            // Referansları bir kez yükle (il/ilçe doğrulama)
            List<City> iller;
            List<District> ilceler;
            HashSet<int> belgede, gibde;
            // Reference data and document usage are loaded once, before any write, and this
            // context is disposed before the batch loop starts.
            await using (var ctx0 = await _contextFactory.CreateDbContextAsync(ct))
            {
                iller = await ctx0.Cities.AsNoTracking().Where(c => c.IsActive && !c.IsDeleted).ToListAsync(ct);
                ilceler = await ctx0.Districts.AsNoTracking().Where(d => d.IsActive && !d.IsDeleted).ToListAsync(ct);
                (belgede, gibde) = await BelgeKullanimAsync(
                    ctx0, kalemler.Select(k => k.AddressId).ToList(), ct);
            }
            var katalog = new AdresKatalogu(iller, ilceler);

            var toplam = kalemler.Count;
            var islenen = 0;
            // Parti parti — her partide taze context + tek SaveChangesAsync; ilerleme parti sonunda raporlanır.
            foreach (var parti in kalemler.Chunk(PartiBoyutu))
            {
                ct.ThrowIfCancellationRequested();
                // The addresses are loaded with tracking, so the property setters below are
                // persisted by the SaveChangesAsync at the end of the batch.
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                var pIds = parti.Select(k => k.AddressId).ToList();
                var adresler = (await ctx.Addresses.Where(a => pIds.Contains(a.Id)).ToListAsync(ct))
                    .ToDictionary(a => a.Id);

                foreach (var k in parti)
                {
                    // Items are skipped in this order: not found, deleted, warehouse (only when
                    // that option is on), used in a document (only when that option is on). Each
                    // skip adds a failed row and increments atlanan.
                    if (!adresler.TryGetValue(k.AddressId, out var a))
                    { sonuclar.Add(new(k.AddressId, false, "Adres bulunamadı.")); atlanan++; continue; }
                    if (a.IsDeleted)
                    { sonuclar.Add(new(k.AddressId, false, "Adres silinmiş.")); atlanan++; continue; }
                    if (secenekler.DepoAdreslerineDokunma && a.EntityType == "Warehouse")
                    { sonuclar.Add(new(k.AddressId, false, "Depo adresi — kapsam dışı.")); atlanan++; continue; }
                    if (secenekler.BelgedeKullanilanlariAtla && belgede.Contains(a.Id))
                    {
                        // The reason separates an invoice already sent to GİB from other document
                        // use.
                        sonuclar.Add(new(k.AddressId, false,
                            gibde.Contains(a.Id) ? "GİB'e gönderilmiş faturada kullanılıyor." : "Belgede kullanılıyor."));
                        atlanan++; continue;
                    }

                    // Before and after snapshots are keyed by field label and serialized into the
                    // audit entry.
                    var oncesi = new Dictionary<string, object?>();
                    var sonrasi = new Dictionary<string, object?>();
                    var alanlar = 0;

                    // Dolu alan kuralı: yalnız-boş ve mevcut-ezme seçenekleri.
                    void Uygula(string alan, string? mevcut, string? yeni, Action<string> set)
                    {
                        // Applies a text field in steps. A blank suggestion is ignored. A filled
                        // current value is kept when YalnizBosAlanlariDoldur is on, or when
                        // MevcutDegerleriEz is off. A value equal after trimming is skipped, so
                        // current "Atatürk" and suggestion " Atatürk " make no change. Otherwise
                        // the trimmed value is written and both alanlar (this item) and degisen
                        // (the whole run) grow.
                        if (string.IsNullOrWhiteSpace(yeni)) return;          // öneri yok
                        var mevcutDolu = !string.IsNullOrWhiteSpace(mevcut);
                        if (mevcutDolu && secenekler.YalnizBosAlanlariDoldur) return;
                        if (mevcutDolu && !secenekler.MevcutDegerleriEz) return;
                        if (string.Equals(mevcut?.Trim(), yeni.Trim(), StringComparison.Ordinal)) return;
                        oncesi[alan] = mevcut; sonrasi[alan] = yeni.Trim();
                        set(yeni.Trim()); alanlar++; degisen++;
                    }

                    // Mahalle/sokak/kapı no
                    Uygula("Mahalle", a.Neighborhood, k.Mahalle, v => a.Neighborhood = v);
                    Uygula("Sokak", a.StreetName, k.Sokak, v => a.StreetName = v);
                    Uygula("Kapı No", a.BuildingNumber, k.KapiNo, v => a.BuildingNumber = v);

                    // İl — seçenek açıksa tespit edilemeyen (sahte) il dolu sayılmaz.
                    var ilceAdi = a.DistrictId.HasValue ? katalog.IlceId(a.DistrictId.Value)?.DistrictName : null;
                    string? not = null;
                    var ilDegisti = false;
                    // A city is written only when the suggestion is positive, differs from the
                    // current one and exists in the active catalog.
                    if (k.CityId.HasValue && k.CityId > 0 && k.CityId != a.CityId && katalog.Il(k.CityId.Value) is not null)
                    {
                        // With SahteIlUzerineYaz, the configured SahteCityId counts as empty. For
                        // example, with SahteCityId 99, current 99 and suggestion 34,
                        // mevcutGercekDolu is false, 34 is written even under
                        // YalnizBosAlanlariDoldur, and the before value is tagged " (tespit
                        // edilemedi)".
                        var mevcutSahteMi = secenekler.SahteIlUzerineYaz && a.CityId == secenekler.SahteCityId;
                        var mevcutGercekDolu = a.CityId > 0 && !mevcutSahteMi;
                        // The same two-option rule as Uygula: a real filled city is replaced only
                        // when YalnizBosAlanlariDoldur is off and MevcutDegerleriEz is on.
                        if (!mevcutGercekDolu || !secenekler.YalnizBosAlanlariDoldur)
                        {
                            if (!mevcutGercekDolu || secenekler.MevcutDegerleriEz)
                            {
                                oncesi["İl"] = katalog.Il(a.CityId)?.CityName + (mevcutSahteMi ? " (tespit edilemedi)" : null);
                                sonrasi["İl"] = katalog.Il(k.CityId.Value)!.CityName;
                                a.CityId = k.CityId.Value; ilDegisti = true; alanlar++; degisen++;
                            }
                        }
                    }

                    // İlçe — adresin (gerekirse yeni yazılan) iline ait olmalı.
                    if (k.DistrictId.HasValue && k.DistrictId > 0 && k.DistrictId != a.DistrictId)
                    {
                        // Checked against a.CityId, which may already hold the city written just
                        // above, so a district of the new city is accepted.
                        var ilce = katalog.Ilceler(a.CityId).FirstOrDefault(d => d.Id == k.DistrictId.Value);
                        if (ilce is null)
                            not = "İlçe adresin iline ait değil — yalnız ilçe yazılmadı.";
                        else
                        {
                            // The current district counts as filled only if it belongs to the
                            // address's current (possibly new) city; a leftover district from the
                            // old city is treated as empty.
                            var mevcutI = a.DistrictId.HasValue
                                && katalog.Ilceler(a.CityId).Any(d => d.Id == a.DistrictId.Value);
                            if (!mevcutI || !secenekler.YalnizBosAlanlariDoldur)
                            {
                                if (!mevcutI || secenekler.MevcutDegerleriEz)
                                {
                                    oncesi["İlçe"] = ilceAdi; sonrasi["İlçe"] = ilce.DistrictName;
                                    a.DistrictId = ilce.Id; alanlar++; degisen++;
                                }
                            }
                        }
                    }

                    // İl değişti ve mevcut ilçe yeni ile ait değil → eski ilçe boşaltılır.
                    if (ilDegisti && a.DistrictId.HasValue
                        && !katalog.Ilceler(a.CityId).Any(d => d.Id == a.DistrictId.Value))
                    {
                        // Runs after the district step, so it only clears a district that the step
                        // above did not replace with a valid one. It overwrites the İlçe snapshot
                        // entries, and ??= keeps any earlier note.
                        oncesi["İlçe"] = ilceAdi; sonrasi["İlçe"] = null;
                        a.DistrictId = null; alanlar++; degisen++;
                        not ??= "İl değişti, yeni ilçe bulunamadı — eski ilçe boşaltıldı.";
                    }

                    // Posta kodu — yalnız 5 rakam
                    var posta = k.PostaKodu;
                    // Only exactly five digits pass: "34710" is applied under the Uygula rules,
                    // while "3471" or "34 710" is ignored.
                    if (posta is not null && System.Text.RegularExpressions.Regex.IsMatch(posta, @"^\d{5}$"))
                        Uygula("Posta Kodu", a.PostalCode, posta, v => a.PostalCode = v);

                    // An item with no changed field is reported as skipped, with the district note
                    // if there is one or the generic reason otherwise.
                    if (alanlar == 0)
                    {
                        sonuclar.Add(new(k.AddressId, false, not ?? "Uygulanabilir değişiklik kalmadı (alan dolmuş).")); atlanan++;
                        continue;
                    }
                    // ModifiedBy is set only for a positive user id.
                    if (userId.HasValue && userId.Value > 0) a.ModifiedBy = userId.Value;
                    // The audit text lists the changed field labels, the optional user name, and
                    // the address line cut to 180 characters; the entry is given the batch
                    // context.
                    IslemGunlugu.Aktif?.Ekle(ctx, "MDM", "ADRES_COZUMLEME", "MDM.Addresses", a.Id,
                        $"Toplu adres çözümleme ({string.Join(", ", sonrasi.Keys)})" +
                        (string.IsNullOrWhiteSpace(userName) ? "" : $" · {userName}") + $": {Kirp(a.AddressLine1, 180)}",
                        null, JsonSerializer.Serialize(oncesi), JsonSerializer.Serialize(sonrasi), "WARNING");
                    sonuclar.Add(new(k.AddressId, true, not, alanlar)); uygulanan++;
                }
                // One save per batch: batches saved before a cancellation or error stay stored.
                await ctx.SaveChangesAsync(ct);
                islenen += parti.Length;
                ilerleme?.Report((islenen, toplam));
            }
            return new AdresUygulamaRaporu { Satirlar = sonuclar, Uygulanan = uygulanan, Atlanan = atlanan,
                DegisenAlanSayisi = degisen };
        }
        catch (OperationCanceledException)
        {
            // Cancellation, between batches or during a query or save, returns the partial counts
            // and rows gathered so far.
            return new AdresUygulamaRaporu { Satirlar = sonuclar, Uygulanan = uygulanan, Atlanan = atlanan,
                DegisenAlanSayisi = degisen, HataMesaji = "İşlem iptal edildi — o ana kadar KAYDEDİLEN partiler kalıcıdır." };
        }
        catch (Exception ex)
        {
            // Any other exception is turned into a report message instead of being rethrown.
            return new AdresUygulamaRaporu { Satirlar = sonuclar, Uygulanan = uygulanan, Atlanan = atlanan,
                DegisenAlanSayisi = degisen, HataMesaji = "Uygulama başarısız: " + ex.Message };
        }
    }

    /// <summary>
    /// Maps an owner to (title, name, label). A found warehouse gives code, name and "DEPO"; a
    /// missing one gives "DEPO (kayıp)". Any other entity type is looked up among partners: ŞUBE
    /// when the flag is set, ANA CARİ otherwise, and "ÖKSÜZ" when not found.
    /// </summary>
    private static (string? unvan, string? ad, string tur) SahipBilgisi(
        CYRIVIA.Domain.Entities.MDM.Address a, Dictionary<int, (string, string, bool)> partnerler,
        Dictionary<int, (string, string)> depolar)
    {
        if (a.EntityType == "Warehouse")
        {
            if (!depolar.TryGetValue(a.EntityId, out var d))
                return (null, null, "DEPO (kayıp)");
            return (d.Item1, d.Item2, "DEPO");
        }
        if (partnerler.TryGetValue(a.EntityId, out var p))
            return (p.Item1, p.Item2, p.Item3 ? "ŞUBE" : "ANA CARİ");
        return (null, null, "ÖKSÜZ");
    }
    /// <summary>
    /// Null or empty gives ""; longer text is cut to n characters plus "…", so 200 characters with
    /// n = 180 become 181.
    /// </summary>
    private static string Kirp(string? s, int n) => string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n] + "…";
}
