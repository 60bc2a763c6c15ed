/*
 * Manages production routings: it reads them with their product, BOM and operations, creates,
 * updates, copies and retires them, edits single operations, and estimates time and cost for a
 * quantity. Reads go through GetRoutingQuery, an untracked query with every navigation loaded, and
 * MapToDto and MapOperationToDto turn the results into DTOs. Writes load tracked entities straight
 * from the context, add new rows through the repositories and persist through the unit of work.
 * Routing totals (setup, run, and lead time in 480-minute days) are recomputed whenever the
 * operation set changes, either inline during create and update or through
 * RecalculateRoutingTotalsAsync after single-operation edits. Every public method catches
 * exceptions and returns a failure Result carrying the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production
{
    /// <summary>
    /// Rota servisi implementasyonu
    /// </summary>
    public class RoutingService : IRoutingService
    {
        /// <summary>
        /// Used directly for queries, removals and FindAsync lookups; the two repositories below
        /// are used only to add new rows.
        /// </summary>
        private readonly CyriviaDbContext _context;
        private readonly IRepository<Routing> _routingRepository;
        private readonly IRepository<RoutingOperation> _operationRepository;
        /// <summary>
        /// Supplies SaveChangesAsync for every write, plus the begin, commit and rollback calls
        /// that wrap CreateRoutingAsync and UpdateRoutingAsync.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        public RoutingService(
            CyriviaDbContext context,
            IRepository<Routing> routingRepository,
            IRepository<RoutingOperation> operationRepository,
            IUnitOfWork unitOfWork)
        {
            _context = context;
            _routingRepository = routingRepository;
            _operationRepository = operationRepository;
            _unitOfWork = unitOfWork;
        }

        #region Rota CRUD

        /// <summary>
        /// ID ile getir
        /// </summary>
        public async Task<Result<RoutingDto>> GetRoutingByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            try
            {
                // GetRoutingQuery loads product, BOM and operations with their work centers, so
                // the DTO is complete. An unknown id yields a failure result, not an exception.
                var routing = await GetRoutingQuery()
                    .FirstOrDefaultAsync(r => r.Id == id, cancellationToken);

                if (routing == null)
                {
                    return Result<RoutingDto>.Failure($"Rota bulunamadı. ID: {id}");
                }

                return Result<RoutingDto>.Success(MapToDto(routing));
            }
            catch (Exception ex)
            {
                // The exception message is passed to the caller inside the failure text; every
                // public method below ends with the same catch pattern.
                return Result<RoutingDto>.Failure($"Rota getirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Kod ile getir
        /// </summary>
        public async Task<Result<RoutingDto>> GetRoutingByCodeAsync(string code, CancellationToken cancellationToken = default)
        {
            try
            {
                // Matches the code exactly; partial matches are only offered by the Code filter in
                // GetRoutingsAsync. CreateRoutingAsync rejects a code already in use, so at most
                // one row is expected here.
                var routing = await GetRoutingQuery()
                    .FirstOrDefaultAsync(r => r.Code == code, cancellationToken);

                if (routing == null)
                {
                    return Result<RoutingDto>.Failure($"Rota bulunamadı. Kod: {code}");
                }

                return Result<RoutingDto>.Success(MapToDto(routing));
            }
            catch (Exception ex)
            {
                return Result<RoutingDto>.Failure($"Rota getirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Ürüne göre rotaları getir
        /// </summary>
        public async Task<Result<IEnumerable<RoutingDto>>> GetRoutingsByProductAsync(int productId, CancellationToken cancellationToken = default)
        {
            try
            {
                // Returns routings of every status, including Obsolete, newest ValidFrom first. An
                // unknown product yields a successful empty list rather than a failure.
                var routings = await GetRoutingQuery()
                    .Where(r => r.ProductId == productId)
                    .OrderByDescending(r => r.ValidFrom)
                    .ToListAsync(cancellationToken);

                return Result<IEnumerable<RoutingDto>>.Success(routings.Select(MapToDto));
            }
            catch (Exception ex)
            {
                return Result<IEnumerable<RoutingDto>>.Failure($"Rotalar getirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Ürünün aktif rotasını getir
        /// </summary>
        public async Task<Result<RoutingDto>> GetActiveRoutingForProductAsync(int productId, DateTime? asOfDate = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // Defaults to local current time, the same clock used for the DateTime.Now stamps
                // written elsewhere in this service.
                var date = asOfDate ?? DateTime.Now;
                
                // ValidFrom is inclusive, ValidTo is exclusive, and a null ValidTo means
                // open-ended. When several active routings cover the date, the latest ValidFrom
                // wins: with open-ended active routings starting on day 1 and day 60, a date of
                // day 90 picks the day-60 routing.
                var routing = await GetRoutingQuery()
                    .Where(r => r.ProductId == productId 
                        && r.Status == RoutingStatus.Active
                        && r.ValidFrom <= date
                        && (r.ValidTo == null || r.ValidTo > date))
                    .OrderByDescending(r => r.ValidFrom)
                    .FirstOrDefaultAsync(cancellationToken);

                if (routing == null)
                {
                    return Result<RoutingDto>.Failure($"Ürün için aktif rota bulunamadı. Ürün ID: {productId}");
                }

                return Result<RoutingDto>.Success(MapToDto(routing));
            }
            catch (Exception ex)
            {
                return Result<RoutingDto>.Failure($"Aktif rota getirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Listele (filtrelenmiş, sayfalanmış)
        /// </summary>
        public async Task<Result<PagedResult<RoutingDto>>> GetRoutingsAsync(RoutingFilterDto filter, CancellationToken cancellationToken = default)
        {
            try
            {
                // Filters are combined with AND, and each one is applied only when its field is
                // set.
                var query = GetRoutingQuery();

                // Filtreleme
                if (filter.ProductId.HasValue)
                    query = query.Where(r => r.ProductId == filter.ProductId.Value);

                // Substring match, so a filter code of R1 also matches R10 and XR1.
                if (!string.IsNullOrWhiteSpace(filter.Code))
                    query = query.Where(r => r.Code.Contains(filter.Code));

                if (filter.Status.HasValue)
                    query = query.Where(r => r.Status == filter.Status.Value);

                // Only a true IsActive narrows the results; false behaves like null and does not
                // select inactive routings. The condition is the same one
                // GetActiveRoutingForProductAsync uses, evaluated at the current time.
                if (filter.IsActive.HasValue && filter.IsActive.Value)
                {
                    var now = DateTime.Now;
                    query = query.Where(r => r.Status == RoutingStatus.Active 
                        && r.ValidFrom <= now 
                        && (r.ValidTo == null || r.ValidTo > now));
                }

                // Toplam kayıt
                var totalCount = await query.CountAsync(cancellationToken);

                // Sayfalama
                var routings = await query
                    .OrderByDescending(r => r.CreatedDate)
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize)
                    .ToListAsync(cancellationToken);

                // totalCount is taken before Skip and Take, so it covers all filtered rows, while
                // the page holds at most PageSize rows with the newest CreatedDate first. For
                // PageNumber 3 and PageSize 20 the query skips 40 rows and takes the next 20.
                var result = new PagedResult<RoutingDto>(
                    routings.Select(MapToDto).ToList(),
                    totalCount,
                    filter.PageNumber,
                    filter.PageSize);

                return Result<PagedResult<RoutingDto>>.Success(result);
            }
            catch (Exception ex)
            {
                return Result<PagedResult<RoutingDto>>.Failure($"Rotalar getirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Oluştur
        /// </summary>
        public async Task<Result<RoutingDto>> CreateRoutingAsync(CreateRoutingDto dto, CancellationToken cancellationToken = default)
        {
            try
            {
                // The transaction spans the routing insert, the operation inserts and the totals
                // update. An exception in any of these steps reaches the catch block, which rolls
                // it back.
                await _unitOfWork.BeginTransactionAsync(cancellationToken);

                // Kod kontrolü
                var existingRouting = await _context.Routings
                    .FirstOrDefaultAsync(r => r.Code == dto.Code, cancellationToken);

                // Codes must be unique across all routings of any status, so even an Obsolete
                // routing blocks reuse of its code. This check runs before anything is written.
                if (existingRouting != null)
                {
                    return Result<RoutingDto>.Failure($"Bu rota kodu zaten kullanılıyor: {dto.Code}");
                }

                // Rota oluştur
                var routing = new Routing
                {
                    Code = dto.Code,
                    Name = dto.Name,
                    Description = dto.Description,
                    ProductId = dto.ProductId,
                    Version = dto.Version,
                    ValidFrom = dto.ValidFrom,
                    ValidTo = dto.ValidTo,
                    BOMId = dto.BOMId,
                    Status = RoutingStatus.Active,
                    Notes = dto.Notes,
                    CreatedDate = DateTime.Now
                };

                // New routings always start Active whatever the DTO holds, and CreatedDate is
                // stamped at this point.
                await _routingRepository.AddAsync(routing, cancellationToken);
                // The routing is saved before its operations are built so that routing.Id holds
                // the stored key, which MapOperationFromDto writes into each operation's
                // RoutingId.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Operasyonları ekle
                decimal totalSetup = 0, totalRun = 0;
                // Totals use the raw per-operation SetupTime and RunTime without batch scaling,
                // unlike CalculateLeadTimeAsync. An empty Operations list leaves all three totals
                // at zero.
                foreach (var opDto in dto.Operations)
                {
                    var operation = MapOperationFromDto(opDto, routing.Id);
                    await _operationRepository.AddAsync(operation, cancellationToken);
                    totalSetup += opDto.SetupTime;
                    totalRun += opDto.RunTime;
                }

                // Toplam süreyi hesapla (dakika -> gün, 8 saat/gün varsayımı)
                routing.TotalSetupTime = totalSetup;
                routing.TotalRunTime = totalRun;
                // Example: operations with setup 30 and 90 and run 120 and 240 give 120 setup, 360
                // run and a lead time of 480 / 480 = 1 day.
                routing.TotalLeadTime = (totalSetup + totalRun) / (decimal)(8 * 60);

                // This second save persists the totals set on the routing object together with the
                // queued operations, and only after it is the transaction committed.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                // The result is reloaded through GetRoutingQuery so the returned DTO carries the
                // product, BOM and work-center details that the entity built here lacks.
                return await GetRoutingByIdAsync(routing.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                // Rollback undoes both saves, including the routing row inserted before its
                // operations.
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result<RoutingDto>.Failure($"Rota oluşturulurken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Güncelle
        /// </summary>
        public async Task<Result> UpdateRoutingAsync(int id, UpdateRoutingDto dto, CancellationToken cancellationToken = default)
        {
            try
            {
                // As in CreateRoutingAsync, an exception rolls back the whole header change and
                // operation replacement.
                await _unitOfWork.BeginTransactionAsync(cancellationToken);

                // Loaded tracked, not through the untracked GetRoutingQuery, because the changes
                // below must be saved.
                var routing = await _context.Routings
                    .Include(r => r.Operations)
                    .FirstOrDefaultAsync(r => r.Id == id, cancellationToken);

                if (routing == null)
                {
                    return Result.Failure($"Rota bulunamadı. ID: {id}");
                }

                // Rotayı güncelle
                routing.Name = dto.Name;
                routing.Description = dto.Description;
                routing.Version = dto.Version;
                routing.ValidFrom = dto.ValidFrom;
                routing.ValidTo = dto.ValidTo;
                routing.Status = dto.Status;
                routing.BOMId = dto.BOMId;
                routing.Notes = dto.Notes;
                // Code and ProductId are never changed by an update; every other header field,
                // Status included, is overwritten from the DTO.
                routing.ModifiedDate = DateTime.Now;

                // Mevcut operasyonları sil ve yenilerini ekle
                _context.RoutingOperations.RemoveRange(routing.Operations);
                // Existing operations are deleted and saved before the new set is inserted.
                // Operations therefore get new Ids on every update, so an operation Id a client
                // held before no longer matches. An empty dto.Operations leaves the routing with
                // no operations.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Yeni operasyonları ekle
                decimal totalSetup = 0, totalRun = 0;
                // Totals are rebuilt only from the DTO's operations, in the same way as in
                // CreateRoutingAsync.
                foreach (var opDto in dto.Operations)
                {
                    var operation = MapOperationFromDto(opDto, routing.Id);
                    await _operationRepository.AddAsync(operation, cancellationToken);
                    totalSetup += opDto.SetupTime;
                    totalRun += opDto.RunTime;
                }

                // Toplam süreyi güncelle
                routing.TotalSetupTime = totalSetup;
                routing.TotalRunTime = totalRun;
                routing.TotalLeadTime = (totalSetup + totalRun) / (decimal)(8 * 60);

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _unitOfWork.CommitTransactionAsync(cancellationToken);

                // No DTO is returned; a caller that needs the updated routing must fetch it with
                // GetRoutingByIdAsync.
                return Result.Success();
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                return Result.Failure($"Rota güncellenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Sil
        /// </summary>
        public async Task<Result> DeleteRoutingAsync(int id, CancellationToken cancellationToken = default)
        {
            try
            {
                var routing = await _context.Routings.FindAsync(new object[] { id }, cancellationToken);
                if (routing == null)
                {
                    return Result.Failure($"Rota bulunamadı. ID: {id}");
                }

                // Üretim emirlerinde kullanılıyor mu kontrol
                var hasProductionOrders = await _context.ProductionOrders
                    .AnyAsync(po => po.RoutingId == id, cancellationToken);

                // A routing referenced by any production order is refused, even though the delete
                // below is only a status change.
                if (hasProductionOrders)
                {
                    return Result.Failure("Bu rota üretim emirlerinde kullanılıyor. Silinemez.");
                }

                // Soft delete - Obsolete yap
                routing.Status = RoutingStatus.Obsolete;
                // The row stays in the table. Marking it Obsolete with ValidTo set to now drops it
                // from GetActiveRoutingForProductAsync and the IsActive filter, while lookups by
                // ID, code and product still return it.
                routing.ValidTo = DateTime.Now;
                routing.ModifiedDate = DateTime.Now;

                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure($"Rota silinirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Durum değiştir
        /// </summary>
        public async Task<Result> ChangeRoutingStatusAsync(int id, RoutingStatus newStatus, CancellationToken cancellationToken = default)
        {
            try
            {
                var routing = await _context.Routings.FindAsync(new object[] { id }, cancellationToken);
                if (routing == null)
                {
                    return Result.Failure($"Rota bulunamadı. ID: {id}");
                }

                // Any status is accepted, with no check of the current one and no change to
                // ValidTo. Reactivating an Obsolete routing therefore keeps the ValidTo set by
                // DeleteRoutingAsync, and the active lookup skips it once that moment has passed.
                routing.Status = newStatus;
                routing.ModifiedDate = DateTime.Now;
                
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure($"Rota durumu değiştirilirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Rota kopyala (yeni versiyon)
        /// </summary>
        public async Task<Result<RoutingDto>> CopyRoutingAsync(int routingId, string newVersion, CancellationToken cancellationToken = default)
        {
            try
            {
                // Loaded untracked because the source is only read; the copy itself is built
                // entirely by CreateRoutingAsync.
                var sourceRouting = await _context.Routings
                    .AsNoTracking()
                    .Include(r => r.Operations)
                    .FirstOrDefaultAsync(r => r.Id == routingId, cancellationToken);

                if (sourceRouting == null)
                {
                    return Result<RoutingDto>.Failure($"Kaynak rota bulunamadı. ID: {routingId}");
                }

                // Yeni rota DTO'su oluştur
                var createDto = new CreateRoutingDto
                {
                    Code = $"{sourceRouting.Code}-{newVersion}",
                    Name = sourceRouting.Name,
                    Description = sourceRouting.Description,
                    ProductId = sourceRouting.ProductId,
                    Version = newVersion,
                    ValidFrom = DateTime.Today,
                    BOMId = sourceRouting.BOMId,
                    Notes = $"Kopyalandı: {sourceRouting.Code} v{sourceRouting.Version}",
                    Operations = sourceRouting.Operations.Select(op => new CreateRoutingOperationDto
                    {
                        Sequence = op.Sequence,
                        OperationCode = op.OperationCode,
                        OperationName = op.OperationName,
                        Description = op.Description,
                        WorkCenterId = op.WorkCenterId,
                        AlternateWorkCenterId = op.AlternateWorkCenterId,
                        SetupTime = op.SetupTime,
                        RunTime = op.RunTime,
                        WaitTime = op.WaitTime,
                        MoveTime = op.MoveTime,
                        QueueTime = op.QueueTime,
                        BatchSize = op.BatchSize,
                        ScrapRate = op.ScrapRate,
                        LaborCost = op.LaborCost,
                        MachineCost = op.MachineCost,
                        OverheadCost = op.OverheadCost,
                        IsSubcontracted = op.IsSubcontracted,
                        SubcontractorId = op.SubcontractorId,
                        RequiresInspection = op.RequiresInspection,
                        Notes = op.Notes
                    }).ToList()
                };

                // The new code is the source code and the version joined by a hyphen, so R100 with
                // version 2 gives R100-2; if that code exists, CreateRoutingAsync returns its
                // duplicate-code failure. The copy starts today with no ValidTo and becomes Active
                // through CreateRoutingAsync. Every operation field except Id is carried over, and
                // the source routing is left unchanged.
                return await CreateRoutingAsync(createDto, cancellationToken);
            }
            catch (Exception ex)
            {
                return Result<RoutingDto>.Failure($"Rota kopyalanırken hata: {ex.Message}");
            }
        }

        #endregion

        #region Rota Süre Hesaplama

        /// <summary>
        /// Lead time hesapla
        /// </summary>
        public async Task<Result<RoutingTimeEstimateDto>> CalculateLeadTimeAsync(int routingId, decimal quantity = 1, CancellationToken cancellationToken = default)
        {
            try
            {
                // Reads the stored operations afresh; the routing's saved totals are not used in
                // this estimate.
                var routing = await GetRoutingQuery()
                    .FirstOrDefaultAsync(r => r.Id == routingId, cancellationToken);

                if (routing == null)
                {
                    return Result<RoutingTimeEstimateDto>.Failure($"Rota bulunamadı. ID: {routingId}");
                }

                var result = new RoutingTimeEstimateDto
                {
                    RoutingId = routing.Id,
                    RoutingCode = routing.Code,
                    Quantity = quantity,
                    Operations = new List<OperationTimeEstimateDto>()
                };

                // Operations are taken in Sequence order so the estimate list follows the routing;
                // the sums below do not depend on that order.
                foreach (var op in routing.Operations.OrderBy(o => o.Sequence))
                {
                    // Run time and the three costs scale with the number of batches, rounded up,
                    // while setup, wait, move and queue times count once per operation. Example:
                    // quantity 25 with BatchSize 10 gives 2.5, rounded up to 3, so a RunTime of 15
                    // becomes 45. A zero BatchSize makes the decimal division throw, and the catch
                    // turns that into a failure result.
                    var batchCount = Math.Ceiling(quantity / op.BatchSize);
                    
                    var opEstimate = new OperationTimeEstimateDto
                    {
                        OperationId = op.Id,
                        Sequence = op.Sequence,
                        OperationCode = op.OperationCode,
                        OperationName = op.OperationName,
                        WorkCenterCode = op.WorkCenter?.Code ?? "",
                        SetupTime = op.SetupTime,
                        RunTime = op.RunTime * batchCount,
                        WaitTime = op.WaitTime,
                        MoveTime = op.MoveTime,
                        QueueTime = op.QueueTime,
                        LaborCost = op.LaborCost * batchCount,
                        MachineCost = op.MachineCost * batchCount,
                        OverheadCost = op.OverheadCost * batchCount
                    };

                    result.Operations.Add(opEstimate);

                    // Toplamları güncelle
                    result.TotalSetupTime += opEstimate.SetupTime;
                    result.TotalRunTime += opEstimate.RunTime;
                    result.TotalWaitTime += opEstimate.WaitTime;
                    result.TotalMoveTime += opEstimate.MoveTime;
                    result.TotalQueueTime += opEstimate.QueueTime;
                    result.TotalLaborCost += opEstimate.LaborCost;
                    result.TotalMachineCost += opEstimate.MachineCost;
                    result.TotalOverheadCost += opEstimate.OverheadCost;
                }

                // Lead time gün hesapla (8 saat/gün)
                result.LeadTimeDays = result.TotalCycleTime / (decimal)(8 * 60);

                // LeadTimeDays divides the DTO's TotalCycleTime by 480 minutes. A routing with no
                // operations yields an empty operation list with its totals left at their initial
                // values.
                return Result<RoutingTimeEstimateDto>.Success(result);
            }
            catch (Exception ex)
            {
                return Result<RoutingTimeEstimateDto>.Failure($"Süre hesaplanırken hata: {ex.Message}");
            }
        }

        #endregion

        #region Operasyon CRUD

        /// <summary>
        /// Operasyon ekle
        /// </summary>
        public async Task<Result<RoutingOperationDto>> AddOperationAsync(int routingId, CreateRoutingOperationDto dto, CancellationToken cancellationToken = default)
        {
            try
            {
                // Only the routing's existence is checked; the new operation's Sequence is not
                // compared with those of the routing's other operations.
                var routing = await _context.Routings.FindAsync(new object[] { routingId }, cancellationToken);
                if (routing == null)
                {
                    return Result<RoutingOperationDto>.Failure($"Rota bulunamadı. ID: {routingId}");
                }

                var operation = MapOperationFromDto(dto, routingId);
                await _operationRepository.AddAsync(operation, cancellationToken);
                // The operation is saved before recalculation so that the totals query finds it
                // among the routing's operations.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Rota toplam sürelerini güncelle
                await RecalculateRoutingTotalsAsync(routingId, cancellationToken);

                // Reloaded with WorkCenter so WorkCenterCode and WorkCenterName can be filled;
                // AlternateWorkCenter is not included in this query.
                var savedOp = await _context.RoutingOperations
                    .Include(o => o.WorkCenter)
                    .FirstOrDefaultAsync(o => o.Id == operation.Id, cancellationToken);

                return Result<RoutingOperationDto>.Success(MapOperationToDto(savedOp!));
            }
            catch (Exception ex)
            {
                return Result<RoutingOperationDto>.Failure($"Operasyon eklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Operasyon güncelle
        /// </summary>
        public async Task<Result> UpdateOperationAsync(int routingId, int operationId, CreateRoutingOperationDto dto, CancellationToken cancellationToken = default)
        {
            try
            {
                // Matching on both ids means an operation that belongs to another routing is
                // reported as not found.
                var operation = await _context.RoutingOperations
                    .FirstOrDefaultAsync(o => o.Id == operationId && o.RoutingId == routingId, cancellationToken);

                if (operation == null)
                {
                    return Result.Failure($"Operasyon bulunamadı. ID: {operationId}");
                }

                // Güncelle
                operation.Sequence = dto.Sequence;
                operation.OperationCode = dto.OperationCode;
                operation.OperationName = dto.OperationName;
                operation.Description = dto.Description;
                operation.WorkCenterId = dto.WorkCenterId;
                operation.AlternateWorkCenterId = dto.AlternateWorkCenterId;
                operation.SetupTime = dto.SetupTime;
                operation.RunTime = dto.RunTime;
                operation.WaitTime = dto.WaitTime;
                operation.MoveTime = dto.MoveTime;
                operation.QueueTime = dto.QueueTime;
                operation.BatchSize = dto.BatchSize;
                operation.ScrapRate = dto.ScrapRate;
                operation.LaborCost = dto.LaborCost;
                operation.MachineCost = dto.MachineCost;
                operation.OverheadCost = dto.OverheadCost;
                operation.IsSubcontracted = dto.IsSubcontracted;
                operation.SubcontractorId = dto.SubcontractorId;
                operation.RequiresInspection = dto.RequiresInspection;
                operation.Notes = dto.Notes;

                // Every operation field, Sequence included, is overwritten while RoutingId stays
                // as is. The save comes before recalculation so the new SetupTime and RunTime
                // reach the totals.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Rota toplam sürelerini güncelle
                await RecalculateRoutingTotalsAsync(routingId, cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure($"Operasyon güncellenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Operasyon sil
        /// </summary>
        public async Task<Result> DeleteOperationAsync(int routingId, int operationId, CancellationToken cancellationToken = default)
        {
            try
            {
                var operation = await _context.RoutingOperations
                    .FirstOrDefaultAsync(o => o.Id == operationId && o.RoutingId == routingId, cancellationToken);

                if (operation == null)
                {
                    return Result.Failure($"Operasyon bulunamadı. ID: {operationId}");
                }

                // Other operations keep their Sequence values, so removing the one at 20 from 10,
                // 20, 30 leaves 10 and 30.
                _context.RoutingOperations.Remove(operation);
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Rota toplam sürelerini güncelle
                await RecalculateRoutingTotalsAsync(routingId, cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure($"Operasyon silinirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Operasyon sırasını değiştir
        /// </summary>
        public async Task<Result> ReorderOperationsAsync(int routingId, List<int> operationIds, CancellationToken cancellationToken = default)
        {
            try
            {
                // Only this routing's operations are loaded, so ids that belong to other routings
                // or do not exist are skipped without error.
                var operations = await _context.RoutingOperations
                    .Where(o => o.RoutingId == routingId)
                    .ToListAsync(cancellationToken);

                // List position sets the sequence: ids [7, 3, 9] give operation 7 sequence 10,
                // operation 3 sequence 20 and operation 9 sequence 30. Operations left out of the
                // list keep their old Sequence, and an id listed twice takes the value of its
                // later position.
                for (int i = 0; i < operationIds.Count; i++)
                {
                    var op = operations.FirstOrDefault(o => o.Id == operationIds[i]);
                    if (op != null)
                    {
                        op.Sequence = (i + 1) * 10; // 10, 20, 30...
                    }
                }

                // Sequence does not enter the stored totals, so no recalculation follows this
                // save.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return Result.Success();
            }
            catch (Exception ex)
            {
                return Result.Failure($"Operasyon sırası değiştirilirken hata: {ex.Message}");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The query is untracked and eager-loads the product, the BOM and both work centers of
        /// every operation. Operations is included twice because each ThenInclude follows one
        /// navigation. Changes to entities from this query are not saved, which is why the write
        /// paths query _context.Routings directly.
        /// </summary>
        private IQueryable<Routing> GetRoutingQuery()
        {
            return _context.Routings
                .Include(r => r.Product)
                .Include(r => r.BOM)
                .Include(r => r.Operations)
                    .ThenInclude(o => o.WorkCenter)
                .Include(r => r.Operations)
                    .ThenInclude(o => o.AlternateWorkCenter)
                .AsNoTracking();
        }

        /// <summary>
        /// Recomputes the stored totals from the operations now in the database and saves them
        /// separately; a missing routing is silently skipped. Example: setup 20 and 40 with run 100
        /// and 200 give 60 + 300 = 360 minutes, a lead time of 0.75 days.
        /// </summary>
        private async Task RecalculateRoutingTotalsAsync(int routingId, CancellationToken cancellationToken)
        {
            var routing = await _context.Routings
                .Include(r => r.Operations)
                .FirstOrDefaultAsync(r => r.Id == routingId, cancellationToken);

            if (routing != null)
            {
                routing.TotalSetupTime = routing.Operations.Sum(o => o.SetupTime);
                routing.TotalRunTime = routing.Operations.Sum(o => o.RunTime);
                routing.TotalLeadTime = (routing.TotalSetupTime + routing.TotalRunTime) / (decimal)(8 * 60);
                
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Builds an unsaved operation bound to the given routing id, with Id and the navigations
        /// left unset.
        /// </summary>
        private RoutingOperation MapOperationFromDto(CreateRoutingOperationDto dto, int routingId)
        {
            return new RoutingOperation
            {
                RoutingId = routingId,
                Sequence = dto.Sequence,
                OperationCode = dto.OperationCode,
                OperationName = dto.OperationName,
                Description = dto.Description,
                WorkCenterId = dto.WorkCenterId,
                AlternateWorkCenterId = dto.AlternateWorkCenterId,
                SetupTime = dto.SetupTime,
                RunTime = dto.RunTime,
                WaitTime = dto.WaitTime,
                MoveTime = dto.MoveTime,
                QueueTime = dto.QueueTime,
                BatchSize = dto.BatchSize,
                ScrapRate = dto.ScrapRate,
                LaborCost = dto.LaborCost,
                MachineCost = dto.MachineCost,
                OverheadCost = dto.OverheadCost,
                IsSubcontracted = dto.IsSubcontracted,
                SubcontractorId = dto.SubcontractorId,
                RequiresInspection = dto.RequiresInspection,
                Notes = dto.Notes
            };
        }

        /// <summary>
        /// A missing product yields empty strings, while a missing BOM yields a null BOMCode. A
        /// null Operations collection becomes an empty list, and operations keep the order in which
        /// they were loaded.
        /// </summary>
        private RoutingDto MapToDto(Routing routing)
        {
            return new RoutingDto
            {
                Id = routing.Id,
                Code = routing.Code,
                Name = routing.Name,
                Description = routing.Description,
                ProductId = routing.ProductId,
                ProductCode = routing.Product?.ProductCode ?? "",
                ProductName = routing.Product?.ProductName ?? "",
                Version = routing.Version,
                ValidFrom = routing.ValidFrom,
                ValidTo = routing.ValidTo,
                Status = routing.Status,
                BOMId = routing.BOMId,
                BOMCode = routing.BOM?.BOMCode,
                TotalSetupTime = routing.TotalSetupTime,
                TotalRunTime = routing.TotalRunTime,
                TotalLeadTime = routing.TotalLeadTime,
                Notes = routing.Notes,
                Operations = routing.Operations?.Select(MapOperationToDto).ToList() ?? new List<RoutingOperationDto>()
            };
        }

        /// <summary>
        /// Work center code and name fall back to empty strings, while the alternate work-center
        /// fields stay null when that navigation is not loaded.
        /// </summary>
        private RoutingOperationDto MapOperationToDto(RoutingOperation op)
        {
            return new RoutingOperationDto
            {
                Id = op.Id,
                RoutingId = op.RoutingId,
                Sequence = op.Sequence,
                OperationCode = op.OperationCode,
                OperationName = op.OperationName,
                Description = op.Description,
                WorkCenterId = op.WorkCenterId,
                WorkCenterCode = op.WorkCenter?.Code ?? "",
                WorkCenterName = op.WorkCenter?.Name ?? "",
                AlternateWorkCenterId = op.AlternateWorkCenterId,
                AlternateWorkCenterCode = op.AlternateWorkCenter?.Code,
                AlternateWorkCenterName = op.AlternateWorkCenter?.Name,
                SetupTime = op.SetupTime,
                RunTime = op.RunTime,
                WaitTime = op.WaitTime,
                MoveTime = op.MoveTime,
                QueueTime = op.QueueTime,
                BatchSize = op.BatchSize,
                ScrapRate = op.ScrapRate,
                LaborCost = op.LaborCost,
                MachineCost = op.MachineCost,
                OverheadCost = op.OverheadCost,
                IsSubcontracted = op.IsSubcontracted,
                SubcontractorId = op.SubcontractorId,
                RequiresInspection = op.RequiresInspection,
                Notes = op.Notes
            };
        }

        #endregion
    }
}
