/*
 * Creates a collection or payment receipt that is split across several payment methods, and looks
 * up currency rates for a given date. CreateMultiLineReceiptAsync checks the counterparty and
 * lines, then resolves the currency and rate. It builds a draft header with one numbered line per
 * kept entry and saves both in one SaveChangesAsync call. If asked, it then confirms the saved
 * receipt through ConfirmReceiptAsync. Each method opens its own context from _contextFactory and
 * turns exceptions into a failed Result instead of throwing.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Services.Accounting;

namespace CYRIVIA.Infrastructure.Services.Finance
{
    public partial class PaymentReceiptService : IPaymentReceiptService
    {
        // ── Çok-yöntemli tahsilat/tediye makbuzu ─────────────────────────────
        public async Task<Result<int>> CreateMultiLineReceiptAsync(MultiLineReceiptRequest req, int userId, CancellationToken ct = default)
        {
            // A collection needs a customer and a payment needs a supplier. Null and 0 are both
            // treated as not selected.
            bool isCollection = req.ReceiptType == PaymentReceiptType.Collection;
            if (isCollection && (req.CustomerId == null || req.CustomerId == 0))
                return Result<int>.Failure("Müşteri seçilmedi.");
            if (!isCollection && (req.SupplierId == null || req.SupplierId == 0))
                return Result<int>.Failure("Satıcı seçilmedi.");
            // A null list counts as empty. Lines with Amount zero or below are dropped silently,
            // so the total, the line numbers and the first payment method come only from positive
            // lines.
            var lines = (req.Lines ?? new()).Where(l => l.Amount > 0).ToList();
            if (lines.Count == 0)
                return Result<int>.Failure("En az bir " + (isCollection ? "tahsilat" : "tediye") + " satırı (tutar > 0) girilmeli.");
            // For example, kept lines of 100 and 50.25 give a total of 150.25.
            var total = lines.Sum(l => l.Amount);
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                // The currency is chosen in order: the requested id, then the id of the currency
                // marked IsDefault, then the result of ResolveCurrencyIdAsync with null.
                var currencyId = req.CurrencyId ?? await ctx.Currencies.Where(c => c.IsDefault).Select(c => (int?)c.Id).FirstOrDefaultAsync(ct) ?? await ResolveCurrencyIdAsync(ctx, null, ct);
                // A rate error returns before anything is added to the context, so nothing is
                // saved.
                var (exchangeRate, rateError) = await ResolveReceiptRateAsync(ctx, currencyId, req.ExchangeRate, req.ReceiptDate, ct);
                if (rateError != null) return Result<int>.Failure(rateError);
                // The header takes PaymentMethod from the first kept line and sums commissions
                // over all lines. AmountInLocalCurrency is rounded to 2 decimals; for example,
                // 150.25 at rate 2 gives 300.50.
                var receipt = new PaymentReceipt
                {
                    ReceiptNumber = await GenerateReceiptNumberAsync(ctx, req.ReceiptType, ct),
                    ReceiptDate = req.ReceiptDate,
                    ReceiptType = req.ReceiptType,
                    CustomerId = isCollection ? req.CustomerId : null,
                    SupplierId = isCollection ? null : req.SupplierId,
                    PaymentMethod = lines[0].PaymentMethod,
                    Amount = total,
                    CommissionAmount = lines.Sum(l => l.CommissionAmount),
                    CurrencyId = currencyId,
                    ExchangeRate = exchangeRate,
                    AmountInLocalCurrency = Math.Round(total * exchangeRate, 2),
                    Description = req.Description,
                    Notes = req.Notes,
                    Status = PaymentReceiptStatus.Draft,
                    CreatedBy = userId,
                    CreatedDate = DateTime.UtcNow
                };
                // Line numbers start at 1 and follow the order of the filtered list.
                int ln = 1;
                // Endorsers are trimmed and joined with newlines after blanks are removed. A null
                // or empty list stores null, but a list holding only blanks stores an empty
                // string.
                foreach (var l in lines)
                    receipt.Lines.Add(new PaymentReceiptLine { LineNumber = ln++, PaymentMethod = l.PaymentMethod, Amount = l.Amount, CommissionAmount = l.CommissionAmount, CashRegisterId = l.CashRegisterId, BankAccountId = l.BankAccountId, GlAccountCode = l.GlAccountCode, ReferenceNo = l.ReferenceNo, InstallmentCount = l.InstallmentCount, InstrumentNumber = l.InstrumentNumber, BankName = l.BankName, BranchName = l.BranchName, PortfolioNumber = l.PortfolioNumber, Phone = l.Phone, DrawerName = l.DrawerName, DueDate = l.DueDate, Endorsers = l.Endorsers != null && l.Endorsers.Count > 0 ? string.Join("\n", l.Endorsers.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim())) : null, Description = l.Description, CreatedBy = userId, CreatedDate = DateTime.UtcNow });
                ctx.PaymentReceipts.Add(receipt);
                // This is called before SaveChangesAsync, so it can use ReceiptNumber and the
                // rounded local amount already set on the header.
                ctx.Denetle("Finans", "Create", "PaymentReceipt", null, $"{(isCollection ? "Tahsilat" : "Tediye")} makbuzu oluşturuldu: {receipt.ReceiptNumber} ({lines.Count} satır, {receipt.AmountInLocalCurrency:N2} TL)", receipt.ReceiptNumber, "INFO");
                await ctx.SaveChangesAsync(ct);
                // Confirmation runs only after the save, because it looks the receipt up by
                // receipt.Id. If confirmation fails, the draft stays saved and the method still
                // returns a failure.
                if (req.AutoConfirm)
                {
                    var confirmed = await ConfirmReceiptAsync(receipt.Id, userId, ct);
                    if (!confirmed.IsSuccess) return Result<int>.Failure(confirmed.ErrorMessage ?? "Makbuz oluşturuldu ancak onaylanamadı.");
                }
                return Result<int>.Success(receipt.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Çok-yöntemli tahsilat makbuzu oluşturma hatası");
                // The message comes from the deepest exception up to two InnerException levels
                // down, which reaches the database error when it is wrapped twice.
                return Result<int>.Failure("Hata: " + (ex.InnerException?.InnerException ?? ex.InnerException ?? ex).Message);
            }
        }

        // ── Tarihli FX kuru (önden tahsilat günü) ────────────────────────────
        public async Task<Result<Dictionary<string, decimal>>> GetHistoricalRatesAsync(IEnumerable<string> codes, DateTime date, CancellationToken ct = default)
        {
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                var result = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var currencies = await ctx.Currencies.Select(c => new { c.Id, c.CurrencyCode }).ToListAsync(ct);
                // A null codes sequence yields an empty dictionary. Blank codes are skipped, and
                // codes differing only in case are handled once.
                foreach (var code in (codes?.Where(c => !string.IsNullOrWhiteSpace(c)) ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var cur = currencies.FirstOrDefault(c => string.Equals(c.CurrencyCode, code, StringComparison.OrdinalIgnoreCase));
                    // Codes with no matching currency are left out of the result rather than
                    // causing an error.
                    if (cur == null) continue;
                    var r = await ExchangeRateHelper.GetRateOnDateAsync(ctx, _exchange, cur.Id, cur.CurrencyCode, date, ct);
                    // Rates of zero or below are omitted. The dictionary ignores case, so callers
                    // can look codes up in any casing.
                    if (r > 0) result[code] = r;
                }
                return Result<Dictionary<string, decimal>>.Success(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetHistoricalRates hatası");
                // Unlike receipt creation, only the outer exception message is returned here.
                return Result<Dictionary<string, decimal>>.Failure("Hata: " + ex.Message);
            }
        }
    }
}
