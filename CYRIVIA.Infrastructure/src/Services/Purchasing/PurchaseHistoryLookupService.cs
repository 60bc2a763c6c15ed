/*
 * Gathers one product's purchasing background from four separate queries: recent invoice lines,
 * purchase price changes, supplier agreements valid today and earlier requisition lines. It can
 * also look up earlier requisition lines by a free-text item name. Every query is read-only and
 * returns at most a handful of rows. Each result becomes a PurchaseHistoryLine with a date, a
 * label, a unit price and an extra text. Each public method opens its own context from the factory
 * and fills a new PurchaseHistoryInfo, so calls share no state.
 */
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

public sealed class PurchaseHistoryLookupService : IPurchaseHistoryLookupService
{
    /// <summary>
    /// Each call gets a fresh context that is disposed when the method returns, so concurrent calls
    /// never share a context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PurchaseHistoryLookupService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <inheritdoc />
    public async Task<PurchaseHistoryInfo> GetForProductAsync(int productId, CancellationToken ct = default)
    {
        // The four queries below run one after another on the same context, and each fills its own
        // list on this object.
        var info = new PurchaseHistoryInfo();

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Son satın alma faturaları (iptal edilmiş olanlar hariç).
        var invoices = await context.PurchaseInvoiceDetails.AsNoTracking()
            .Where(d => d.ProductId == productId && d.Invoice.Status != PurchaseInvoiceStatus.Cancelled)
            .OrderByDescending(d => d.Invoice.InvoiceDate)
            .ThenByDescending(d => d.Id)
            .Take(5)
            .Select(d => new PurchaseHistoryLine
            {
                Date = d.Invoice.InvoiceDate,
                Label = d.Invoice.Supplier.CompanyName,
                UnitPrice = d.UnitPrice,
                Quantity = d.Quantity,
                Extra = d.Invoice.InvoiceNumber
            })
            .ToListAsync(ct);
        info.RecentInvoices.AddRange(invoices);
        // The list is sorted newest first, with ties on date broken by the higher detail Id, so
        // the first entry is the latest purchase; if there are no invoices, this is null.
        info.LastPurchase = invoices.FirstOrDefault();

        // Fiyat geçmişi (son 10)
        var priceHistory = await context.ProductPurchasePriceHistories.AsNoTracking()
            .Where(h => h.ProductId == productId)
            .OrderByDescending(h => h.CreatedDate)
            .Take(10)
            .Select(h => new PurchaseHistoryLine
            {
                Date = h.InvoiceDate ?? h.CreatedDate,
                Label = h.SupplierId == null ? "—" : (context.BusinessPartners
                    .Where(b => b.Id == h.SupplierId)
                    .Select(b => b.CompanyName)
                    .FirstOrDefault() ?? "—"),
                UnitPrice = h.NewPrice,
                Extra = h.InvoiceNumber
            })
            .ToListAsync(ct);
        // Rows are ordered by CreatedDate, but the shown Date is InvoiceDate when present, so
        // displayed dates need not be strictly descending. A missing supplier, or a supplier Id
        // with no matching partner, gives the label "—".
        info.PriceHistory.AddRange(priceHistory);

        // Aktif alım sözleşmeleri
        var today = DateTime.Today;
        // An agreement counts only if it is active and today falls inside its range; an open-ended
        // agreement has a null EffectiveTo. For example, one ending yesterday is skipped. The five
        // cheapest are kept.
        var agreements = await context.SupplierPriceAgreements.AsNoTracking()
            .Where(a => a.ProductId == productId && a.IsActive
                        && a.EffectiveFrom <= today
                        && (a.EffectiveTo == null || a.EffectiveTo >= today))
            .OrderBy(a => a.Price)
            .Take(5)
            .Select(a => new
            {
                a.EffectiveFrom,
                SupplierName = a.Supplier!.CompanyName,
                a.Price,
                a.AgreementType,
                a.DiscountPercentage
            })
            .ToListAsync(ct);
        // The extra text is built after the rows are loaded. A discount of 12.50 gives
        // "AgreementType · %12.5 iskonto", and 10 gives "%10", because "0.##" drops trailing
        // zeros.
        info.Agreements.AddRange(agreements.Select(a =>
        {
            string extra = a.DiscountPercentage is not null
                ? $"{a.AgreementType} · %{a.DiscountPercentage:0.##} iskonto"
                : a.AgreementType.ToString();
            return new PurchaseHistoryLine
            {
                Date = a.EffectiveFrom,
                Label = a.SupplierName,
                UnitPrice = a.Price,
                Extra = extra
            };
        }));

        // Önceki talepler
        var requisitions = await context.PurchaseRequisitionDetails.AsNoTracking()
            .Where(d => d.ProductId == productId)
            .OrderByDescending(d => d.Requisition.RequisitionDate)
            .ThenByDescending(d => d.Id)
            .Take(5)
            .Select(d => new PurchaseHistoryLine
            {
                Date = d.Requisition.RequisitionDate,
                Label = d.Requisition.RequisitionNumber,
                UnitPrice = d.EstimatedUnitPrice,
                Quantity = d.RequestedQuantity,
                Extra = StatusText(d.Requisition.Status)
            })
            .ToListAsync(ct);
        // StatusText sits in the final projection, so it runs in memory on each loaded row rather
        // than in SQL.
        info.PreviousRequisitions.AddRange(requisitions);

        return info;
    }

