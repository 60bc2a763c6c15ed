namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gelen irsaliyenin kendi e-Irsaliye'sinin (UUID) ham PDF'ini getirir.
/// </summary>
public sealed class EDispatchPdfReader : IEDispatchPdfReader
{
    private readonly IEDespatchService _eDespatch;

    public EDispatchPdfReader(IEDespatchService eDespatch)
    {
        _eDespatch = eDespatch;
    }

    /// <summary>
    /// Returns the provider's result as is; only the empty-UUID check happens locally.
    /// </summary>
    public async Task<ServiceResult<byte[]>> PdfAsync(string eDispatchUuid, CancellationToken ct = default)
    {
        // A blank or whitespace UUID fails here, so the provider is never called with an empty
        // identifier.
        if (string.IsNullOrWhiteSpace(eDispatchUuid))
            return ServiceResult<byte[]>.Failure("e-İrsaliye UUID boş.");

        // Gelen irsaliye: PDF gelen kutusundan istenir.
        return await _eDespatch.GetDespatchPdfAsync(eDispatchUuid, isInbox: true, ct);
    }
}
