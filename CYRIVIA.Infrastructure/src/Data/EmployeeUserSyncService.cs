/*
 * Creates missing login accounts from employee records, deactivates accounts of employees who are
 * no longer active, and reports links that point to missing employees. Both public entry points
 * run one core routine, with or without an employee id, against the caller's context. The routine
 * first loads every username, email and employee link, including filtered-out rows. It then walks
 * the employee rows, adding and deactivating accounts. It saves, attaches the role to the new
 * accounts, saves again, then notes orphans and returns a short Turkish summary of the counts.
 */
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Shared.Security;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Personelden Users üretimi (mobil giriş).
/// İdempotent — yalnız EKSİK hesap üretilir, varsa dokunulmaz;
/// opsiyonel tek-personel modu (cihaz zimmeti verirken çağrılır).
/// </summary>
public static class EmployeeUserSyncService
{
    /// <summary>
    /// Looked up once per run. If no active, undeleted role has this code, new accounts are still
    /// created but get no role, and the summary says so.
    /// </summary>
    private const string PersonelRolKodu = "PERSONEL";
    /// <summary>Sentetik e-posta alanı (valretor.local).</summary>
    private const string SentetikEpostaAlani = "valretor.local";
    // İlk şifre = TC kimlik son 6 hane;
    // TC YOKSA rastgele ilk şifre (yönetici sıfırlar).
    // MustChangePassword = true.

    /// <summary>Toplu kurulum/onarım (tüm personel).</summary>
    public static Task<string> EnsureAsync(CyriviaDbContext ctx, CancellationToken ct = default)
        => CekirdekAsync(ctx, null, ct);

    /// <summary>Tek personel — cihaz zimmet/iade akışı: zimmet verilen personel mutlaka girişe bağlı olsun.</summary>
    public static Task<string> EnsureForEmployeeAsync(CyriviaDbContext ctx, int employeeId, CancellationToken ct = default)
        => CekirdekAsync(ctx, employeeId, ct);

    // ─── Çekirdek ──────────────────────────────────────────────────────────
    //  1) Personelden eksik hesap üret (tekilEmployeeId doluysa yalnız onu);
    //  2) Üretilenlere PERSONEL rolü (rol yoksa bağlanmaz);
    //  3) Ayrılmış/silinmiş personelin aktif kalan hesabını PASİFLE;
    //  4) Yetim bağ (UserId → artık olmayan bir kişiye işaret) TESPİT + DENETİM
    //     notu — sessizce onarmıyoruz (kaynağı düzeltmek insana ait).
    // Yalnız değişiklik varsa SaveChanges.
    //
    // Aktif personel = AYRILIŞ YOK + AKTİF + SİLİNMEMİŞ.

