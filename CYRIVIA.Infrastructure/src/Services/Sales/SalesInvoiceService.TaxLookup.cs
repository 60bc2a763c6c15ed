/*
 * Maps a tax rate to a tax Id by querying the shared _context Taxes set, widening the search in
 * three steps.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Sales;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class SalesInvoiceService : ISalesInvoiceService
{
    /// <summary>
    /// Returns 0 when no active tax exists, because FirstOrDefaultAsync yields the int default on
    /// an empty result.
    /// </summary>
    private async Task<int> ResolveTaxIdAsync(decimal taxRate, CancellationToken cancellationToken)
    {
        var defaultTaxId = await _context.Taxes
            .Where(t => t.IsActive && t.Rate == taxRate)
            .Select(t => t.Id)
            .FirstOrDefaultAsync(cancellationToken);
        // Zero means no match. The query has no ordering, so if several active taxes share a rate,
        // the database decides which one comes back.
        if (defaultTaxId != 0)
            return defaultTaxId;

        defaultTaxId = await _context.Taxes
            .Where(t => t.IsActive && t.IsDefault)
            .Select(t => t.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (defaultTaxId != 0)
            return defaultTaxId;

        // As a last resort, any active tax is used, whatever its rate.
        return await _context.Taxes
            .Where(t => t.IsActive)
            .Select(t => t.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
