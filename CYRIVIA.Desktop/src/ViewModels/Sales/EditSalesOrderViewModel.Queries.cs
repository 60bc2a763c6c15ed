/*
 * Looks up a customer price for one sales-order line and loads a partner's active addresses.
 * Pricing resolves its service from a new DI scope and returns the line with its price, null on
 * failure, so callers can match results to lines.
 */
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class EditSalesOrderViewModel
{
    private async Task<(SalesOrderDetail Detail, decimal? Price)> FetchLinePriceAsync(BusinessPartner customer, SalesOrderDetail line)
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var priceService = scope.ServiceProvider.GetRequiredService<IPriceService>();
            // A zero or negative ordered quantity is priced as one unit, so quantity 0 queries the
            // price for 1.
            var quantity = line.OrderedQuantity > decimal.Zero ? line.OrderedQuantity : decimal.One;
            var result = await priceService.GetProductPriceAsync(customer.Id, line.ProductId, quantity);
            // A failed result and a price of zero or less both become null.
            decimal? price = result.IsSuccess && result.Data > decimal.Zero ? result.Data : null;
            return (line, price);
        }
        catch
        {
            // Any exception also yields a null price instead of propagating.
            return (line, null);
        }
    }

    private static async Task<List<Address>> LoadShippingAddressesAsync(CyriviaDbContext context, int ownerEntityId)
    {
        // Shipping addresses come first, then defaults, then lowest Id; results are untracked.
        return await context.Set<Address>()
            .Include(a => a.City)
            .Include(a => a.District)
            .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == ownerEntityId && a.IsActive && !a.IsDeleted)
            .OrderByDescending(a => a.IsShippingAddress)
            .ThenByDescending(a => a.IsDefault)
            .ThenBy(a => a.Id)
            .AsNoTracking()
            .ToListAsync();
    }
}
