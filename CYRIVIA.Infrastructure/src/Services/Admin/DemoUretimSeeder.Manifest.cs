/*
 * Seeds and removes a demo production data set, keeping a JSON manifest of every created Id in
 * SystemSettings under ManifestKey. Creation stages record Ids into a DemoManifest as they go, and
 * if a stage throws, DurAsync still saves the partial manifest so removal can find what exists.
 * Removal and its preview both read the manifest and walk the same ordered table list from
 * SilmePlaniAsync, building SQL conditions from the stored Ids. Date shifting moves the manifest's
 * records forward by the days elapsed since creation. Each public operation opens its own context
 * from the factory and reports errors through Result instead of throwing.
 */
using System.Text.Json;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Admin;

/// <summary>
/// Demo üretim verisi (#DEMO-UE01): üretim zincirini (sayım → emir → talep → parti → teslim → paketleme)
/// servisler üzerinden kurar, oluşturduğu her kaydın Id'sini SystemSettings'teki manifest'e yazar; SİL
/// yalnız manifest'teki kayıtları kaldırır.
/// </summary>
public interface IDemoUretimSeeder
{
    Task<Result<DemoUretimRapor>> UretAsync(CancellationToken ct = default);
    Task<Result<DemoTemizlikRapor>> SilAsync(CancellationToken ct = default);
    Task<Result<DemoTemizlikOnizleme>> TemizlikOnizlemeAsync(CancellationToken ct = default);
    Task<Result<DemoTarihKaydirmaRapor>> TarihleriBugunuKaydirAsync(CancellationToken ct = default);
}

/// <summary>Demo üretiminin oluşturduğu kayıtların Id'leri.</summary>
public class DemoManifest
{
    /// <summary>
    /// Creation time as a string; TarihleriBugunuKaydirAsync writes it in the round-trip "o" format
    /// and treats a missing or unparsable value as today.
    /// </summary>
    public string? Olusturma { get; set; }
    public int? AnaDepo { get; set; }
    /// <summary>
    /// Id lists per table. SilmePlaniAsync builds IN conditions from Ccp, Pkt, Handoff, Batch,
    /// Transfer, Po, BomParam, Lot, Sayim and Hat, and it removes steps through their order ids in
    /// Po.
    /// </summary>
    public List<int> Urun { get; set; } = new();
    public List<int> Sayim { get; set; } = new();
    public List<int> Lot { get; set; } = new();
    public List<int> BomParam { get; set; } = new();
    public List<int> Hat { get; set; } = new();
    public List<int> Po { get; set; } = new();
    public List<int> Step { get; set; } = new();
    public List<int> Ccp { get; set; } = new();
    public List<int> Transfer { get; set; } = new();
    public List<int> Batch { get; set; } = new();
    public List<int> Handoff { get; set; } = new();
    public List<int> Pkt { get; set; } = new();
}

public class DemoUretimRapor
{
    public string? SayimNumarasi { get; set; }
    public int LotSayisi { get; set; }
    public int EmirSayisi { get; set; }
    public int AdimSayisi { get; set; }
    public int CcpSayisi { get; set; }
    public int TalepSayisi { get; set; }
    public int PartiSayisi { get; set; }
    public int TeslimSayisi { get; set; }
    public int PaketlemeSayisi { get; set; }
    public int PaketKalemSayisi { get; set; }
    public List<string> Notlar { get; set; } = new();
    public string Ozet => $"{LotSayisi} lot, {EmirSayisi} üretim emri ({AdimSayisi} adım, {CcpSayisi} CCP), {TalepSayisi} malzeme talebi, "
        + $"{PartiSayisi} parti, {TeslimSayisi} teslim, {PaketlemeSayisi} paketleme emri ({PaketKalemSayisi} kalem)";
}

public class DemoTemizlikRapor
{
    public int CozulenRezerv { get; set; }
    public int SilinenSatir { get; set; }
    public int DokunulanTablo { get; set; }
    public int DuzeltilenLokasyon { get; set; }
    public bool AnaDepoBayragiGeriAlindi { get; set; }
    public bool TamTemizlik { get; set; }
    public List<string> Notlar { get; set; } = new();
}

