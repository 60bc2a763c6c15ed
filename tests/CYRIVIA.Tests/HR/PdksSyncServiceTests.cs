/*
 * Tests how PdksSyncService turns time-clock logs, already copied into CYRIVIA's database, into
 * attendance records and overtime for one month. Each test stores one employee mapped to PDKS
 * enroll id 1234 with that employee's punches, resolves the service from the AddInfrastructure
 * container built by TestDatabase, and runs ProcessAttendanceAsync for November 2026. The results
 * are then read through a new context. The cases are an office day with overtime, a night shift
 * that crosses into December, and two day shifts on consecutive days.
 */
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Pdks.Entities;
using CYRIVIA.Infrastructure.Pdks.Services;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.HR;

/// <summary>
/// PDKS: CYRIVIA'ye alınmış geçiş loglarından devam ve mesai kayıtlarının oluşturulması, PostgreSQL
/// üzerinde; servis AddInfrastructure kapsayıcısından (PDKS cihaz veritabanı gerekmez).
/// </summary>
public class PdksSyncServiceTests
{
    [Fact]
    public async Task ProcessAttendance_turns_stored_logs_into_attendance_and_overtime()
    {
        await using var db = await TestDatabase.CreateAsync();
        // An employee with a department counts as office staff: shift 08:00-18:30, 90-minute break.
        var employeeId = await EslenmisPersonelVeLoglarAsync(db, new Department { DepartmentCode = "MUH", DepartmentName = "Muhasebe" },
            new DateTime(2026, 11, 3, 8, 0, 0), new DateTime(2026, 11, 3, 18, 30, 0));

        // The service is taken from a new scope of the test's container, so it gets the same
        // registrations as the program.
        var service = db.Services.CreateScope().ServiceProvider.GetRequiredService<PdksSyncService>();
        var result = await service.ProcessAttendanceAsync(2026, 11);

        // The worked Tuesday plus the five Sundays of November 2026 without punches.
        Assert.True(result.Success);
        // Six records: one worked day and five Sundays, with no record for the other days without
        // punches.
        Assert.Equal(6, result.RecordsCreated);
        await using var check = await db.Factory.CreateDbContextAsync();
        var day = await check.AttendanceRecords.SingleAsync(a => a.EmployeeId == employeeId && a.Date == new DateTime(2026, 11, 3));
        // 630 minutes less the 90-minute break = 9 hours, 0.5 over 8.5.
        Assert.Equal(new TimeSpan(8, 0, 0), day.CheckInTime);
        Assert.Equal(new TimeSpan(18, 30, 0), day.CheckOutTime);
        Assert.Equal(9.00m, day.WorkHours);
        Assert.Equal(0.5m, day.OvertimeHours);
        Assert.Equal(AttendanceStatus.Normal, day.Status);
        var overtime = await check.Overtimes.SingleAsync(o => o.AttendanceRecordId == day.Id);
        // The 0.5 extra hour is stored as weekday overtime at 1.5 times pay, linked to that day's
        // attendance record.
        Assert.Equal((0.5m, OvertimeType.Weekday, 1.5m), (overtime.Hours, overtime.Type, overtime.Multiplier));
        // Every stored log must be marked processed after the run.
        Assert.All(await check.TimeClockLogs.ToListAsync(), l => Assert.True(l.IsProcessed));
    }

    [Fact]
    public async Task ProcessAttendance_night_shift_on_the_last_day_keeps_its_check_out_next_morning()
    {
        await using var db = await TestDatabase.CreateAsync();
        // With no department the employee is not office staff; the two punches are 22:00 on 30
        // November and 06:00 on 1 December.
        var employeeId = await EslenmisPersonelVeLoglarAsync(db, null,
            new DateTime(2026, 11, 30, 22, 0, 0), new DateTime(2026, 12, 1, 6, 0, 0));

        var service = db.Services.CreateScope().ServiceProvider.GetRequiredService<PdksSyncService>();
        var result = await service.ProcessAttendanceAsync(2026, 11);

        Assert.True(result.Success);
        await using var check = await db.Factory.CreateDbContextAsync();
        var day = await check.AttendanceRecords.SingleAsync(a => a.EmployeeId == employeeId && a.Date == new DateTime(2026, 11, 30));
        // The 06:00 punch on 1 December falls outside the month being processed, but it must still
        // close the record dated 30 November.
        Assert.Equal(new DateTime(2026, 12, 1, 6, 0, 0), day.CheckOutDateTime);
    }

    [Fact]
    public async Task ProcessAttendance_day_shift_check_in_next_morning_opens_the_next_day()
    {
        await using var db = await TestDatabase.CreateAsync();
        // Two day shifts of 07:25 to 15:35 on 3 and 4 November.
        var employeeId = await EslenmisPersonelVeLoglarAsync(db, null,
            new DateTime(2026, 11, 3, 7, 25, 0), new DateTime(2026, 11, 3, 15, 35, 0),
            new DateTime(2026, 11, 4, 7, 25, 0), new DateTime(2026, 11, 4, 15, 35, 0));

        var service = db.Services.CreateScope().ServiceProvider.GetRequiredService<PdksSyncService>();
        await service.ProcessAttendanceAsync(2026, 11);

        await using var check = await db.Factory.CreateDbContextAsync();
        var worked = await check.AttendanceRecords.Where(a => a.EmployeeId == employeeId && a.CheckInDateTime != null)
            .OrderBy(a => a.Date).Select(a => new { a.CheckInDateTime, a.CheckOutDateTime }).ToListAsync();
        // Four timestamps in date order: the 07:25 punch on 4 November must start the second
        // record, not become the check-out of 3 November.
        Assert.Equal(new DateTime?[] { new DateTime(2026, 11, 3, 7, 25, 0), new DateTime(2026, 11, 3, 15, 35, 0), new DateTime(2026, 11, 4, 7, 25, 0), new DateTime(2026, 11, 4, 15, 35, 0) },
            worked.SelectMany(a => new[] { a.CheckInDateTime, a.CheckOutDateTime }));
        // Neither day should produce an overtime row.
        Assert.Empty(await check.Overtimes.ToListAsync());
    }

    // PDKS kaydı 1234'e eşlenmiş bir personel ve cihazdan alınmış geçiş logları.
    private static async Task<int> EslenmisPersonelVeLoglarAsync(TestDatabase db, Department? department, params DateTime[] logs)
    {
        // One context stores the employee and device first, because the mapping and the logs need
        // their generated Ids.
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var employee = new Employee { EmployeeCode = "P-1", FirstName = "Ayşe", LastName = "Yılmaz", HireDate = new DateTime(2020, 1, 1), Department = department };
        var device = new TimeClockDevice { DeviceCode = "1", DeviceName = "Kapı" };
        ctx.AddRange(employee, device);
        await ctx.SaveChangesAsync();
        // The mapping links the employee to PDKS enroll id 1234, which is the EmployeeCode text
        // carried by each log below.
        ctx.Add(new PdksPersonnelMapping { EmployeeId = employee.Id, PdksPersonnelId = 7, PdksEnrollId = 1234, PdksFullName = "Ayşe Yılmaz", MappedAt = DateTime.Now });
        // Each punch becomes one log on the single device; none is marked processed yet.
        ctx.AddRange(logs.Select(t => new TimeClockLog { DeviceId = device.Id, EmployeeCode = "1234", LogDateTime = t }));
        await ctx.SaveChangesAsync();
        return employee.Id;
    }
}
