/*
 * Records mobile clock-in and clock-out punches for employees and reports today's status and a
 * monthly day-by-day attendance view. Each public method opens its own short-lived DbContext from
 * the factory, so no tracked state is shared between calls. A clock-in creates or fills today's
 * AttendanceRecord, a clock-out completes today's record or, for a night shift, yesterday's open
 * one. Both write a raw TimeClockLog through HamVurusYazAsync before the single final save.
 * VardiyaBulAsync resolves the shift assignment when a record carries no shift.
 */
using System.Text.Json;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.HR;

/// <summary>PDKS mobil giriş/çıkış vuruşu.</summary>
public interface IAttendanceClockService
{
    Task<VurusSonucuBilgisi> ClockInAsync(int employeeId, string deviceKey, string? ip, CancellationToken ct = default);

    Task<VurusSonucuBilgisi> ClockOutAsync(int employeeId, string deviceKey, string? ip, CancellationToken ct = default);

    Task<BugunDurumuBilgisi> GetTodayAsync(int employeeId, CancellationToken ct = default);

    /// <summary>Personelin seçilen ay için günlük PDKS satırları + özet. Hafta sonu/resmi tatil işaretli.</summary>
    Task<AylikOzetBilgisi> GetMonthlySummaryAsync(int employeeId, int yil, int ay, CancellationToken ct = default);
}

public sealed class AttendanceClockService : IAttendanceClockService
{
    private const string MobilCihazKodu = "MOBIL";
    /// <summary>
    /// Upper limit in hours for treating yesterday's still-open check-in as a night shift that ends
    /// today; older open records are ignored.
    /// </summary>
    private const int GeceVardiyaTavaniSaat = 16;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public AttendanceClockService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<VurusSonucuBilgisi> ClockInAsync(int employeeId, string deviceKey, string? ip, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Local time is used throughout, so the record's Date is the local calendar day, not UTC.
        var simdi = DateTime.Now;
        var bugun = simdi.Date;

        var mevcut = await ctx.AttendanceRecords.Include(a => a.ShiftDefinition)
            .FirstOrDefaultAsync(a => a.EmployeeId == employeeId && a.Date == bugun && !a.IsDeleted, ct);
        // A record without a check-in can already exist for today, for example one tied to a leave
        // request; it is reused below rather than rejected.
        if (mevcut?.CheckInDateTime is not null)
            return new VurusSonucuBilgisi { Basarili = false, Mesaj = $"Bugün zaten giriş yaptınız ({mevcut.CheckInDateTime:HH:mm})." };

        var (vardiyaId, vardiya) = await VardiyaBulAsync(ctx, employeeId, bugun, ct);

        // Reusing the existing row keeps its LeaveRequestId and other fields; the checkout fields
        // are cleared so the day starts as an open shift.
        var kayit = mevcut ?? new AttendanceRecord { EmployeeId = employeeId, Date = bugun };
        kayit.CheckInTime = simdi.TimeOfDay;
        kayit.CheckInDateTime = simdi;
        kayit.CheckOutTime = null;
        kayit.CheckOutDateTime = null;
        kayit.DeviceId = deviceKey;
        kayit.IpAddress = ip;
        // The shift id is only overwritten when an assignment is found, so a shift already set on
        // an existing record is kept otherwise.
        if (vardiyaId.HasValue) kayit.ShiftDefinitionId = vardiyaId.Value;

        if (vardiya is not null)
        {
            // 15 dk tolerans; aşılırsa tüm sapma geç sayılır.
            const int gecSinirD = 15;
            // Example: start 08:00, punch 08:20 gives 20, which is over 15, so LateMinutes is 20;
            // a punch at 08:15 gives 15 and counts as on time. Early punches give a negative value
            // and also end as 0.
            var sapma = (int)Math.Round((simdi.TimeOfDay - vardiya.StartTime).TotalMinutes);
            kayit.LateMinutes = sapma > gecSinirD ? sapma : 0;
        }
        else
        {
            kayit.LateMinutes = 0;
        }

        // Days linked to a leave request keep their existing Status; only others become Late or
        // Present.
        if (kayit.LeaveRequestId == null) kayit.Status = kayit.LateMinutes > 0 ? AttendanceStatus.Late : AttendanceStatus.Present;

        // The add happens before HamVurusYazAsync, so if that method has to create the device row,
        // its SaveChangesAsync also persists this record at that point.
        if (mevcut is null) ctx.AttendanceRecords.Add(kayit);
        await HamVurusYazAsync(ctx, employeeId, simdi, "IN", deviceKey, ip, ct);
        ctx.Denetle("MobilPDKS", mevcut is null ? "Create" : "Update", "AttendanceRecords", mevcut?.Id,
            $"Vardiya başlangıç vuruşu (mobil): personel #{employeeId} — {simdi:HH:mm}");
        await ctx.SaveChangesAsync(ct);

        return new VurusSonucuBilgisi
        {
            Basarili = true,
            Zaman = simdi,
            Mesaj = kayit.LateMinutes > 0
                ? $"Vardiya başladı ({simdi:HH:mm}) — {kayit.LateMinutes} dk geç kaydı."
                : $"Vardiya başladı ({simdi:HH:mm}) — iyi çalışmalar!"
        };
    }

