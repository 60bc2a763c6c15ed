/*
 * Integration tests for finance, accounting, system administration, demo data and attendance. Most
 * tests start from an empty PostgreSQL database and seed reference data through SeedAsync. They
 * then call the real services through the Posting, Receipts and Expenses helpers. Each check reads
 * the results back through a new context, so it sees what was saved rather than what was tracked
 * in memory. Vouchers are found by their SourceModule string, so every test depends on the exact
 * module names the services write. The attendance tests at the end need no database: they feed
 * clock punches straight into the calculator.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.HR;
using PaymentMethod = CYRIVIA.Domain.Entities.Finance.PaymentMethod;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Pdks.Entities;
using CYRIVIA.Infrastructure.Pdks.Services;
using CYRIVIA.Infrastructure.Services.Accounting;
using CYRIVIA.Infrastructure.Services.Admin;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRIVIA.Tests.Finance;

/// <summary>Finance, accounting, system administration and attendance jobs on PostgreSQL.</summary>
public class FinanceTests
{
    // As App.xaml.cs does at start: local times are written to "timestamp without time zone".
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void NpgsqlTimestamps() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    // The desktop registers these itself (App.ConfigureServices); built here the same way from the container.
    private static IAccountingPostingService Posting(TestDatabase db) => ActivatorUtilities.CreateInstance<AccountingPostingService>(db.Services);
    /// <summary>
    /// The explicitly passed posting instance satisfies the receipt service's posting dependency;
    /// the container supplies every other constructor parameter.
    /// </summary>
    private static IPaymentReceiptService Receipts(TestDatabase db) => ActivatorUtilities.CreateInstance<PaymentReceiptService>(db.Services, Posting(db));
    private static IExpenseVoucherService Expenses(TestDatabase db) => ActivatorUtilities.CreateInstance<ExpenseVoucherService>(db.Services, Posting(db));

    /// <summary>
    /// Generated ids of the seeded rows, so tests never hard-code keys that the database assigns.
    /// </summary>
    private sealed record Refs(int CurrencyId, int CustomerId, int CashId, int BankId, int TaxId, int ProductId, int UnitId);

    /// <summary>
    /// Saves in three rounds because each round needs the Ids generated by the round before. The
    /// partner and cash and bank accounts need the currency Id, and the product needs the unit,
    /// category and brand Ids.
    /// </summary>
    private static async Task<Refs> SeedAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var cur = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var unit = new Unit { UnitCode = "KG", UnitName = "Kilogram" };
        ctx.AddRange(cur, unit);
        await ctx.SaveChangesAsync();
        var customer = new BusinessPartner { PartnerCode = "120.001", CompanyName = "Deneme Gıda", PartnerType = BusinessPartnerType.Customer, CurrencyId = cur.Id };
        // The tax's sales and purchase account codes ("391", "191") are the accounts the tests
        // later expect to receive tax amounts on invoices and expenses.
        var tax = new Tax { TaxCode = "KDV-20", TaxName = "KDV %20", Rate = 20, SalesTaxAccountCode = "391", PurchaseTaxAccountCode = "191" };
        var category = new ProductCategory { CategoryCode = "GIDA", CategoryName = "Gıda" };
        var brand = new Brand { BrandCode = "B1", BrandName = "Marka" };
        // Cash register and bank account start with no balance, so every later balance check
        // equals the net movement alone.
        var cash = new CashRegister { Code = "100.01", Name = "Merkez Kasa", CurrencyId = cur.Id };
        var bank = new BankAccount { Code = "102.01", Name = "Banka TL", CurrencyId = cur.Id };
        ctx.AddRange(customer, tax, category, brand, cash, bank);
        await ctx.SaveChangesAsync();
        var product = new Product { ProductCode = "P1", ProductName = "Yufka", CategoryId = category.Id, BrandId = brand.Id, BaseUnitId = unit.Id, CurrencyId = cur.Id, ProductType = "Mamul" };
        ctx.Add(product);
        await ctx.SaveChangesAsync();
        return new Refs(cur.Id, customer.Id, cash.Id, bank.Id, tax.Id, product.Id, unit.Id);
    }

    /// <summary>
    /// Loads all ledger transactions whose SourceModule equals the given string, with their lines
    /// and each line's account, so assertions can sum amounts by account code. A fresh context is
    /// used so vouchers committed by other services are read from the database.
    /// </summary>
    private static async Task<List<LedgerTransaction>> VouchersAsync(TestDatabase db, string module)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        return await ctx.LedgerTransactions.Include(t => t.Lines).ThenInclude(l => l.Account)
            .Where(t => t.SourceModule == module).ToListAsync();
    }

    [Fact]
    public async Task MultiLineReceipt_UpdatesCustomerBalance_CashBank_AndPostsVoucher()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);

        // Two payment lines are posted in one receipt: 300 to the cash register and 700 by bank
        // transfer, 1000 in total.
        var res = await Receipts(db).CreateMultiLineReceiptAsync(new MultiLineReceiptRequest
        {
            ReceiptType = PaymentReceiptType.Collection,
            CustomerId = r.CustomerId,
            CurrencyId = r.CurrencyId,
            Lines =
            {
                new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.Kasa, Amount = 300m, CashRegisterId = r.CashId },
                new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.BankaTransferi, Amount = 700m, BankAccountId = r.BankId },
            }
        }, userId: 1);

        Assert.True(res.IsSuccess, res.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        var balance = await ctx.CurrentAccountBalances.SingleAsync(b => b.CustomerId == r.CustomerId);
        // The collection moves the customer's current account balance from zero to minus the
        // receipt total: -(300 + 700) = -1000.
        Assert.Equal(-1000m, balance.Balance);
        Assert.Equal(300m, (await ctx.CashRegisters.FindAsync(r.CashId))!.CurrentBalance);
        Assert.Equal(700m, (await ctx.BankAccounts.FindAsync(r.BankId))!.CurrentBalance);
        var receipt = await ctx.PaymentReceipts.SingleAsync();
        Assert.Equal(PaymentReceiptStatus.Confirmed, receipt.Status);

        // Exactly one voucher must carry this module name, and the receipt stores its Id in
        // LedgerTransactionId.
        var voucher = Assert.Single(await VouchersAsync(db, "Finans-Tahsilat"));
        Assert.Equal(receipt.LedgerTransactionId, voucher.Id);
        Assert.Equal(1000m, voucher.TotalDebit);
        Assert.Equal(voucher.TotalDebit, voucher.TotalCredit);
        // "120.001" is the seeded customer's PartnerCode, so the whole 1000 must be credited to
        // the customer account.
        Assert.Equal(1000m, voucher.Lines.Where(l => l.Account!.AccountCode == "120.001").Sum(l => l.CreditAmount));
    }

    [Fact]
    public async Task ExpenseVoucher_ConfirmedFromCash_PaysOutAndPostsBalancedVoucher()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var svc = Expenses(db);

        // Two expense lines at 20% tax: net 100 + 50 = 150, tax 20 + 10 = 30, grand total 180.
        var created = await svc.CreateExpenseVoucherAsync(new CreateExpenseVoucherDto
        {
            PaymentType = ExpensePaymentType.Cash,
            CashRegisterId = r.CashId,
            CurrencyId = r.CurrencyId,
            Lines =
            {
                new CreateExpenseVoucherLineDto { ExpenseAccountCode = "770", ExpenseAccountName = "Genel Yönetim", Amount = 100m, TaxRate = 20, TaxId = r.TaxId },
                new CreateExpenseVoucherLineDto { ExpenseAccountCode = "760", ExpenseAccountName = "Pazarlama", Amount = 50m, TaxRate = 20, TaxId = r.TaxId },
            }
        }, userId: 1);
        Assert.True(created.IsSuccess, created.ErrorMessage);
        // Creating returns the new voucher's Id in Data. Only confirmation pays it out and posts
        // it, so the balance checks below depend on this call.
        var confirmed = await svc.ConfirmExpenseVoucherAsync(created.Data, userId: 1);
        Assert.True(confirmed.IsSuccess, confirmed.ErrorMessage);

        await using var ctx = await db.Factory.CreateDbContextAsync();
        var ev = await ctx.ExpenseVouchers.SingleAsync();
        Assert.Equal(180m, ev.GrandTotal);
        Assert.True(ev.IsAccounted);
        // The cash register starts at zero and pays out 180, so its balance goes negative; nothing
        // here stops cash from going below zero.
        Assert.Equal(-180m, (await ctx.CashRegisters.FindAsync(r.CashId))!.CurrentBalance);
        var voucher = Assert.Single(await VouchersAsync(db, "Gider-Fişi"));
        Assert.Equal(180m, voucher.TotalDebit);
        Assert.Equal(180m, voucher.TotalCredit);
        // The 30 of input tax is debited to "191", the purchase tax account code set on the seeded
        // tax.
        Assert.Equal(30m, voucher.Lines.Where(l => l.Account!.AccountCode == "191").Sum(l => l.DebitAmount));
    }

    [Fact]
    public async Task PostingSalesInvoice_MakesBalancedJournalEntry()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        int invoiceId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The header totals are filled in by hand and must agree with the detail lines:
            // subtotal 1000 + 500 = 1500, tax 200 + 100 = 300, total 1800.
            var inv = new SalesInvoice
            {
                InvoiceNumber = "SF-1", InvoiceDate = new DateTime(2026, 3, 10), CustomerId = r.CustomerId, CurrencyId = r.CurrencyId,
                Status = InvoiceStatus.Approved, Subtotal = 1500m, TaxAmount = 300m, TotalAmount = 1800m,
            };
            inv.Details.Add(new SalesInvoiceDetail { LineNumber = 1, ProductId = r.ProductId, UnitId = r.UnitId, Quantity = 10, UnitPrice = 100, TaxId = r.TaxId, TaxRate = 20, TaxAmount = 200m, LineTotal = 1000m });
            inv.Details.Add(new SalesInvoiceDetail { LineNumber = 2, ProductId = r.ProductId, UnitId = r.UnitId, Quantity = 5, UnitPrice = 100, TaxId = r.TaxId, TaxRate = 20, TaxAmount = 100m, LineTotal = 500m });
            ctx.SalesInvoices.Add(inv);
            await ctx.SaveChangesAsync();
            invoiceId = inv.Id;
        }

        // Posting starts from the invoice Id alone; the service reads the invoice and its lines
        // from the database itself.
        var result = await Posting(db).PostSalesInvoiceAsync(invoiceId, 1);

        Assert.True(result.Success, result.Error);
        var voucher = Assert.Single(await VouchersAsync(db, "Satış-Fatura"));
        Assert.Equal(1800m, voucher.TotalDebit);
        Assert.Equal(1800m, voucher.TotalCredit);
        // Local helper that sums credit amounts per account code on the loaded voucher.
        decimal Credit(string code) => voucher.Lines.Where(l => l.Account!.AccountCode == code).Sum(l => l.CreditAmount);
        // The customer account is debited the gross 1800. The "600" account is credited the net
        // 1500 and the "391" sales tax account the 300 tax, so debit and credit balance.
        Assert.Equal(1800m, voucher.Lines.Where(l => l.Account!.AccountCode == "120.001").Sum(l => l.DebitAmount));
        Assert.Equal(1500m, Credit("600"));
        Assert.Equal(300m, Credit("391"));
        await using var check = await db.Factory.CreateDbContextAsync();
        // A separate context confirms that the IsAccounted flag was saved, not just set on a
        // tracked entity.
        Assert.True((await check.SalesInvoices.FindAsync(invoiceId))!.IsAccounted);

        // A second call posts nothing new.
        Assert.True((await Posting(db).PostSalesInvoiceAsync(invoiceId, 1)).Success);
        // Still one voucher: the IsAccounted flag stops a second posting.
        Assert.Single(await VouchersAsync(db, "Satış-Fatura"));
    }

    [Fact]
    public async Task BulkPosting_ThenPeriodEndVatOffset_ClosesThePeriod()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var posting = Posting(db);
        // Local helper that saves an approved invoice with no detail lines and 20% tax on the
        // header. For 1000 net it stores tax 200 and total 1200.
        async Task<int> InvoiceAsync(string no, decimal net)
        {
            await using var ctx = await db.Factory.CreateDbContextAsync();
            var inv = new SalesInvoice { InvoiceNumber = no, InvoiceDate = new DateTime(2026, 3, 12), CustomerId = r.CustomerId, CurrencyId = r.CurrencyId,
                Status = InvoiceStatus.Approved, Subtotal = net, TaxAmount = net * 0.2m, TotalAmount = net * 1.2m };
            ctx.SalesInvoices.Add(inv);
            await ctx.SaveChangesAsync();
            return inv.Id;
        }
        await InvoiceAsync("SF-10", 1000m);
        await InvoiceAsync("SF-11", 500m);

        // Preview mode only counts the work: it reports the two pending invoices in its messages
        // and writes no voucher.
        var preview = await posting.MuhasebelestirAsync(2026, 3, preview: true, userId: 1);
        Assert.True(preview.Success, preview.Error);
        Assert.Equal(0, preview.VoucherCount);
        Assert.Contains(preview.Messages, m => m.Contains("2 satış faturası"));
        var run = await posting.MuhasebelestirAsync(2026, 3, preview: false, userId: 1);
        // The real run posts both invoices: gross 1200 + 600 = 1800 in debits, with the books
        // balanced.
        Assert.Equal((2, 1800m, true), (run.InvoiceCount, run.TotalDebit, run.Balanced));
        // A third run finds nothing left to post, because both invoices are now accounted.
        Assert.Equal(0, (await posting.MuhasebelestirAsync(2026, 3, preview: false, userId: 1)).VoucherCount);

        // Previewing the period end reports one offset and that the period would close, but it
        // writes nothing, as the empty check below shows.
        var endPreview = await posting.DonemSonuMahsupAsync(2026, 3, preview: true, closePeriod: true, userId: 1);
        Assert.Equal((true, 1, true), (endPreview.Success, endPreview.MahsupCount, endPreview.PeriodClosed));
        Assert.Empty(await VouchersAsync(db, "KDV-Mahsup"));

        var end = await posting.DonemSonuMahsupAsync(2026, 3, preview: false, closePeriod: true, userId: 1);
        Assert.True(end.Success, end.Error);
        var offset = Assert.Single(await VouchersAsync(db, "KDV-Mahsup"));
        // The offset clears the 300 collected on the "391" sales tax account (200 + 100 from the
        // two invoices) against account "360". With no purchase tax this month, the whole amount
        // moves across.
        Assert.Equal(300m, offset.Lines.Single(l => l.Account!.AccountCode == "391").DebitAmount);
        Assert.Equal(300m, offset.Lines.Single(l => l.Account!.AccountCode == "360").CreditAmount);

        // After the period is closed, a new invoice dated inside it is refused, with an error
        // containing "kapalı".
        var late = await posting.PostSalesInvoiceAsync(await InvoiceAsync("SF-12", 100m), 1);
        Assert.False(late.Success);
        Assert.Contains("kapalı", late.Error);
    }

    [Fact]
    public async Task YearEndClose_InDecember_ClosesIncomePostedInEarlierMonths()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var posting = Posting(db);
        int invoiceId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var inv = new SalesInvoice { InvoiceNumber = "SF-20", InvoiceDate = new DateTime(2026, 3, 12), CustomerId = r.CustomerId, CurrencyId = r.CurrencyId,
                Status = InvoiceStatus.Approved, Subtotal = 1500m, TaxAmount = 300m, TotalAmount = 1800m };
            ctx.SalesInvoices.Add(inv);
            await ctx.SaveChangesAsync();
            invoiceId = inv.Id;
        }
        // The invoice is posted in an earlier month, so the closing run below must pick up income
        // from outside its own month.
        Assert.True((await posting.PostSalesInvoiceAsync(invoiceId, 1)).Success);

        // Month 12 with closePeriod also triggers the year-end closing voucher, besides the VAT
        // offset.
        var end = await posting.DonemSonuMahsupAsync(2026, 12, preview: false, closePeriod: true, userId: 1);

        Assert.True(end.Success, end.Error);
        var close = Assert.Single(await VouchersAsync(db, "Kapanış-Sonuç"));
        // The closing voucher debits the net revenue of 1500 out of "600" and credits the same
        // amount to "690".
        Assert.Equal(1500m, close.Lines.Single(l => l.Account!.AccountCode == "600").DebitAmount);
        Assert.Equal(1500m, close.Lines.Single(l => l.Account!.AccountCode == "690").CreditAmount);
    }

    [Fact]
    public async Task ChequeEvents_PostPortfolioThenCollectionVouchers()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var posting = Posting(db);
        int checkId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // The cheque starts as received; the first posting call books its entry into the
            // portfolio.
            var chk = new Check { CheckNumber = "CK-1", CheckType = CheckType.CHECK, Direction = CheckDirection.RECEIVED, Status = CheckStatus.Alindi,
                Amount = 2500m, DueDate = new DateTime(2026, 5, 30), IssueDate = new DateTime(2026, 3, 1), EntryDate = new DateTime(2026, 3, 2), CustomerId = r.CustomerId };
            ctx.Checks.Add(chk);
            await ctx.SaveChangesAsync();
            checkId = chk.Id;
        }
        // PostCheckEventAsync posts according to the cheque's current Status, so the same call is
        // made again after the status changes.
        Assert.True((await posting.PostCheckEventAsync(checkId, 1)).Success);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var chk = await ctx.Checks.FindAsync(checkId);
            // Changing the status and setting the send date is what makes the second call post a
            // different event.
            chk!.Status = CheckStatus.TahsileVerildi;
            chk.SentToCollectionDate = new DateTime(2026, 3, 20);
            await ctx.SaveChangesAsync();
        }
        Assert.True((await posting.PostCheckEventAsync(checkId, 1)).Success);

        await using var check = await db.Factory.CreateDbContextAsync();
        // Module names share the "Finans-Çek-" prefix and differ by event. The vouchers are
        // filtered by this cheque's Id and ordered by Id, so the entry voucher comes first.
        var vouchers = await check.LedgerTransactions.Include(t => t.Lines).ThenInclude(l => l.Account)
            .Where(t => t.SourceModule!.StartsWith("Finans-Çek-") && t.SourceDocumentId == checkId).OrderBy(t => t.Id).ToListAsync();
        Assert.Equal(2, vouchers.Count);
        var (entry, sent) = (vouchers[0], vouchers[1]);
        // Entry: the full 2500 is debited to "101-01" and credited to the customer's "120.001"
        // account.
        Assert.Equal(2500m, entry.Lines.Single(l => l.Account!.AccountCode == "101-01").DebitAmount);
        Assert.Equal(2500m, entry.Lines.Single(l => l.Account!.AccountCode == "120.001").CreditAmount);
        // Sending to collection moves the same 2500 from "101-01" to "101-02": debit the new
        // account, credit the old one.
        Assert.Equal(2500m, sent.Lines.Single(l => l.Account!.AccountCode == "101-02").DebitAmount);
        Assert.Equal(2500m, sent.Lines.Single(l => l.Account!.AccountCode == "101-01").CreditAmount);
    }

    [Fact]
    public async Task PostingErrors_ClosedPeriod_MissingDocuments_AndReversal()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var posting = Posting(db);

        // Missing documents come back as failures with fixed error strings, not exceptions; the
        // exact text is asserted.
        Assert.Equal("Fatura bulunamadı.", (await posting.PostSalesInvoiceAsync(999, 1)).Error);
        Assert.Equal("Gider fişi bulunamadı.", (await posting.PostExpenseVoucherAsync(999, 1)).Error);

        int invoiceId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // A closed period record covering the invoice date blocks posting, even though nothing
            // has been posted yet.
            ctx.AccountingPeriods.Add(new AccountingPeriod { Code = "2026-04", Name = "2026/04", Year = 2026, Month = 4,
                StartDate = new DateTime(2026, 4, 1), EndDate = new DateTime(2026, 4, 30), Status = AccountingPeriodStatus.Closed });
            var inv = new SalesInvoice { InvoiceNumber = "SF-2", InvoiceDate = new DateTime(2026, 4, 5), CustomerId = r.CustomerId, CurrencyId = r.CurrencyId,
                Status = InvoiceStatus.Approved, Subtotal = 100m, TaxAmount = 20m, TotalAmount = 120m };
            ctx.SalesInvoices.Add(inv);
            await ctx.SaveChangesAsync();
            invoiceId = inv.Id;
        }
        var closed = await posting.PostSalesInvoiceAsync(invoiceId, 1);
        Assert.False(closed.Success);
        Assert.Contains("kapalı", closed.Error);
        // The refused posting leaves no partial voucher behind.
        Assert.Empty(await VouchersAsync(db, "Satış-Fatura"));

        // A posted voucher is reversed by a mirrored storno voucher, once.
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Reopening the period record makes the same invoice postable, which isolates the
            // closed status as the reason for the earlier refusal.
            var p = await ctx.AccountingPeriods.SingleAsync();
            p.Status = AccountingPeriodStatus.Open;
            await ctx.SaveChangesAsync();
        }
        Assert.True((await posting.PostSalesInvoiceAsync(invoiceId, 1)).Success);
        Assert.True((await posting.ReverseVoucherAsync("Satış-Fatura", invoiceId, 1)).Success);
        // A second reversal of the same voucher still reports success, but it creates no second
        // storno voucher.
        Assert.True((await posting.ReverseVoucherAsync("Satış-Fatura", invoiceId, 1)).Success);
        var storno = Assert.Single(await VouchersAsync(db, "Satış-Fatura-İptal"));
        // The storno mirrors the original: the 120 gross that was debited to the customer is now
        // credited.
        Assert.Equal(120m, storno.Lines.Where(l => l.Account!.AccountCode == "120.001").Sum(l => l.CreditAmount));
    }

    [Fact]
    public async Task ReceiptAndExpenseErrors_AreRefused()
    {
        await using var db = await TestDatabase.CreateAsync();
        var r = await SeedAsync(db);
        var receipts = Receipts(db);
        var expenses = Expenses(db);

        // A receipt without a customer is refused.
        var noCustomer = await receipts.CreateMultiLineReceiptAsync(new MultiLineReceiptRequest
        { ReceiptType = PaymentReceiptType.Collection, Lines = { new MultiLineReceiptLineDto { Amount = 5m } } }, 1);
        Assert.False(noCustomer.IsSuccess);
        // A receipt whose only line has a zero amount is refused, just like one with no lines.
        var noLines = await receipts.CreateMultiLineReceiptAsync(new MultiLineReceiptRequest
        { ReceiptType = PaymentReceiptType.Collection, CustomerId = r.CustomerId, Lines = { new MultiLineReceiptLineDto { Amount = 0m } } }, 1);
        Assert.False(noLines.IsSuccess);
        // Confirming an Id that does not exist fails instead of throwing.
        Assert.False((await receipts.ConfirmReceiptAsync(12345, 1)).IsSuccess);

        // AutoConfirm = false keeps the receipt as a draft, so its lifecycle can be stepped
        // through by hand.
        var draft = await receipts.CreateMultiLineReceiptAsync(new MultiLineReceiptRequest
        {
            ReceiptType = PaymentReceiptType.Collection, CustomerId = r.CustomerId, CurrencyId = r.CurrencyId, AutoConfirm = false,
            Lines = { new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.Kasa, Amount = 40m, CashRegisterId = r.CashId } }
        }, 1);
        Assert.True(draft.IsSuccess, draft.ErrorMessage);
        // Cancelling is refused while the receipt is only a draft.
        Assert.False((await receipts.CancelReceiptAsync(draft.Data, 1)).IsSuccess);   // only confirmed receipts
        Assert.True((await receipts.ConfirmReceiptAsync(draft.Data, 1)).IsSuccess);
        // Confirming twice is refused: the second call finds a status that is no longer draft.
        Assert.False((await receipts.ConfirmReceiptAsync(draft.Data, 1)).IsSuccess);  // only drafts
        Assert.True((await receipts.CancelReceiptAsync(draft.Data, 1)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Cancelling the confirmed receipt undoes both effects. Cash goes 0 → 40 → 0, and the
            // customer balance row, created on confirmation, returns to 0.
            Assert.Equal(0m, (await ctx.CashRegisters.FindAsync(r.CashId))!.CurrentBalance);
            Assert.Equal(0m, (await ctx.CurrentAccountBalances.SingleAsync(b => b.CustomerId == r.CustomerId)).Balance);
        }

        var emptyExpense = await expenses.CreateExpenseVoucherAsync(new CreateExpenseVoucherDto
        { PaymentType = ExpensePaymentType.Cash, Lines = { new CreateExpenseVoucherLineDto { ExpenseAccountCode = "", Amount = 10m } } }, 1);
        Assert.False(emptyExpense.IsSuccess);
        Assert.False((await expenses.ConfirmExpenseVoucherAsync(4242, 1)).IsSuccess);
    }

    /// <summary>
    /// Fixed user identity for the operation log, so the saved username and user Id can be
    /// asserted.
    /// </summary>
    private sealed class TestUser : ICurrentUserProvider
    {
        public int? UserId => 7;
        public string? Username => "muhasebe1";
        public string? Source => "TEST";
    }

    [Fact]
    public async Task OperationLog_SettingsStore_AndClientMachine_RecordEntries()
    {
        await using var db = await TestDatabase.CreateAsync();
        // Baslat sets the static IslemGunlugu.Aktif instance that the next line uses, so the order
        // of these two calls matters.
        IslemGunlugu.Baslat(new TestUser(), db.Factory);

        await IslemGunlugu.Aktif!.TryKaydetAsync("Sistem", "Login", "Users", 7, "Giriş yapıldı", "U-7");
        var store = db.Services.GetRequiredService<ISistemAyarDeposu>();
        // Each successful write adds its own audit entry. The second write of the same key updates
        // the same row, so two audit entries are written but only one setting row.
        Assert.True(await store.YazAsync("AUDIT.RETENTION_DAYS", "365", new SistemAyarYazimBilgisi("Saklama süresi değişti", Grup: "Audit")));
        Assert.True(await store.YazAsync("AUDIT.RETENTION_DAYS", "400", new SistemAyarYazimBilgisi("Saklama süresi değişti")));
        // After the cache is emptied, Onbellekten reads only the cache and returns null. OkuAsync
        // then loads "400" from the database and fills the cache again.
        store.OnbellegiBosalt();
        Assert.Null(store.Onbellekten("AUDIT.RETENTION_DAYS"));
        Assert.Equal("400", await store.OkuAsync("AUDIT.RETENTION_DAYS"));
        Assert.Equal("400", store.Onbellekten("AUDIT.RETENTION_DAYS"));

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Two logins from the same machine name produce one row: the count goes up and the
            // version and last username follow the latest login.
            await ClientMachineTracker.RecordLoginAsync(ctx, "DESKTOP", "PC-1", "PC-1", null, "Linux", "7.4.0", 7, "muhasebe1", "user");
            await ClientMachineTracker.RecordLoginAsync(ctx, "DESKTOP", "PC-1", "PC-1", null, "Linux", "7.5.0", 8, "depo1", "user");
        }

        await using var check = await db.Factory.CreateDbContextAsync();
        var logs = await check.Set<AuditLog>().OrderBy(a => a.Id).ToListAsync();
        // Three audit entries: the one manual log entry plus the two settings writes. The machine
        // logins add none.
        Assert.Equal(3, logs.Count);
        Assert.Equal(("Login", "muhasebe1", (int?)7), (logs[0].Action, logs[0].Username, logs[0].UserId));
        Assert.All(logs.Skip(1), l => Assert.Equal("SystemSettings", l.EntityName));
        Assert.Single(await check.SystemSettings.ToListAsync());
        var machine = await check.ClientMachines.SingleAsync();
        Assert.Equal((2, "7.5.0", "depo1"), (machine.LoginCount, machine.AppVersion, machine.LastUsername));
    }

    [Fact]
    public async Task Aphb_CountsPremiumDays_AndSgkCheck_FlagsLongDays()
    {
        await using var db = await TestDatabase.CreateAsync();
        int ali, ayse;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // One employee hired before the month works all of it; the other is hired mid-month on
            // day 16.
            var a = new Employee { EmployeeCode = "P1", FirstName = "Ali", LastName = "Kaya", IdentityNumber = "11111111110", HireDate = new DateTime(2025, 1, 1) };
            var b = new Employee { EmployeeCode = "P2", FirstName = "Ayşe", LastName = "Demir", IdentityNumber = "22222222220", HireDate = new DateTime(2026, 3, 16) };
            ctx.AddRange(a, b);
            await ctx.SaveChangesAsync();
            (ali, ayse) = (a.Id, b.Id);
            // One 12-hour day (07:00 to 19:30) for the first employee, followed by an absence with
            // no leave record; the violations below come from these two rows.
            ctx.AttendanceRecords.AddRange(
                new AttendanceRecord { EmployeeId = ali, Date = new DateTime(2026, 3, 2), WorkHours = 12m, CheckInTime = new TimeSpan(7, 0, 0), CheckOutTime = new TimeSpan(19, 30, 0), Status = AttendanceStatus.Present },
                new AttendanceRecord { EmployeeId = ali, Date = new DateTime(2026, 3, 3), Status = AttendanceStatus.Absent },
                new AttendanceRecord { EmployeeId = ayse, Date = new DateTime(2026, 3, 16), WorkHours = 8m, Status = AttendanceStatus.Present });
            await ctx.SaveChangesAsync();
        }

        var aphb = db.Services.GetRequiredService<AphbReportService>();
        var report = await aphb.GenerateAsync(2026, 3);
        var a1 = report.Employees.Single(e => e.EmployeeId == ali);
        var a2 = report.Employees.Single(e => e.EmployeeId == ayse);
        // Premium days: 30 for a full month less 1 absence gives 29. For the mid-month hire, days
        // 16 to 31 count, which gives 16.
        Assert.Equal((29, 1, "15"), (a1.PremiumDays, a1.AbsentDays, a1.SgkDayCode));   // a full month is 30 days, less one absence
        Assert.Equal((16, "12"), (a2.PremiumDays, a2.SgkDayCode));                     // hired on the 16th
        // A unique temporary file name keeps parallel runs from writing to the same workbook.
        var file = Path.Combine(Path.GetTempPath(), $"aphb-{Guid.NewGuid():N}.xlsx");
        aphb.ExportToExcel(report, file);
        using (var wb = new ClosedXML.Excel.XLWorkbook(file))
            Assert.Equal(45, wb.Worksheet(1).Cell(4, 7).GetValue<int>());
        File.Delete(file);

        // Passing null instead of a specific employee checks all employees for the month.
        var violations = await db.Services.GetRequiredService<SgkComplianceService>().GetViolationsAsync(null, 2026, 3);
        Assert.Contains(violations, v => v.Type == SgkViolationType.DailyOverTime && v.EmployeeId == ali);
        Assert.Contains(violations, v => v.Type == SgkViolationType.MissingLeaveRecord && v.EmployeeId == ali);
        // The mid-month hire may get warnings, but no violation with Error severity.
        Assert.DoesNotContain(violations, v => v.EmployeeId == ayse && v.Severity == "Error");
    }

    [Fact]
    public async Task DemoData_Seed_StopsOnMissingPrerequisites()
    {
        await using var db = await TestDatabase.CreateAsync();
        // The container as App.ConfigureServices builds it for this job: AddInfrastructure plus the
        // services the seeder takes from its scope.
        // With the e-despatch address of appsettings.json (the stand-in on this machine); nothing is sent.
        var config = new ConfigurationBuilder()
            .AddConfiguration(db.Services.GetRequiredService<IConfiguration>())
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Gartevia:DespatchUrl"] = "http://localhost:5080/despatch/" })
            .Build();
        // A separate container is built, so the seeder gets its scoped services from its own
        // scope, just as in the running app. It still points at the same test database through the
        // layered configuration.
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        services.AddInfrastructure(config);
        services.AddScoped<IAccountingPostingService, AccountingPostingService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.IInventoryService, CYRIVIA.Infrastructure.Services.Warehouse.InventoryService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.Production.IProductionOrderService, CYRIVIA.Infrastructure.Services.Production.ProductionOrderService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.Production.IPackagingOrderService, CYRIVIA.Infrastructure.Services.Production.PackagingOrderService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.Warehouse.IWarehouseReceivingService, CYRIVIA.Infrastructure.Services.Warehouse.WarehouseReceivingService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.Warehouse.IStockTransferService, CYRIVIA.Infrastructure.Services.Warehouse.StockTransferService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.Warehouse.IStockCountService, CYRIVIA.Infrastructure.Services.Warehouse.StockCountService>();
        services.AddScoped<IDemoUretimSeeder, DemoUretimSeeder>();
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();

        // The fresh database has no main warehouse, so the seeder must stop with that message
        // before writing any data.
        var result = await scope.ServiceProvider.GetRequiredService<IDemoUretimSeeder>().UretAsync();

        Assert.False(result.IsSuccess);
        Assert.Contains("Ana depo bulunamadı", result.ErrorMessage);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The manifest key is written only after a successful seed; its absence shows that the
        // failure left no marker behind.
        Assert.False(await ctx.SystemSettings.AnyAsync(x => x.SettingKey == "Seed.Demo.Uretim.v1"));
    }

    [Fact]
    public async Task DemoData_PreviewAndDateShift_FollowTheManifest()
    {
        await using var db = await TestDatabase.CreateAsync();
        // App registers IDemoUretimSeeder → DemoUretimSeeder; built the same way here.
        IDemoUretimSeeder seeder = ActivatorUtilities.CreateInstance<DemoUretimSeeder>(db.Services);

        // Without a manifest, the cleanup preview still succeeds and reports that no manifest
        // exists, while deleting and date-shifting are refused.
        var none = await seeder.TemizlikOnizlemeAsync();
        Assert.True(none.IsSuccess, none.ErrorMessage);
        Assert.False(none.Data!.ManifestVar);
        Assert.False((await seeder.SilAsync()).IsSuccess);
        Assert.False((await seeder.TarihleriBugunuKaydirAsync()).IsSuccess);

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // A manifest two days old that lists order and lot Ids with no rows behind them, so
            // only the manifest itself can change.
            var manifest = new DemoManifest { Olusturma = DateTime.Today.AddDays(-2).ToString("o"), Po = { 9001, 9002 }, Lot = { 77 } };
            ctx.SystemSettings.Add(new SystemSetting { SettingKey = "Seed.Demo.Uretim.v1", SettingValue = System.Text.Json.JsonSerializer.Serialize(manifest), SettingGroup = "System", DataType = "Json" });
            await ctx.SaveChangesAsync();
        }
        var preview = await seeder.TemizlikOnizlemeAsync();
        Assert.True(preview.IsSuccess, preview.ErrorMessage);
        Assert.True(preview.Data!.ManifestVar);
        // The preview always lists its 14 tables; each row count is zero because none of the
        // listed Ids exist.
        Assert.Equal(14, preview.Data.Tablolar.Count);
        Assert.Equal(0, preview.Data.ToplamSatir);

        var shifted = await seeder.TarihleriBugunuKaydirAsync();
        Assert.True(shifted.IsSuccess, shifted.ErrorMessage);
        // No orders are updated, yet the shift still succeeds and rewrites the manifest.
        Assert.Equal(0, shifted.Data!.GuncellenenEmir);
        await using var check = await db.Factory.CreateDbContextAsync();
        var saved = System.Text.Json.JsonSerializer.Deserialize<DemoManifest>((await check.SystemSettings.SingleAsync()).SettingValue!)!;
        // The creation time in the saved manifest moves to today, and the Id lists stay as they
        // were.
        Assert.Equal(DateTime.Today, DateTime.Parse(saved.Olusturma!).Date);
        Assert.Equal(new[] { 9001, 9002 }, saved.Po);
    }

    /// <summary>
    /// Builds one clock punch at the given time. EnrollId is always 5, which matches the first
    /// attendance test's worker.
    /// </summary>
    private static PdksAttendanceLog Punch(int y, int m, int d, int h, int min) => new() { EnrollId = 5, EventTime = new DateTime(y, m, d, h, min, 0) };

    [Fact]
    public void Attendance_FromClockPunches_DayAndNightShift()
    {
        var calculator = new PdksAttendanceCalculator(new PdksShiftDetector());
        var worker = new PdksPersonnel { Id = 5, EnrollId = 5, EmployeeType = PdksEmployeeType.Production };
        var logs = new List<PdksAttendanceLog>
        {
            Punch(2026, 3, 2, 7, 25), Punch(2026, 3, 2, 15, 40),   // Monday, day shift
            Punch(2026, 3, 3, 23, 20), Punch(2026, 3, 4, 7, 35),   // Tuesday night into Wednesday
        };

        // Days is read by day-of-month number (2, 3, 4) for the three days in the range.
        var row = calculator.CalculateRange(logs, worker, new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 4), new List<PdksOfficialHoliday>());

        var day = row.Days[2];
        // Day shift from 07:25 to 15:40 is 495 minutes gross; 465 net means 30 minutes are
        // deducted.
        Assert.Equal((PdksShiftType.Day, 465, PdksAttendanceStatus.Normal), (day.ShiftType, day.NetWorkMinutes, day.Status));
        var night = row.Days[3];
        // The night shift runs from 23:20 to 07:35 the next morning, again 495 gross and 465 net.
        // The morning punch belongs to this day, as LastSeen shows.
        Assert.Equal((PdksShiftType.Night, 465, PdksAttendanceStatus.Normal, "07:35"), (night.ShiftType, night.NetWorkMinutes, night.Status, night.LastSeen));
        // The 4th has only the punch already used by the night shift, so it counts as absent.
        Assert.Equal(PdksAttendanceStatus.Absent, row.Days[4].Status);
        Assert.Equal(2, row.WorkDays);
        // Total time is 465 + 465 = 930 minutes, shown as "15:30".
        Assert.Equal("15:30", row.TotalHours);
    }

    [Fact]
    public void Attendance_SinglePunch_LateEntry_AndSundayWork_AreFlagged()
    {
        var calculator = new PdksAttendanceCalculator(new PdksShiftDetector());
        var worker = new PdksPersonnel { Id = 6, EnrollId = 6, EmployeeType = PdksEmployeeType.Production };
        var holidays = new List<PdksOfficialHoliday>();

        // One punch alone gives MissingExit instead of a worked day.
        var single = calculator.CalculateDay(new() { Punch(2026, 3, 5, 7, 30) }, worker, new DateOnly(2026, 3, 5), holidays);
        Assert.Equal(PdksAttendanceStatus.MissingExit, single.Status);
        // Entry at 09:00 sets the Anomaly flag. Status is a flags value, so HasFlag is used to
        // check it.
        var late = calculator.CalculateDay(new() { Punch(2026, 3, 6, 9, 0), Punch(2026, 3, 6, 15, 30) }, worker, new DateOnly(2026, 3, 6), holidays);
        Assert.True(late.Status.HasFlag(PdksAttendanceStatus.Anomaly));
        // A normal Sunday shift combines two flags: the day is Normal and also marked SundayWork.
        var sunday = calculator.CalculateDay(new() { Punch(2026, 3, 8, 7, 30), Punch(2026, 3, 8, 15, 30) }, worker, new DateOnly(2026, 3, 8), holidays);
        Assert.Equal(PdksAttendanceStatus.Normal | PdksAttendanceStatus.SundayWork, sunday.Status);
    }
}
