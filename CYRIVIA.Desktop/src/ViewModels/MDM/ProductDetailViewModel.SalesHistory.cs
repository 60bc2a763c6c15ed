/*
 * Loads a product's most recent sales lines for the detail page. One query takes the lines for
 * ProductId, newest order date first, capped at 50, and keeps the order, customer, quantity and
 * status fields. Each row then becomes a ProductOrderItem whose status text comes from
 * SalesOrderStatusText.Coz, and the results refill RecentOrders.
 */
using CYRIVIA.Domain.Terminology;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductDetailViewModel : PageViewModel
{
    private async Task LoadRecentSalesHistoryAsync()
    {
        // Each call gets its own context, which is disposed when the method ends, and the read
        // uses no tracking because the rows are only displayed.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Truy vấn dữ liệu
        var rawData = await context.SalesOrderDetails
            .Include(d => d.SalesOrder)
                .ThenInclude(o => o!.Customer)
            .Where(d => d.ProductId == ProductId)
            .OrderByDescending(d => d.SalesOrder!.OrderDate)
            .Take(50)
            .AsNoTracking()
            .Select(d => new {
                d.SalesOrder!.OrderNumber,
                d.SalesOrder.OrderDate,
                CustomerName = d.SalesOrder.Customer!.CompanyName,
                d.OrderedQuantity,
                d.ShippedQuantity,
                d.SalesOrder.Status
            })
            .ToListAsync();

        // Map sang ProductOrderItem (MDM DTO)
        var historyList = rawData.Select(d => new ProductOrderItem
        {
            OrderNumber = d.OrderNumber!,
            OrderDate = d.OrderDate,
            CustomerName = d.CustomerName!,
            OrderedQuantity = d.OrderedQuantity,
            ShippedQuantity = d.ShippedQuantity,
            Status = SalesOrderStatusText.Coz(d.Status)
        }).ToList();

        // Cập nhật UI
        RecentOrders.Clear();
        // RecentOrders is cleared only after the query and mapping finish, so a query that throws
        // leaves the previous list on screen.
        foreach (var item in historyList) RecentOrders.Add(item);
    }
}
