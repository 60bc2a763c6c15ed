/*
 * Declares work center management: lookups by id, code, line, type or filter, plus create, update,
 * delete and status changes. It also covers daily capacity reads, availability checks, capacity
 * allocation and release, maintenance records and calendar entries.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Domain.Entities.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// İş merkezleri, kapasite ve takvim servisi
/// </summary>
public interface IWorkCenterService
{
    Task<Result<WorkCenterDto>> GetWorkCenterByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<Result<WorkCenterDto>> GetWorkCenterByCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<WorkCenterDto>>> GetAllWorkCentersAsync(CancellationToken cancellationToken = default);
    Task<Result<PagedResult<WorkCenterDto>>> GetWorkCentersAsync(WorkCenterFilterDto filter, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<WorkCenterDto>>> GetWorkCentersByLineAsync(int productionLineId, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<WorkCenterDto>>> GetWorkCentersByTypeAsync(WorkCenterType type, CancellationToken cancellationToken = default);
    Task<Result<WorkCenterDto>> CreateWorkCenterAsync(CreateWorkCenterDto dto, CancellationToken cancellationToken = default);
    Task<Result> UpdateWorkCenterAsync(int id, UpdateWorkCenterDto dto, CancellationToken cancellationToken = default);
    Task<Result> DeleteWorkCenterAsync(int id, CancellationToken cancellationToken = default);
    Task<Result> UpdateStatusAsync(int id, WorkCenterStatus newStatus, string? notes = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reads capacity for one date, while GetCapacityRangeAsync covers a start-to-end range and
    /// returns one WorkCenterCapacityDto per item.
    /// </summary>
    Task<Result<WorkCenterCapacityDto>> GetCapacityAsync(int id, DateTime date, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<WorkCenterCapacityDto>>> GetCapacityRangeAsync(int id, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bool inside a Result, so a failed call and a lack of capacity are reported as
    /// separate outcomes.
    /// </summary>
    Task<Result<bool>> CheckAvailabilityAsync(int id, DateTime date, decimal requiredCapacity, CancellationToken cancellationToken = default);
    Task<Result> AllocateCapacityAsync(int id, DateTime date, decimal capacity, string? reference = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Mirrors AllocateCapacityAsync with the same id, date, amount and optional reference, so a
    /// release can be matched to the allocation it undoes.
    /// </summary>
    Task<Result> DeallocateCapacityAsync(int id, DateTime date, decimal capacity, string? reference = null, CancellationToken cancellationToken = default);
    Task<Result> RecordMaintenanceAsync(int id, DateTime maintenanceDate, string? notes = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets the holiday and maintenance flags together for one date, so both must be passed on
    /// every call.
    /// </summary>
    Task<Result> UpdateCalendarAsync(int id, DateTime date, bool isHoliday, bool isMaintenance, string? notes = null, CancellationToken cancellationToken = default);
}
