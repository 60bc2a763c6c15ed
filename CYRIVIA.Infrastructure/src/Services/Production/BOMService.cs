/*
 * Stores and reads product recipes (bills of materials) with their component lines and production
 * steps, and derives cycle checks, material cost and flattened component demand from them. Read
 * methods query the context directly with eager includes and AsNoTracking, then pass entities
 * through MapToDto, MapDetailToDto and MapParameterToDto. Create, update and copy open a
 * unit-of-work transaction and save the header before its child rows so the new rows can carry its
 * Id, then commit. Every public method catches exceptions and returns a failed Result carrying the
 * exception message instead of throwing. Validation and explosion walk down through component
 * products, treating recipes with no ValidTo as the open ones.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Production;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Recipe service: headers and detail lines are added through the repositories, while queries,
/// removals and change tracking go through the context.
/// </summary>
public class BOMService : IBOMService
{
    /// <summary>
    /// Used for the include-heavy queries, for removing detail rows and for registering copied
    /// production parameters through change-tracker entries.
    /// </summary>
    private readonly CyriviaDbContext _context;
    private readonly IRepository<BillOfMaterials> _bomRepository;
    private readonly IRepository<BOMDetail> _detailRepository;
    /// <summary>
    /// Persists pending changes and owns the begin, commit and rollback calls that create, update
    /// and copy wrap around their saves.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;

    public BOMService(
        CyriviaDbContext context,
        IRepository<BillOfMaterials> bomRepository,
        IRepository<BOMDetail> detailRepository,
        IUnitOfWork unitOfWork)
    {
        _context = context;
        _bomRepository = bomRepository;
        _detailRepository = detailRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Loads one recipe with product, batch unit, each detail's component and unit, and production
    /// parameters; it is the only getter that loads parameters, and create and copy call it to
    /// return the saved recipe.
    /// </summary>
    public async Task<Result<BOMDto>> GetBOMByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Details is included twice so ThenInclude can branch to two different navigations
            // (ComponentProduct and Unit) of the same collection.
            var bom = await _context.BillOfMaterials
                .Include(b => b.Product)
                .Include(b => b.BatchSizeUnit)
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .Include(b => b.ProductionParameters)
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == id, cancellationToken);

            if (bom == null)
            {
                return Result<BOMDto>.Failure($"Reçete bulunamadı. ID: {id}");
            }

            return Result<BOMDto>.Success(MapToDto(bom));
        }
        catch (Exception ex)
        {
            return Result<BOMDto>.Failure($"Reçete getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns every recipe of the product, including expired ones, newest ValidFrom first;
    /// parameters are not loaded, so their DTO list comes out empty.
    /// </summary>
    public async Task<Result<IEnumerable<BOMDto>>> GetBOMsByProductAsync(int productId, CancellationToken cancellationToken = default)
    {
        try
        {
            var boms = await _context.BillOfMaterials
                .Where(b => b.ProductId == productId)
                .Include(b => b.Product)
                .Include(b => b.BatchSizeUnit)
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .AsNoTracking()
                .OrderByDescending(b => b.ValidFrom)
                .ToListAsync(cancellationToken);

            // Select is not materialized here, so MapToDto runs when the caller enumerates the
            // result, over the already loaded list.
            return Result<IEnumerable<BOMDto>>.Success(boms.Select(MapToDto));
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<BOMDto>>.Failure($"Reçeteler getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the filtered query step by step; Details are not included, so each paged DTO carries
    /// an empty detail list.
    /// </summary>
    public async Task<Result<PagedResult<BOMDto>>> GetBOMsAsync(BOMFilterDto filter, CancellationToken cancellationToken = default)
    {
        try
        {
            var query = _context.BillOfMaterials
                .Include(b => b.Product)
                .Include(b => b.BatchSizeUnit)
                .AsNoTracking()
                .AsQueryable();

            if (filter.ProductId.HasValue)
            {
                query = query.Where(b => b.ProductId == filter.ProductId.Value);
            }

            if (!string.IsNullOrWhiteSpace(filter.BOMCode))
            {
                query = query.Where(b => b.BOMCode.Contains(filter.BOMCode));
            }

            if (filter.IsActive.HasValue)
            {
                // The reference moment is the requested ValidAt, or the local clock when none is
                // given.
                var now = filter.ValidAt ?? DateTime.Now;
                if (filter.IsActive.Value)
                {
                    // Active means the validity window contains the moment: started at or before
                    // it and either open-ended or ending after it.
                    query = query.Where(b => b.ValidFrom <= now &&
                                             (b.ValidTo == null || b.ValidTo > now));
                }
                else
                {
                    // Inactive means already ended; a recipe whose ValidFrom is later than the
                    // moment and whose ValidTo is null matches neither branch, so it is left out
                    // whichever IsActive value is requested.
                    query = query.Where(b => b.ValidTo != null && b.ValidTo <= now);
                }
            }

            if (filter.ValidAt.HasValue)
            {
                // Applied whenever ValidAt is set, independent of IsActive, using the same window
                // test as the active branch.
                query = query.Where(b => b.ValidFrom <= filter.ValidAt.Value &&
                                        (b.ValidTo == null || b.ValidTo > filter.ValidAt.Value));
            }

            // Counted on the filtered query before Skip and Take so the total reflects all
            // matching rows, not just the page.
            var totalCount = await query.CountAsync(cancellationToken);

            // PageNumber is one-based: page 3 with PageSize 20 skips 40 rows and takes the next
            // 20, newest CreatedDate first.
            var items = await query
                .OrderByDescending(b => b.CreatedDate)
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToListAsync(cancellationToken);

            var result = new PagedResult<BOMDto>(
                items.Select(MapToDto).ToList(),
                totalCount,
                filter.PageNumber,
                filter.PageSize);

            return Result<PagedResult<BOMDto>>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<PagedResult<BOMDto>>.Failure($"Reçeteler getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Picks the recipe whose validity window contains the date (the local clock by default); when
    /// several overlap, the one with the latest ValidFrom wins, e.g. two open recipes where the
    /// later-starting one is returned.
    /// </summary>
    public async Task<Result<BOMDto>> GetActiveBOMForProductAsync(int productId, DateTime? asOfDate = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var date = asOfDate ?? DateTime.Now;

            var bom = await _context.BillOfMaterials
                .Include(b => b.Product)
                .Include(b => b.BatchSizeUnit)
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .Include(b => b.Details)
                    .ThenInclude(d => d.Unit)
                .AsNoTracking()
                .Where(b => b.ProductId == productId &&
                           b.ValidFrom <= date &&
                           (b.ValidTo == null || b.ValidTo > date))
                .OrderByDescending(b => b.ValidFrom)
                .FirstOrDefaultAsync(cancellationToken);

            if (bom == null)
            {
                return Result<BOMDto>.Failure($"Ürün için aktif reçete bulunamadı. Ürün ID: {productId}");
            }

            return Result<BOMDto>.Success(MapToDto(bom));
        }
        catch (Exception ex)
        {
            return Result<BOMDto>.Failure($"Aktif reçete getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Creates header and lines in one transaction, then rereads the result; the code check covers
    /// every stored recipe, including ones ended by a soft delete.
    /// </summary>
    public async Task<Result<BOMDto>> CreateBOMAsync(CreateBOMDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // Begun first so the header save and the detail save either both commit or are both
            // rolled back in the catch block.
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            // Ürünün var olduğunu kontrol et
            var product = await _context.Products.FindAsync(new object[] { dto.ProductId }, cancellationToken);
            if (product == null)
            {
                return Result<BOMDto>.Failure($"Ürün bulunamadı. ID: {dto.ProductId}");
            }

            // BOM kodunun benzersiz olduğunu kontrol et
            var existingBOM = await _context.BillOfMaterials
                .FirstOrDefaultAsync(b => b.BOMCode == dto.BOMCode, cancellationToken);
            if (existingBOM != null)
            {
                return Result<BOMDto>.Failure($"Bu reçete kodu zaten kullanılıyor: {dto.BOMCode}");
            }

            var bom = new BillOfMaterials
            {
                BOMCode = dto.BOMCode,
                BOMVersion = dto.BOMVersion,
                ProductId = dto.ProductId,
                BatchSize = dto.BatchSize,
                BatchSizeUnitId = dto.BatchSizeUnitId,
                ExpectedYield = dto.ExpectedYield,
                ValidFrom = dto.ValidFrom,
                ValidTo = dto.ValidTo,
                CreatedDate = DateTime.Now
            };

            await _bomRepository.AddAsync(bom, cancellationToken);
            // Saving the header here fills bom.Id, which each detail row needs as its BOMId.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // BOM detaylarını ekle
            foreach (var detailDto in dto.Details)
            {
                var detail = new BOMDetail
                {
                    BOMId = bom.Id,
                    ItemSequence = detailDto.ItemSequence,
                    ComponentProductId = detailDto.ComponentProductId,
                    Quantity = detailDto.Quantity,
                    UnitId = detailDto.UnitId,
                    ScrapPercentage = detailDto.ScrapPercentage
                };

                await _detailRepository.AddAsync(detail, cancellationToken);
            }

            // One save inserts all detail rows; an empty Details list yields a recipe with no
            // lines.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            // Reread after commit so the returned DTO has product, unit and component navigations
            // filled.
            return await GetBOMByIdAsync(bom.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception after the transaction has begun, including one from a save, rolls back
            // both header and detail inserts.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<BOMDto>.Failure($"Reçete oluşturulurken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Overwrites header fields and replaces every detail line; BOMCode and ProductId are not
    /// changed, and detail rows are recreated, so their Ids change after an update.
    /// </summary>
    public async Task<Result> UpdateBOMAsync(int id, UpdateBOMDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            // Loaded tracked with Details, so the header edits and the removal of the old lines
            // are picked up by the save below.
            var bom = await _context.BillOfMaterials
                .Include(b => b.Details)
                .FirstOrDefaultAsync(b => b.Id == id, cancellationToken);

            if (bom == null)
            {
                return Result.Failure($"Reçete bulunamadı. ID: {id}");
            }

            bom.BOMVersion = dto.BOMVersion;
            bom.BatchSize = dto.BatchSize;
            bom.BatchSizeUnitId = dto.BatchSizeUnitId;
            bom.ExpectedYield = dto.ExpectedYield;
            bom.ValidFrom = dto.ValidFrom;
            bom.ValidTo = dto.ValidTo;
            bom.ModifiedDate = DateTime.Now;

            // Mevcut detayları sil
            _context.BOMDetails.RemoveRange(bom.Details);
            // The old lines are deleted before the new ones are inserted, within the same
            // transaction, so a failure later rolls the deletion back too.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Yeni detayları ekle
            foreach (var detailDto in dto.Details)
            {
                var detail = new BOMDetail
                {
                    BOMId = bom.Id,
                    ItemSequence = detailDto.ItemSequence,
                    ComponentProductId = detailDto.ComponentProductId,
                    Quantity = detailDto.Quantity,
                    UnitId = detailDto.UnitId,
                    ScrapPercentage = detailDto.ScrapPercentage
                };

                await _detailRepository.AddAsync(detail, cancellationToken);
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result.Failure($"Reçete güncellenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Refuses when any production order references the recipe; otherwise no row is removed and the
    /// recipe is ended instead.
    /// </summary>
    public async Task<Result> DeleteBOMAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            var bom = await _context.BillOfMaterials
                .Include(b => b.Details)
                .FirstOrDefaultAsync(b => b.Id == id, cancellationToken);

            if (bom == null)
            {
                return Result.Failure($"Reçete bulunamadı. ID: {id}");
            }

            // Üretim emirlerinde kullanılıyor mu kontrol et
            var hasProductionOrders = await _context.ProductionOrders
                .AnyAsync(po => po.BOMId == id, cancellationToken);

            if (hasProductionOrders)
            {
                return Result.Failure("Bu reçete üretim emirlerinde kullanılıyor. Silinemez.");
            }

            // Soft delete
            bom.ValidTo = DateTime.Now;
            bom.ModifiedDate = DateTime.Now;

            // Runs without a transaction: a single save of the header change.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Reçete silinirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Duplicates a recipe with its lines and production parameters as a new open-ended recipe
    /// starting today; the source is read untracked so its entities are not attached when copies
    /// are made.
    /// </summary>
    public async Task<Result<BOMDto>> CopyBOMAsync(int bomId, string newVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            var sourceBom = await _context.BillOfMaterials
                .Include(b => b.Details)
                .Include(b => b.ProductionParameters)
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == bomId, cancellationToken);

            if (sourceBom == null)
            {
                return Result<BOMDto>.Failure($"Kaynak reçete bulunamadı. ID: {bomId}");
            }

            await _unitOfWork.BeginTransactionAsync(cancellationToken);

            var newBom = new BillOfMaterials
            {
                BOMCode = $"{sourceBom.BOMCode}-{newVersion}",
                BOMVersion = newVersion,
                BOMType = sourceBom.BOMType,
                ProductId = sourceBom.ProductId,
                BatchSize = sourceBom.BatchSize,
                BatchSizeUnitId = sourceBom.BatchSizeUnitId,
                ExpectedYield = sourceBom.ExpectedYield,
                ValidFrom = DateTime.Today,
                ValidTo = null,
                CreatedDate = DateTime.Now
            };

            await _bomRepository.AddAsync(newBom, cancellationToken);
            // Saved first so newBom.Id is available for the copied parameters and lines.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            foreach (var param in sourceBom.ProductionParameters)
            {
                var newParam = new BOMProductionParameter();
                var paramEntry = _context.Entry(newParam);
                // SetValues copies every scalar property of the source parameter onto the new
                // entity in one step, so later parameter fields are carried over without listing
                // them.
                paramEntry.CurrentValues.SetValues(param);
                // Id is reset to 0 so the row is inserted with its own key, and BOMId is repointed
                // to the copy before the entry is marked Added.
                paramEntry.Property(p => p.Id).CurrentValue = 0;
                paramEntry.Property(p => p.BOMId).CurrentValue = newBom.Id;
                paramEntry.State = EntityState.Added;
            }

            // Detayları kopyala
            foreach (var detail in sourceBom.Details)
            {
                var newDetail = new BOMDetail
                {
                    BOMId = newBom.Id,
                    ItemSequence = detail.ItemSequence,
                    ComponentProductId = detail.ComponentProductId,
                    Quantity = detail.Quantity,
                    UnitId = detail.UnitId,
                    ScrapPercentage = detail.ScrapPercentage
                };

                await _detailRepository.AddAsync(newDetail, cancellationToken);
            }

            // One save inserts both the copied parameters and the copied lines before commit.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _unitOfWork.CommitTransactionAsync(cancellationToken);

            return await GetBOMByIdAsync(newBom.Id, cancellationToken);
        }
        catch (Exception ex)
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            return Result<BOMDto>.Failure($"Reçete kopyalanırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Fails if following the open recipes of components leads back to a product already on the
    /// current path, starting from the recipe's own product.
    /// </summary>
    public async Task<Result<bool>> ValidateBOMAsync(int bomId, CancellationToken cancellationToken = default)
    {
        try
        {
            var bom = await _context.BillOfMaterials
                .Include(b => b.Details)
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == bomId, cancellationToken);

            if (bom == null)
            {
                return Result<bool>.Failure($"Reçete bulunamadı. ID: {bomId}");
            }

            // Döngüsel referans kontrolü yap
            var visited = new HashSet<int> { bom.ProductId };

            foreach (var detail in bom.Details)
            {
                // Each top-level component gets its own copy of the visited set, so a second
                // top-level detail with the same ComponentProductId is not reported as a cycle.
                if (!await CheckCircularReferenceAsync(detail.ComponentProductId, new HashSet<int>(visited), cancellationToken))
                {
                    return Result<bool>.Failure($"Döngüsel referans tespit edildi. Bileşen ID: {detail.ComponentProductId}");
                }
            }

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Reçete doğrulanırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Depth-first walk: visited holds only the products on the path from the root, and each child
    /// gets a copy, so a component shared by two branches passes while a product met again on its
    /// own path fails.
    /// </summary>
    private async Task<bool> CheckCircularReferenceAsync(int productId, HashSet<int> visited, CancellationToken cancellationToken)
    {
        // Example: P uses A, A's open recipe uses C, and C's open recipe uses P; the path P→A→C→P
        // reaches P again and returns false.
        if (visited.Contains(productId))
        {
            return false; // Döngüsel referans bulundu
        }

        visited.Add(productId);

        // All open recipes of the product are walked, not one, and each level issues its own
        // query; since a path cannot repeat a product, depth is bounded by the number of distinct
        // products.
        var boms = await _context.BillOfMaterials
            .Include(b => b.Details)
            .Where(b => b.ProductId == productId && b.ValidTo == null)
            .ToListAsync(cancellationToken);

        foreach (var bom in boms)
        {
            foreach (var detail in bom.Details)
            {
                if (!await CheckCircularReferenceAsync(detail.ComponentProductId, new HashSet<int>(visited), cancellationToken))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Sums material cost over the recipe's direct lines only, at each component's StandardCost,
    /// without descending into sub-recipes or dividing by BatchSize.
    /// </summary>
    public async Task<Result<decimal>> CalculateBOMCostAsync(int bomId, CancellationToken cancellationToken = default)
    {
        try
        {
            var bom = await _context.BillOfMaterials
                .Include(b => b.Details)
                    .ThenInclude(d => d.ComponentProduct)
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == bomId, cancellationToken);

            if (bom == null)
            {
                return Result<decimal>.Failure($"Reçete bulunamadı. ID: {bomId}");
            }

            decimal totalCost = 0;

            foreach (var detail in bom.Details)
            {
                // Scrap inflates the quantity: 10 units at 5% scrap count as 10.5, and at a
                // standard cost of 2 add 21 to the total.
                var quantityWithScrap = detail.Quantity * (1 + detail.ScrapPercentage / 100);
                // A missing component or a null StandardCost contributes zero instead of failing
                // the calculation.
                var componentCost = detail.ComponentProduct?.StandardCost ?? 0;
                totalCost += quantityWithScrap * componentCost;
            }

            return Result<decimal>.Success(totalCost);
        }
        catch (Exception ex)
        {
            return Result<decimal>.Failure($"Maliyet hesaplanırken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one line to an existing recipe without checking sequence or component duplicates, then
    /// returns it reloaded with navigations.
    /// </summary>
    public async Task<Result<BOMDetailDto>> AddBOMDetailAsync(int bomId, CreateBOMDetailDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only checks that the header exists; it is not otherwise used.
            var bom = await _context.BillOfMaterials.FindAsync(new object[] { bomId }, cancellationToken);
            if (bom == null)
            {
                return Result<BOMDetailDto>.Failure($"Reçete bulunamadı. ID: {bomId}");
            }

            var detail = new BOMDetail
            {
                BOMId = bomId,
                ItemSequence = dto.ItemSequence,
                ComponentProductId = dto.ComponentProductId,
                Quantity = dto.Quantity,
                UnitId = dto.UnitId,
                ScrapPercentage = dto.ScrapPercentage
            };

            await _detailRepository.AddAsync(detail, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Load with navigation
            var savedDetail = await _context.BOMDetails
                .Include(d => d.ComponentProduct)
                .Include(d => d.Unit)
                .FirstOrDefaultAsync(d => d.Id == detail.Id, cancellationToken);

            return Result<BOMDetailDto>.Success(MapDetailToDto(savedDetail!));
        }
        catch (Exception ex)
        {
            return Result<BOMDetailDto>.Failure($"Reçete detayı eklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Matching on both Ids means a detail that belongs to another recipe is reported as not found
    /// instead of being changed.
    /// </summary>
    public async Task<Result> UpdateBOMDetailAsync(int bomId, int detailId, CreateBOMDetailDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            var detail = await _context.BOMDetails
                .FirstOrDefaultAsync(d => d.Id == detailId && d.BOMId == bomId, cancellationToken);

            if (detail == null)
            {
                return Result.Failure($"Reçete detayı bulunamadı. ID: {detailId}");
            }

            detail.ItemSequence = dto.ItemSequence;
            detail.ComponentProductId = dto.ComponentProductId;
            detail.Quantity = dto.Quantity;
            detail.UnitId = dto.UnitId;
            detail.ScrapPercentage = dto.ScrapPercentage;

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Reçete detayı güncellenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike recipe headers, detail lines are removed physically.
    /// </summary>
    public async Task<Result> DeleteBOMDetailAsync(int bomId, int detailId, CancellationToken cancellationToken = default)
    {
        try
        {
            var detail = await _context.BOMDetails
                .FirstOrDefaultAsync(d => d.Id == detailId && d.BOMId == bomId, cancellationToken);

            if (detail == null)
            {
                return Result.Failure($"Reçete detayı bulunamadı. ID: {detailId}");
            }

            _context.BOMDetails.Remove(detail);
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            return Result.Failure($"Reçete detayı silinirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Flattens the recipe into leaf components needed for the given output quantity, merging
    /// repeats of the same component.
    /// </summary>
    public async Task<Result<IEnumerable<BOMDetailDto>>> GetExplodedBOMAsync(int bomId, decimal quantity = 1, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = new List<BOMDetailDto>();
            await ExplodeBOMRecursiveAsync(bomId, quantity, result, cancellationToken);

            return Result<IEnumerable<BOMDetailDto>>.Success(result);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<BOMDetailDto>>.Failure($"Patlatılmış BOM getirilirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Recursive step: for each line it either descends into the component's open recipe with that
    /// line's demand as the new multiplier, or accumulates the line as a leaf; a missing recipe
    /// adds nothing.
    /// </summary>
    private async Task ExplodeBOMRecursiveAsync(int bomId, decimal multiplier, List<BOMDetailDto> result, CancellationToken cancellationToken)
    {
        var bom = await _context.BillOfMaterials
            .Include(b => b.Details)
                .ThenInclude(d => d.ComponentProduct)
            .Include(b => b.Details)
                .ThenInclude(d => d.Unit)
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == bomId, cancellationToken);

        if (bom == null) return;

        foreach (var detail in bom.Details)
        {
            // Demand per line scales by requested quantity over batch size, with scrap added: 20
            // units per batch of 100, 10% scrap, for 50 requested gives 20 × 50 × 1.1 / 100 = 11;
            // a BatchSize of zero throws and the outer catch turns it into a failure.
            var adjustedQty = detail.Quantity * multiplier * (1 + detail.ScrapPercentage / 100) / bom.BatchSize;

            // Alt BOM'u aktif BOM'a göre ara
            var subBom = await _context.BillOfMaterials
                .Where(b => b.ProductId == detail.ComponentProductId && b.ValidTo == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (subBom != null)
            {
                // The child recipe is passed the parent's demand. Its detail step then divides by
                // its own batch size, so the child's quantities come out for the number of
                // component units that is needed.
                await ExplodeBOMRecursiveAsync(subBom.Id, adjustedQty, result, cancellationToken);
            }
            else
            {
                // Leaves are merged by component Id, so the merged entry keeps the unit and Id of
                // the first line seen and adds later quantities without unit conversion.
                var existing = result.FirstOrDefault(r => r.ComponentProductId == detail.ComponentProductId);
                if (existing != null)
                {
                    existing.Quantity += adjustedQty;
                }
                else
                {
                    // Quantity is replaced by the computed demand; navigation-based fields come
                    // from the line's loaded component and unit.
                    var explodedDetail = MapDetailToDto(detail);
                    explodedDetail.Quantity = adjustedQty;
                    result.Add(explodedDetail);
                }
            }
        }
    }

    /// <summary>
    /// Null navigations map to empty strings, and null collections to empty lists, so partly loaded
    /// recipes still map without errors.
    /// </summary>
    private BOMDto MapToDto(BillOfMaterials bom)
    {
        return new BOMDto
        {
            Id = bom.Id,
            BOMCode = bom.BOMCode,
            BOMVersion = bom.BOMVersion,
            ProductId = bom.ProductId,
            ProductCode = bom.Product?.ProductCode ?? "",
            ProductName = bom.Product?.ProductName ?? "",
            BatchSize = bom.BatchSize,
            BatchSizeUnitId = bom.BatchSizeUnitId,
            BatchSizeUnitCode = bom.BatchSizeUnit?.UnitCode ?? "",
            BatchSizeUnitName = bom.BatchSizeUnit?.UnitName ?? "",
            ExpectedYield = bom.ExpectedYield,
            ValidFrom = bom.ValidFrom,
            ValidTo = bom.ValidTo,
            CreatedDate = bom.CreatedDate,
            CreatedBy = bom.CreatedBy?.ToString(),
            ModifiedDate = bom.ModifiedDate,
            ModifiedBy = bom.ModifiedBy?.ToString(),
            Details = bom.Details?.Select(MapDetailToDto).ToList() ?? new List<BOMDetailDto>(),
            ProductionParameters = bom.ProductionParameters?.Select(MapParameterToDto).ToList() ?? new List<BOMProductionParameterDto>()
        };
    }

    /// <summary>
    /// UnitCost is the component's StandardCost, and is null when the component is not loaded.
    /// </summary>
    private BOMDetailDto MapDetailToDto(BOMDetail detail)
    {
        return new BOMDetailDto
        {
            Id = detail.Id,
            BOMId = detail.BOMId,
            ItemSequence = detail.ItemSequence,
            ComponentProductId = detail.ComponentProductId,
            ComponentProductCode = detail.ComponentProduct?.ProductCode ?? "",
            ComponentProductName = detail.ComponentProduct?.ProductName ?? "",
            ComponentProductType = detail.ComponentProduct?.ProductType,
            Quantity = detail.Quantity,
            UnitId = detail.UnitId,
            UnitCode = detail.Unit?.UnitCode ?? "",
            UnitName = detail.Unit?.UnitName ?? "",
            ScrapPercentage = detail.ScrapPercentage,
            UnitCost = detail.ComponentProduct?.StandardCost
        };
    }

    /// <summary>
    /// Units are fixed text (°C, dk, RPM), pressure is always null, Instructions becomes
    /// Description and IsCriticalControlPoint becomes IsMandatory; duration and speed are cast to
    /// decimal only when present.
    /// </summary>
    private BOMProductionParameterDto MapParameterToDto(BOMProductionParameter param)
    {
        return new BOMProductionParameterDto
        {
            Id = param.Id,
            BOMId = param.BOMId,
            StepOrder = param.StepOrder,
            StepType = param.StepType.ToString(),
            StepName = param.StepName,
            Description = param.Instructions,
            Temperature = param.TargetTemperature,
            TemperatureUnit = "°C",
            Duration = param.TargetDuration != null ? (decimal)param.TargetDuration : null,
            DurationUnit = "dk",
            Speed = param.MixingSpeed != null ? (decimal)param.MixingSpeed : null,
            SpeedUnit = "RPM",
            Pressure = null,
            PressureUnit = null,
            Notes = param.Notes,
            IsMandatory = param.IsCriticalControlPoint
        };
    }
}