    /// <summary>Personelin o güne ait etkin vardiya atamasını bulur (haftanın iş günlerine göre).</summary>
    private static async Task<(int? Id, ShiftDefinition? Vardiya)> VardiyaBulAsync(CyriviaDbContext ctx, int employeeId, DateTime gun, CancellationToken ct)
    {
        // Aynı gün birden fazla ShiftAssignment olabilir; en yeni etkin olanı + haftanın gününe göre seç.
        var atamalar = await ctx.ShiftAssignments.AsNoTracking().Include(a => a.ShiftDefinition)
            .Where(a => a.EmployeeId == employeeId && !a.IsDeleted && a.IsActive && a.EffectiveDate <= gun && (a.EndDate == null || a.EndDate >= gun))
            .OrderByDescending(a => a.EffectiveDate).Take(5).ToListAsync(ct);
        // Maps .NET's Sunday=0 to 7 so days run Monday=1 through Sunday=7, matching the numbers
        // expected in WorkDays.
        var gunNo = gun.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)gun.DayOfWeek;
        // Assignments are tried newest first, and at most five of them are read. The first one
        // that is unrestricted or covers this weekday wins.
        foreach (var a in atamalar)
        {
            // A blank WorkDays means the assignment applies on every day.
            if (string.IsNullOrWhiteSpace(a.WorkDays)) return (a.ShiftDefinitionId, a.ShiftDefinition)!;
            try
            {
                // WorkDays is expected to be a JSON array of day numbers such as [1,2,3,4,5]. A
                // null or empty list also counts as every day.
                var gunler = JsonSerializer.Deserialize<List<int>>(a.WorkDays);
                if (gunler is null || gunler.Count == 0 || gunler.Contains(gunNo)) return (a.ShiftDefinitionId, a.ShiftDefinition)!;
            }
            catch { return (a.ShiftDefinitionId, a.ShiftDefinition)!; }
        }
        // No matching assignment yields (null, null), which callers treat as "no shift".
        return default;
    }

    /// <summary>"MOBIL" adlı sanal cihazı bulur, yoksa oluşturur; ham vuruşu TimeClockLogs'a yazar (rapor tutarlılığı).</summary>
    private static async Task HamVurusYazAsync(CyriviaDbContext ctx, int employeeId, DateTime zaman, string tip, string deviceKey, string? ip, CancellationToken ct)
    {
        // The device is looked up by code on every punch; the first mobile punch creates it.
        var cihazId = await ctx.TimeClockDevices.Where(d => d.DeviceCode == MobilCihazKodu).Select(d => (int?)d.Id).FirstOrDefaultAsync(ct);
        if (cihazId is null)
        {
            var cihaz = new TimeClockDevice { DeviceCode = MobilCihazKodu, DeviceName = "Mobil PDKS (Valretor Personel)", Description = "Hibrit uygulamadan vardiya başlat/bitir vuruşları", ConnectionType = "HTTP", IsOnline = true, IsActive = true, CreatedDate = DateTime.UtcNow };
            ctx.TimeClockDevices.Add(cihaz);
            // Saved immediately because the log below needs the generated Id. This also flushes
            // every other pending change on the same context.
            await ctx.SaveChangesAsync(ct);
            cihazId = cihaz.Id;
        }
        ctx.TimeClockLogs.Add(new TimeClockLog
        {
            DeviceId = cihazId.Value,
            EmployeeId = employeeId,
            LogDateTime = zaman,
            LogType = tip,
            RawData = JsonSerializer.Serialize(new { deviceKey, ip }),
            IsProcessed = true,
            ProcessedAt = zaman,
            IsActive = true,
            CreatedDate = DateTime.UtcNow
        });
    }

    public async Task<VurusSonucuBilgisi> ClockOutAsync(int employeeId, string deviceKey, string? ip, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var simdi = DateTime.Now;
        var bugun = simdi.Date;

        var kayit = await ctx.AttendanceRecords.Include(a => a.ShiftDefinition)
            .FirstOrDefaultAsync(a => a.EmployeeId == employeeId && a.Date == bugun && !a.IsDeleted, ct);
        // The time shown here is the stored TimeSpan CheckOutTime, which is why the format escapes
        // the colon.
        if (kayit?.CheckOutTime is not null)
            return new VurusSonucuBilgisi { Basarili = false, Mesaj = $"Bugün zaten çıkış yaptınız ({kayit.CheckOutTime:hh\\:mm})." };

        // No check-in today: fall back to yesterday's record that has a check-in but no check-out.
        // Example: in at 22:00 yesterday, out at 06:00 today is 8 hours, under 16, so that record
        // is closed instead.
        if (kayit?.CheckInDateTime is null)
        {
            // Dünden kalan açık vardiya var mı (gece vardiyası, giriş dün çıkış bugün)
            var dun = bugun.AddDays(-1);
            var acik = await ctx.AttendanceRecords.Include(a => a.ShiftDefinition)
                .FirstOrDefaultAsync(a => a.EmployeeId == employeeId && a.Date == dun
                    && a.CheckInDateTime != null && a.CheckOutDateTime == null && !a.IsDeleted, ct);
            if (acik is not null && (simdi - acik.CheckInDateTime!.Value).TotalHours < GeceVardiyaTavaniSaat)
                kayit = acik;
            else
                return new VurusSonucuBilgisi { Basarili = false, Mesaj = "Açık giriş kaydınız yok — önce VARDİYA BAŞLAT'a basın." };
        }

        kayit.CheckOutDateTime = simdi;
        kayit.CheckOutTime = simdi.TimeOfDay;
        // Break minutes are subtracted from the elapsed span. Example: 08:00 to 17:30 is 570
        // minutes, minus a 60-minute break gives 510, and WorkHours is 8.5. A negative result is
        // clamped to 0.
        var calisilanDk = (simdi - kayit.CheckInDateTime!.Value).TotalMinutes - kayit.BreakMinutes;
        kayit.WorkHours = Math.Round((decimal)Math.Max(0, calisilanDk) / 60m, 2);
        var vardiya = kayit.ShiftDefinition;
        if (vardiya is not null)
        {
            // Early leave is only computed for shifts that end after they start on the same day.
            // Overnight shifts leave EarlyLeaveMinutes unchanged. Example: end 17:00, out at 16:40
            // gives 20 minutes, and leaving after the end gives 0.
            if (vardiya.EndTime > vardiya.StartTime)
                kayit.EarlyLeaveMinutes = Math.Max(0, (int)(vardiya.EndTime - simdi.TimeOfDay).TotalMinutes);
            // Overtime is the excess over the shift's nominal hours. Example: 9.5 worked against 8
            // gives 1.5.
            kayit.OvertimeHours = Math.Max(0, kayit.WorkHours - vardiya.WorkingHours);
            // Only a Present status is downgraded, so a Late or leave status stays as it was.
            if (kayit.EarlyLeaveMinutes > 0 && kayit.Status == AttendanceStatus.Present)
                kayit.Status = AttendanceStatus.EarlyLeave;
        }
        await HamVurusYazAsync(ctx, employeeId, simdi, "OUT", deviceKey, ip, ct);
        ctx.Denetle("PDKS", "Update", "AttendanceRecords", kayit.Id,
            $"Vardiya bitiş vuruşu (mobil): personel #{employeeId} — {simdi:HH:mm}, çalışma {kayit.WorkHours:0.##} saat");
        await ctx.SaveChangesAsync(ct);

        return new VurusSonucuBilgisi
        {
            Basarili = true,
            Zaman = simdi,
            Mesaj = $"Vardiya bitti ({simdi:HH:mm}) — bugünkü çalışma: {kayit.WorkHours:0.##} saat."
        };
    }

    public async Task<BugunDurumuBilgisi> GetTodayAsync(int employeeId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var bugun = DateTime.Now.Date;
        var kayit = await ctx.AttendanceRecords.AsNoTracking().Include(a => a.ShiftDefinition)
            .FirstOrDefaultAsync(a => a.EmployeeId == employeeId && a.Date == bugun && !a.IsDeleted, ct);
        var sonuc = new BugunDurumuBilgisi
        {
            GirisZamani = kayit?.CheckInDateTime,
            CikisZamani = kayit?.CheckOutDateTime,
            VardiyaAdi = kayit?.ShiftDefinition?.ShiftName,
            GecDakika = kayit?.LateMinutes ?? 0,
            CalismaSaati = kayit?.WorkHours ?? 0,
            VardiyaBaslangic = kayit?.ShiftDefinition?.StartTime,
            VardiyaBitis = kayit?.ShiftDefinition?.EndTime
        };
        // When today's record has no shift, or there is no record at all, the shift times come
        // from the active assignment. The name from the record is kept if present.
        if (sonuc.VardiyaBaslangic is null)
        {
            // Kayıtta vardiya yoksa bugüne ait etkin atamadan al
            var (vid, v) = await VardiyaBulAsync(ctx, employeeId, bugun, ct);
            if (v is not null)
            {
                sonuc.VardiyaAdi ??= v.ShiftName;
                sonuc.VardiyaBaslangic = v.StartTime;
                sonuc.VardiyaBitis = v.EndTime;
            }
        }
        // Gece vardiyası: dünden kalan açık giriş varsa onu göster
        if (kayit?.CheckInDateTime is null)
        {
            var dun = bugun.AddDays(-1);
            var acikGiris = await ctx.AttendanceRecords.AsNoTracking()
                .Where(a => a.EmployeeId == employeeId && a.Date == dun
                    && a.CheckInDateTime != null && a.CheckOutDateTime == null && !a.IsDeleted)
                .Select(a => a.CheckInDateTime)
                .FirstOrDefaultAsync(ct);
            if (acikGiris.HasValue && (DateTime.Now - acikGiris.Value).TotalHours < GeceVardiyaTavaniSaat)
            {
                sonuc.AcikGeceKaydi = true;
                // The check-in time shown becomes yesterday's, while the checkout, late minutes
                // and hours still come from today's record (or are empty).
                sonuc.GirisZamani = acikGiris;
            }
        }
        return sonuc;
    }

    public async Task<AylikOzetBilgisi> GetMonthlySummaryAsync(int employeeId, int yil, int ay, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var baslangic = new DateTime(yil, ay, 1);
        // Exclusive upper bound: the first day of the following month.
        var sonuc = baslangic.AddMonths(1);

        var kayitlar = await ctx.AttendanceRecords.AsNoTracking()
            .Where(a => a.EmployeeId == employeeId && a.Date >= baslangic && a.Date < sonuc && !a.IsDeleted)
            .OrderBy(a => a.Date)
            .Select(a => new { a.Date, a.CheckInTime, a.CheckOutTime, a.WorkHours, a.LateMinutes, a.Status })
            .ToListAsync(ct);
        var resmiTatiller = (await ctx.PublicHolidays.AsNoTracking()
            .Where(h => h.Date >= baslangic && h.Date < sonuc && h.IsActive && !h.IsDeleted)
            .Select(h => h.Date)
            .ToListAsync(ct)).Select(d => d.Date).ToHashSet();

        var ozet = new AylikOzetBilgisi { Yil = yil, Ay = ay };
        // Gelecek günler listelenmez; bugüne kadar.
        var bitis = sonuc > DateTime.Now.Date.AddDays(1) ? DateTime.Now.Date.AddDays(1) : sonuc;
        for (var gun = baslangic; gun < bitis; gun = gun.AddDays(1))
        {
            var kayit = kayitlar.FirstOrDefault(x => x.Date.Date == gun);
            // A day counts as worked if there is a check-in, or the status is Present or Late even
            // without a recorded time.
            var calisti = kayit is not null && (kayit.CheckInTime is not null || kayit.Status is AttendanceStatus.Present or AttendanceStatus.Late);
            ozet.Gunler.Add(new GunSatiriBilgisi
            {
                Tarih = gun,
                Giris = kayit?.CheckInTime,
                Cikis = kayit?.CheckOutTime,
                CalismaSaati = kayit?.WorkHours ?? 0,
                GecDakika = kayit?.LateMinutes ?? 0,
                HaftaSonu = gun.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
                ResmiTatil = resmiTatiller.Contains(gun),
                DurumMetni = calisti ? (kayit!.LateMinutes > 0 ? "Geç" : "Çalıştı")
                    : kayit is not null ? kayit.Status.GetDescription()
                    : resmiTatiller.Contains(gun) ? "Tatil"
                    : (gun.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? "Hafta sonu" : "")
            });
            // Totals include only worked days; days shown only through a status such as leave do
            // not add hours.
            if (calisti)
            {
                ozet.ToplamCalismaSaati += kayit!.WorkHours;
                ozet.CalisilanGun++;
                if (kayit.LateMinutes > 0) ozet.GecGun++;
            }
        }
        // Days are built oldest first and then reversed, so the newest day comes first in the
        // result.
        ozet.Gunler.Reverse();
        return ozet;
    }

    private static string? Kirp(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Null or whitespace input gives null. Strings within max are trimmed, and longer ones are
        // cut to max characters from the untrimmed start.
        return s.Length <= max ? s.Trim() : s.Substring(0, max);
    }
}
