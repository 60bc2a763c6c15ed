/*
 * Opens the source document behind an account statement line in the matching editor or detail
 * screen. When the line has a positive source document id, its document type code picks a database
 * table. The method confirms the row still exists and asks the main view model to navigate there.
 * An ACCOUNTING line with no usable id falls back to a ledger transaction with the same voucher
 * number. The result is true only when navigation was started.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public abstract partial class AccountStatementViewModel : PageViewModel
{
    private async Task<bool> OpenStatementLineAsync(StatementLineItem line) {
        var docType = line.DocumentType;
        var sid = line.SourceDocumentId;
        var main = _serviceProvider.GetRequiredService<MainViewModel>();
        // Zero or negative ids count as missing, so such lines skip the switch and can only use
        // the voucher-number lookup below.
        if (sid.HasValue && sid.Value > 0) {
            var id = sid.Value;
            // One short-lived context serves the existence check and is disposed when the method
            // returns.
            await using var editCtx = await _contextFactory.CreateDbContextAsync();
            switch (docType) {
                case "PAYMENT_RECEIPT" or "RECEIPT" or "PAYMENT": {
                    var exists = await editCtx.PaymentReceipts.AsNoTracking().AnyAsync(r => r.Id == id);
                    // Returning false here stops navigation to a document that has since been
                    // deleted.
                    if (!exists)
                        return false;
                    await main.NavigateToEditPaymentReceiptForm(id);
                    return true;
                }
                case "EXPENSE_VOUCHER" or "EXPENSE": {
                    var exists = await editCtx.ExpenseVouchers.AsNoTracking().AnyAsync(v => v.Id == id);
                    if (!exists)
                        return false;
                    await main.NavigateToEditExpenseVoucherForm(id);
                    return true;
                }
                // All three check states open the same check screen by id.
                case "CHECK" or "CHECK_CANCELLED" or "CHECK_RETURNED": {
                    var exists = await editCtx.Checks.AsNoTracking().AnyAsync(c => c.Id == id);
                    if (!exists)
                        return false;
                    await main.NavigateToChecksForCheck(id);
                    return true;
                }
                case "ACCOUNTING": {
                    var exists = await editCtx.LedgerTransactions.AsNoTracking().AnyAsync(t => t.Id == id);
                    if (!exists)
                        return false;
                    await main.NavigateToEditLedgerTransaction(id);
                    return true;
                }
                case "SALES_INVOICE": {
                    var exists = await editCtx.SalesInvoices.AsNoTracking().AnyAsync(i => i.Id == id);
                    if (!exists)
                        return false;
                    await main.NavigateToSalesInvoiceDetail(id);
                    return true;
                }
                case "PURCHASE_INVOICE" or "EINVOICE_PURCHASE": {
                    var exists = await editCtx.PurchaseInvoices.AsNoTracking().AnyAsync(i => i.Id == id);
                    if (!exists)
                        return false;
                    await main.NavigateToPurchaseInvoiceDetail(id);
                    return true;
                }
                // An unknown type with a valid id ends here and never reaches the voucher-number
                // fallback.
                default:
                    return false;
            }
        }

        if (docType == "ACCOUNTING" && !string.IsNullOrWhiteSpace(line.DocumentNumber)) {
            // Trimming lets a number with stray spaces still match the stored voucher number.
            var num = line.DocumentNumber.Trim();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var vid = await ctx.LedgerTransactions.AsNoTracking()
                .Where(t => t.VoucherNumber == num)
                .Select(t => (int?)t.Id)
                .FirstOrDefaultAsync();
            if (vid.HasValue) {
                await main.NavigateToEditLedgerTransaction(vid.Value);
                return true;
            }
        }

        return false;
    }
}
