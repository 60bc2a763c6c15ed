/*
 * Declares the OEE service: recording OEE entries and reading them back as a dashboard, a per-line
 * trend, a per-line comparison and a breakdown by downtime reason.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;

namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// OEE (ekipman etkinliği) kayıt ve analiz servisi
/// </summary>
public interface IOEEService
{
    /// <summary>
    /// Both dates and the line are optional here. GetOEETrendAsync, by contrast, requires a line
    /// and a date range.
    /// </summary>
    Task<Result<OEEDashboardDto>> GetDashboardAsync(DateTime? startDate = null, DateTime? endDate = null, int? productionLineId = null, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<OEETrendDto>>> GetOEETrendAsync(int productionLineId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    Task<Result> RecordOEEAsync(CreateOEERecordDto dto, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<OEEByLineDto>>> GetOEEByProductionLinesAsync(DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    Task<Result<IEnumerable<DowntimeReasonDto>>> GetDowntimeAnalysisAsync(DateTime startDate, DateTime endDate, int? productionLineId = null, CancellationToken cancellationToken = default);
}
