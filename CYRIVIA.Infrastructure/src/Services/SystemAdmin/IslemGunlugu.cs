namespace CYRIVIA.Infrastructure.Services.SystemAdmin;

using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;

/// <summary>Denetim izi (audit) yazıcısı.
///
/// İki kanal:
///  - Ekle(ctx): çağıranın context'ine eklenir — denetimli işi ile AYNI
///    transaction'a girer (ctx.Denetle)
///  - TryKaydetAsync: kendi context'i ile bağımsız yazım — ASLA HATA
///    FIRLATMAZ</summary>
public sealed class IslemGunlugu
{
    /// <summary>
    /// Null until Baslat runs; Denetle then silently writes nothing.
    /// </summary>
    public static IslemGunlugu? Aktif { get; private set; }

    /// <summary>DI build sonunda bir kez başlatılır — statik erişim için.</summary>
    public static void Baslat(ICurrentUserProvider kimlik, IDbContextFactory<CyriviaDbContext> fabrika)
        => Aktif = new IslemGunlugu(kimlik, fabrika);

    private readonly ICurrentUserProvider _kimlik;
    private readonly IDbContextFactory<CyriviaDbContext> _fabrika;
    /// <summary>
    /// Read once per process and stamped on every entry.
    /// </summary>
    private static readonly string MakineAdi = Environment.MachineName;

    /// <summary>Aktif kullanıcı id'si.</summary>
    public int? KimlikUserId => _kimlik.UserId;

    private IslemGunlugu(ICurrentUserProvider kimlik, IDbContextFactory<CyriviaDbContext> fabrika)
    {
        _kimlik = kimlik;
        _fabrika = fabrika;
    }

    /// <summary>Denetimli mutasyonla AYNI transaction'da log satırı.</summary>
    public void Ekle(CyriviaDbContext ctx, string modul, string islem, string hedefTablo,
        int? hedefId, string ozet, string? belgeNo = null, string? eskiJson = null,
        string? yeniJson = null, string onem = "INFO")
        => ctx.Set<AuditLog>().Add(Kayit(modul, islem, hedefTablo, hedefId, ozet, belgeNo, eskiJson, yeniJson, onem));

    /// <summary>Bağımsız (kendi context'i) denetim izi yazıcı. ASLA HATA FIRLATMAZ.</summary>
    public async Task TryKaydetAsync(string modul, string islem, string hedefTablo,
        int? hedefId, string ozet, string? belgeNo = null, string onem = "INFO",
        string? kullaniciAdi = null, int? kullaniciId = null)
    {
        try
        {
            // Guard before any database work so a missing factory ends quietly instead of throwing
            // inside the try.
            if (_fabrika == null) return;
            await using var ctx = await _fabrika.CreateDbContextAsync();
            var kayit = Kayit(modul, islem, hedefTablo, hedefId, ozet, belgeNo, null, null, onem);
            // giriş olayı kullanıcısıyla (login anında henüz kimliği yok)
            if (kullaniciAdi != null) kayit.Username = kullaniciAdi;
            if (kullaniciId != null) kayit.UserId = kullaniciId;
            ctx.Set<AuditLog>().Add(kayit);
            // Saved here on its own context, so the entry persists even if the caller's
            // transaction later rolls back.
            await ctx.SaveChangesAsync();
        }
        catch (Exception)
        {
            // denetim yazımı asla işlemi bozmaz
        }
    }

    /// <summary>
    /// Builds an entry without saving; Ekle relies on the caller's SaveChanges to commit it
    /// together with the audited change.
    /// </summary>
    private AuditLog Kayit(string modul, string islem, string hedefTablo, int? hedefId,
        string ozet, string? belgeNo, string? eskiJson, string? yeniJson, string onem)
    {
        return new AuditLog
        {
            UserId = _kimlik.UserId,
            Username = _kimlik.Username ?? "SYSTEM",
            Action = islem,
            EntityName = hedefTablo,
            EntityId = hedefId,
            OldValues = eskiJson,
            NewValues = yeniJson,
            ActionDate = DateTime.UtcNow,
            Module = modul,
            Summary = ozet.Length <= 500 ? ozet : ozet[..500],
            DocumentNo = belgeNo?.Length <= 50 ? belgeNo : belgeNo?[..50],
            Source = _kimlik.Source,
            MachineName = MakineAdi,
            Severity = onem,
            IsActive = true,
            IsDeleted = false,
        };
    }

    /// <summary>Saklama süresi (AUDIT.RETENTION_DAYS; 0/yok = 730) aşan
    /// satırları yığın yığın siler (EF Core 7+ ExecuteDeleteAsync).
    /// Bu da bağımsız DbContext ile — asla hata fırlatmaz.</summary>
    public async Task TrySaklamaTemizligiAsync()
    {
        try
        {
            if (_fabrika == null) return;
            await using var ctx = await _fabrika.CreateDbContextAsync();
            var retRaw = await ctx.Set<CYRIVIA.Domain.Entities.System.SystemSetting>()
                .AsNoTracking()
                .Where(s => s.SettingKey == "AUDIT.RETENTION_DAYS" && !s.IsDeleted)
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();
            // A missing, non-numeric, zero or negative setting all fall back to 730 days.
            var gun = int.TryParse(retRaw, out var parsed) && parsed > 0 ? parsed : 730;
            var esik = DateTime.UtcNow.AddDays(-gun);
            // CRITICAL olaylar daha uzun tutulur (en az 10 yıl)
            var kritikEsik = DateTime.UtcNow.AddDays(-Math.Max(gun, 3650));
            // Yığın yığın — tek seferde dev tablo DELETE'i lock/log üretmesin
            for (var tur = 0; tur < 50; tur++)
            {
                var silinen = await ctx.Set<AuditLog>()
                    .Where(a => a.ActionDate < esik
                             && (a.Severity != "CRITICAL" || a.ActionDate < kritikEsik))
                    .OrderBy(a => a.ActionDate)
                    .Take(1000)
                    .ExecuteDeleteAsync();
                // A short batch means nothing older remains to delete.
                if (silinen < 1000) break;
            }
        }
        catch (Exception)
        {
            // temizlik başarısız olursa kayıtlar kalır — bir sonraki çağrı dener
        }
    }
}

/// <summary>Denetimli yazma yapan manuel endpoint'ler için statik etiketleyici.</summary>
public static class IslemGunluguExtensions
{
    /// <summary>
    /// Passes no old or new JSON; only the summary fields are recorded.
    /// </summary>
    public static void Denetle(this CyriviaDbContext ctx, string modul, string islem,
        string hedefTablo, int? hedefId, string ozet,
        string? belgeNo = null, string onem = "INFO")
        => IslemGunlugu.Aktif?.Ekle(ctx, modul, islem, hedefTablo, hedefId, ozet, belgeNo, onem: onem);
}
