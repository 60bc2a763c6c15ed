/*
 * Single-method contract that takes a purchase invoice and reports the matching outcome as an
 * InvoiceMatchingStatus.
 */
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

// =================================================================
// Fatura kabul/eşleme: satın alma faturasını sipariş ve mal kabul ile uzlaştırır.
// =================================================================

public interface IPurchaseInvoiceMatchingService
{
    /// <summary>
    /// The caller passes the CyriviaDbContext in, so the caller decides which context instance the
    /// matching works through.
    /// </summary>
    Task<InvoiceMatchingStatus> MatchAndReconcileAsync(CyriviaDbContext context, PurchaseInvoice invoice, CancellationToken ct = default);
}
