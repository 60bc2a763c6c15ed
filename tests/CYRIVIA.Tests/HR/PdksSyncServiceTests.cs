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
        int employeeId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // An employee with a department counts as office staff: shift 08:00-18:30, 90-minute break.
            var employee = new Employee { EmployeeCode = "P-1", FirstName = "Ayşe", LastName = "Yılmaz", HireDate = new DateTime(2020, 1, 1),
                Department = new Department { DepartmentCode = "MUH", DepartmentName = "Muhasebe" } };
            var device = new TimeClockDevice { DeviceCode = "1", DeviceName = "Kapı" };
            ctx.AddRange(employee, device);
            await ctx.SaveChangesAsync();
            employeeId = employee.Id;
            ctx.Add(new PdksPersonnelMapping { EmployeeId = employee.Id, PdksPersonnelId = 7, PdksEnrollId = 1234, PdksFullName = "Ayşe Yılmaz", MappedAt = DateTime.Now });
            ctx.AddRange(
                new TimeClockLog { DeviceId = device.Id, EmployeeCode = "1234", LogDateTime = new DateTime(2026, 11, 3, 8, 0, 0) },
                new TimeClockLog { DeviceId = device.Id, EmployeeCode = "1234", LogDateTime = new DateTime(2026, 11, 3, 18, 30, 0) });
            await ctx.SaveChangesAsync();
        }

        var service = db.Services.CreateScope().ServiceProvider.GetRequiredService<PdksSyncService>();
        var result = await service.ProcessAttendanceAsync(2026, 11);

        // The worked Tuesday plus the five Sundays of November 2026 without punches.
        Assert.True(result.Success);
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
        Assert.Equal((0.5m, OvertimeType.Weekday, 1.5m), (overtime.Hours, overtime.Type, overtime.Multiplier));
        Assert.All(await check.TimeClockLogs.ToListAsync(), l => Assert.True(l.IsProcessed));
    }
}
