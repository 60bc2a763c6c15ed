/*
 * Builds the ledger rows and main description for a payment receipt, converting each amount into
 * the domestic currency first. A collection debits payment accounts and credits the customer
 * account. Any other receipt type debits the supplier account and credits payment accounts. When
 * the receipt has non-deleted detail lines, each line gets its own payment row; otherwise a single
 * row uses the receipt's own payment method. Credit-card commission is split out to account 653,
 * and the resulting rows and description are returned together.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

public partial class AccountingPostingService : IAccountingPostingService
{
    private async Task<(List<(string glCode, decimal debit, decimal credit, string lineDesc)> rows, string mainDesc)> BuildReceiptEntryRowsAsync(
        CyriviaDbContext ctx, PaymentReceipt receipt, CancellationToken ct)
    {
        // Every receipt type other than Collection takes the payment branch below.
        bool isReceipt = receipt.ReceiptType == PaymentReceiptType.Collection;

        // Fiş yurtiçi para biriminden farklı bir para birimindeyse çevrim kuru, aksi halde 1.
        int domCurrencyId = await ctx.Currencies
            .Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
        // The rate is used only for a set, non-zero, non-default currency with a positive rate;
        // otherwise amounts pass through unchanged, e.g. rate 30 turns 100.005 into 3000.15.
        decimal fx = receipt.CurrencyId is int receiptCurrencyId
                     && receiptCurrencyId != 0
                     && receiptCurrencyId != domCurrencyId
                     && receipt.ExchangeRate > 0
            ? receipt.ExchangeRate
            : 1m;
        // Each amount is converted to the domestic currency and rounded to 2 decimals on its own.
        decimal Ext(decimal amount) => Math.Round(amount * fx, 2);
        decimal comm = Ext(receipt.CommissionAmount);

        // Çözülen hesap kodları için geçici memo (entity'ye persist edilmez).
        var postableMemo = new Dictionary<string, string>();

        var details = await ctx.PaymentReceiptLines
            .Where(l => l.PaymentReceiptId == receipt.Id && !l.IsDeleted)
            .ToListAsync(ct);

        // The header-level account is resolved only when there are no detail lines; with lines it
        // stays empty and unused.
        string cashCode = details.Count == 0
            ? await PostableAccountCode(MethodAccountCode(receipt.PaymentMethod, isReceipt), postableMemo, ctx, ct)
            : "";
        var rows = new List<(string glCode, decimal debit, decimal credit, string lineDesc)>();
        string mainDesc;

        if (isReceipt)
        {
            // Her ödeme ayağı kendi hesabına borçlanır.
            string custParent = await CariLeafAsync(ctx, receipt.CustomerId, "120", ct);
            mainDesc = $"Tahsilat {receipt.ReceiptNumber}";
            if (details.Count > 0)
            {
                foreach (var l in details)
                {
                    string subCode = !string.IsNullOrWhiteSpace(l.GlAccountCode)
                        ? await PostableAccountCode(l.GlAccountCode, postableMemo, ctx, ct)
                        : await PostableAccountCode(MethodAccountCode(l.PaymentMethod, true), postableMemo, ctx, ct);
                    decimal debit = Ext(l.Amount);
                    if (l.PaymentMethod == PaymentMethod.CreditCard
                        && l.CommissionAmount > 0)
                    {
                        // Commission is capped at the line amount so the net row cannot go
                        // negative, e.g. 100 with commission 3 gives rows of 97 and 3.
                        decimal c = Math.Min(Ext(l.CommissionAmount), debit);
                        rows.Add((subCode, debit - c, 0, "Kredi kartından alacak (net)"));
                        rows.Add((await PostableAccountCode("653", postableMemo, ctx, ct), c, 0, "Komisyon gideri"));
                    }
                    else
                    {
                        rows.Add((subCode, debit, 0, LineName(subCode)));
                    }
                }
                // The credit equals the sum of all debit rows added so far, commission rows
                // included, so the entry balances against the converted line totals.
                rows.Add((custParent, 0, rows.Sum(l => l.debit), "Alıcılar (tahsilat)"));
            }
            else if (receipt.PaymentMethod == PaymentMethod.CreditCard
                     && comm > 0)
            {
                decimal gross = Ext(receipt.Amount);
                // Net is computed from the already rounded gross and commission, so 1000 and 25
                // give 975 plus 25, exactly matching the 1000 credit.
                rows.Add((cashCode, gross - comm, 0, "Kredi kartından alacak (net)"));
                rows.Add((await PostableAccountCode("653", postableMemo, ctx, ct), comm, 0, "Komisyon gideri"));
                rows.Add((custParent, 0, gross, "Alıcılar (tahsilat)"));
            }
            else
            {
                decimal amount = Ext(receipt.Amount);
                rows.Add((cashCode, amount, 0, LineName(cashCode)));
                rows.Add((custParent, 0, amount, "Alıcılar (tahsilat)"));
            }
        }
        else
        {
            // Her ödeme ayağı kendi hesabından alacaklanır.
            string suppParent = await CariLeafAsync(ctx, receipt.SupplierId, "320", ct);
            mainDesc = $"Tediye {receipt.ReceiptNumber}";
            if (details.Count > 0)
            {
                // Lines are gathered apart so the supplier debit row, totalled from their credits,
                // comes first in the output.
                var lines = new List<(string glCode, decimal debit, decimal credit, string lineDesc)>();
                foreach (var l in details)
                {
                    string subCode = !string.IsNullOrWhiteSpace(l.GlAccountCode)
                        ? await PostableAccountCode(l.GlAccountCode, postableMemo, ctx, ct)
                        : await PostableAccountCode(MethodAccountCode(l.PaymentMethod, false), postableMemo, ctx, ct);
                    lines.Add((subCode, 0, Ext(l.Amount), LineName(subCode)));
                }
                rows.Add((suppParent, lines.Sum(l => l.credit), 0, "Satıcılar (tediye)"));
                rows.AddRange(lines);
            }
            else
            {
                // With no detail lines, the supplier is debited and the method account credited
                // with the same converted amount.
                decimal amount = Ext(receipt.Amount);
                rows.Add((suppParent, amount, 0, "Satıcılar (tediye)"));
                rows.Add((cashCode, 0, amount, LineName(cashCode)));
            }
        }

        // In every branch the debit total equals the credit total.
        return (rows, mainDesc);
    }
}
