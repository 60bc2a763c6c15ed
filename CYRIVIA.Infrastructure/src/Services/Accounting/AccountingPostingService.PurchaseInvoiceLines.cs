/*
 * Turns a purchase invoice, or a purchase return when its type code is "IADE", into journal lines
 * of account-plan id, debit, credit and description. Products and their accounting groups are read
 * in two queries up front, and each detail is mapped to a stock account. The discounted subtotal
 * is then spread over those accounts in proportion to their line totals. Line VAT is grouped by
 * account, falling back to one line from the header tax, and the counter account is the invoice's
 * current account or 320. A return posts the same amounts on the opposite sides.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Infrastructure.Services.Accounting;

public partial class AccountingPostingService : IAccountingPostingService
{
    public async Task<List<(int hesapPlanId, decimal borc, decimal alacak, string aciklama)>> MuhasebelestirAlisFaturasiAsync(
        PurchaseInvoice pi,
        CyriviaDbContext ctx,
        CancellationToken ct = default)
    {
        var isReturn = pi.InvoiceTypeCode == "IADE"; // alış iadesi
        // The net purchase amount is what gets spread over stock accounts, so the posted stock
        // amounts follow this figure rather than the raw sum of line totals.
        var alisNet = pi.SubTotal - pi.DiscountAmount;
        var lines = new List<(int, decimal, decimal, string)>();

        // Stok kalemi eşlemesi için Product lookup (tek sorgu).
        var prodIds = pi.Details.Where(d => d.ProductId.HasValue).Select(d => d.ProductId!.Value).Distinct().ToList();
        var prodById = (await ctx.Products.Where(p => prodIds.Contains(p.Id))
            .Select(p => new { p.Id, p.AccountingGroupId, p.ProductType }).ToListAsync(ct))
            .ToDictionary(p => p.Id, p => (p.AccountingGroupId, p.ProductType));

        // AccountingGroup -> alış hesabı.
        var groupIds = prodById.Values.Where(p => p.AccountingGroupId.HasValue).Select(p => p.AccountingGroupId!.Value).Distinct().ToList();
        var groupPurch = (await ctx.AccountingGroups.Where(g => groupIds.Contains(g.Id))
            .Select(g => new { g.Id, g.PurchaseAccountCode }).ToListAsync(ct))
            .ToDictionary(g => g.Id, g => g.PurchaseAccountCode);

        // A line's stock account is its product group's purchase account, else the account for its
        // product type; a line without a known product goes to 153.
        static string StockCodeFor(PurchaseInvoiceDetail d, Dictionary<int, (int? AccountingGroupId, string? ProductType)> prods, Dictionary<int, string?> groups)
        {
            // A detail with no product id, or whose product was not found, falls back to 153.
            if (d.ProductId is not int pid || !prods.TryGetValue(pid, out var p)) return "153";
            // A blank group purchase code falls through to the product-type mapping.
            if (p.AccountingGroupId is int gid && groups.TryGetValue(gid, out var code) && !string.IsNullOrWhiteSpace(code)) return code.Trim();
            return InventoryAccountCode(p.ProductType ?? "");
        }
        // Purchase VAT goes to 191; a return's VAT goes back to the purchase-return VAT account of its rate.
        string VatAccount(decimal rate) => isReturn ? SpecialInvoiceTypes.PurchaseReturnVatAccount(rate) : "191";

        // Groups whose line totals sum to zero are dropped so they receive no share of the net
        // amount.
        var stockGroups = pi.Details
            .GroupBy(d => StockCodeFor(d, prodById, groupPurch))
            .Select(grp => new { Code = grp.Key, Sum = grp.Sum(d => d.LineTotal) })
            .Where(x => x.Sum != 0)
            .ToList();

        var stockTotal = stockGroups.Sum(x => x.Sum);
        var stockAlloc = new List<(string code, decimal amount)>();
        // With no groups, a non-positive line total, or a net of zero or less, the whole net
        // amount, even if negative, goes to 153.
        if (stockGroups.Count > 0 && stockTotal > 0 && alisNet > 0)
        {
            decimal acc = 0;
            for (int i = 0; i < stockGroups.Count; i++)
            {
                // The last group takes the remainder so rounding cannot leave a gap. For example,
                // a net of 100 over three equal groups gives 33.33, 33.33 and 33.34.
                decimal amt = i == stockGroups.Count - 1
                    ? alisNet - acc
                    : Math.Round(alisNet * stockGroups[i].Sum / stockTotal, 2);
                acc += amt;
                stockAlloc.Add((stockGroups[i].Code, amt));
            }
        }
        else
            stockAlloc.Add(("153", alisNet));

        // Satır bazlı KDV (hesap gruplarına ayır).
        var kdvGroups = pi.Details.Where(d => d.TaxAmount != 0)
            .GroupBy(d => VatAccount(d.Tax?.Rate ?? 0m))
            .Select(g => new { Code = g.Key, Tax = g.Sum(d => d.TaxAmount) })
            .Where(x => x.Tax > 0)
            .ToList();
        // When no line carries positive VAT but the header does, the header tax is posted as a
        // single line.
        if (kdvGroups.Count == 0 && pi.TaxAmount > 0)
            kdvGroups = [new { Code = isReturn ? await ToPostableAsync(ctx, "391-046", ct) : "191", Tax = pi.TaxAmount }]; // fallback tek satır

        // A blank current-account code defaults to 320.
        var cariCode = string.IsNullOrWhiteSpace(pi.CariAccountCode) ? "320" : pi.CariAccountCode.Trim();

        if (!isReturn)
        {
            // Standart alış faturası.
            foreach (var s in stockAlloc)
                lines.Add((await EnsureAccountAsync(ctx, s.code, ct), s.amount, 0, "Alış (stok/gider)"));
            foreach (var k in kdvGroups)
                lines.Add((await EnsureAccountAsync(ctx, k.Code, ct), k.Tax, 0, $"İndirilecek KDV ({k.Code})"));
            // The counter account is credited with the header total, and its description changes
            // when the code starts with 120.
            lines.Add((await EnsureAccountAsync(ctx, cariCode, ct), 0, pi.TotalAmount, cariCode.StartsWith("120") ? "Alıcılar (cari netleme)" : "Satıcılar"));
        }
        else
        {
            // Alış iadesi: ters kayıt.
            lines.Add((await EnsureAccountAsync(ctx, cariCode, ct), pi.TotalAmount, 0, "Satıcılar (iade)"));
            foreach (var s in stockAlloc)
                lines.Add((await EnsureAccountAsync(ctx, s.code, ct), 0, s.amount, "Alış iadesi (stok çıkış)"));
            foreach (var k in kdvGroups)
                lines.Add((await EnsureAccountAsync(ctx, k.Code, ct), 0, k.Tax, $"Alıştan İade KDV ({k.Code})"));
        }

        return lines;
    }
}
