/*
 * Manages numbering series stored in CyriviaDbContext and hands out document numbers from them.
 * Reads go through untracked queries and are mapped to DTOs by MapToDto. Writes load tracked
 * entities, change them, and commit with one SaveChangesAsync, so the default-flag clearing done
 * by RemoveDefaultFlagAsync is saved together with the caller's own change. Number generation and
 * resets share one static semaphore, so within the process only one of them updates a counter at a
 * time. Every public method catches exceptions and returns them as a failure Result, except a
 * cancelled wait on the semaphore.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.System;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Core;

/// <summary>
/// Kod sıraları yönetim servisi
/// </summary>
public class CodeSequenceService : ICodeSequenceService
{
    /// <summary>
    /// The injected context's change tracker is what lets RemoveDefaultFlagAsync and
    /// GenerateNextNumber mutate entities that a later SaveChangesAsync then persists. The static
    /// _lock declared below is shared by every instance of this service.
    /// </summary>
    private readonly CyriviaDbContext _context;

    /// <summary>
    /// Eşzamanlı erişim için kilit (singleton benzeri)
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    public CodeSequenceService(CyriviaDbContext context)
    {
        _context = context;
    }

    #region CRUD İşlemleri

    /// <inheritdoc />
    public async Task<Result<CodeSequenceDto>> GetByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        // The lookup ignores soft-deleted rows, so after DeleteAsync this returns the not-found
        // failure instead of the row.
        try
        {
            var entity = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<CodeSequenceDto>.Failure($"Kod sırası bulunamadı. ID: {id}");
            }

            // MapToDto also fills SampleNumber and FormatDisplay, so a single fetch already shows
            // what the next number would look like.
            return Result<CodeSequenceDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            return Result<CodeSequenceDto>.Failure($"Kod sırası getirilirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<CodeSequenceDto>> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        try
        {
            // Code is compared exactly as given, and CreateAsync and UpdateAsync store codes in
            // upper case.
            var entity = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Code == code && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<CodeSequenceDto>.Failure($"Kod sırası bulunamadı. Kod: {code}");
            }

            return Result<CodeSequenceDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            return Result<CodeSequenceDto>.Failure($"Kod sırası getirilirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<PagedResult<CodeSequenceDto>> GetAllAsync(CodeSequenceFilterDto filter, CancellationToken cancellationToken = default)
    {
        try
        {
            // The base query excludes soft-deleted rows before any filter, so deleted series never
            // appear in lists or counts.
            var query = _context.CodeSequences
                .AsNoTracking()
                .Where(x => !x.IsDeleted);

            // Filtreleme
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                // Both sides are lowered, so the search is case-insensitive and matches anywhere
                // in code, name or description. A null Description is skipped rather than matched.
                var searchLower = filter.SearchText.ToLower();
                query = query.Where(x =>
                    x.Code.ToLower().Contains(searchLower) ||
                    x.Name.ToLower().Contains(searchLower) ||
                    (x.Description != null && x.Description.ToLower().Contains(searchLower)));
            }

            // Document type, IsActive and IsDefault filters are optional and combine with AND. A
            // null flag means that the flag is not filtered.
            if (!string.IsNullOrWhiteSpace(filter.DocumentType))
            {
                query = query.Where(x => x.DocumentType == filter.DocumentType);
            }

            if (filter.IsActive.HasValue)
            {
                query = query.Where(x => x.IsActive == filter.IsActive.Value);
            }

            if (filter.IsDefault.HasValue)
            {
                query = query.Where(x => x.IsDefault == filter.IsDefault.Value);
            }

            // Toplam sayı
            var totalCount = await query.CountAsync(cancellationToken);

            // Sıralama
            query = filter.SortBy?.ToLower() switch
            {
                "name" => filter.SortDescending ? query.OrderByDescending(x => x.Name) : query.OrderBy(x => x.Name),
                "documenttype" => filter.SortDescending ? query.OrderByDescending(x => x.DocumentType) : query.OrderBy(x => x.DocumentType),
                "currentnumber" => filter.SortDescending ? query.OrderByDescending(x => x.CurrentNumber) : query.OrderBy(x => x.CurrentNumber),
                "priority" => filter.SortDescending ? query.OrderByDescending(x => x.Priority) : query.OrderBy(x => x.Priority),
                _ => filter.SortDescending ? query.OrderByDescending(x => x.Code) : query.OrderBy(x => x.Code)
            };

            // Sayfalama
            var items = await query
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize)
                .ToListAsync(cancellationToken);

            // totalCount was taken after filtering but before sorting and paging, so it is the
            // full match count. The page uses PageNumber from 1: PageNumber 3 with PageSize 20
            // skips 40 rows and takes the next 20. SortBy is matched case-insensitively, so
            // "CurrentNumber" sorts by counter, and null or unknown values sort by Code.
            var dtos = items.Select(MapToDto);

            return new PagedResult<CodeSequenceDto>(dtos.ToList(), totalCount, filter.PageNumber, filter.PageSize);
        }
        catch (Exception)
        {
            // Any failure yields an empty page with zero total instead of an error, so callers
            // cannot tell a failed query from no matches.
            return new PagedResult<CodeSequenceDto>(new List<CodeSequenceDto>(), 0, filter.PageNumber, filter.PageSize);
        }
    }

    /// <inheritdoc />
    public async Task<Result<CodeSequenceDto>> CreateAsync(CreateCodeSequenceDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // Kod benzersizlik kontrolü
            var exists = await _context.CodeSequences
                .AnyAsync(x => x.Code == dto.Code && !x.IsDeleted, cancellationToken);

            // The uniqueness check ignores soft-deleted rows, so the code of a deleted series can
            // be used again.
            if (exists)
            {
                return Result<CodeSequenceDto>.Failure($"Bu kod zaten kullanılıyor: {dto.Code}");
            }

            // The code is stored upper-cased and CreatedDate is UTC. LastResetYear and
            // LastResetMonth are left unset here.
            var entity = new CodeSequence
            {
                Code = dto.Code.ToUpper(),
                Name = dto.Name,
                Description = dto.Description,
                DocumentType = dto.DocumentType,
                Prefix = dto.Prefix,
                Suffix = dto.Suffix,
                CurrentNumber = dto.CurrentNumber,
                NumberLength = dto.NumberLength,
                IncrementBy = dto.IncrementBy,
                ResetOnYear = dto.ResetOnYear,
                ResetOnMonth = dto.ResetOnMonth,
                IncludeYear = dto.IncludeYear,
                IncludeMonth = dto.IncludeMonth,
                IsDefault = dto.IsDefault,
                Priority = dto.Priority,
                IsActive = dto.IsActive,
                CreatedDate = DateTime.UtcNow
            };

            // Varsayılan işaretlenmişse diğerlerinden kaldır
            if (dto.IsDefault)
            {
                // No id is excluded because the new entity is not yet added to the context, so
                // every existing default of this document type loses its flag. The changes are
                // only staged and are committed by the save below.
                await RemoveDefaultFlagAsync(dto.DocumentType, cancellationToken);
            }

            _context.CodeSequences.Add(entity);
            // One save commits both the new row and the cleared flags, so a type does not end up
            // with two defaults through this method.
            await _context.SaveChangesAsync(cancellationToken);

            // Mapping happens after the save, so the DTO reflects the row as stored.
            return Result<CodeSequenceDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            return Result<CodeSequenceDto>.Failure($"Kod sırası oluşturulurken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<CodeSequenceDto>> UpdateAsync(UpdateCodeSequenceDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            // The entity is tracked, not AsNoTracking, so the property assignments below are
            // written by SaveChangesAsync.
            var entity = await _context.CodeSequences
                .FirstOrDefaultAsync(x => x.Id == dto.Id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<CodeSequenceDto>.Failure($"Kod sırası bulunamadı. ID: {dto.Id}");
            }

            // Kod değiştirilmişse benzersizlik kontrolü
            if (entity.Code != dto.Code)
            {
                // Other rows are checked only when the code actually differs, and the row's own id
                // is excluded so it never conflicts with itself.
                var codeExists = await _context.CodeSequences
                    .AnyAsync(x => x.Code == dto.Code && x.Id != dto.Id && !x.IsDeleted, cancellationToken);

                if (codeExists)
                {
                    return Result<CodeSequenceDto>.Failure($"Bu kod zaten kullanılıyor: {dto.Code}");
                }
            }

            // Güncelle
            entity.Code = dto.Code.ToUpper();
            // Every editable field is overwritten from the DTO, including CurrentNumber. The
            // counter the caller sends back becomes the stored counter, so a stale DTO can move
            // the counter backwards.
            entity.Name = dto.Name;
            entity.Description = dto.Description;
            entity.DocumentType = dto.DocumentType;
            entity.Prefix = dto.Prefix;
            entity.Suffix = dto.Suffix;
            entity.CurrentNumber = dto.CurrentNumber;
            entity.NumberLength = dto.NumberLength;
            entity.IncrementBy = dto.IncrementBy;
            entity.ResetOnYear = dto.ResetOnYear;
            entity.ResetOnMonth = dto.ResetOnMonth;
            entity.IncludeYear = dto.IncludeYear;
            entity.IncludeMonth = dto.IncludeMonth;
            entity.IsDefault = dto.IsDefault;
            entity.Priority = dto.Priority;
            entity.IsActive = dto.IsActive;
            entity.ModifiedDate = DateTime.UtcNow;

            // Varsayılan işaretlenmişse diğerlerinden kaldır
            if (dto.IsDefault)
            {
                // The series' own id is excluded because the tracked entity would otherwise be
                // returned by the flag query and have the IsDefault just set to true cleared
                // again.
                await RemoveDefaultFlagAsync(dto.DocumentType, dto.Id, cancellationToken);
            }

            await _context.SaveChangesAsync(cancellationToken);

            return Result<CodeSequenceDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            return Result<CodeSequenceDto>.Failure($"Kod sırası güncellenirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<bool>> DeleteAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Deletion is soft. The row stays in the table, and every query in this service
            // filters on IsDeleted, so the series disappears from all lookups and numbering.
            var entity = await _context.CodeSequences
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<bool>.Failure($"Kod sırası bulunamadı. ID: {id}");
            }

            entity.IsDeleted = true;
            entity.ModifiedDate = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Kod sırası silinirken hata: {ex.Message}");
        }
    }

    #endregion

    #region Numara Üretimi

    /// <inheritdoc />
    public async Task<Result<string>> GetNextNumberAsync(string documentType, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait throws to the caller instead of
        // becoming a failure Result. The finally block then never releases a slot it did not take.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Varsayılan seriyi bul
            var sequence = await _context.CodeSequences
                .FirstOrDefaultAsync(x => 
                    x.DocumentType == documentType && 
                    x.IsDefault && 
                    x.IsActive && 
                    !x.IsDeleted, cancellationToken);

            // Fallback when no active default exists. Ascending Priority means the smallest value
            // wins: active series with priorities 5 and 1 give the one with 1.
            if (sequence == null)
            {
                // Varsayılan yoksa, en düşük öncelikli aktif seriyi al
                sequence = await _context.CodeSequences
                    .OrderBy(x => x.Priority)
                    .FirstOrDefaultAsync(x => 
                        x.DocumentType == documentType && 
                        x.IsActive && 
                        !x.IsDeleted, cancellationToken);
            }

            // Inactive and deleted series are never used, even if one of them is flagged as
            // default.
            if (sequence == null)
            {
                return Result<string>.Failure($"'{documentType}' için aktif kod sırası bulunamadı.");
            }

            // The sequence was loaded tracked, so whatever GenerateNextNumber changes on it is
            // persisted by the following save. The number is returned only after that save
            // succeeds.
            var nextNumber = sequence.GenerateNextNumber();
            await _context.SaveChangesAsync(cancellationToken);

            return Result<string>.Success(nextNumber);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara üretilirken hata: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> GetNextNumberByCodeAsync(string sequenceCode, CancellationToken cancellationToken = default)
    {
        // The same lock as GetNextNumberAsync guards this path, so numbering by code and by
        // document type cannot interleave on the same counter.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Selecting by code skips the default and priority rules: any active, non-deleted
            // series with this code is used.
            var sequence = await _context.CodeSequences
                .FirstOrDefaultAsync(x => 
                    x.Code == sequenceCode && 
                    x.IsActive && 
                    !x.IsDeleted, cancellationToken);

            if (sequence == null)
            {
                return Result<string>.Failure($"'{sequenceCode}' kodlu seri bulunamadı.");
            }

            var nextNumber = sequence.GenerateNextNumber();
            await _context.SaveChangesAsync(cancellationToken);

            return Result<string>.Success(nextNumber);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara üretilirken hata: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> PeekNextNumberAsync(string documentType, CancellationToken cancellationToken = default)
    {
        try
        {
            // Same selection as GetNextNumberAsync but untracked and without the lock. The result
            // previews the number and consumes nothing.
            var sequence = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => 
                    x.DocumentType == documentType && 
                    x.IsDefault && 
                    x.IsActive && 
                    !x.IsDeleted, cancellationToken);

            if (sequence == null)
            {
                // Varsayılan yoksa, en düşük öncelikli aktif seriyi al
                sequence = await _context.CodeSequences
                    .AsNoTracking()
                    .OrderBy(x => x.Priority)
                    .FirstOrDefaultAsync(x => 
                        x.DocumentType == documentType && 
                        x.IsActive && 
                        !x.IsDeleted, cancellationToken);
            }

            if (sequence == null)
            {
                return Result<string>.Failure($"'{documentType}' için aktif kod sırası bulunamadı.");
            }

            // The preview can differ from what a later GetNextNumberAsync returns if another
            // caller takes a number in between.
            return Result<string>.Success(sequence.PeekNextNumber());
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara önizlenirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> PeekNextNumberByCodeAsync(string sequenceCode, CancellationToken cancellationToken = default)
    {
        try
        {
            // Preview by code, untracked and unlocked, so the counter is not advanced.
            var sequence = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => 
                    x.Code == sequenceCode && 
                    x.IsActive && 
                    !x.IsDeleted, cancellationToken);

            if (sequence == null)
            {
                return Result<string>.Failure($"'{sequenceCode}' kodlu seri bulunamadı.");
            }

            return Result<string>.Success(sequence.PeekNextNumber());
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Numara önizlenirken hata: {ex.Message}");
        }
    }

    #endregion

    #region Belge Tipine Göre İşlemler

    /// <inheritdoc />
    public async Task<Result<IEnumerable<CodeSequenceDto>>> GetByDocumentTypeAsync(string documentType, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only active, non-deleted series are listed, ordered by Priority and then Code. The
            // DTO projection is deferred until the caller enumerates, and it works on the already
            // loaded list.
            var entities = await _context.CodeSequences
                .AsNoTracking()
                .Where(x => x.DocumentType == documentType && x.IsActive && !x.IsDeleted)
                .OrderBy(x => x.Priority)
                .ThenBy(x => x.Code)
                .ToListAsync(cancellationToken);

            var dtos = entities.Select(MapToDto);

            return Result<IEnumerable<CodeSequenceDto>>.Success(dtos);
        }
        catch (Exception ex)
        {
            return Result<IEnumerable<CodeSequenceDto>>.Failure($"Kod sıraları getirilirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<CodeSequenceDto>> GetDefaultForDocumentTypeAsync(string documentType, CancellationToken cancellationToken = default)
    {
        try
        {
            // This mirrors the selection in GetNextNumberAsync, so for unchanged data it reports
            // the series that method would draw from.
            var entity = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => 
                    x.DocumentType == documentType && 
                    x.IsDefault && 
                    x.IsActive && 
                    !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                // Varsayılan yoksa, en düşük öncelikli aktif seriyi al
                entity = await _context.CodeSequences
                    .AsNoTracking()
                    .OrderBy(x => x.Priority)
                    .FirstOrDefaultAsync(x => 
                        x.DocumentType == documentType && 
                        x.IsActive && 
                        !x.IsDeleted, cancellationToken);
            }

            if (entity == null)
            {
                return Result<CodeSequenceDto>.Failure($"'{documentType}' için aktif kod sırası bulunamadı.");
            }

            return Result<CodeSequenceDto>.Success(MapToDto(entity));
        }
        catch (Exception ex)
        {
            return Result<CodeSequenceDto>.Failure($"Varsayılan seri getirilirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<bool>> SetDefaultAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // IsActive is not checked, so an inactive series can be made default. Number
            // generation then skips it, because the default query there requires IsActive, and it
            // falls back to priority order.
            var entity = await _context.CodeSequences
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<bool>.Failure($"Kod sırası bulunamadı. ID: {id}");
            }

            // Diğerlerinden varsayılan işaretini kaldır
            await RemoveDefaultFlagAsync(entity.DocumentType, id, cancellationToken);

            // Bu seriyi varsayılan yap
            entity.IsDefault = true;
            // The other defaults of this type were cleared above, and this single save commits
            // those changes together with this flag.
            entity.ModifiedDate = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Varsayılan ayarlanırken hata: {ex.Message}");
        }
    }

    #endregion

    #region Utilities

    /// <inheritdoc />
    public async Task<Result<bool>> ResetSequenceAsync(int id, int? newStartNumber = null, CancellationToken cancellationToken = default)
    {
        // Resets take the same lock as number generation, so a reset cannot interleave with a
        // number being issued.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var entity = await _context.CodeSequences
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<bool>.Failure($"Kod sırası bulunamadı. ID: {id}");
            }

            // Without a start number the counter goes to 0. LastResetYear and LastResetMonth take
            // the server's local calendar date, while ModifiedDate is UTC.
            entity.CurrentNumber = newStartNumber ?? 0;
            entity.LastResetYear = DateTime.Now.Year;
            entity.LastResetMonth = DateTime.Now.Month;
            entity.ModifiedDate = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Sıra sıfırlanırken hata: {ex.Message}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result<string>> GenerateSampleNumberAsync(int id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Neither IsActive nor the default flag is required here, so a sample can be shown for
            // an inactive series. Nothing is saved.
            var entity = await _context.CodeSequences
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted, cancellationToken);

            if (entity == null)
            {
                return Result<string>.Failure($"Kod sırası bulunamadı. ID: {id}");
            }

            return Result<string>.Success(entity.PeekNextNumber());
        }
        catch (Exception ex)
        {
            return Result<string>.Failure($"Örnek numara üretilirken hata: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public Task<Result<IEnumerable<DocumentTypeItem>>> GetDocumentTypesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // DocumentTypes.GetAll yields code and name pairs, and each pair becomes a
            // DocumentTypeItem with Code from the first value and Name from the second. No
            // database access is involved, so the result is wrapped in a completed task.
            var types = DocumentTypes.GetAll()
                .Select(x => new DocumentTypeItem
                {
                    Code = x.Item1,
                    Name = x.Item2
                });

            return Task.FromResult(Result<IEnumerable<DocumentTypeItem>>.Success(types));
        }
        catch (Exception ex)
        {
            return Task.FromResult(Result<IEnumerable<DocumentTypeItem>>.Failure($"Belge tipleri getirilirken hata: {ex.Message}"));
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Aynı belge tipindeki diğer seriler için varsayılan işaretini kaldırır
    /// </summary>
    private async Task RemoveDefaultFlagAsync(string documentType, CancellationToken cancellationToken)
    {
        // The overload without an id clears the flag on every default of the type. CreateAsync
        // uses it.
        await RemoveDefaultFlagAsync(documentType, null, cancellationToken);
    }

    /// <summary>
    /// Aynı belge tipindeki diğer seriler için varsayılan işaretini kaldırır (belirli bir ID hariç)
    /// </summary>
    private async Task RemoveDefaultFlagAsync(string documentType, int? excludeId, CancellationToken cancellationToken)
    {
        // Only rows that are currently default and not deleted are loaded, so the flag query
        // touches no other rows.
        var query = _context.CodeSequences
            .Where(x => x.DocumentType == documentType && x.IsDefault && !x.IsDeleted);

        if (excludeId.HasValue)
        {
            query = query.Where(x => x.Id != excludeId.Value);
        }

        // The rows are loaded tracked, and nothing is saved here. The flags are cleared only when
        // the caller later calls SaveChangesAsync, so this must run before that save.
        var entities = await query.ToListAsync(cancellationToken);

        foreach (var entity in entities)
        {
            entity.IsDefault = false;
            entity.ModifiedDate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Entity'yi DTO'ya dönüştürür
    /// </summary>
    private static CodeSequenceDto MapToDto(CodeSequence entity)
    {
        // A pure projection, except that PeekNextNumber is called to fill SampleNumber on every
        // mapped entity.
        return new CodeSequenceDto
        {
            Id = entity.Id,
            Code = entity.Code,
            Name = entity.Name,
            Description = entity.Description,
            DocumentType = entity.DocumentType,
            DocumentTypeName = DocumentTypes.GetDisplayName(entity.DocumentType),
            Prefix = entity.Prefix,
            Suffix = entity.Suffix,
            CurrentNumber = entity.CurrentNumber,
            NumberLength = entity.NumberLength,
            IncrementBy = entity.IncrementBy,
            ResetOnYear = entity.ResetOnYear,
            ResetOnMonth = entity.ResetOnMonth,
            IncludeYear = entity.IncludeYear,
            IncludeMonth = entity.IncludeMonth,
            LastResetYear = entity.LastResetYear,
            LastResetMonth = entity.LastResetMonth,
            IsDefault = entity.IsDefault,
            Priority = entity.Priority,
            IsActive = entity.IsActive,
            CreatedDate = entity.CreatedDate,
            ModifiedDate = entity.ModifiedDate,
            SampleNumber = entity.PeekNextNumber(),
            FormatDisplay = GenerateFormatDisplay(entity)
        };
    }

    /// <summary>
    /// Format string'ini oluşturur
    /// </summary>
    private static string GenerateFormatDisplay(CodeSequence entity)
    {
        // Builds a pattern string, not a real number. Prefix "INV-" with IncludeYear, no month,
        // NumberLength 5 and no suffix gives "INV-YYYY#####".
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(entity.Prefix))
            parts.Add(entity.Prefix);

        if (entity.IncludeYear)
            parts.Add("YYYY");

        if (entity.IncludeMonth)
            parts.Add("MM");

        // The number part is always present, with one '#' per digit. A NumberLength of 0 adds an
        // empty part.
        parts.Add(new string('#', entity.NumberLength));

        if (!string.IsNullOrEmpty(entity.Suffix))
            parts.Add(entity.Suffix);

        // The parts are joined with no separator, so any separator must be part of Prefix or
        // Suffix.
        return string.Join("", parts);
    }

    #endregion
}