    private static async Task<string> CekirdekAsync(CyriviaDbContext ctx, int? tekilEmployeeId, CancellationToken ct)
    {
        var uretilen = 0; var pasiflenen = 0; var skUretilen = 0; var pasifHesap = 0;
        // One timestamp is shared by every CreatedDate and ValidFrom written in this run.
        var simdi = DateTime.UtcNow;

        // Mevcut username/email setleri (filtresiz — pasif/silinmiş hesabın
        // kodu/e-postası da başkasına verilmez).
        var mevcutAd = new HashSet<string>(await ctx.Users
            .IgnoreQueryFilters().Select(u => u.Username).ToListAsync(ct), StringComparer.OrdinalIgnoreCase);
        // Both sets ignore case, so "Ali" and "ali" count as the same username or email.
        var mevcutMail = new HashSet<string>(await ctx.Users
            .IgnoreQueryFilters().Select(u => u.Email).ToListAsync(ct), StringComparer.OrdinalIgnoreCase);

        // Mevcut personel-hesap bağları (silinmemiş hesaplar; personel başına ilk hesap).
        var bagli = await ctx.Users
            .IgnoreQueryFilters().Where(u => u.EmployeeId != null && !u.IsDeleted)
            .ToListAsync(ct);
        // An employee with several undeleted accounts keeps only the first one returned. The other
        // accounts are neither deactivated nor counted.
        var bagMap = bagli.GroupBy(u => u.EmployeeId!.Value).ToDictionary(g => g.Key, g => g.First());

        var rolHedefi = await ctx.Roles.AsNoTracking()
            .Where(r => r.RoleCode == PersonelRolKodu && r.IsActive && !r.IsDeleted)
            .Select(r => (int?)r.Id).FirstOrDefaultAsync(ct);

        // Personel satırları — ayrılmış/silinmiş dahil (filtresiz); tek-personel modunda yalnız o kişi.
        IQueryable<Employee> sorgu = ctx.Employees
            .IgnoreQueryFilters()
            .AsNoTracking();
        if (tekilEmployeeId.HasValue)
        {
            var tekil = tekilEmployeeId.Value;
            // The id is copied to a local before it is used in the query expression.
            sorgu = sorgu.Where(e => e.Id == tekil);
        }
        var satirlar = await sorgu
            .Select(e => new { e.Id, e.EmployeeCode, e.FirstName, e.LastName, e.IdentityNumber, e.WorkEmail, e.TerminationDate, e.IsActive, e.IsDeleted })
            .ToListAsync(ct);

        var uretilenListe = new List<(User Hesap, int EmployeeId)>();

        foreach (var p in satirlar)
        {
            // An employee is active only with no termination date, IsActive set and not deleted.
            // Failing any one of these sends the row here.
            if (!(p.TerminationDate == null && p.IsActive && !p.IsDeleted))
            {
                // Ayrılmış/silinmiş personel (varsa hesabı) → pasifle.
                bagMap.TryGetValue(p.Id, out var eskiBag);
                // Only an account that is still active is changed. An account already inactive is
                // skipped, so repeated runs add no new audit entries.
                if (eskiBag is { IsActive: true })
                {
                    // Fetched again by Id through ctx.Users, and the fetched entity is modified.
                    var hesap = await ctx.Users.FirstAsync(u => u.Id == eskiBag.Id, ct);
                    hesap.IsActive = false;
                    ctx.Denetle("Kimlik",
                        "Update", "Users", hesap.Id,
                        $"Personel ayrılışı — mobil hesap pasiflendi: {hesap.Username} ({p.FirstName} {p.LastName})",
                        null, "WARN");
                    pasiflenen++;
                }
                continue;
            }

            // Aktif personel — hesabı yoksa ÜRET.
            if (!bagMap.TryGetValue(p.Id, out var mevcutBag))
            {
                // Without an employee code no username can be made, so the employee is skipped
                // with no count.
                var baz = p.EmployeeCode?.Trim();
                if (string.IsNullOrEmpty(baz)) continue;

                // If code "1234" is taken, "p1234" is tried. If that is taken too, the employee is
                // skipped.
                var kullanici = mevcutAd.Contains(baz) ? "p" + baz : baz;
                if (mevcutAd.Contains(kullanici)) continue; // nadir — bu ad da dolu, atla

                // İLK ŞİFRE = TC kimlik son 6 hane.
                // TC boş/kısaysa rastgele ilk şifre (yönetici sıfırlar).
                var tc = p.IdentityNumber?.Trim();
                string sifre;
                // Identity number "12345678901" gives the initial password "678901". Five
                // characters or fewer fall to the random branch.
                if (!string.IsNullOrEmpty(tc) && tc!.Length >= 6)
                    sifre = tc.Substring(tc.Length - 6);
                else
                {
                    // 18 random bytes encode to 24 Base64 characters with no padding. Only the
                    // hash is stored, so an administrator has to set a new password.
                    sifre = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18));
                    skUretilen++;
                }

                var mail = p.WorkEmail?.Trim();
                // A work email that is missing or already used is replaced by a synthetic address
                // built from the username.
                if (string.IsNullOrEmpty(mail) || mevcutMail.Contains(mail))
                    mail = $"{kullanici}@{SentetikEpostaAlani}";
                // If the synthetic address is also taken, the employee id is added to it, for
                // example "p1234+57@" plus the synthetic domain.
                if (mevcutMail.Contains(mail))
                    mail = $"{kullanici}+{p.Id}@{SentetikEpostaAlani}"; // son çare

                var yeniHesap = new User
                {
                    Username = kullanici,
                    PasswordHash = PasswordHasher.Hash(sifre),
                    Email = mail,
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    EmployeeId = p.Id,
                    MustChangePassword = true,
                    IsTwoFactorEnabled = false,
                    FailedLoginAttempts = 0,
                    PreferredLanguage = "tr-TR",
                    TimeZone = "Turkey Standard Time",
                    CreatedDate = simdi,
                    IsActive = true,
                    IsDeleted = false
                };
                ctx.Users.Add(yeniHesap);
                // The sets are updated right away, so a later employee in the same loop cannot get
                // the same username or email.
                mevcutAd.Add(kullanici);
                mevcutMail.Add(mail);
                uretilenListe.Add((yeniHesap, p.Id));
                // The record id is passed as null because the new account has no saved Id yet. The
                // username is passed instead.
                ctx.Denetle("Kimlik",
                    "Create", "Users", null,
                    $"Personelden mobil hesap üretildi: {kullanici} ({p.FirstName} {p.LastName})",
                    kullanici, "INFO");
                uretilen++;
            }
            // Bağlı ama pasif hesap → dokunulmaz, yalnız sayılır (elle açılsın).
            else if (!mevcutBag.IsActive)
            {
                // An inactive linked account is only counted, never turned back on.
                pasifHesap++;
            }
        }

        // The first save must come before the role rows, because those rows read d.Hesap.Id from
        // the entities saved here.
        if (uretilen + pasiflenen > 0 || ctx.ChangeTracker.HasChanges())
            await ctx.SaveChangesAsync(ct);
        if (uretilenListe.Count > 0 && rolHedefi.HasValue)
        {
            foreach (var d in uretilenListe)
                ctx.UserRoles.Add(new Domain.Entities.System.UserRole
                {
                    UserId = d.Hesap.Id,
                    RoleId = rolHedefi.Value,
                    ValidFrom = simdi,
                    CreatedDate = simdi,
                    IsActive = true,
                    IsDeleted = false
                });
            // A second save is needed just for the role links.
            await ctx.SaveChangesAsync(ct);
        }

        // Yetim bağlar — denetim notu düşülür.
        // Tek-personel modunda YAPMIYORUZ.
        var yetimSayisi = 0;
        // In single-employee mode satirlar holds one row, so every other link would look orphaned.
        // The check therefore runs only in full mode.
        if (!tekilEmployeeId.HasValue)
        {
            var mevcutIds = satirlar.Select(p => p.Id).ToHashSet();
            foreach (var (eski, kopye) in bagMap)
            {
                // The employee rows were loaded without filters, so a link is flagged only when no
                // employee row with that id exists at all.
                if (!mevcutIds.Contains(eski))
                {
                    yetimSayisi++;
                    ctx.Denetle("Kimlik",
                        "Warn", "Users", kopye.Id,
                        $"ÖKSÜZ personel bağı: '{kopye.Username}' → Employee #{eski} yok (Kullanıcılar sayfasından bağı düzeltin)",
                        null, "WARN");
                }
            }
            // A save is made only to write the orphan warnings added above.
            if (yetimSayisi > 0) await ctx.SaveChangesAsync(ct);
        }

        var parcalar = new List<string>();
        if (uretilen > 0) parcalar.Add($"+{uretilen} kullanıcı" + (rolHedefi == null ? " (PERSONEL rolü YOK — rol bağsız!)" : ""));
        if (pasiflenen > 0) parcalar.Add($"{pasiflenen} pasiflendi");
        if (skUretilen > 0) parcalar.Add($"{skUretilen} şifre-fallback (TC eksik)");
        if (pasifHesap > 0) parcalar.Add($"{pasifHesap} pasif-hesaplı aktif personel (elle açın)");
        if (yetimSayisi > 0) parcalar.Add($"{yetimSayisi} ÖKSÜZ bağ (personeli olmayan hesap — Kullanıcılar'dan düzeltin)");
        // Parts are joined with " · ". When nothing changed, the fixed text "değişiklik yok" is
        // returned.
        return parcalar.Count == 0 ? "değişiklik yok" : string.Join(" · ", parcalar);
    }
}