/// <summary>Önizlemede bir tablonun silinecek satır sayısı.</summary>
public class DemoTemizlikSatir
{
    public string Tablo { get; set; } = "";
    /// <summary>
    /// A long because the preview reads COUNT(*) as a long scalar.
    /// </summary>
    public long Satir { get; set; }
}

public class DemoTarihKaydirmaRapor
{
    /// <summary>
    /// Each counter counts the entities of that kind that were found and shifted, and stays 0 when
    /// no day shift is needed.
    /// </summary>
    public int GuncellenenEmir { get; set; }
    public int GuncellenenAdim { get; set; }
    public int GuncellenenCcp { get; set; }
    public int GuncellenenParti { get; set; }
    public int GuncellenenTeslim { get; set; }
    public int GuncellenenTalep { get; set; }
    public int GuncellenenPaket { get; set; }
}

/// <summary>Bir demo üretim emrinin planı: vardiya, miktar, hangi duruma kadar ilerletileceği.</summary>
public sealed record EmirPlani(string VardiyaKodu, decimal Miktar, int GunOfseti, int Saat, ProductionStatus HedefDurum,
    int TamamlananAdim, bool DevamEdeniBaslat, bool CcpYaz, TransferStatus? TalepDurumu, decimal? PartiMiktari);

/// <summary>Bir demo paketleme emrinin planı.</summary>
public sealed record PaketPlani(string VardiyaKodu, decimal KaynakMiktar, int GunOfseti, int Saat, int Dakika, PackagingOrderStatus HedefDurum);

public partial class DemoUretimSeeder : IDemoUretimSeeder
{
    private const string Etiket = "#DEMO-UE01";
    /// <summary>
    /// Fixed SystemSettings key under which the manifest JSON is stored and looked up.
    /// </summary>
    private const string ManifestKey = "Seed.Demo.Uretim.v1";
    private const string AnaDepoKodu = "0001";
    private const string UretimDepoKodu = "URT-ARA";
    private const string HatKodu = "DEMO-HAT-01";
    private const string KodDokme = "EMRE-YM-YUFKA";
    private const int VarsayilanRafOmru = 30;

    /// <summary>Demonun çalışması için bulunması gereken ürünler (yarı mamul + hammadde + ambalaj).</summary>
    private static readonly string[] DemoUrunKodlari = { KodDokme, "EMRE-HM-UN", "EMRE-HM-TUZ", "EMRE-AMB-KOLI" };
    /// <summary>Varsa sayıma eklenen ek demo ürünleri.</summary>
    private static readonly string[] EkDemoUrunKodlari = { "EMRE-HM-NISASTA", "EMRE-AMB-POSET" };

    /// <summary>Sayım satırları: ürün kodu, ad, raf ömrü (gün), miktar, lokasyon etiketi.</summary>
    private static readonly (string Kod, string Ad, int? Raf, decimal Miktar, string LokKod)[] SayimSatirlari =
    {
        ("EMRE-HM-UN", "Un (Tip 550)", 180, 2000m, "A-01"),
        ("EMRE-HM-TUZ", "Tuz", 720, 200m, "A-02"),
        ("EMRE-HM-NISASTA", "Nişasta", 365, 300m, "A-03"),
        ("EMRE-AMB-KOLI", "Koli", null, 500m, "B-01"),
        ("EMRE-AMB-POSET", "Poşet", null, 2000m, "B-02"),
    };

    /// <summary>Üç emir: biri planlı, biri serbest, biri üretimde (adımları kısmen tamamlanmış).</summary>
    private static readonly EmirPlani[] Planlar =
    {
        new("SABAH", 400m, 0, 7, ProductionStatus.InProgress, 3, true, true, TransferStatus.Prepared, 200m),
        new("AKSAM", 300m, 0, 15, ProductionStatus.Released, 0, false, false, TransferStatus.Preparing, null),
        new("SABAH", 500m, 1, 7, ProductionStatus.Planned, 0, false, false, TransferStatus.Requested, null),
    };

