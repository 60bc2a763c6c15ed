/*
 * Computes the money totals shown for a delivery note. After a short debounce it snapshots the
 * real delivery lines and loads prices in one database context. Lines linked to a sales order
 * detail are priced from that detail; other lines use the product's list price. It then sums each
 * line and groups tax by rate. A version counter shared across calls lets only the latest run
 * publish its result, and nothing is published while amounts are hidden.
 */
using System.Printing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Application.Services;
using CYRIVIA.Desktop.Controls.Invoice;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    private async System.Threading.Tasks.Task ComputeAmountsAsync()
    {
        // Each call takes a new version number, so an older call that sees a different value knows
        // it has been superseded and drops its work.
        int version = Interlocked.Increment(ref _amountsCalcVersion);
        try
        {
            // Debounce: when several edits arrive within 250 ms, only the last call gets past the
            // version check below.
            await System.Threading.Tasks.Task.Delay(250);
            if (version != _amountsCalcVersion || !ShowAmounts) return;

            var linked = DeliveryLines.Where(l => l.IsRealLine).ToList();
            // Values are copied before the database awaits, so later edits to the lines do not
            // change this run's totals.
            var snapshot = linked.Select(l => new { l.SalesOrderDetailId, l.ProductId, Qty = l.AdetCount }).ToList();
            if (snapshot.Count == 0)
            {
                DeliveryAmounts = new DeliveryAmountsInfo();
                return;
            }
            var odIds = snapshot.Where(l => l.SalesOrderDetailId.HasValue).Select(l => l.SalesOrderDetailId!.Value).Distinct().ToList();
            var manualPids = snapshot.Where(l => !l.SalesOrderDetailId.HasValue).Select(l => l.ProductId).Distinct().ToList();

            var odMap = new Dictionary<int, (decimal unitPriceTl, decimal discount, decimal taxRate)>();
            var productMap = new Dictionary<int, (decimal price, decimal taxRate)>();

            CyriviaDbContext? db = null;
            try
            {
                db = await _contextFactory.CreateDbContextAsync();
                if (odIds.Count > 0)
                {
                    var details = await db.Set<SalesOrderDetail>().AsNoTracking()
                        .Where(d => odIds.Contains(d.Id))
                        .Select(d => new
                        {
                            d.Id,
                            d.UnitPrice,
                            d.DiscountPercentage,
                            d.TaxRate,
                            ExchangeRate = d.SalesOrder.ExchangeRate
                        }).ToListAsync();
                    // Order prices are converted to TL with the order's exchange rate, and a rate
                    // of zero or below counts as 1. For example, a unit price of 10 at rate 30
                    // gives 300 TL.
                    foreach (var x in details)
                        odMap[x.Id] = (x.UnitPrice * (x.ExchangeRate > 0 ? x.ExchangeRate : 1m), x.DiscountPercentage, x.TaxRate);
                }
                if (manualPids.Count > 0)
                {
                    // Unlinked lines use the list price, or 0 if there is none, and the product's
                    // tax rate, or 20 when there is no tax.
                    var products = await db.Set<Product>().AsNoTracking()
                        .Where(p => manualPids.Contains(p.Id))
                        .Select(p => new { p.Id, Price = p.ListPrice ?? 0m, TaxRate = (decimal?)p.Tax.Rate ?? 20m })
                        .ToListAsync();
                    foreach (var x in products)
                        productMap[x.Id] = (x.Price, x.TaxRate);
                }
            }
            finally { if (db is not null) await db.DisposeAsync(); }

            var rows = new List<(decimal key, decimal net, decimal tax)>();
            decimal subtotal = 0m, discountTotal = 0m;
            // Counts the lines priced from product list prices rather than from an order.
            int priceLine = 0;
            foreach (var l in snapshot)
            {
                decimal unitPriceTl;
                decimal discount, taxRate;
                if (l.SalesOrderDetailId.HasValue && odMap.TryGetValue(l.SalesOrderDetailId.Value, out var odData))
                {
                    (unitPriceTl, discount, taxRate) = odData;
                }
                else if (productMap.TryGetValue(l.ProductId, out var pData))
                {
                    (unitPriceTl, taxRate) = (pData.price, pData.taxRate);
                    discount = 0m;
                    priceLine++;
                }
                else
                {
                    // A line whose order detail or product was not found is left out of every
                    // total.
                    continue;
                }

                // Example: quantity 2 at 100 TL gives 200. A 10% discount takes 20, leaving a net
                // of 180, and 20% tax on that adds 36.
                var lineTotal = l.Qty * unitPriceTl;
                var lineDiscount = lineTotal * (discount / 100m);
                var net = lineTotal - lineDiscount;
                var tax = net * (taxRate / 100m);
                subtotal += lineTotal; discountTotal += lineDiscount;
                rows.Add((taxRate, net, tax));
            }

            // Groups the net and tax by tax rate in ascending order, with labels such as "%20" or
            // "%8.5".
            var taxRows = rows.GroupBy(r => r.key).OrderBy(g => g.Key).Select(g =>
                new TaxBreakdownRow($"%{g.Key:0.##}", g.Sum(x => x.net), g.Sum(x => x.tax))).ToList();
            // The grand total is the subtotal, minus discounts, plus the summed tax of all rate
            // groups.
            var amounts = new DeliveryAmountsInfo
            {
                Subtotal = subtotal,
                DiscountTotal = discountTotal,
                TaxRows = taxRows,
                GrandTotal = subtotal - discountTotal + taxRows.Sum(t => t.TaxAmount),
                ListPriceLineCount = priceLine
            };
            // Checked again after the awaits, since a newer call or hiding the amounts may have
            // happened in the meantime.
            if (version == _amountsCalcVersion && ShowAmounts)
                DeliveryAmounts = amounts;
        }
        catch { }
    }
}
