/*
 * Routes invoice matching through one shared service instance; callers pass their own database
 * context and invoice.
 */
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Helper to centrally call the matching service from multiple ViewModels.
/// </summary>
internal static class PurchaseInvoiceMatchingHelper
{
    /// <summary>
    /// Built once, on first use of the class, and shared by every caller.
    /// </summary>
    private static readonly IPurchaseInvoiceMatchingService _service = new PurchaseInvoiceMatchingService();
    /// <summary>
    /// Returns the service's task unawaited, so failures surface at the caller's await.
    /// </summary>
    public static Task<InvoiceMatchingStatus> MatchAndReconcileAsync(CyriviaDbContext context, PurchaseInvoice invoice)
        => _service.MatchAndReconcileAsync(context, invoice);
}