    /// <inheritdoc />
    public async Task<PurchaseHistoryInfo> GetForFreeTextAsync(string searchText, CancellationToken ct = default)
    {
        // Only PreviousRequisitions is filled here; the other lists stay as the constructor leaves
        // them.
        var info = new PurchaseHistoryInfo();

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Lower-casing both the input and ItemName makes the match case-insensitive. The
        // surrounding % turns it into a substring search, e.g. "  Kağıt " becomes "%kağıt%". A
        // blank input gives "%%", which matches every row with a non-null ItemName.
        var trh = searchText.Trim().ToLower();
        var desen = $"%{trh}%";

        var rows = await context.PurchaseRequisitionDetails.AsNoTracking()
            .Where(d => d.ItemName != null &&
                        EF.Functions.Like(d.ItemName.ToLower(), desen))
            .OrderByDescending(d => d.Requisition.RequisitionDate)
            .ThenByDescending(d => d.Id)
            .Take(5)
            .Select(d => new
            {
                d.Requisition.RequisitionDate,
                d.Requisition.RequisitionNumber,
                d.ItemName,
                d.EstimatedUnitPrice,
                d.RequestedQuantity,
                d.Requisition.Status
            })
            .ToListAsync(ct);

        // The label joins the requisition number and the item name, e.g. "number · item", so the
        // matched item is visible.
        info.PreviousRequisitions.AddRange(rows.Select(r => new PurchaseHistoryLine
        {
            Date = r.RequisitionDate,
            Label = r.RequisitionNumber + " · " + r.ItemName,
            UnitPrice = r.EstimatedUnitPrice,
            Quantity = r.RequestedQuantity,
            Extra = StatusText(r.Status)
        }));

        return info;
    }

    /// <summary>
    /// Turns a requisition status into a Turkish display word; any value not listed falls back to
    /// the enum name.
    /// </summary>
    private static string StatusText(RequisitionStatus s) => s switch
    {
        RequisitionStatus.Draft => "Taslak",
        RequisitionStatus.Submitted => "Gönderildi",
        RequisitionStatus.Approved => "Onaylandı",
        RequisitionStatus.Rejected => "Reddedildi",
        RequisitionStatus.Cancelled => "İptal",
        RequisitionStatus.Converted => "Siparişe Çevrildi",
        _ => s.ToString()
    };
}
