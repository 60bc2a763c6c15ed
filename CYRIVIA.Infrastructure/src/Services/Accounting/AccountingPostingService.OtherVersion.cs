/*
 * Posts two kinds of document into the ledger. PostSalesInvoiceAsync builds a new ledger
 * transaction from a sales invoice, with one credit per revenue allocation, an optional VAT credit
 * and one receivables debit, all inside one database transaction that it commits at the end.
 * PostJournalVoucherAsync takes a ledger transaction that already exists, stamps its header and
 * lines, and saves it only when debit and credit totals are equal and not both zero. Each call
 * creates its own context from the factory. Both methods validate the accounting period before
 * building or saving anything, and both finish by recording sub-ledger activity.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Enums.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Posts sales/purchase/receipt/payment transactions into the accounting ledger.
///
/// Requirements before posting a document:
///  1. The party (customer/supplier) must already have a SubLedgerAccount.
///     Call ISubLedgerAccountService.EnsureSubLedgerAccountAsync first.
///  2. All revenue/expense lines must have a product or service that has a
///     ProductAccountMapping configured (IProductAccountMapper validates this
///     and throws before posting if any mapping is missing).
///  3. The AccountingPeriod for the document date must be Open.
///  4. The document must not already have an active posted transaction.
///
/// After every successful posting each affected SubLedgerAccount's
/// LastActivityAtUtc is updated so health dashboards stay current.
/// </summary>
public partial class AccountingPostingService : IAccountingPostingService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so calls share no
    /// change tracker.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _db;
    private readonly ILogger<AccountingPostingService> _logger;
    private readonly IAccountResolver _resolver;
    private readonly IProductAccountMapper _mapper;
    /// <summary>
    /// Returns the period for a document date; the period may be null, and then the fiscal year and
    /// period ids are stored as null.
    /// </summary>
    private readonly IAccountingPeriodGuard _periodGuard;
    private readonly ISubLedgerAccountService _subLedgerService;
    private readonly ILedgerTransactionReversalService _reversalService;
    private readonly ILedgerTransactionVoidService _voidService;
    private readonly IVatAccountEnsurer _vatAccountEnsurer;

    /// <summary>
    /// Only stores the injected collaborators; no work happens until a posting method is called.
    /// </summary>
    public AccountingPostingService(
        IDbContextFactory<CyriviaDbContext> db,
        ILogger<AccountingPostingService> logger,
        IAccountResolver resolver,
        IProductAccountMapper mapper,
        IAccountingPeriodGuard periodGuard,
        ISubLedgerAccountService subLedgerService,
        ILedgerTransactionReversalService reversalService,
        ILedgerTransactionVoidService voidService,
        IVatAccountEnsurer vatAccountEnsurer)
    {
        _db = db;
        _logger = logger;
        _resolver = resolver;
        _mapper = mapper;
        _periodGuard = periodGuard;
        _subLedgerService = subLedgerService;
        _reversalService = reversalService;
        _voidService = voidService;
        _vatAccountEnsurer = vatAccountEnsurer;
    }

    // ── Sales Invoice ────────────────────────────────────────────────
    // Posting Rule:
    //   DR  Accounts Receivable (Control)  SaleAmount + VAT + Other = Total
    //   CR  Sales Revenue                  SaleAmount
    //   CR  VAT Output Payable             VatAmount
    //
    // Requirements:
    //   - Customer must already have a SubLedgerAccount (auto-created if missing)
    //   - Every product/service line must have a ProductAccountMapping
    //     (validated by IProductAccountMapper — throws if any are missing)
    public async Task<AccountingPostingResult> PostSalesInvoiceAsync(int invoiceId, int userId, CancellationToken ct = default)
    {
        // The explicit transaction below covers everything up to the commit, including the
        // activity update in step 11, and the catch block rolls it back on any exception.
        await using CyriviaDbContext db = await _db.CreateDbContextAsync(ct);
        await using IDbContextTransaction dbTransaction =
            await db.Database.BeginTransactionAsync(ct);

        try
        {
            // ── 1. Load invoice with lines ──────────────────────────
            Domain.Entities.Sales.SalesInvoice? invoice = await db.SalesInvoices
                .Include(inv => inv.SalesInvoiceLines)
                .FirstOrDefaultAsync(inv => inv.SalesInvoiceId == invoiceId, ct);

            // A missing or deleted invoice gives a failed result rather than an exception, so
            // nothing is written.
            if (invoice is null)
                return AccountingPostingResult.Fail($"Sales invoice {invoiceId} not found.");

            if (invoice.IsDeleted)
                return AccountingPostingResult.Fail("Cannot post a deleted invoice.");

            // Idempotency — check if active transaction already exists
            bool alreadyPosted = await db.LedgerTransactions
                .AnyAsync(t => t.SourceModuleKey == SourceModuleKey.SalesInvoice
                            && t.SourceDocumentId == invoiceId
                            && !t.IsReversed
                            && !t.IsVoided
                            && !t.IsCancelled, ct);
            // Reversed, voided and cancelled postings do not count here, so an invoice whose
            // earlier posting was reversed can be posted again.
            if (alreadyPosted)
                return AccountingPostingResult.Fail("Invoice is already posted to the ledger.");

            // ── 2. Validate accounting period ───────────────────────
            string? invoiceDate = invoice.InvoiceDateBs ?? invoice.InvoiceDateAd;
            // The BS date is passed when present and the AD date otherwise, both as strings; the
            // returned period later fills FiscalYearId and AccountingPeriodId.
            AccountingPeriod? period = await _periodGuard.ValidateAndGetPeriodAsync(
                invoiceDate, userId, "SalesInvoice", ct);

            // ── 3. Compute totals from active lines ─────────────────
            IEnumerable<Domain.Entities.Sales.SalesInvoiceLine> invoiceLines =
                invoice.SalesInvoiceLines.Where(line => line.IsActive && !line.IsDeleted);

            // invoiceLines is a deferred filter over the loaded lines, so each Sum re-runs it. For
            // example, one line with SubTotal 1000, VatAmount 130, OtherAmount 0 and LineTotal
            // 1130 gives a receivables debit of 1130.
            decimal saleAmount = invoiceLines.Sum(line => line.SubTotal);
            decimal vatAmount = invoiceLines.Sum(line => line.VatAmount);
            decimal otherAmount = invoiceLines.Sum(line => line.OtherAmount);
            decimal totalAmount = invoiceLines.Sum(line => line.LineTotal);

            // Zero and negative totals are both rejected, so this path never posts a
            // credit-balance invoice.
            if (totalAmount <= 0)
                return AccountingPostingResult.Fail("Invoice total is zero. Nothing to post to the ledger.");

            // ── 4. Resolve Accounts Receivable for this customer ────
            var subLedgerResult = await _subLedgerService.EnsureSubLedgerAccountAsync(
                SubLedgerPartyType.Customer,
                invoice.PartyId,
                userId,
                ct);

            // Fails if the service reports failure or returns no account, because step 11 needs
            // the SubLedgerAccountId.
            if (!subLedgerResult.IsSuccess || subLedgerResult.Account is null)
                return AccountingPostingResult.Fail(subLedgerResult.ErrorMessage
                    ?? $"Could not get sub-ledger account for customer {invoice.PartyId}.");

            // The receivables account comes from the resolver by party id, not from the sub-ledger
            // result above.
            Domain.Entities.Accounting.ChartOfAccount arControlAccount =
                await _resolver.GetSalesReceivableAccountForPartyAsync(invoice.PartyId, ct);

            // ── 5. Resolve Sales Revenue accounts ───────────────────
            // Validate every line has a product mapping — throws SubLedgerAccountException if any missing
            await _mapper.ValidateAllProductsHaveMappingsAsync(
                invoiceLines
                    .Where(line => line.ProductId.HasValue)
                    .Select(line => line.ProductId!.Value),
                TransactionProcess.Sales,
                ct);

            // Reads each active line's SalesLedgerId straight from the database, keyed by line id,
            // using the same active and not-deleted filter as invoiceLines. It is handed to the
            // allocation call next to the lines themselves.
            Dictionary<int, int?> lineOverrides = await db.SalesInvoiceLines
                .Where(line => line.SalesInvoiceId == invoiceId && line.IsActive && !line.IsDeleted)
                .Select(line => new { line.SalesInvoiceLineId, line.SalesLedgerId })
                .ToDictionaryAsync(line => line.SalesInvoiceLineId, line => line.SalesLedgerId, ct);

            // Lines without a ProductId were skipped by the mapping validation just above but are
            // still passed here. Each allocation returned supplies an AccountId, an Amount and a
            // Label for one revenue credit line.
            var revenueAllocations = await _mapper.GetRevenueAccountAllocationsAsync(
                invoiceLines.ToDictionary(line => line.SalesInvoiceLineId, line => line),
                lineOverrides,
                TransactionProcess.Sales,
                ct);

            // ── 6. Resolve VAT Payable account ──────────────────────
            Domain.Entities.Accounting.ChartOfAccount? vatPayableAccount = null;
            // The VAT account is looked up only when there is VAT, so a zero-VAT invoice produces
            // no VAT line.
            if (vatAmount > 0)
                vatPayableAccount = await _resolver.GetActiveVatOutputAccountAsync(ct);

            // ── 7. Resolve transaction number ───────────────────────
            string? transactionNumber = invoice.InvoiceNumber
                ?? await _resolver.GetNextDocumentNumberAsync(nameof(SourceModuleKey.SalesInvoice), ct);

            // ── 8. Resolve party name ───────────────────────────────
            Domain.Entities.Parties.Party? party = await db.Parties
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.PartyId == invoice.PartyId, ct);

            // ── 9. Build ledger transaction and lines ───────────────
            var ledgerTransaction = new LedgerTransaction
            {
                TransactionDateAd = invoice.InvoiceDateAd,
                TransactionDateBs = invoice.InvoiceDateBs,
                TransactionNumber = transactionNumber,
                SourceModuleKey = SourceModuleKey.SalesInvoice,
                SourceDocumentId = invoiceId,
                SourceDocumentNumber = invoice.InvoiceNumber,
                UserTransactionProfileId = invoice.UserTransactionProfileId,
                ReferenceNumber = invoice.ReferenceNumber,
                Narration = invoice.Narration,
                CustomerId = invoice.PartyId,
                CustomerName = party?.FullName ?? string.Empty,
                CurrencyCode = "NPR",
                ExchangeRate = 1,
                FiscalYearId = period?.FiscalYearId,
                AccountingPeriodId = period?.AccountingPeriodId,
                CreatedByUserId = userId,
            };

            // Mirrors the lines attached to the transaction so the result can report how many were
            // created.
            var ledgerLines = new List<LedgerTransactionLine>();

            // Amounts are rounded to two places with midpoint away from zero, for example 12.345
            // becomes 12.35. Base amounts equal transaction amounts because the currency is fixed
            // to NPR at rate 1.
            foreach (var allocation in revenueAllocations)
            {
                LedgerTransactionLine revenueLine = new()
                {
                    ChartOfAccountId = allocation.AccountId,
                    DebitAmount = 0,
                    CreditAmount = Math.Round(allocation.Amount, 2, MidpointRounding.AwayFromZero),
                    BaseDebitAmount = 0,
                    BaseCreditAmount = Math.Round(allocation.Amount, 2, MidpointRounding.AwayFromZero),
                    ExchangeRate = 1,
                    LineTypeId = (int)LedgerLineType.Sale,
                    TaxTypeId = TaxCalculationType.Inclusive,
                    Narration = allocation.Label,
                };
                // Adding to the navigation collection is what makes the line get inserted with the
                // header in step 10.
                ledgerTransaction.LedgerTransactionLines.Add(revenueLine);
                ledgerLines.Add(revenueLine);
            }

            // If VAT is positive but the resolver returned no account, the VAT line is left out.
            if (vatAmount > 0 && vatPayableAccount is not null)
            {
                var vatLine = new LedgerTransactionLine
                {
                    ChartOfAccountId = vatPayableAccount.ChartOfAccountId,
                    DebitAmount = 0,
                    CreditAmount = Math.Round(vatAmount, 2, MidpointRounding.AwayFromZero),
                    BaseDebitAmount = 0,
                    BaseCreditAmount = Math.Round(vatAmount, 2, MidpointRounding.AwayFromZero),
                    ExchangeRate = 1,
                    LineTypeId = (int)LedgerLineType.Sale,
                    TaxTypeId = TaxCalculationType.Inclusive,
                    Narration = "VAT Output",
                };
                ledgerTransaction.LedgerTransactionLines.Add(vatLine);
                ledgerLines.Add(vatLine);
            }

            // The debit is the rounded sum of LineTotal, which includes OtherAmount. Unlike the
            // journal voucher path, this method does not compare debit and credit totals before
            // saving. When the party is not found, the narration ends with an empty name.
            var arLine = new LedgerTransactionLine
            {
                ChartOfAccountId = arControlAccount.ChartOfAccountId,
                DebitAmount = Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero),
                CreditAmount = 0,
                BaseDebitAmount = Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero),
                BaseCreditAmount = 0,
                ExchangeRate = 1,
                LineTypeId = (int)LedgerLineType.Sale,
                TaxTypeId = TaxCalculationType.Inclusive,
                Narration = $"Receivable — {party?.FullName}",
            };
            // The receivables line is added last, after the revenue and VAT credits.
            ledgerTransaction.LedgerTransactionLines.Add(arLine);
            ledgerLines.Add(arLine);

            // ── 10. Save ────────────────────────────────────────────
            db.LedgerTransactions.Add(ledgerTransaction);
            // Inserts the header and all its lines in one save, which fills in LedgerTransactionId
            // for the result.
            await db.SaveChangesAsync(ct);

            // ── 11. Update sub-ledger LastActivityAtUtc ─────────────
            await _subLedgerService.RecordActivityAsync(
                subLedgerResult.Account.SubLedgerAccountId, ct);

            // Committing only after the activity update means a failure there also rolls back the
            // posting.
            await dbTransaction.CommitAsync(ct);

            // For example, two revenue allocations plus VAT plus receivables give a line count of
            // 4.
            return AccountingPostingResult.Ok(
                ledgerTransaction.LedgerTransactionId,
                transactionNumber ?? string.Empty,
                ledgerLines.Count);
        }
        catch (Exception exception)
        {
            // Rollback runs before logging. Any exception, including cancellation, ends as a
            // failed result carrying the exception message instead of propagating.
            await dbTransaction.RollbackAsync(ct);
            _logger.LogError(
                exception,
                "Sales invoice posting failed for invoice {InvoiceId}.",
                invoiceId);
            return AccountingPostingResult.Fail(
                $"Posting failed: {exception.Message}");
        }
    }

    // ── Journal Voucher ──────────────────────────────────────────────
    // Posting Rule:
    //   Lines posted exactly as entered by the user
    //   Each line can optionally reference a SubLedgerAccount (Customer/Supplier)
    //   or Product — either is fine, the sub-ledger is enrichment not a requirement
    //   for journal vouchers (unlike sales/purchase which require the party link)
    public async Task<AccountingPostingResult> PostJournalVoucherAsync(int ledgerTransactionId, int userId, CancellationToken ct = default)
    {
        // No database transaction is opened on this path, so the save in step 6 and the activity
        // updates in step 7 are committed separately.
        await using CyriviaDbContext db = await _db.CreateDbContextAsync(ct);

        try
        {
            // ── 1. Load ledger transaction with lines ───────────────
            LedgerTransaction? ledgerTransaction = await db.LedgerTransactions
                .Include(transaction => transaction.LedgerTransactionLines)
                .FirstOrDefaultAsync(
                    transaction => transaction.LedgerTransactionId == ledgerTransactionId, ct);

            // A missing or deleted transaction returns a failure before the period check or any
            // change.
            if (ledgerTransaction is null)
                return AccountingPostingResult.Fail($"Ledger transaction {ledgerTransactionId} not found.");

            // Deleted transactions are refused even though the row still loads.
            if (ledgerTransaction.IsDeleted)
                return AccountingPostingResult.Fail("Cannot post a deleted ledger transaction.");

            // ── 2. Validate accounting period ───────────────────────
            string? transactionDate = ledgerTransaction.TransactionDateBs
                ?? ledgerTransaction.TransactionDateAd.ToString("yyyy-MM-dd");

            // When there is no BS date, the AD date is formatted as yyyy-MM-dd before it is passed
            // to the guard.
            AccountingPeriod? period = await _periodGuard.ValidateAndGetPeriodAsync(
                transactionDate, userId, "Journal Voucher", ct);

            // ── 3. Resolve document number ──────────────────────────
            string? transactionNumber = ledgerTransaction.TransactionNumber
                ?? await _resolver.GetNextDocumentNumberAsync(
                    nameof(SourceModuleKey.Journal), ct);

            // ── 4. Assign header fields ─────────────────────────────
            ledgerTransaction.TransactionNumber = transactionNumber;
            // The module key is set to Journal whatever it was before, and the period ids are
            // overwritten, possibly with null.
            ledgerTransaction.SourceModuleKey = SourceModuleKey.Journal;
            // A null period clears FiscalYearId rather than keeping an earlier value.
            ledgerTransaction.FiscalYearId = period?.FiscalYearId;
            // Same rule as the line above, applied to AccountingPeriodId.
            ledgerTransaction.AccountingPeriodId = period?.AccountingPeriodId;

            // The totals add up the amounts exactly as entered, without rounding, so the equality
            // check below is exact.
            decimal totalDebit = 0;
            decimal totalCredit = 0;

            // ── 5. Stamp each line with base amounts and owner ──────
            foreach (LedgerTransactionLine line in ledgerTransaction.LedgerTransactionLines)
            {
                // Base amounts are copied one to one from the entered amounts, with no currency
                // conversion.
                line.BaseDebitAmount = line.DebitAmount;
                line.BaseCreditAmount = line.CreditAmount;

                // Prefer CompanyId on the line; fall back to header
                line.CompanyId = line.CompanyId > 0
                    ? line.CompanyId
                    : ledgerTransaction.CompanyId;

                // Lines are accumulated after stamping; the stamped values only reach the database
                // if both checks below pass.
                totalDebit += line.DebitAmount;
                totalCredit += line.CreditAmount;
            }

            // Posting is refused when both totals are zero or less, or when the debit total
            // differs from the credit total.
            if (totalDebit <= 0 && totalCredit <= 0)
                return AccountingPostingResult.Fail("Journal voucher has no debit or credit amounts.");

            // Exact decimal comparison: debit 100.00 against credit 99.995 fails. On either
            // failure the tracked edits are discarded when the context is disposed.
            if (totalDebit != totalCredit)
                return AccountingPostingResult.Fail("Journal voucher debit and credit totals do not match.");

            // ── 6. Save ─────────────────────────────────────────────
            db.LedgerTransactions.Update(ledgerTransaction);
            // Update marks the header and every attached line as modified, so all stamped fields
            // are written.
            await db.SaveChangesAsync(ct);

            // ── 7. Update sub-ledger accounts on this voucher ───────
            // Any lines that reference a SubLedgerAccount (customer/supplier
            // that was part of this journal entry) get their activity timestamp updated
            IEnumerable<int> subLedgerIds = ledgerTransaction.LedgerTransactionLines
                .Where(line => line.SubLedgerAccountId.HasValue)
                .Select(line => line.SubLedgerAccountId!.Value)
                .Distinct();

            // Distinct ensures each referenced sub-ledger account is recorded once. An exception
            // here is caught and reported as a failure, but the voucher saved in step 6 stays
            // saved.
            foreach (int subLedgerId in subLedgerIds)
                await _subLedgerService.RecordActivityAsync(subLedgerId, ct);

            // The count covers every line on the transaction, not only those that reference a
            // sub-ledger account.
            return AccountingPostingResult.Ok(
                ledgerTransaction.LedgerTransactionId,
                transactionNumber ?? string.Empty,
                ledgerTransaction.LedgerTransactionLines.Count);
        }
        catch (Exception exception)
        {
            // No rollback is possible here; the error is logged with the transaction id.
            _logger.LogError(
                exception,
                "Journal voucher posting failed for ledger transaction {LedgerTransactionId}.",
                ledgerTransactionId);
            // The caller receives the exception message inside a failed result, never the
            // exception itself.
            return AccountingPostingResult.Fail(
                $"Posting failed: {exception.Message}");
        }
    }
}
