/*
 * Builds the monthly premium and service document draft from attendance data and writes it to
 * Excel. GenerateAsync opens its own short-lived context and runs four no-tracking queries:
 * employees employed at any point in the month, their attendance records, their approved leaves
 * overlapping the month, and the month's public holidays. It then computes each employee's figures
 * in memory against that employee's own employment window. ExportToExcel only reads a finished
 * report, so it runs after GenerateAsync.
 */
using ClosedXML.Excel;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Pdks.Services;

/// <summary>
/// Aylık Prim ve Hizmet Belgesi (APHB) ön hazırlığı: ayda çalışan her personelin prim günü, çalışılan,
/// izinli, devamsız günleri ve çalışma/fazla mesai saatleri (CYRIVIA puantaj kayıtlarından).
/// SGK ayı 30 gün sayar; ay içinde giren/çıkanda yalnız çalıştığı günler, devamsızlık ve ücretsiz izin düşülür.
/// </summary>
public class AphbReportService
{
    private readonly IDbContextFactory<CyriviaDbContext> _dbFactory;

    public AphbReportService(IDbContextFactory<CyriviaDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<AphbReport> GenerateAsync(int year, int month, CancellationToken ct = default)
    {
        var start = new DateTime(year, month, 1);
        // end is the exclusive first day of the next month; AddMonths rolls month 12 over into
        // January of the next year.
        var end = start.AddMonths(1);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Anyone hired before the month ends and not terminated before it starts is included, so
        // mid-month joiners and leavers appear with a shortened window.
        var employees = await db.Employees.AsNoTracking().Include(e => e.Department)
            .Where(e => !e.IsDeleted && e.HireDate < end && (e.TerminationDate == null || e.TerminationDate >= start))
            .OrderBy(e => e.FirstName).ThenBy(e => e.LastName)
            .ToListAsync(ct);
        var ids = employees.Select(e => e.Id).ToList();
        var records = await db.AttendanceRecords.AsNoTracking()
            .Where(a => ids.Contains(a.EmployeeId) && a.Date >= start && a.Date < end && !a.IsDeleted)
            .ToListAsync(ct);
        var leaves = await db.LeaveRequests.AsNoTracking()
            .Where(l => ids.Contains(l.EmployeeId) && l.Status == LeaveStatus.Approved && !l.IsDeleted && l.StartDate < end && l.EndDate >= start)
            .ToListAsync(ct);
        // Holiday values are cut to their date part before going into the set, so a stored time of
        // day cannot stop the Contains match below.
        var holidays = (await db.PublicHolidays.AsNoTracking()
            .Where(h => h.Date >= start && h.Date < end && !h.IsDeleted)
            .Select(h => h.Date).ToListAsync(ct)).Select(d => d.Date).ToHashSet();

        var report = new AphbReport { Year = year, Month = month, MonthName = start.ToString("MMMM yyyy", new System.Globalization.CultureInfo("tr-TR")) };
        foreach (var e in employees)
        {
            // Ay içinde işe giriş / çıkış: yalnız sigortalı olunan günler.
            var from = e.HireDate.Date > start ? e.HireDate.Date : start;
            // Window example: hired on the 10th of a 30-day month with no termination gives from =
            // 10th, to = 30th, employed = 21 and fullMonth = false.
            var to = e.TerminationDate is DateTime t && t.Date < end.AddDays(-1) ? t.Date : end.AddDays(-1);
            var employed = (to - from).Days + 1;
            var fullMonth = from == start && to == end.AddDays(-1);

            var own = records.Where(r => r.EmployeeId == e.Id && r.Date >= from && r.Date <= to).ToList();
            // Each approved leave is expanded day by day, and only days inside the window count; a
            // leave from the 28th of the previous month to the 3rd adds 3 for someone employed
            // from the 1st.
            var leaveDays = leaves.Where(l => l.EmployeeId == e.Id)
                .Sum(l => Enumerable.Range(0, (l.EndDate.Date - l.StartDate.Date).Days + 1)
                    .Select(i => l.StartDate.Date.AddDays(i)).Count(d => d >= from && d <= to));
            var absent = own.Count(r => r.Status == AttendanceStatus.Absent);
            var days = Enumerable.Range(0, employed).Select(i => from.AddDays(i)).ToList();

            var item = new AphbEmployeeItem
            {
                EmployeeId = e.Id,
                IdentityNumber = e.IdentityNumber ?? "",
                SgkSicilNo = e.RegistrationNumber,
                FirstName = e.FirstName,
                LastName = e.LastName,
                Department = e.Department?.DepartmentName,
                HireDate = e.HireDate,
                WorkDays = own.Count(r => r.WorkHours > 0),
                WeekendDays = days.Count(d => d.DayOfWeek == DayOfWeek.Sunday),
                HolidayDays = days.Count(holidays.Contains),
                LeaveDays = leaveDays,
                AbsentDays = absent,
                TotalWorkHours = own.Sum(r => r.WorkHours),
                TotalOvertimeHours = own.Sum(r => r.OvertimeHours),
            };
            // Tam ay 30 gün; kısmi ayda çalışılan takvim günü (en çok 30).
            var baseDays = fullMonth ? 30 : Math.Min(30, employed);
            // Example: a full month with 2 absent days gives 30 - 2 = 28 premium days before
            // unpaid leave is deducted, floored at 0; a 21-day window with no absence gives 21.
            // The day code checks run in order, so any employee under 30 premium days with an
            // absence gets "15". A leaver with no absence whose window starts on the 1st falls
            // through to "13".
            item.PremiumDays = Math.Max(0, baseDays - absent - (int)item.UnpaidLeaveDays);
            // 01 = tam ay; eksik günde 15 (devamsızlık), giriş/çıkışta 12/13 (puantaj kayıtları).
            item.SgkDayCode = item.PremiumDays >= 30 ? "01" : absent > 0 ? "15" : from > start ? "12" : "13";
            report.Employees.Add(item);
        }
        report.TotalPremiumDays = report.Employees.Sum(x => x.PremiumDays);
        return report;
    }

    /// <summary>Raporu tek sayfalık Excel dosyasına yazar (başlık satırı + personel satırları + toplam).</summary>
    public void ExportToExcel(AphbReport report, string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add($"APHB {report.Year}-{report.Month:D2}");
        // The 17 headers must stay in the same order as cell columns 1 to 17 written for each
        // employee below.
        string[] headers = { "TC Kimlik No", "Sicil No", "Ad", "Soyad", "Departman", "İşe Giriş", "Prim Günü", "Eksik Gün Kodu",
            "Çalışılan Gün", "Pazar", "Resmî Tatil", "İzin", "Rapor", "Ücretsiz İzin", "Devamsız", "Çalışma Saati", "Fazla Mesai" };
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        var row = 2;
        foreach (var e in report.Employees)
        {
            ws.Cell(row, 1).Value = e.IdentityNumber;
            ws.Cell(row, 2).Value = e.SgkSicilNo ?? "";
            ws.Cell(row, 3).Value = e.FirstName;
            ws.Cell(row, 4).Value = e.LastName;
            ws.Cell(row, 5).Value = e.Department ?? "";
            ws.Cell(row, 6).Value = e.HireDate;
            ws.Cell(row, 7).Value = e.PremiumDays;
            ws.Cell(row, 8).Value = e.SgkDayCode;
            ws.Cell(row, 9).Value = e.WorkDays;
            ws.Cell(row, 10).Value = e.WeekendDays;
            ws.Cell(row, 11).Value = e.HolidayDays;
            ws.Cell(row, 12).Value = e.LeaveDays;
            ws.Cell(row, 13).Value = e.SickDays;
            ws.Cell(row, 14).Value = e.UnpaidLeaveDays;
            ws.Cell(row, 15).Value = e.AbsentDays;
            ws.Cell(row, 16).Value = e.TotalWorkHours;
            ws.Cell(row, 17).Value = e.TotalOvertimeHours;
            row++;
        }
        // The totals row follows the last employee row, with its label in column 6 and the summed
        // premium days under the Prim Günü column.
        ws.Cell(row, 6).Value = "Toplam";
        ws.Cell(row, 7).Value = report.TotalPremiumDays;
        ws.Row(row).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }
}
