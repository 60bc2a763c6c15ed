/*
 * Serves branch bulk ordering for one customer. LoadReferenceAsync totals past ordered, shipped
 * and returned quantities for each branch and product within the half-open range [start,
 * endExclusive). CommitAsync reads the customer's currency once, then creates and confirms a
 * separate sales order for each branch that has a positive quantity. Each branch gets its own
 * service scope and an entry in the result list. Progress is reported before each branch and once
 * more at the end.
 */
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Şube toplu sipariş: seçili şubelerin geçmiş sipariş/sevk/iade miktarlarını referans olarak
/// getirir ve her şube için ayrı bir satış siparişi oluşturup onaylar. Siparişler ayrı bir
/// kapsamdan alınan sipariş servisiyle kaydedilir; bir şubenin hatası diğerlerini durdurmaz.
/// </summary>
public class BranchBulkOrderService : IBranchBulkOrderService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceScopeFactory _scopeFactory;

    public BranchBulkOrderService(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceScopeFactory scopeFactory)
    {
        _contextFactory = contextFactory;
        _scopeFactory = scopeFactory;
    }

    public async Task<List<BranchBulkOrderReferenceDto>> LoadReferenceAsync(int customerId,
        IReadOnlyList<int> branchIds, IReadOnlyList<int> productIds,
        DateTime start, DateTime endExclusive, CancellationToken ct = default)
    {
        // Keyed by branch and product. The local Satir function creates an entry on first use, so
        // only pairs that have some history appear in the output.
        var sonuc = new Dictionary<(int Sube, int Urun), BranchBulkOrderReferenceDto>();
        if (branchIds.Count == 0 || productIds.Count == 0) return new();
        BranchBulkOrderReferenceDto Satir(int sube, int urun) =>
            sonuc.TryGetValue((sube, urun), out var r) ? r
                : sonuc[(sube, urun)] = new BranchBulkOrderReferenceDto { BranchId = sube, ProductId = urun };

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Excludes cancelled orders and orders without a branch; the order date is compared
        // against the half-open range.
        var siparisler = await ctx.Set<SalesOrderDetail>().AsNoTracking()
            .Where(d => !d.IsDeleted && productIds.Contains(d.ProductId)
                        && d.SalesOrder.CustomerId == customerId && !d.SalesOrder.IsDeleted
                        && d.SalesOrder.CustomerBranchId != null && branchIds.Contains(d.SalesOrder.CustomerBranchId.Value)
                        && d.SalesOrder.Status != OrderStatus.Cancelled
                        && d.SalesOrder.OrderDate >= start && d.SalesOrder.OrderDate < endExclusive)
            .GroupBy(d => new { Sube = d.SalesOrder.CustomerBranchId!.Value, d.ProductId })
            .Select(g => new { g.Key.Sube, g.Key.ProductId, Miktar = g.Sum(x => x.OrderedQuantity) })
            .ToListAsync(ct);
        // Plain assignment is enough, because the grouping yields at most one row per branch and
        // product.
        foreach (var s in siparisler) Satir(s.Sube, s.ProductId).HistOrderQty = s.Miktar;

        // Only shipped, delivered or returned notes count. Grouping also by the returned flag can
        // give two rows per pair, one for sales and one for returns.
        var sevkler = await ctx.Set<DeliveryNoteDetail>().AsNoTracking()
            .Where(d => !d.IsDeleted && productIds.Contains(d.ProductId)
                        && d.DeliveryNote!.CustomerId == customerId && !d.DeliveryNote.IsDeleted
                        && d.DeliveryNote.CustomerBranchId != null && branchIds.Contains(d.DeliveryNote.CustomerBranchId.Value)
                        && d.DeliveryNote.DeliveryDate >= start && d.DeliveryNote.DeliveryDate < endExclusive
                        && (d.DeliveryNote.Status == DeliveryNoteStatus.Shipped
                            || d.DeliveryNote.Status == DeliveryNoteStatus.Delivered
                            || d.DeliveryNote.Status == DeliveryNoteStatus.Returned))
            .GroupBy(d => new { Sube = d.DeliveryNote!.CustomerBranchId!.Value, d.ProductId, Iade = d.DeliveryNote.Status == DeliveryNoteStatus.Returned })
            .Select(g => new { g.Key.Sube, g.Key.ProductId, g.Key.Iade, Miktar = g.Sum(x => x.QuantityShipped) })
            .ToListAsync(ct);
        foreach (var s in sevkler)
        {
            var satir = Satir(s.Sube, s.ProductId);
            // On a note with Returned status, its shipped quantity is counted as a return rather
            // than a sale.
            if (s.Iade) satir.HistReturns += s.Miktar;
            else satir.HistSales += s.Miktar;
        }
        // Sorted by branch, then product, for a stable display order.
        return sonuc.Values.OrderBy(r => r.BranchId).ThenBy(r => r.ProductId).ToList();
    }

    public async Task<BranchBulkOrderResult> CommitAsync(BranchBulkOrderCommitOptions options,
        IProgress<BranchBulkOrderCommitProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new BranchBulkOrderResult();
        // Branches whose lines are all zero or negative are left out entirely and get no result
        // entry.
        var subeler = options.Branches.Where(b => b.Lines.Any(l => l.OrderedQuantity > 0)).ToList();
        if (subeler.Count == 0)
        {
            result.BlockedReason = "Miktar girilmiş şube yok.";
            return result;
        }

        int paraBirimi;
        // A short context used only to read the currency, disposed before the loop so it is not
        // held during order creation.
        await using (var ctx = await _contextFactory.CreateDbContextAsync(ct))
        {
            var musteri = await ctx.Set<BusinessPartner>().AsNoTracking()
                .Where(b => b.Id == options.CustomerId).Select(b => new { b.CurrencyId }).FirstOrDefaultAsync(ct);
            if (musteri == null)
            {
                result.BlockedReason = $"Müşteri bulunamadı: {options.CustomerId}";
                return result;
            }
            paraBirimi = musteri.CurrencyId;
        }

        var islenen = 0;
        foreach (var sube in subeler)
        {
            // Checked between branches; orders already created for earlier branches stay in place.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new BranchBulkOrderCommitProgress { Processed = islenen, Total = subeler.Count, Current = sube.BranchName });
            var satir = new BranchOrderResult { BranchId = sube.BranchId, BranchName = sube.BranchName };
            result.BranchResults.Add(satir);

            // A fresh scope for each branch, disposed at the end of the iteration, so scoped
            // services resolved from it are not shared between branches' orders.
            using var scope = _scopeFactory.CreateScope();
            var orders = scope.ServiceProvider.GetRequiredService<ISalesOrderService>();
            var olustur = await orders.CreateOrderAsync(new CreateSalesOrderDto
            {
                OrderDate = options.OrderDate,
                SalesChannel = "BULK",
                CustomerId = options.CustomerId,
                CustomerBranchId = sube.BranchId,
                ShippingAddressId = sube.ShippingAddressId,
                RequestedDeliveryDate = options.RequestedDeliveryDate,
                CurrencyId = paraBirimi,
                CustomerPOReference = options.CustomerReference,
                CreatedBy = options.CreatedBy,
                ClientOperationKey = string.IsNullOrWhiteSpace(options.ClientOperationKeyPrefix)
                    ? null : $"{options.ClientOperationKeyPrefix}:{sube.BranchId}",
                Details = sube.Lines.Where(l => l.OrderedQuantity > 0).Select((l, i) => new CreateSalesOrderDetailDto
                {
                    LineNumber = i + 1,
                    ProductId = l.ProductId,
                    UnitId = l.UnitId,
                    OrderedQuantity = l.OrderedQuantity,
                    CaseQuantity = l.CaseQuantity,
                    UnitsPerCase = l.UnitsPerCase,
                    TaxRate = l.TaxRate,
                    WarehouseId = options.WarehouseId,
                }).ToList(),
            }, ct);
            // A creation failure is recorded in the branch's message, and the loop moves on to the
            // next branch.
            if (!olustur.IsSuccess)
            {
                satir.Message = olustur.ErrorMessage;
            }
            else
            {
                satir.OrderId = olustur.Data!.Id;
                satir.OrderNumber = olustur.Data.OrderNumber;
                satir.OrderTotal = olustur.Data.TotalAmount;
                // A failed confirmation leaves the created order unconfirmed with IsConfirmed
                // false. On success, the message carries the confirmation warning, if any.
                var onay = await orders.ConfirmOrderAsync(olustur.Data.Id, options.CreatedBy, false, ct);
                satir.IsConfirmed = onay.IsSuccess;
                satir.Message = onay.IsSuccess ? onay.Warning : onay.ErrorMessage;
            }
            islenen++;
        }
        // The final report has Processed equal to Total and an empty Current, marking completion.
        progress?.Report(new BranchBulkOrderCommitProgress { Processed = islenen, Total = subeler.Count, Current = string.Empty });
        return result;
    }
}
