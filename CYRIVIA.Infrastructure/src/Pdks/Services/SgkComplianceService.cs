/*
 * Checks one month of attendance data, for one employee or for all, against the working-time
 * limits held in the constants and returns every finding as a flat list. Each day record is first
 * tested on its own. Records are then grouped into Monday-based weeks per employee. Finally,
 * approved overtime from the start of the year to the month's end is summed per employee in the
 * database. One record can yield several violations, and nothing is merged or deduplicated.
 */
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Pdks.Services;

/// <summary>
/// İş Kanunu / SGK uygunluk denetimi (CYRIVIA puantaj kayıtlarından): günlük 11 saat (md. 63), haftalık 45 saat,
/// gece çalışması 7,5 saat (md. 69), yıllık 270 saat fazla mesai (md. 41); devamsız günde izin kaydı, vardiyasız giriş.
/// </summary>
public class SgkComplianceService
{
    public const decimal DailyMaxHours = 11m;
    public const decimal WeeklyMaxHours = 45m;
    public const decimal NightMaxHours = 7.5m;
    public const decimal YearlyOvertimeLimit = 270m;
    /// <summary>Yıllık sınırın bu oranı aşılınca uyarı verilir.</summary>
    public const decimal YearlyOvertimeWarningRatio = 0.8m;

    private readonly IDbContextFactory<CyriviaDbContext> _dbFactory;

    public SgkComplianceService(IDbContextFactory<CyriviaDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>Ayın ihlalleri; employeeId null ise tüm personel.</summary>
    public async Task<List<SgkViolation>> GetViolationsAsync(int? employeeId, int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Ordering by date makes week.First() below the earliest record of its week.
        var records = await db.AttendanceRecords.AsNoTracking().Include(a => a.Employee)
            .Where(a => a.Date >= start && a.Date < end && !a.IsDeleted && (employeeId == null || a.EmployeeId == employeeId))
            .OrderBy(a => a.Date).ToListAsync(ct);
        var violations = new List<SgkViolation>();
        // V copies employee, name and date from a record, so every per-day finding carries them.
        SgkViolation V(AttendanceRecord r, SgkViolationType type, string text, string severity) => new()
        { EmployeeId = r.EmployeeId, EmployeeName = r.Employee?.FullName, Date = r.Date, Type = type, Description = text, Severity = severity };

        foreach (var r in records)
        {
            if (r.WorkHours > DailyMaxHours)
                violations.Add(V(r, SgkViolationType.DailyOverTime, $"Günlük çalışma {r.WorkHours:N2} saat (en çok {DailyMaxHours} saat).", "Error"));
            // When check-out is missing, the check-in time is passed twice; the night test itself
            // is left to PdksShiftDetector.IsNightWork.
            if (r.CheckInTime is TimeSpan gin && PdksShiftDetector.IsNightWork(gin, r.CheckOutTime ?? gin) && r.WorkHours > NightMaxHours)
                violations.Add(V(r, SgkViolationType.NightWorkOverTime, $"Gece çalışması {r.WorkHours:N2} saat (en çok {NightMaxHours} saat).", "Error"));
            if (r.Status == AttendanceStatus.Absent && r.LeaveRequestId == null)
                violations.Add(V(r, SgkViolationType.MissingLeaveRecord, "Devamsız gün için izin/rapor kaydı yok.", "Warning"));
            // Only days with a check-in are tested for a missing shift, so absent days without
            // times never raise this.
            if (r.CheckInTime != null && r.ShiftDefinitionId == null)
                violations.Add(V(r, SgkViolationType.InvalidShiftPlan, "Vardiya ataması olmayan gün.", "Info"));
        }

        // Haftalık: pazartesi başlayan haftalar.
        foreach (var week in records.GroupBy(r => (r.EmployeeId, Monday: r.Date.Date.AddDays(-(((int)r.Date.DayOfWeek + 6) % 7)))))
        {
            // The key backs up to Monday: Sunday has DayOfWeek 0 and (0 + 6) % 7 = 6, so it goes
            // back six days, while Monday gives 0. A week that crosses the month boundary sums
            // only the days inside the month, because records were filtered to it.
            var total = week.Sum(r => r.WorkHours);
            if (total > WeeklyMaxHours)
            {
                var v = V(week.First(), SgkViolationType.WeeklyOverTime, $"{week.Key.Monday:dd.MM} haftası {total:N2} saat (en çok {WeeklyMaxHours} saat).", "Warning");
                // Weekly findings are dated to the Monday rather than to the first record's date.
                v.Date = week.Key.Monday;
                violations.Add(v);
            }
        }

        // Yıllık fazla mesai: yıl başından ay sonuna onaylı mesai.
        var yearStart = new DateTime(year, 1, 1);
        // Grouping and summing happen in SQL, so only one row per employee comes back.
        var overtime = await db.Overtimes.AsNoTracking().Include(o => o.Employee)
            .Where(o => o.Date >= yearStart && o.Date < end && !o.IsDeleted && o.Status == OvertimeStatus.Approved
                        && (employeeId == null || o.EmployeeId == employeeId))
            .GroupBy(o => new { o.EmployeeId, o.Employee!.FirstName, o.Employee.LastName })
            .Select(g => new { g.Key.EmployeeId, Name = g.Key.FirstName + " " + g.Key.LastName, Hours = g.Sum(o => o.Hours) })
            .ToListAsync(ct);
        foreach (var o in overtime)
        {
            // The warning threshold is 270 × 0.8 = 216 hours: 230 hours gives a warning, while 280
            // gives only the error because of the else.
            if (o.Hours > YearlyOvertimeLimit)
                violations.Add(new SgkViolation { EmployeeId = o.EmployeeId, EmployeeName = o.Name, Type = SgkViolationType.ManOvertimeExceeded,
                    Description = $"Yıllık fazla mesai {o.Hours:N2} saat (sınır {YearlyOvertimeLimit} saat).", Severity = "Error" });
            else if (o.Hours >= YearlyOvertimeLimit * YearlyOvertimeWarningRatio)
                violations.Add(new SgkViolation { EmployeeId = o.EmployeeId, EmployeeName = o.Name, Type = SgkViolationType.ManOvertimeApproaching,
                    Description = $"Yıllık fazla mesai {o.Hours:N2} saat — sınıra ({YearlyOvertimeLimit} saat) yaklaşıyor.", Severity = "Warning" });
        }
        return violations;
    }
}