    /// <summary>
    /// The first packaging order is planned for today at 13:30 and is InProgress; the second is
    /// planned for the next day at 16:00 and stays Planned.
    /// </summary>
    private static readonly PaketPlani[] PaketPlanlari =
    {
        new("SABAH", 150m, 0, 13, 30, PackagingOrderStatus.InProgress),
        new("AKSAM", 100m, 1, 16, 0, PackagingOrderStatus.Planned),
    };

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DemoUretimSeeder> _logger;

    public DemoUretimSeeder(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceScopeFactory scopeFactory, ILogger<DemoUretimSeeder> logger)
    {
        _contextFactory = contextFactory;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Example: the third entry of Planlar, with GunOfseti 1 and Saat 7, gives tomorrow at 07:00
    /// local time, because DateTime.Today is local midnight. Only the first entry has
    /// TamamlananAdim 3, DevamEdeniBaslat and CcpYaz set, and a PartiMiktari of 200 out of its
    /// Miktar of 400.
    /// </summary>
    private static DateTime PlanTarihi(EmirPlani plan) => DateTime.Today.AddDays(plan.GunOfseti).AddHours(plan.Saat);

    /// <summary>Yufka reçetesinin demo proses adımları (pişirme kritik kontrol noktası).</summary>
    private static List<BOMProductionParameter> DemoAdimlari() => new()
    {
        new() { StepOrder = 1, StepName = "Tartım", StepType = ProductionStepType.Weighing, TargetDuration = 10 },
        new() { StepOrder = 2, StepName = "Yoğurma", StepType = ProductionStepType.Mixing, TargetDuration = 20, MinTemperature = 22, TargetTemperature = 25, MaxTemperature = 28 },
        new() { StepOrder = 3, StepName = "Dinlendirme", StepType = ProductionStepType.Resting, TargetDuration = 30 },
        new() { StepOrder = 4, StepName = "Açma", StepType = ProductionStepType.Shaping, TargetDuration = 40 },
        new() { StepOrder = 5, StepName = "Pişirme", StepType = ProductionStepType.Baking, TargetDuration = 15, MinTemperature = 180, TargetTemperature = 200, MaxTemperature = 220, IsCriticalControlPoint = true },
    };

    /// <summary>
    /// Every failed precondition gets the same fixed prefix in front of its reason.
    /// </summary>
    private static Result<DemoUretimRapor> Eksik(string neden)
        => Result<DemoUretimRapor>.Failure("Demo ön koşulu eksik: " + neden);

    /// <summary>A stage failed: what was created so far stays in the manifest, so SİL can remove it.</summary>
    private async Task<Result<DemoUretimRapor>> DurAsync(DemoManifest manifest, string asama, Exception ex, CancellationToken ct)
    {
        _logger.LogError(ex, "Demo üretimi '{Asama}' aşamasında durdu ({Etiket}).", asama, Etiket);
        // A manifest write error is only logged, so the caller still gets the stage failure
        // instead of a second exception.
        try { await ManifestYazAsync(manifest, ct); }
        catch (Exception yazEx) { _logger.LogError(yazEx, "Demo manifest'i yazılamadı."); }
        // The inner exception's message is preferred, since EF Core's DbUpdateException wraps the
        // provider's database error.
        return Result<DemoUretimRapor>.Failure($"Demo üretimi '{asama}' aşamasında durdu: {(ex.InnerException ?? ex).Message} "
            + "— o ana kadar oluşturulanlar manifest'te; SİL ile temizlenebilir.");
    }

    /// <summary>
    /// Only reorders the arguments for SeedAdimLoglariAsync.
    /// </summary>
    private Task AdimlariIlerletAsync(DemoManifest manifest, DemoUretimRapor rapor, int emirId, EmirPlani plan, DateTime planTarihi,
        int operatorId, string operatorAdi, int vardiyaId, int bomId, CancellationToken ct)
        => SeedAdimLoglariAsync(emirId, bomId, manifest, rapor, planTarihi, plan, operatorId, operatorAdi, vardiyaId, ct);

    /// <summary>Manifest'i kendi context'iyle SystemSettings'e yazar (yoksa ekler).</summary>
    private async Task ManifestYazAsync(DemoManifest manifest, CancellationToken ct)
    {
        // A separate context means only the manifest row is saved here, whatever the caller's
        // context is tracking.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var json = JsonSerializer.Serialize(manifest);
        // Upsert: the first write adds a read-only, active System row; later writes replace the
        // JSON and set ModifiedDate in UTC.
        var ayar = await db.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == ManifestKey, ct);
        if (ayar == null)
            db.SystemSettings.Add(new SystemSetting
            {
                SettingKey = ManifestKey, SettingValue = json, SettingGroup = "System", DataType = "Json",
                Description = "Demo üretim verisi (#DEMO-UE01) manifesti — SİL bu Id'leri kaldırır.", IsReadOnly = true, IsActive = true
            });
        else
        {
            ayar.SettingValue = json;
            ayar.ModifiedDate = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reads the raw JSON without tracking; the result is null when no row has ManifestKey.
    /// </summary>
    private static Task<string?> ManifestHamAsync(CyriviaDbContext ctx, CancellationToken ct)
        => ctx.SystemSettings.AsNoTracking().Where(s => s.SettingKey == ManifestKey).Select(s => s.SettingValue).FirstOrDefaultAsync(ct);

    /// <summary>Çözümlenen manifest; satır yoksa ya da okunamıyorsa null.</summary>
    private static async Task<DemoManifest?> ManifestOkuAsync(CyriviaDbContext ctx, CancellationToken ct)
    {
        var ham = await ManifestHamAsync(ctx, ct);
        if (string.IsNullOrWhiteSpace(ham)) return null;
        // A manifest that fails to deserialize is treated like a missing one, so the preview
        // reports no manifest and date shifting fails with the missing-manifest message.
        try { return JsonSerializer.Deserialize<DemoManifest>(ham); }
        catch (JsonException) { return null; }
    }

    /// <summary>Varlık tipinin tablo adı, sağlayıcının tırnaklamasıyla (şema dahil).</summary>
    private static string Tablo(CyriviaDbContext ctx, Type entityType)
    {
        // Throws when the type is not mapped, so a wrong entity in the delete plan fails while the
        // plan is built, before any SQL runs.
        var et = ctx.Model.FindEntityType(entityType) ?? throw new InvalidOperationException(entityType.Name + " modelde yok.");
        // The provider's SQL helper supplies the quoting, so names come out bracketed or
        // double-quoted depending on the database.
        var sql = ctx.GetService<ISqlGenerationHelper>();
        return sql.DelimitIdentifier(et.GetTableName()!, et.GetSchema());
    }

    /// <summary>SQL "IN" listesi; boş listede hiçbir satırla eşleşmeyen "(NULL)".</summary>
    private static string In(IEnumerable<int> idler)
    {
        // Example: Ids 3, 3 and 5 give "(3,5)". An empty list gives "(NULL)", and because a
        // comparison with NULL is never true, the condition matches no rows.
        var liste = idler.Distinct().ToList();
        return liste.Count == 0 ? "(NULL)" : "(" + string.Join(",", liste) + ")";
    }

    /// <summary>Canlı veritabanında tabloda kolon var mı (information_schema).</summary>
    private static async Task<bool> KolonVarMiAsync(CyriviaDbContext ctx, string tablo, string kolon, CancellationToken ct)
    {
        // The schema and any bracket, double-quote or backtick quoting are stripped, so only the
        // bare table name is compared, and a same-named table in another schema also counts.
        var parcalar = tablo.Split('.').Select(p => p.Trim('[', ']', '"', '`')).ToArray();
        var ad = parcalar[^1];
        // The scalar column is aliased Value because EF Core's SqlQueryRaw for a scalar type reads
        // the column of that name.
        var sayi = await ctx.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS \"Value\" FROM information_schema.columns WHERE table_name = {0} AND column_name = {1}", ad, kolon)
            .FirstOrDefaultAsync(ct);
        return sayi > 0;
    }

    /// <summary>Silme sırası (bağımlı kayıtlar önce): görünen ad, tablo, koşul.</summary>
    private static Task<List<(string Ad, string Tablo, string Kosul)>> SilmePlaniAsync(CyriviaDbContext ctx, DemoManifest m, CancellationToken ct)
    {
        string T<TEntity>() => Tablo(ctx, typeof(TEntity));
        var sql = ctx.GetService<ISqlGenerationHelper>();
        // Column names are delimited by the provider, so the conditions work whatever quoting the
        // database uses.
        string Id = sql.DelimitIdentifier("Id"), Po = sql.DelimitIdentifier("ProductionOrderId"), Pk = sql.DelimitIdentifier("PackagingOrderId");
        // Order example: CCP measurements come first, packaging lines before their orders, steps,
        // reservations and lines before production orders, stock lots before count slips, and the
        // production line last. CCP rows match either by their own Id or by belonging to a demo
        // order.
        var plan = new List<(string, string, string)>
        {
            ("CCP ölçümleri", T<ProductionCCPMeasurement>(), $"{Id} IN {In(m.Ccp)} OR {Po} IN {In(m.Po)}"),
            ("Paketleme kalemleri", T<PackagingOrderLine>(), $"{Pk} IN {In(m.Pkt)}"),
            ("Paketleme emirleri", T<PackagingOrder>(), $"{Id} IN {In(m.Pkt)}"),
            ("Ara depo teslimleri", T<CYRIVIA.Domain.Entities.Warehouse.ProductionWarehouseHandoff>(), $"{Id} IN {In(m.Handoff)}"),
            ("Partiler", T<ProductionBatch>(), $"{Id} IN {In(m.Batch)}"),
            ("Malzeme talepleri", T<CYRIVIA.Domain.Entities.Warehouse.StockTransfer>(), $"{Id} IN {In(m.Transfer)}"),
            ("Emir adımları", T<ProductionOrderStep>(), $"{Po} IN {In(m.Po)}"),
            ("Rezervasyonlar", T<ProductionOrderReservation>(), $"{Po} IN {In(m.Po)}"),
            ("Emir satırları", T<ProductionOrderLine>(), $"{Po} IN {In(m.Po)}"),
            ("Üretim emirleri", T<ProductionOrder>(), $"{Id} IN {In(m.Po)}"),
            ("Reçete proses adımları", T<BOMProductionParameter>(), $"{Id} IN {In(m.BomParam)}"),
            ("Stok lotları", T<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>(), $"{Id} IN {In(m.Lot)}"),
            ("Sayım fişleri", T<CYRIVIA.Domain.Entities.Warehouse.StockCount>(), $"{Id} IN {In(m.Sayim)}"),
            ("Üretim hattı", T<ProductionLine>(), $"{Id} IN {In(m.Hat)}"),
        };
        // Nothing here awaits, so the plan is returned as an already completed task.
        return Task.FromResult(plan);
    }

    /// <summary>Silmeden önce: manifest var mı, hangi tabloda kaç demo satırı var.</summary>
    public async Task<Result<DemoTemizlikOnizleme>> TemizlikOnizlemeAsync(CancellationToken ct = default)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var manifest = await ManifestOkuAsync(ctx, ct);
            // UretimZamani is the raw creation string, passed on as stored.
            var onizleme = new DemoTemizlikOnizleme { ManifestVar = manifest != null, UretimZamani = manifest?.Olusturma };
            // With no manifest, the preview succeeds with ManifestVar false and an empty table
            // list.
            if (manifest == null) return Result<DemoTemizlikOnizleme>.Success(onizleme);
            foreach (var (ad, tablo, kosul) in await SilmePlaniAsync(ctx, manifest, ct))
            {
                // Table and condition come from SilmePlaniAsync and are spliced into the SQL text;
                // the Ids in them are integers from the manifest.
                var satir = await ctx.Database.SqlQueryRaw<long>($"SELECT COUNT(*) AS \"Value\" FROM {tablo} WHERE {kosul}").FirstOrDefaultAsync(ct);
                onizleme.Tablolar.Add(new DemoTemizlikSatir { Tablo = ad, Satir = satir });
            }
            return Result<DemoTemizlikOnizleme>.Success(onizleme);
        }
        catch (Exception ex)
        {
            // Any failure, including a table lookup or query error, becomes a failed Result rather
            // than an exception.
            _logger.LogError(ex, "Demo temizlik önizleme hatası.");
            return Result<DemoTemizlikOnizleme>.Failure("Önizleme hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Demo kayıtlarının tarihlerini, demonun üretildiği günden bugüne geçen gün kadar ileri alır; manifest'in
    /// üretim zamanı bugüne çekilir.
    /// </summary>
    public async Task<Result<DemoTarihKaydirmaRapor>> TarihleriBugunuKaydirAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            var m = await ManifestOkuAsync(db, ct);
            if (m == null) return Result<DemoTarihKaydirmaRapor>.Failure("Demo manifest'i yok (#DEMO-UE01) — kaydırılacak kayıt bulunamadı.");
            // Example: a manifest created two days ago gives gun = 2, and every shifted date moves
            // two days forward; an unparsable time counts as today, giving 0.
            var uretim = DateTime.TryParse(m.Olusturma, out var o) ? o.Date : DateTime.Today;
            var gun = (DateTime.Today - uretim).Days;
            var r = new DemoTarihKaydirmaRapor();
            // With gun 0, nothing is loaded or saved, but the manifest time is still rewritten
            // below.
            if (gun != 0)
            {
                // Entities are loaded tracked, so the single SaveChangesAsync at the end writes
                // every shifted date; nullable dates stay null.
                foreach (var e in await db.ProductionOrders.Where(x => m.Po.Contains(x.Id)).ToListAsync(ct))
                { e.PlannedStartDate = e.PlannedStartDate.AddDays(gun); e.PlannedEndDate = e.PlannedEndDate.AddDays(gun); e.ActualStartDate = e.ActualStartDate?.AddDays(gun); r.GuncellenenEmir++; }
                // Steps are selected by their order's Id in Po, not by the Step list.
                foreach (var s in await db.ProductionOrderSteps.Where(x => m.Po.Contains(x.ProductionOrderId)).ToListAsync(ct))
                { s.StartedAt = s.StartedAt?.AddDays(gun); s.CompletedAt = s.CompletedAt?.AddDays(gun); r.GuncellenenAdim++; }
                foreach (var c in await db.ProductionCCPMeasurements.Where(x => m.Ccp.Contains(x.Id)).ToListAsync(ct))
                { c.MeasuredAt = c.MeasuredAt.AddDays(gun); r.GuncellenenCcp++; }
                foreach (var b in await db.ProductionBatches.Where(x => m.Batch.Contains(x.Id)).ToListAsync(ct))
                { b.ManufacturingDate = b.ManufacturingDate.AddDays(gun); b.ExpiryDate = b.ExpiryDate?.AddDays(gun); r.GuncellenenParti++; }
                foreach (var h in await db.ProductionWarehouseHandoffs.Where(x => m.Handoff.Contains(x.Id)).ToListAsync(ct))
                { h.ManufacturingDate = h.ManufacturingDate?.AddDays(gun); r.GuncellenenTeslim++; }
                foreach (var t in await db.StockTransfers.Where(x => m.Transfer.Contains(x.Id)).ToListAsync(ct))
                { t.TransferDate = t.TransferDate.AddDays(gun); r.GuncellenenTalep++; }
                foreach (var p in await db.PackagingOrders.Where(x => m.Pkt.Contains(x.Id)).ToListAsync(ct))
                { p.OrderDate = p.OrderDate.AddDays(gun); p.PlannedStartDate = p.PlannedStartDate?.AddDays(gun); p.PlannedEndDate = p.PlannedEndDate?.AddDays(gun); p.ActualStartTime = p.ActualStartTime?.AddDays(gun); r.GuncellenenPaket++; }
                await db.SaveChangesAsync(ct);
            }
            // Resetting the creation time to now means a second run on the same day shifts
            // nothing.
            m.Olusturma = DateTime.Now.ToString("o");
            // The manifest is saved through its own context after the shifted entities, so a
            // failure during the shift leaves the old creation time in place.
            await ManifestYazAsync(m, ct);
            return Result<DemoTarihKaydirmaRapor>.Success(r);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Demo tarih kaydırma hatası.");
            return Result<DemoTarihKaydirmaRapor>.Failure("Tarih kaydırma hatası: " + ex.Message);
        }
    }
}
