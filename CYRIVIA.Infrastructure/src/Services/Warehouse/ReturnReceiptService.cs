/*
 * Finds a customer's return receipts dated near an invoice that no return invoice has claimed yet,
 * and returns them as candidates. It loads at most 50 non-deleted, non-cancelled receipts by
 * receipt or despatch date. It then collects the receipt IDs that return invoices already list in
 * their comma-separated fields, drops those receipts, and adds receiver names looked up through
 * KullaniciAdlariAsync.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService : IReturnReceiptService
{
    // ── Olası İadeler ─────

    public async Task<List<ReturnReceiptCandidate>> GetPotentialReturnsAsync(
        int customerId, DateTime invoiceDate, CyriviaDbContext ctx, CancellationToken ct = default)
    {
        var list = new List<ReturnReceiptCandidate>();
        // A non-positive customer ID returns an empty list without querying the database.
        if (customerId <= 0) return list;

        var bas = invoiceDate.Date.AddDays(-15);
        // The window spans day D−15 at midnight to the last tick of day D+15, so both end days are
        // fully included.
        var son = invoiceDate.Date.AddDays(15).AddDays(1).AddTicks(-1);

        var adaylar = await ctx.Set<ReturnReceipt>().AsNoTracking()
            .Where(r => !r.IsDeleted
                      && r.Status != "CANCELLED"
                      && r.CustomerId == customerId
                      && ((r.ReceiptDate >= bas && r.ReceiptDate <= son)
                          || (r.DespatchDate != null
                              && r.DespatchDate >= bas && r.DespatchDate <= son)))
            .OrderByDescending(r => r.ReceiptDate)
            .ThenByDescending(r => r.Id)
            .Take(50)
            .Select(r => new
            {
                r.Id,
                r.ReceiptNumber,
                r.DespatchNumber,
                r.ReceiptDate,
                r.ReceivedBy,
                r.Status
            })
            .ToListAsync(ct);

        if (adaylar.Count == 0) return list;

        var faturaIdler = await ctx.Set<SalesInvoice>().AsNoTracking()
            .Where(i => !i.IsDeleted && i.InvoiceTypeCode == "IADE"
                     && i.ReturnReceiptIds != null)
            .Select(i => i.ReturnReceiptIds)
            .ToListAsync(ct);

        var bagliIdler = new HashSet<int>();
        foreach (var csv in faturaIdler)
        {
            // The query filter guarantees csv is non-null; blank, non-numeric or non-positive
            // entries are skipped.
            foreach (var p in csv!.Split(',', StringSplitOptions.RemoveEmptyEntries
                                           | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(p, out int n) && n > 0) bagliIdler.Add(n);
            }
        }

        var uygun = adaylar.Where(k => !bagliIdler.Contains(k.Id)).ToList();

        var userIds = uygun.Select(k => k.ReceivedBy);
        var userMap = await KullaniciAdlariAsync(ctx, userIds, ct);

        foreach (var a in uygun)
        {
            list.Add(new ReturnReceiptCandidate
            {
                Id = a.Id,
                ReceiptNumber = a.ReceiptNumber,
                DespatchNumber = a.DespatchNumber,
                ReceiptDate = a.ReceiptDate,
                ReceivedByName = userMap.GetValueOrDefault(a.ReceivedBy, "—"),
                Status = a.Status
            });
        }
        return list;
    }
}
