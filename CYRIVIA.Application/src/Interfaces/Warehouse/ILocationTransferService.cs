using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Warehouse
{
/// <summary>
/// Stok lotlarının raflar arasında taşınması (tekil lot transferi) hizmetleri.
/// </summary>
public interface ILocationTransferService
{
/// <summary>
/// Belirli bir lotu başka bir rafa/konuma (lokasyona) taşır.
/// </summary>
global::System.Threading.Tasks.Task<Common.Result<string>> MoveLotAsync(int lotId, int toLocationId, string? movedBy = null, string source = "DESKTOP", global::System.Threading.CancellationToken cancellationToken = default);
}
}
