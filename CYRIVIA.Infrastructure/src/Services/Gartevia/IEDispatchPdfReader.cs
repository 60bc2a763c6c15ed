/*
 * Contract that returns an e-dispatch's PDF bytes by UUID, wrapped in a ServiceResult.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia;

public interface IEDispatchPdfReader
{
    Task<ServiceResult<byte[]>> PdfAsync(string eDispatchUuid, CancellationToken ct = default);
}
