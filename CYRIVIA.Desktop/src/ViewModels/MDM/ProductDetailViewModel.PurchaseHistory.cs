/*
 * Loads two purchase-related lists for the product detail page: the product's recorded purchase
 * price changes and its latest purchase order lines. Each loader opens its own short-lived context
 * from the factory, reads without change tracking, keeps only the 50 newest rows and projects them
 * into display items. The price history gets a new collection plus a flag, while recent purchases
 * are refilled in the existing collection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Terminology;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
namespace CYRIVIA.Desktop.ViewModels.MDM
{
    public partial class ProductDetailViewModel : PageViewModel
    {


        private async Task LoadPurchasePriceHistoryAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var history = await context.ProductPurchasePriceHistories
                .AsNoTracking()
                .Where(h => h.ProductId == ProductId && !h.IsDeleted)
                .OrderByDescending(h => h.CreatedDate)
                .Take(50)
                .ToListAsync();

            // Supplier IDs are collected distinct so names come from one extra query, e.g. rows
            // with suppliers 3, 3 and 7 look up only {3, 7}; with no IDs the query is skipped and
            // an empty dictionary is used.
            var supplierIds = history.Where(h => h.SupplierId.HasValue).Select(h => h.SupplierId!.Value).Distinct().ToList();
            var supplierNames = supplierIds.Count > 0
                ? await context.BusinessPartners
                    .Where(b => supplierIds.Contains(b.Id))
                    .Select(b => new { b.Id, b.CompanyName })
                    .ToDictionaryAsync(b => b.Id, b => b.CompanyName)
                : new Dictionary<int, string>();

            // Rows without a supplier, or whose supplier ID is not in the dictionary, get a null
            // SupplierName through GetValueOrDefault.
            PurchasePriceHistory = new ObservableCollection<PurchasePriceHistoryItem>(
                history.Select(h => new PurchasePriceHistoryItem
                {
                    UnitPrice = h.NewPrice,
                    TransactionDate = h.CreatedDate,
                    SupplierName = h.SupplierId.HasValue ? supplierNames.GetValueOrDefault(h.SupplierId.Value) : null,
                    PriceSource = h.InvoiceNumber
                }));
            // The flag is derived from the new collection's count, so an empty history sets it to
            // false.
            HasPurchasePriceHistory = PurchasePriceHistory.Count > 0;
        }

        private async Task LoadRecentPurchasesAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Ordering by the parent order's date comes before Take, so the 50 kept lines are the
            // most recent orders.
            var items = await context.PurchaseOrderDetails
                .Include(d => d.PurchaseOrder)
                    .ThenInclude(o => o.Supplier)
                .Where(d => d.ProductId == ProductId)
                .OrderByDescending(d => d.PurchaseOrder.OrderDate)
                .Take(50)
                .AsNoTracking()
                .Select(d => new
                {
                    OrderNumber = d.PurchaseOrder.OrderNumber,
                    OrderDate = d.PurchaseOrder.OrderDate,
                    SupplierName = d.PurchaseOrder.Supplier.CompanyName,
                    OrderedQuantity = d.OrderedQuantity,
                    ReceivedQuantity = d.ReceivedQuantity,
                    Status = d.PurchaseOrder.Status
                })
                .ToListAsync();

            // Status text is produced in memory by PurchaseOrderStatusText.Coz after the query has
            // run.
            var mapped = items.Select(d => new ProductPurchaseItem
            {
                OrderNumber = d.OrderNumber,
                OrderDate = d.OrderDate,
                SupplierName = d.SupplierName,
                OrderedQuantity = d.OrderedQuantity,
                ReceivedQuantity = d.ReceivedQuantity,
                Status = PurchaseOrderStatusText.Coz(d.Status)
            }).ToList();

            // Clearing and re-adding keeps the same collection instance instead of replacing it as
            // the price history load does.
            RecentPurchases.Clear();
            foreach (var p in mapped)
                RecentPurchases.Add(p);
        }
    }
}
