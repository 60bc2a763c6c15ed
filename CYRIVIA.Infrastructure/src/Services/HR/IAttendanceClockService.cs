/*
 * Contract for employee attendance: clock-in and clock-out each take the employee id, a device key
 * and an IP and return a VurusSonucuBilgisi, while two reads return today's state and a monthly
 * summary.
 */
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.HR;

public interface IAttendanceClockService
{
    Task<VurusSonucuBilgisi> ClockInAsync(int employeeId, string deviceKey, string ip, System.Threading.CancellationToken ct = default);
    Task<VurusSonucuBilgisi> ClockOutAsync(int employeeId, string deviceKey, string ip, System.Threading.CancellationToken ct = default);
    Task<BugunDurumuBilgisi> GetTodayAsync(int employeeId, System.Threading.CancellationToken ct = default);
    Task<AylikOzetBilgisi> GetMonthlySummaryAsync(int employeeId, int yil, int ay, System.Threading.CancellationToken ct = default);
}
