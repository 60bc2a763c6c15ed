/*
 * Declares the contract for managing numbering sequences and issuing document numbers from them.
 * Every call is asynchronous and takes an optional cancellation token. Each returns its outcome
 * wrapped in a Result, except the listing, which returns a PagedResult shaped by a filter DTO. A
 * sequence can be reached by its numeric id, by its own code, or through a document type, where a
 * default sequence can be looked up and set. Numbers are either issued (GetNext) or previewed
 * (Peek), and both forms exist per document type and per sequence code.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.System;

namespace CYRIVIA.Application.Interfaces.System
{
/// <summary>
/// Sistem geneli otomatik numara üretim servisi.
/// Dokümanlar için numara dizilerini yönetir ve numara üretir.
/// </summary>
public interface ICodeSequenceService
{
global::System.Threading.Tasks.Task<Result<CodeSequenceDto>> GetByIdAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<CodeSequenceDto>> GetByCodeAsync(string code, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Paging and filtering criteria travel in the filter DTO, so the result carries page information
/// instead of a plain list.
/// </summary>
global::System.Threading.Tasks.Task<PagedResult<CodeSequenceDto>> GetAllAsync(CodeSequenceFilterDto filter, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<CodeSequenceDto>> CreateAsync(CreateCodeSequenceDto dto, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<CodeSequenceDto>> UpdateAsync(UpdateCodeSequenceDto dto, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Deletion reports its outcome as a Result carrying a bool rather than returning nothing.
/// </summary>
global::System.Threading.Tasks.Task<Result<bool>> DeleteAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Belirlenen belge tipi için bir sonraki sıra numarasını üretir.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> GetNextNumberAsync(string documentType, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Counterpart of GetNextNumberAsync that picks the sequence by its own code instead of by document
/// type.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> GetNextNumberByCodeAsync(string sequenceCode, global::System.Threading.CancellationToken cancellationToken = default);

/// <summary>
/// Numarayı artırmadan (önizleme amaçlı) bir sonraki numarayı gösterir.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> PeekNextNumberAsync(string documentType, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Code-based counterpart of the document-type peek above.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> PeekNextNumberByCodeAsync(string sequenceCode, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<global::System.Collections.Generic.IEnumerable<CodeSequenceDto>>> GetByDocumentTypeAsync(string documentType, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Returns the one sequence that SetDefaultAsync marks for this document type.
/// </summary>
global::System.Threading.Tasks.Task<Result<CodeSequenceDto>> GetDefaultForDocumentTypeAsync(string documentType, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<bool>> SetDefaultAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// newStartNumber is optional and may be omitted.
/// </summary>
global::System.Threading.Tasks.Task<Result<bool>> ResetSequenceAsync(int id, int? newStartNumber = null, global::System.Threading.CancellationToken cancellationToken = default);
/// <summary>
/// Builds an example number from the settings of the sequence with this id.
/// </summary>
global::System.Threading.Tasks.Task<Result<string>> GenerateSampleNumberAsync(int id, global::System.Threading.CancellationToken cancellationToken = default);
global::System.Threading.Tasks.Task<Result<global::System.Collections.Generic.IEnumerable<DocumentTypeItem>>> GetDocumentTypesAsync(global::System.Threading.CancellationToken cancellationToken = default);
}
}
