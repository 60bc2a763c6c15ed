/*
 * Reads OEE records for a date range and averages their availability, performance, quality and OEE
 * figures, grouped by day, week, month, production line or downtime reason; it also stores new
 * records once their production line is confirmed to exist. Reads use the DbContext directly, load
 * the matching rows into memory, and then group them with LINQ to Objects. New records are added
 * to the context and saved through the unit of work. Every public method catches any exception,
 * logs it and returns a failure Result with the exception message instead of throwing. Weekly
 * grouping relies on two static helpers that share the same Monday-based week numbering.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// OEE İşletme Hesaplayıcı servis implementasyonu
/// </summary>
public class OEEService : IOEEService
{
    /// <summary>
    /// Queries and the Add of new records go through this context, but the save goes through
    /// _unitOfWork. A new record therefore reaches the database only if that unit of work saves
    /// this same context's tracked changes.
    /// </summary>
    private readonly CyriviaDbContext _context;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<OEEService> _logger;

    public OEEService(
        CyriviaDbContext context,
        IUnitOfWork unitOfWork,
        ILogger<OEEService> logger)
    {
        _context = context;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// With no dates given, the range is one month before today up to today at midnight, inclusive.
    /// The daily trend keeps the last 30 days. The weekly and monthly trends are sorted ascending
    /// and keep the first twelve groups, so they show the start of a long range.
    /// </summary>
    public async Task<Result<OEEDashboardDto>> GetDashboardAsync(
        DateTime? startDate = null,
        DateTime? endDate = null,
        int? productionLineId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var start = startDate ?? DateTime.Today.AddMonths(-1);
            var end = endDate ?? DateTime.Today;

            var query = _context.OEERecords
                .Where(o => o.RecordDate >= start && o.RecordDate <= end);

            if (productionLineId.HasValue)
                query = query.Where(o => o.ProductionLineId == productionLineId.Value);

            // The rows are materialised before grouping because the weekly key calls
            // GetWeekOfYear, which the query provider cannot translate. Averages are computed in
            // memory.
            var records = await query.ToListAsync(cancellationToken);

            // An empty range returns success with a default DTO. Without this check, Average would
            // throw on an empty sequence and the call would end up as a failure.
            if (!records.Any())
                return Result<OEEDashboardDto>.Success(new OEEDashboardDto());

            // Genel ortalamalar
            var dashboard = new OEEDashboardDto
            {
                Availability = records.Average(r => r.Availability),
                Performance = records.Average(r => r.PerformanceRate),
                Quality = records.Average(r => r.QualityRate),
                OverallOEE = records.Average(r => r.OEEPercentage)
            };

            // Günlük trend
            dashboard.DailyTrend = records
                .GroupBy(r => r.RecordDate.Date)
                .OrderBy(g => g.Key)
                .TakeLast(30)
                .Select(g => new OEETrendDto
                {
                    Date = g.Key,
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage)
                })
                .ToList();

            // Haftalık trend
            dashboard.WeeklyTrend = records
                .GroupBy(r => new { r.RecordDate.Year, Week = GetWeekOfYear(r.RecordDate) })
                .OrderBy(g => g.Key.Year)
                .ThenBy(g => g.Key.Week)
                .Take(12)
                .Select(g => new OEETrendDto
                {
                    Date = GetFirstDayOfWeek(g.Key.Year, g.Key.Week),
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage)
                })
                .ToList();

            // Aylık trend
            dashboard.MonthlyTrend = records
                .GroupBy(r => new { r.RecordDate.Year, r.RecordDate.Month })
                .OrderBy(g => g.Key.Year)
                .ThenBy(g => g.Key.Month)
                .Take(12)
                .Select(g => new OEETrendDto
                {
                    Date = new DateTime(g.Key.Year, g.Key.Month, 1),
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage)
                })
                .ToList();

            // Üretim hatlarına göre OEE
            var recordsWithLine = await _context.OEERecords
                .Where(o => o.RecordDate >= start && o.RecordDate <= end)
                .Include(o => o.ProductionLine)
                .ToListAsync(cancellationToken);

            // This breakdown uses the second query, which joins ProductionLine and filters only by
            // date, not by productionLineId. It therefore lists every line that has records in the
            // range. Each group's key includes code and name, so one line yields one entry.
            dashboard.ByProductionLine = recordsWithLine
                .GroupBy(o => new { o.ProductionLineId, o.ProductionLine.LineCode, o.ProductionLine.LineName })
                .Select(g => new OEEByLineDto
                {
                    ProductionLineId = g.Key.ProductionLineId,
                    ProductionLineCode = g.Key.LineCode,
                    ProductionLineName = g.Key.LineName,
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage),
                    TotalRecords = g.Count()
                })
                .ToList();

            // Top duruş nedenleri
            var topReasons = records
                .Where(r => !string.IsNullOrWhiteSpace(r.DowntimeReason))
                .GroupBy(r => r.DowntimeReason!)
                .Select(g => new
                {
                    Reason = g.Key,
                    TotalMinutes = g.Sum(r => r.DowntimeMinutes),
                    Count = g.Count()
                })
                .OrderByDescending(d => d.TotalMinutes)
                .Take(5)
                .ToList();

            // The total covers only the five reasons kept above, so their percentages add up to
            // 100 among themselves. For example, reasons with 60, 30 and 10 minutes give 60%, 30%
            // and 10%, whatever other reasons exist.
            var totalDowntime = topReasons.Sum(d => d.TotalMinutes);

            // The division is done in decimal, so 30 of 90 minutes gives 33.33…% rather than a
            // truncated whole number. A zero total yields 0 instead of a divide-by-zero.
            dashboard.TopDowntimeReasons = topReasons
                .Select(d => new DowntimeReasonDto
                {
                    Reason = d.Reason,
                    TotalMinutes = d.TotalMinutes,
                    OccurrenceCount = d.Count,
                    Percentage = totalDowntime > 0 ? ((decimal)d.TotalMinutes / totalDowntime) * 100 : 0
                })
                .ToList();

            return Result<OEEDashboardDto>.Success(dashboard);
        }
        catch (Exception ex)
        {
            // Errors never propagate; the caller gets a failed Result whose text includes the
            // exception message.
            _logger.LogError(ex, "OEE Dashboard getirme hatası");
            return Result<OEEDashboardDto>.Failure($"OEE Dashboard getirme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns one entry per calendar day for a single line, sorted ascending, with no cap on the
    /// number of days. Both ends of the range are inclusive on the full timestamp, and a range with
    /// no records gives an empty list as success.
    /// </summary>
    public async Task<Result<IEnumerable<OEETrendDto>>> GetOEETrendAsync(
        int productionLineId,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The line and date filters run in the database; only the per-day averaging happens in
            // memory.
            var records = await _context.OEERecords
                .Where(o => o.ProductionLineId == productionLineId &&
                           o.RecordDate >= startDate &&
                           o.RecordDate <= endDate)
                .ToListAsync(cancellationToken);

            var trend = records
                .GroupBy(o => o.RecordDate.Date)
                .OrderBy(g => g.Key)
                .Select(g => new OEETrendDto
                {
                    Date = g.Key,
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage)
                })
                .ToList();

            return Result<IEnumerable<OEETrendDto>>.Success(trend);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OEE Trend getirme hatası. LineId: {LineId}", productionLineId);
            return Result<IEnumerable<OEETrendDto>>.Failure($"OEE Trend getirme hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Only the raw times and counts from the DTO are copied. The OEE percentage logged below is
    /// read from the entity after saving, so the entity itself must derive it.
    /// </summary>
    public async Task<Result> RecordOEEAsync(
        CreateOEERecordDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Üretim hattı varlığını kontrol et
            var lineExists = await _context.ProductionLines
                .AnyAsync(pl => pl.Id == dto.ProductionLineId, cancellationToken);

            // An unknown line id returns a failure Result before anything is added to the context.
            if (!lineExists)
                return Result.Failure($"Üretim hattı bulunamadı. ID: {dto.ProductionLineId}");

            var record = new OEERecord
            {
                ProductionLineId = dto.ProductionLineId,
                RecordDate = dto.RecordDate,
                ShiftId = dto.ShiftId,
                PlannedProductionTime = dto.PlannedProductionTime,
                DowntimeMinutes = dto.DowntimeMinutes,
                TheoreticalOutput = dto.TheoreticalOutput,
                ActualProducedCount = dto.ActualProducedCount,
                GoodCount = dto.GoodCount,
                DefectCount = dto.DefectCount,
                Notes = dto.Notes
            };

            _context.OEERecords.Add(record);
            // Nothing is persisted until this call, so a failure here is caught below and reported
            // as a failed Result.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // The computed OEE is formatted with two decimals, for example 72.456 is logged as
            // 72.46.
            _logger.LogInformation(
                "OEE kaydı oluşturuldu. LineId: {LineId}, Tarih: {Date}, OEE: {OEE}%",
                dto.ProductionLineId, 
                dto.RecordDate,
                record.OEEPercentage.ToString("F2"));

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OEE kayıt hatası");
            return Result.Failure($"OEE kayıt hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Groups the same way as the dashboard's line breakdown, but sorts lines by average OEE from
    /// highest to lowest.
    /// </summary>
    public async Task<Result<IEnumerable<OEEByLineDto>>> GetOEEByProductionLinesAsync(
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var records = await _context.OEERecords
                .Where(o => o.RecordDate >= startDate && o.RecordDate <= endDate)
                .Include(o => o.ProductionLine)
                .ToListAsync(cancellationToken);

            var byLine = records
                .GroupBy(o => new { o.ProductionLineId, o.ProductionLine.LineCode, o.ProductionLine.LineName })
                .Select(g => new OEEByLineDto
                {
                    ProductionLineId = g.Key.ProductionLineId,
                    ProductionLineCode = g.Key.LineCode,
                    ProductionLineName = g.Key.LineName,
                    Availability = g.Average(r => r.Availability),
                    Performance = g.Average(r => r.PerformanceRate),
                    Quality = g.Average(r => r.QualityRate),
                    OEE = g.Average(r => r.OEEPercentage),
                    TotalRecords = g.Count()
                })
                .OrderByDescending(x => x.OEE)
                .ToList();

            return Result<IEnumerable<OEEByLineDto>>.Success(byLine);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Üretim hattı OEE karşılaştırma hatası");
            return Result<IEnumerable<OEEByLineDto>>.Failure($"OEE karşılaştırma hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike the dashboard, this keeps every reason rather than the top five, and its percentages
    /// are shares of all downtime in the filtered range.
    /// </summary>
    public async Task<Result<IEnumerable<DowntimeReasonDto>>> GetDowntimeAnalysisAsync(
        DateTime startDate,
        DateTime endDate,
        int? productionLineId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var query = _context.OEERecords
                .Where(o => o.RecordDate >= startDate && o.RecordDate <= endDate);

            if (productionLineId.HasValue)
                query = query.Where(o => o.ProductionLineId == productionLineId.Value);

            // This database-side filter drops null and empty reasons but keeps whitespace-only
            // ones. The dashboard uses IsNullOrWhiteSpace, so the two can list different reasons.
            var records = await query
                .Where(o => !string.IsNullOrEmpty(o.DowntimeReason))
                .ToListAsync(cancellationToken);

            var analysis = records
                .GroupBy(r => r.DowntimeReason!)
                .Select(g => new
                {
                    Reason = g.Key,
                    TotalMinutes = g.Sum(r => r.DowntimeMinutes),
                    Count = g.Count()
                })
                .OrderByDescending(d => d.TotalMinutes)
                .ToList();

            // The sum over all groups is the denominator, so a reason with 45 of 300 total minutes
            // gets 15%.
            var totalDowntime = analysis.Sum(d => d.TotalMinutes);

            var result = analysis.Select(d => new DowntimeReasonDto
            {
                Reason = d.Reason,
                TotalMinutes = d.TotalMinutes,
                OccurrenceCount = d.Count,
                Percentage = totalDowntime > 0 ? ((decimal)d.TotalMinutes / totalDowntime) * 100 : 0
            })
            .ToList();

            return Result<IEnumerable<DowntimeReasonDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Duruş analizi hatası");
            return Result<IEnumerable<DowntimeReasonDto>>.Failure($"Duruş analizi hatası: {ex.Message}");
        }
    }

    // Helper Methods

    private static int GetWeekOfYear(DateTime date)
    {
        // Week 1 starts on the Monday on or before 1 January when that day falls Monday to
        // Saturday. If 1 January is a Sunday, the first Monday is 2 January.
        var jan1 = new DateTime(date.Year, 1, 1);
        // DayOfWeek counts Sunday as 0 and Monday as 1. If 1 January is a Wednesday (3), the
        // offset is -2 and the first Monday is 30 December of the previous year. If it is a Sunday
        // (0), the offset is +1.
        var daysOffset = DayOfWeek.Monday - jan1.DayOfWeek;
        var firstMonday = jan1.AddDays(daysOffset);
        var days = (date - firstMonday).TotalDays;
        // Floor keeps time of day from splitting a week. With the first Monday on 30 December, a
        // date of 10 January gives 11 days, floor(11/7) = 1, so week 2. A Sunday 1 January gives
        // -1 day and therefore week 0.
        return (int)Math.Floor(days / 7.0) + 1;
    }

    private static DateTime GetFirstDayOfWeek(int year, int week)
    {
        // Inverts GetWeekOfYear using the same first-Monday rule, so a weekly group's date is the
        // Monday its week starts on.
        var jan1 = new DateTime(year, 1, 1);
        var daysOffset = DayOfWeek.Monday - jan1.DayOfWeek;
        var firstMonday = jan1.AddDays(daysOffset);
        // With 30 December as the first Monday, week 2 gives 6 January. Week 0 gives the Monday
        // seven days before the first Monday.
        return firstMonday.AddDays((week - 1) * 7);
    }
}
