/*
 * Single-method contract keyed only by requisition id that reports its outcome as a DonusumSonucu.
 */
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

// =================================================================
// Onaylı teklif satırlarının PurchaseOrder'a dönüştürülmesi.
// =================================================================

public interface IRequisitionOrderConversionService
{
    /// <summary>
    /// The caller passes no list of lines, so which lines are converted is not chosen at this call.
    /// </summary>
    Task<DonusumSonucu> ConvertAsync(int requisitionId, CancellationToken ct = default);
}
