/*
 * Manages work centers and their per-day capacity calendar on top of the EF Core context. Reads
 * map entities to DTOs. Writes validate references, change tracked entities and then call the unit
 * of work to save. Capacity for a day comes from its WorkCenterCalendar row when one exists, and
 * otherwise from a default built from the work center's daily capacity, efficiency rate and
 * working days. AllocateCapacityAsync and UpdateCalendarAsync create that row the first time a day
 * is touched, and later calls adjust it. Every public method catches exceptions, logs them and
 * returns a failed Result instead of throwing.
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
/// WorkCenterService
/// İş Merkezi servisi implementasyonu
/// </summary>
public class WorkCenterService : IWorkCenterService
{
    /// <summary>
    /// Used for every query and for adding or removing entities. The methods edit tracked entities
    /// from it and rely on _unitOfWork to persist them.
    /// </summary>
    private readonly CyriviaDbContext _context;
    /// <summary>
    /// Every write path ends with SaveChangesAsync on this unit of work rather than on _context
    /// directly.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<WorkCenterService> _logger;

    /// <summary>
    /// Constructor
    /// </summary>
    public WorkCenterService(
        CyriviaDbContext context,
        IUnitOfWork unitOfWork,
        ILogger<WorkCenterService> logger)
    {
        _context = context;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    #region Temel CRUD İşlemleri

    /// <inheritdoc/>
    public async Task<Result<WorkCenterDto>> GetWorkCenterByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Loads the production line with the work center so MapToDto can fill the line code
            // and name. A missing id yields a failure Result, not an exception.
            var entity = await _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .FirstOrDefaultAsync(wc => wc.Id == id, cancellationToken);

            if (entity == null)
            {
                return Result<WorkCenterDto>.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            return Result<WorkCenterDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through the token, becomes a failure whose
            // message carries ex.Message. The same pattern repeats in every public method.
            _logger.LogError(ex, "İş merkezi getirme hatası. ID: {Id}", id);
            return Result<WorkCenterDto>.Failure($"İş merkezi getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<WorkCenterDto>> GetWorkCenterByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        try
        {
            // The code match is an equality test, so it returns the first work center with exactly
            // that code. CreateWorkCenterAsync refuses duplicate codes on insert.
            var entity = await _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .FirstOrDefaultAsync(wc => wc.Code == code, cancellationToken);

            if (entity == null)
            {
                return Result<WorkCenterDto>.Failure($"İş merkezi bulunamadı. Kod: {code}");
            }

            return Result<WorkCenterDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezi getirme hatası. Kod: {Code}", code);
            return Result<WorkCenterDto>.Failure($"İş merkezi getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<IEnumerable<WorkCenterDto>>> GetAllWorkCentersAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Loads every work center with its line, ordered by code, with no paging.
            var entities = await _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .OrderBy(wc => wc.Code)
                .ToListAsync(cancellationToken);

            // Select is deferred, but it runs over the already materialized list, so enumerating
            // the result later does not touch the database.
            return Result<IEnumerable<WorkCenterDto>>.Success(entities.Select(MapToDto));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezleri getirme hatası");
            return Result<IEnumerable<WorkCenterDto>>.Failure($"İş merkezleri getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<PagedResult<WorkCenterDto>>> GetWorkCentersAsync(
        WorkCenterFilterDto filter, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Filters are added one by one to the same IQueryable. They therefore combine with AND
            // and run as a single query at CountAsync and ToListAsync.
            var query = _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .AsQueryable();

            // Filtreler
            if (filter.Type.HasValue)
            {
                query = query.Where(wc => wc.Type == filter.Type.Value);
            }

            if (filter.Status.HasValue)
            {
                query = query.Where(wc => wc.Status == filter.Status.Value);
            }

            if (filter.ProductionLineId.HasValue)
            {
                query = query.Where(wc => wc.ProductionLineId == filter.ProductionLineId.Value);
            }

            if (filter.DepartmentId.HasValue)
            {
                query = query.Where(wc => wc.DepartmentId == filter.DepartmentId.Value);
            }

            // The Code filter is a substring search over both Code and Name, so text that matches
            // only a name still returns the row.
            if (!string.IsNullOrWhiteSpace(filter.Code))
            {
                query = query.Where(wc => wc.Code.Contains(filter.Code) || wc.Name.Contains(filter.Code));
            }

            // Counted before Skip and Take, so TotalCount covers all rows that pass the filters,
            // not just the current page.
            var totalCount = await query.CountAsync(cancellationToken);

            // PageNumber is 1-based: page 3 with PageSize 20 skips 40 rows and takes the next 20.
            // Ordering by Code keeps page boundaries stable between calls.
            var entities = await query
                .OrderBy(wc => wc.Code)
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToListAsync(cancellationToken);

            return Result<PagedResult<WorkCenterDto>>.Success(new PagedResult<WorkCenterDto>(
                entities.Select(MapToDto).ToList(),
                totalCount,
                filter.PageNumber,
                filter.PageSize));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezleri getirme hatası");
            return Result<PagedResult<WorkCenterDto>>.Failure($"İş merkezleri getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<IEnumerable<WorkCenterDto>>> GetWorkCentersByLineAsync(
        int productionLineId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Work centers with no production line never match here, because the filter compares
            // ProductionLineId to a concrete id.
            var entities = await _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .Where(wc => wc.ProductionLineId == productionLineId)
                .OrderBy(wc => wc.Code)
                .ToListAsync(cancellationToken);

            return Result<IEnumerable<WorkCenterDto>>.Success(entities.Select(MapToDto));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Hat bazlı iş merkezleri getirme hatası. HatId: {LineId}", productionLineId);
            return Result<IEnumerable<WorkCenterDto>>.Failure($"İş merkezleri getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<IEnumerable<WorkCenterDto>>> GetWorkCentersByTypeAsync(
        WorkCenterType type, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same shape as the line query, filtered on the Type enum and ordered by code.
            var entities = await _context.WorkCenters
                .Include(wc => wc.ProductionLine)
                .Where(wc => wc.Type == type)
                .OrderBy(wc => wc.Code)
                .ToListAsync(cancellationToken);

            return Result<IEnumerable<WorkCenterDto>>.Success(entities.Select(MapToDto));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tip bazlı iş merkezleri getirme hatası. Tip: {Type}", type);
            return Result<IEnumerable<WorkCenterDto>>.Failure($"İş merkezleri getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<WorkCenterDto>> CreateWorkCenterAsync(
        CreateWorkCenterDto dto, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Kod kontrolü
            var existingCode = await _context.WorkCenters
                .AnyAsync(wc => wc.Code == dto.Code, cancellationToken);
            
            // A duplicate code stops the insert before any other validation. The check and the
            // insert are separate round trips.
            if (existingCode)
            {
                return Result<WorkCenterDto>.Failure($"Bu kod ile iş merkezi zaten mevcut: {dto.Code}");
            }

            // Üretim hattı kontrolü
            if (dto.ProductionLineId.HasValue)
            {
                // A production line is optional. Only a supplied id is checked for existence, and
                // a missing line rejects the request.
                var lineExists = await _context.ProductionLines
                    .AnyAsync(pl => pl.Id == dto.ProductionLineId.Value, cancellationToken);
                
                if (!lineExists)
                {
                    return Result<WorkCenterDto>.Failure($"Üretim hattı bulunamadı. ID: {dto.ProductionLineId}");
                }
            }

            // New centers always start Active with UtilizationRate 0, whatever the request holds.
            // Maintenance dates stay unset unless an interval is given below.
            var entity = new WorkCenter
            {
                Code = dto.Code,
                Name = dto.Name,
                Description = dto.Description,
                Type = dto.Type,
                Status = WorkCenterStatus.Active,
                DepartmentId = dto.DepartmentId,
                Location = dto.Location,
                ProductionLineId = dto.ProductionLineId,
                DailyCapacity = dto.DailyCapacity,
                CapacityUnit = dto.CapacityUnit,
                EfficiencyRate = dto.EfficiencyRate,
                UtilizationRate = 0,
                ShiftStartTime = dto.ShiftStartTime,
                ShiftEndTime = dto.ShiftEndTime,
                WorkingDaysPerWeek = dto.WorkingDaysPerWeek,
                HourlyCost = dto.HourlyCost,
                SetupCost = dto.SetupCost,
                CostCenter = dto.CostCenter,
                MinOperators = dto.MinOperators,
                MaxOperators = dto.MaxOperators,
                RequiredSkills = dto.RequiredSkills,
                MaintenanceIntervalDays = dto.MaintenanceIntervalDays,
                Notes = dto.Notes
            };

            // Bakım tarihini hesapla
            if (dto.MaintenanceIntervalDays.HasValue)
            {
                // Creation counts as the last maintenance. With an interval of 30 days, the next
                // maintenance falls 30 days after today.
                entity.LastMaintenanceDate = DateTime.Today;
                entity.NextMaintenanceDate = DateTime.Today.AddDays(dto.MaintenanceIntervalDays.Value);
            }

            _context.WorkCenters.Add(entity);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Logged after the save, so entity.Id holds the key stored with the row.
            _logger.LogInformation("İş merkezi oluşturuldu. ID: {Id}, Kod: {Code}", entity.Id, entity.Code);

            // ProductionLine was not loaded for the new entity, so the line code and name in this
            // DTO may be null even when ProductionLineId is set.
            return Result<WorkCenterDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezi oluşturma hatası");
            return Result<WorkCenterDto>.Failure($"İş merkezi oluşturma hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> UpdateWorkCenterAsync(int id, UpdateWorkCenterDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // FindAsync returns the tracked instance when the context already has one; otherwise
            // it queries by primary key.
            var entity = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (entity == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // Üretim hattı kontrolü
            if (dto.ProductionLineId.HasValue)
            {
                var lineExists = await _context.ProductionLines
                    .AnyAsync(pl => pl.Id == dto.ProductionLineId.Value, cancellationToken);
                
                if (!lineExists)
                {
                    return Result.Failure($"Üretim hattı bulunamadı. ID: {dto.ProductionLineId}");
                }
            }

            // Code is not among the updated fields, so the uniqueness rule from creation cannot be
            // broken here. Every other field is overwritten from the DTO, nulls included, so
            // callers must send the full state.
            entity.Name = dto.Name;
            entity.Description = dto.Description;
            entity.Type = dto.Type;
            entity.Status = dto.Status;
            entity.DepartmentId = dto.DepartmentId;
            entity.Location = dto.Location;
            entity.ProductionLineId = dto.ProductionLineId;
            entity.DailyCapacity = dto.DailyCapacity;
            entity.CapacityUnit = dto.CapacityUnit;
            entity.EfficiencyRate = dto.EfficiencyRate;
            entity.ShiftStartTime = dto.ShiftStartTime;
            entity.ShiftEndTime = dto.ShiftEndTime;
            entity.WorkingDaysPerWeek = dto.WorkingDaysPerWeek;
            entity.HourlyCost = dto.HourlyCost;
            entity.SetupCost = dto.SetupCost;
            entity.CostCenter = dto.CostCenter;
            entity.MinOperators = dto.MinOperators;
            entity.MaxOperators = dto.MaxOperators;
            entity.RequiredSkills = dto.RequiredSkills;
            // NextMaintenanceDate is taken as sent, not recomputed from MaintenanceIntervalDays.
            // LastMaintenanceDate and UtilizationRate keep their stored values.
            entity.NextMaintenanceDate = dto.NextMaintenanceDate;
            entity.MaintenanceIntervalDays = dto.MaintenanceIntervalDays;
            entity.Notes = dto.Notes;

            // Nothing calls Update. The property changes on the tracked entity are what the save
            // writes.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("İş merkezi güncellendi. ID: {Id}", id);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezi güncelleme hatası. ID: {Id}", id);
            return Result.Failure($"İş merkezi güncelleme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> DeleteWorkCenterAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Both dependent collections are loaded so the Any checks below see the related rows.
            var entity = await _context.WorkCenters
                .Include(wc => wc.RoutingOperations)
                .Include(wc => wc.PlanDetails)
                .FirstOrDefaultAsync(wc => wc.Id == id, cancellationToken);

            if (entity == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // Deletion is refused while anything references the center. Routing operations are
            // checked first, so when both kinds of reference exist, the routing message is the one
            // returned.
            if (entity.RoutingOperations.Any())
            {
                return Result.Failure("İş merkezi rota operasyonlarında kullanılıyor. Önce operasyonları silin veya başka iş merkezine taşıyın.");
            }

            if (entity.PlanDetails.Any())
            {
                return Result.Failure("İş merkezi üretim planlarında kullanılıyor. Önce planları güncelleyin.");
            }

            _context.WorkCenters.Remove(entity);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("İş merkezi silindi. ID: {Id}", id);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezi silme hatası. ID: {Id}", id);
            return Result.Failure($"İş merkezi silme hatası: {ex.Message}");
        }
    }

    #endregion

    #region Durum ve Kapasite İşlemleri

    /// <inheritdoc/>
    public async Task<Result> UpdateStatusAsync(
        int id, 
        WorkCenterStatus newStatus, 
        string? notes = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var entity = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (entity == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // Captured before the change, for the log line and for detecting a transition into
            // Maintenance.
            var oldStatus = entity.Status;
            entity.Status = newStatus;

            // Blank or null notes leave the existing Notes in place. Non-blank notes replace them
            // rather than being appended.
            if (!string.IsNullOrWhiteSpace(notes))
            {
                entity.Notes = notes;
            }

            // Bakıma alındığında bakım tarihini güncelle
            if (newStatus == WorkCenterStatus.Maintenance && oldStatus != WorkCenterStatus.Maintenance)
            {
                // Only a transition into Maintenance stamps the dates; setting Maintenance again
                // on a center already in it leaves them unchanged. Without an interval, only
                // LastMaintenanceDate moves.
                entity.LastMaintenanceDate = DateTime.Today;
                if (entity.MaintenanceIntervalDays.HasValue)
                {
                    entity.NextMaintenanceDate = DateTime.Today.AddDays(entity.MaintenanceIntervalDays.Value);
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "İş merkezi durumu güncellendi. ID: {Id}, Eski: {OldStatus}, Yeni: {NewStatus}", 
                id, oldStatus, newStatus);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İş merkezi durum güncelleme hatası. ID: {Id}", id);
            return Result.Failure($"İş merkezi durum güncelleme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<WorkCenterCapacityDto>> GetCapacityAsync(
        int id, 
        DateTime date, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The work center row is needed both to reject unknown ids and as input to the default
            // capacity.
            var workCenter = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (workCenter == null)
            {
                return Result<WorkCenterCapacityDto>.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // Only the date part is compared, so the time of day in date is ignored. The first
            // matching row for the center and day is used.
            var calendar = await _context.WorkCenterCalendars
                .FirstOrDefaultAsync(c => c.WorkCenterId == id && c.Date.Date == date.Date, cancellationToken);

            // A stored row wins over the default, so once a day has a row, its AvailableCapacity
            // no longer follows later changes to DailyCapacity or EfficiencyRate. A day without a
            // row reports zero planned and used capacity and is neither a holiday nor a
            // maintenance day.
            return Result<WorkCenterCapacityDto>.Success(new WorkCenterCapacityDto
            {
                WorkCenterId = workCenter.Id,
                WorkCenterCode = workCenter.Code,
                WorkCenterName = workCenter.Name,
                Date = date.Date,
                AvailableCapacity = calendar?.AvailableCapacity ?? CalculateDefaultCapacity(workCenter, date),
                PlannedCapacity = calendar?.PlannedCapacity ?? 0,
                UsedCapacity = calendar?.UsedCapacity ?? 0,
                IsHoliday = calendar?.IsHoliday ?? false,
                IsMaintenance = calendar?.IsMaintenance ?? false,
                Notes = calendar?.Notes
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kapasite getirme hatası. ID: {Id}, Tarih: {Date}", id, date);
            return Result<WorkCenterCapacityDto>.Failure($"Kapasite getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<IEnumerable<WorkCenterCapacityDto>>> GetCapacityRangeAsync(
        int id, 
        DateTime startDate, 
        DateTime endDate, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var workCenter = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (workCenter == null)
            {
                return Result<IEnumerable<WorkCenterCapacityDto>>.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // One query loads the whole range, keyed by day, so the loop below makes no further
            // database calls. If two rows fall on the same day, building the dictionary throws and
            // the method returns a failure Result.
            var calendars = await _context.WorkCenterCalendars
                .Where(c => c.WorkCenterId == id && c.Date >= startDate.Date && c.Date <= endDate.Date)
                .ToDictionaryAsync(c => c.Date.Date, cancellationToken);

            var result = new List<WorkCenterCapacityDto>();
            // Both bounds are inclusive and truncated to dates. A start and end on the same day
            // give one entry, and an end before the start gives an empty list.
            var currentDate = startDate.Date;

            while (currentDate <= endDate.Date)
            {
                // A day with no row leaves calendar null, so the same defaults as in
                // GetCapacityAsync apply.
                calendars.TryGetValue(currentDate, out var calendar);

                result.Add(new WorkCenterCapacityDto
                {
                    WorkCenterId = workCenter.Id,
                    WorkCenterCode = workCenter.Code,
                    WorkCenterName = workCenter.Name,
                    Date = currentDate,
                    AvailableCapacity = calendar?.AvailableCapacity ?? CalculateDefaultCapacity(workCenter, currentDate),
                    PlannedCapacity = calendar?.PlannedCapacity ?? 0,
                    UsedCapacity = calendar?.UsedCapacity ?? 0,
                    IsHoliday = calendar?.IsHoliday ?? false,
                    IsMaintenance = calendar?.IsMaintenance ?? false,
                    Notes = calendar?.Notes
                });

                currentDate = currentDate.AddDays(1);
            }

            return Result<IEnumerable<WorkCenterCapacityDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kapasite aralığı getirme hatası. ID: {Id}", id);
            return Result<IEnumerable<WorkCenterCapacityDto>>.Failure($"Kapasite getirme hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result<bool>> CheckAvailabilityAsync(
        int id, 
        DateTime date, 
        decimal requiredCapacity, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Delegates to GetCapacityAsync so stored rows and default capacity are resolved the
            // same way. A failure there is passed on with its message.
            var capacityResult = await GetCapacityAsync(id, date, cancellationToken);
            
            if (!capacityResult.IsSuccess)
            {
                return Result<bool>.Failure(capacityResult.ErrorMessage!);
            }

            var capacity = capacityResult.Data!;
            
            // Tatil veya bakım günlerinde çalışılamaz
            if (capacity.IsHoliday || capacity.IsMaintenance)
            {
                // Holiday and maintenance days report unavailable whatever capacity figure the row
                // holds.
                return Result<bool>.Success(false);
            }

            // The comparison is inclusive: a request equal to RemainingCapacity is reported as
            // available.
            return Result<bool>.Success(capacity.RemainingCapacity >= requiredCapacity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müsaitlik kontrolü hatası. ID: {Id}, Tarih: {Date}", id, date);
            return Result<bool>.Failure($"Müsaitlik kontrolü hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> AllocateCapacityAsync(
        int id, 
        DateTime date, 
        decimal capacity, 
        string? reference = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var workCenter = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (workCenter == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // Looks up the day's row first; the allocation then updates that row or creates it.
            var calendar = await _context.WorkCenterCalendars
                .FirstOrDefaultAsync(c => c.WorkCenterId == id && c.Date.Date == date.Date, cancellationToken);

            if (calendar == null)
            {
                // The first allocation on a day creates the row with that weekday's default
                // capacity and the requested amount as PlannedCapacity. A non-working day
                // therefore gets AvailableCapacity 0 alongside the planned amount.
                calendar = new WorkCenterCalendar
                {
                    WorkCenterId = id,
                    Date = date.Date,
                    AvailableCapacity = CalculateDefaultCapacity(workCenter, date),
                    PlannedCapacity = capacity,
                    UsedCapacity = 0,
                    Notes = reference
                };
                _context.WorkCenterCalendars.Add(calendar);
            }
            else
            {
                // Allocations accumulate, and nothing here compares them with AvailableCapacity:
                // 40 planned plus 25 gives 65.
                calendar.PlannedCapacity += capacity;
                if (!string.IsNullOrWhiteSpace(reference))
                {
                    // References are appended with a separator: Notes "A" and reference "B" become
                    // "A; B".
                    calendar.Notes = string.IsNullOrWhiteSpace(calendar.Notes) 
                        ? reference 
                        : $"{calendar.Notes}; {reference}";
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Kapasite ayrıldı. WorkCenterId: {Id}, Tarih: {Date}, Kapasite: {Capacity}", 
                id, date, capacity);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kapasite ayırma hatası. ID: {Id}, Tarih: {Date}", id, date);
            return Result.Failure($"Kapasite ayırma hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> DeallocateCapacityAsync(
        int id, 
        DateTime date, 
        decimal capacity, 
        string? reference = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No work center lookup happens here. A day without a calendar row is reported as a
            // failure rather than created.
            var calendar = await _context.WorkCenterCalendars
                .FirstOrDefaultAsync(c => c.WorkCenterId == id && c.Date.Date == date.Date, cancellationToken);

            if (calendar == null)
            {
                return Result.Failure("Bu tarih için kapasite kaydı bulunamadı.");
            }

            // Clamped at zero: releasing 8 from 5 planned leaves 0, not -3.
            calendar.PlannedCapacity = Math.Max(0, calendar.PlannedCapacity - capacity);

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Kapasite serbest bırakıldı. WorkCenterId: {Id}, Tarih: {Date}, Kapasite: {Capacity}", 
                id, date, capacity);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kapasite serbest bırakma hatası. ID: {Id}, Tarih: {Date}", id, date);
            return Result.Failure($"Kapasite serbest bırakma hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> RecordMaintenanceAsync(
        int id, 
        DateTime maintenanceDate, 
        string? notes = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var entity = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (entity == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // The supplied date, not today, drives both dates. With a 90-day interval, the next
            // maintenance is 90 days after maintenanceDate.
            entity.LastMaintenanceDate = maintenanceDate;
            
            if (entity.MaintenanceIntervalDays.HasValue)
            {
                entity.NextMaintenanceDate = maintenanceDate.AddDays(entity.MaintenanceIntervalDays.Value);
            }

            if (!string.IsNullOrWhiteSpace(notes))
            {
                entity.Notes = notes;
            }

            // Bakımdan çıkar
            if (entity.Status == WorkCenterStatus.Maintenance)
            {
                // Only a center in Maintenance is switched back to Active, and other statuses stay
                // as they are. This pairs with UpdateStatusAsync, which moves a center into
                // Maintenance.
                entity.Status = WorkCenterStatus.Active;
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Bakım kaydedildi. WorkCenterId: {Id}, Tarih: {Date}", 
                id, maintenanceDate);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bakım kayıt hatası. ID: {Id}", id);
            return Result.Failure($"Bakım kayıt hatası: {ex.Message}");
        }
    }

    /// <inheritdoc/>
    public async Task<Result> UpdateCalendarAsync(
        int id, 
        DateTime date, 
        bool isHoliday, 
        bool isMaintenance, 
        string? notes = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var workCenter = await _context.WorkCenters.FindAsync(new object[] { id }, cancellationToken);
            
            if (workCenter == null)
            {
                return Result.Failure($"İş merkezi bulunamadı. ID: {id}");
            }

            // As in AllocateCapacityAsync, the day's row is found by its date part or created on
            // first use.
            var calendar = await _context.WorkCenterCalendars
                .FirstOrDefaultAsync(c => c.WorkCenterId == id && c.Date.Date == date.Date, cancellationToken);

            if (calendar == null)
            {
                // A new row on a holiday or maintenance day starts with zero available capacity;
                // otherwise it takes the weekday default.
                calendar = new WorkCenterCalendar
                {
                    WorkCenterId = id,
                    Date = date.Date,
                    AvailableCapacity = (isHoliday || isMaintenance) ? 0 : CalculateDefaultCapacity(workCenter, date),
                    PlannedCapacity = 0,
                    UsedCapacity = 0,
                    IsHoliday = isHoliday,
                    IsMaintenance = isMaintenance,
                    Notes = notes
                };
                _context.WorkCenterCalendars.Add(calendar);
            }
            else
            {
                // Flags and Notes are replaced outright, so passing null notes clears them.
                // PlannedCapacity and UsedCapacity are kept, so clearing a holiday restores
                // capacity without losing allocations.
                calendar.IsHoliday = isHoliday;
                calendar.IsMaintenance = isMaintenance;
                calendar.Notes = notes;
                
                if (isHoliday || isMaintenance)
                {
                    calendar.AvailableCapacity = 0;
                }
                else
                {
                    // Clearing both flags recomputes the default from the current work center
                    // settings instead of restoring an earlier stored value.
                    calendar.AvailableCapacity = CalculateDefaultCapacity(workCenter, date);
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Takvim güncellendi. WorkCenterId: {Id}, Tarih: {Date}, Tatil: {IsHoliday}, Bakım: {IsMaintenance}", 
                id, date, isHoliday, isMaintenance);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Takvim güncelleme hatası. ID: {Id}, Tarih: {Date}", id, date);
            return Result.Failure($"Takvim güncelleme hatası: {ex.Message}");
        }
    }

    #endregion

    #region Yardımcı Metotlar

    /// <summary>
    /// Gives the capacity a day has when it has no calendar row. Both the capacity reads and the
    /// creation of new calendar rows use it.
    /// </summary>
    private decimal CalculateDefaultCapacity(WorkCenter workCenter, DateTime date)
    {
        // DayOfWeek counts Sunday as 0, so Sunday is moved to 7, giving Monday 1 through Sunday 7.
        var dayOfWeek = (int)date.DayOfWeek;
        if (dayOfWeek == 0) dayOfWeek = 7; // Pazar = 7
        
        // Working days are counted from Monday. With WorkingDaysPerWeek 5, Saturday (6) and Sunday
        // (7) get 0.
        if (dayOfWeek > workCenter.WorkingDaysPerWeek)
            return 0;
            
        // EfficiencyRate is a percentage: DailyCapacity 200 with EfficiencyRate 85 gives 200 *
        // 0.85 = 170.
        return workCenter.DailyCapacity * (workCenter.EfficiencyRate / 100);
    }

    /// <summary>
    /// Copies entity fields one to one. The production line code and name are filled only when the
    /// ProductionLine navigation is loaded; otherwise they are null.
    /// </summary>
    private static WorkCenterDto MapToDto(WorkCenter entity)
    {
        return new WorkCenterDto
        {
            Id = entity.Id,
            Code = entity.Code,
            Name = entity.Name,
            Description = entity.Description,
            Type = entity.Type,
            Status = entity.Status,
            DepartmentId = entity.DepartmentId,
            Location = entity.Location,
            ProductionLineId = entity.ProductionLineId,
            ProductionLineCode = entity.ProductionLine?.LineCode,
            ProductionLineName = entity.ProductionLine?.LineName,
            DailyCapacity = entity.DailyCapacity,
            CapacityUnit = entity.CapacityUnit,
            EfficiencyRate = entity.EfficiencyRate,
            UtilizationRate = entity.UtilizationRate,
            ShiftStartTime = entity.ShiftStartTime,
            ShiftEndTime = entity.ShiftEndTime,
            WorkingDaysPerWeek = entity.WorkingDaysPerWeek,
            HourlyCost = entity.HourlyCost,
            SetupCost = entity.SetupCost,
            CostCenter = entity.CostCenter,
            MinOperators = entity.MinOperators,
            MaxOperators = entity.MaxOperators,
            RequiredSkills = entity.RequiredSkills,
            LastMaintenanceDate = entity.LastMaintenanceDate,
            NextMaintenanceDate = entity.NextMaintenanceDate,
            MaintenanceIntervalDays = entity.MaintenanceIntervalDays,
            Notes = entity.Notes
        };
    }

    #endregion
}
