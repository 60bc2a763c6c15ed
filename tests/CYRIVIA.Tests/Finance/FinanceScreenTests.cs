/*
 * Drives finance and accounting view models and services against a fresh test database in each
 * test. TanimlarAsync seeds one currency, customer, supplier, cash register, bank account, tax,
 * product and POS account and returns their ids. MakbuzAsync stores single-line collection or
 * payment receipts through the receipt service. Screens are then loaded through LoadDataCommand or
 * InitializeAsync, and their totals are asserted. Two tests also read XAML files from the solution
 * and check that each binding path names a property of the view model or row type.
 */
using System.Xml.Linq;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Desktop.ViewModels.Accounting;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.ViewModels.Reports;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Identity;
using CYRIVIA.Infrastructure.Services.Accounting;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using PaymentMethod = CYRIVIA.Domain.Entities.Finance.PaymentMethod;

namespace CYRIVIA.Tests.Finance;

/// <summary>Finans ve muhasebe ekranları, menüden açıldıkları view model'ler üzerinden.</summary>
public class FinanceScreenTests
{
    /// <summary>
    /// ActivatorUtilities takes the constructor's remaining arguments from the container and uses
    /// the posting service given here; every call builds fresh instances.
    /// </summary>
    private static IPaymentReceiptService Makbuzlar(TestDatabase db) => ActivatorUtilities.CreateInstance<PaymentReceiptService>(
        db.Services, ActivatorUtilities.CreateInstance<AccountingPostingService>(db.Services));

    /// <summary>
    /// Ids of the seeded definitions, passed to the helpers and tests so they never hard-code keys.
    /// </summary>
    private sealed record Tanimlar(int CurrencyId, int CustomerId, int SupplierId, int CashId, int BankId, int TaxId, int ProductId, int UnitId);

    private static async Task<Tanimlar> TanimlarAsync(TestDatabase db)
    {
        await using var ctx = await db.Factory.CreateDbContextAsync();
        // The receipt-form test expects this currency, marked as default, to be preselected.
        var cur = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
        var unit = new Unit { UnitCode = "KG", UnitName = "Kilogram" };
        ctx.AddRange(cur, unit);
        await ctx.SaveChangesAsync();
        // The customer and supplier differ only in PartnerType; the receipt form is expected to
        // list just the customer.
        var c1 = new BusinessPartner { PartnerCode = "120.001", CompanyName = "C1", PartnerType = BusinessPartnerType.Customer, CurrencyId = cur.Id };
        var s1 = new BusinessPartner { PartnerCode = "320.001", CompanyName = "S1", PartnerType = BusinessPartnerType.Supplier, CurrencyId = cur.Id };
        var tax = new Tax { TaxCode = "KDV-20", TaxName = "KDV %20", Rate = 20, SalesTaxAccountCode = "391", PurchaseTaxAccountCode = "191" };
        var category = new ProductCategory { CategoryCode = "GIDA", CategoryName = "Gıda" };
        var brand = new Brand { BrandCode = "B1", BrandName = "Marka" };
        var cash = new CashRegister { Code = "100.01", Name = "Merkez Kasa", CurrencyId = cur.Id };
        var bank = new BankAccount { Code = "102.01", Name = "Banka TL", CurrencyId = cur.Id };
        ctx.AddRange(c1, s1, tax, category, brand, cash, bank);
        await ctx.SaveChangesAsync();
        var product = new Product { ProductCode = "P1", ProductName = "Yufka", CategoryId = category.Id, BrandId = brand.Id, BaseUnitId = unit.Id, CurrencyId = cur.Id, ProductType = "Mamul" };
        // The POS account is saved after the bank so it can point to bank.Id as its settlement
        // target; the pending POS list is expected to suggest that bank.
        ctx.AddRange(product, new BankAccount { Code = "108.01", Name = "POS", CurrencyId = cur.Id, AccountType = BankAccountType.POS, SettlementTargetBankAccountId = bank.Id });
        await ctx.SaveChangesAsync();
        return new Tanimlar(cur.Id, c1.Id, s1.Id, cash.Id, bank.Id, tax.Id, product.Id, unit.Id);
    }

    private static async Task MakbuzAsync(TestDatabase db, Tanimlar t, PaymentReceiptType tur, MultiLineReceiptLineDto satir, DateTime? tarih = null)
    {
        // Only the partner matching the receipt type is set: customer for a collection, supplier
        // for a payment. The date defaults to today.
        var res = await Makbuzlar(db).CreateMultiLineReceiptAsync(new MultiLineReceiptRequest
        {
            ReceiptType = tur,
            CustomerId = tur == PaymentReceiptType.Collection ? t.CustomerId : null,
            SupplierId = tur == PaymentReceiptType.Payment ? t.SupplierId : null,
            ReceiptDate = tarih ?? DateTime.Today,
            CurrencyId = t.CurrencyId,
            Lines = { satir },
        }, userId: 1);
        // On failure, the service's error message becomes the assertion message.
        Assert.True(res.IsSuccess, res.ErrorMessage);
    }

    private static string ViewXaml(string name)
    {
        // Walks up from the test output folder until the folder holding the solution file, then
        // reads the view from the desktop project's source tree.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "CYRIVIA.sln"))) dir = dir.Parent;
        return File.ReadAllText(Path.Combine(dir.FullName, "CYRIVIA.Desktop", "src", "Views", name));
    }

    /// <summary>Adı verilen öğenin bağlamaları: öğenin kendisi view model'e, sütunları satır tipine.</summary>
    private static void BaglamalarVar(string xaml, string elementName, Type viewModel, Type? row)
    {
        // The XAML namespace that x:Name belongs to, so the lookup below finds elements by their
        // x:Name.
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        // Single throws unless exactly one element carries that name.
        var element = XDocument.Parse(xaml).Descendants().Single(e => (string?)e.Attribute(x + "Name") == elementName);
        // Keeps attribute values that start with "{Binding ", drops those 9 characters and cuts at
        // the first comma, brace or dot; for example "{Binding Items.Count, Mode=OneWay}" yields
        // "Items".
        static IEnumerable<string> Yollar(XElement e) => e.Attributes().Select(a => a.Value)
            .Where(v => v.StartsWith("{Binding ")).Select(v => v[9..].Split(',', '}', '.')[0].Trim());
        var kendi = Yollar(element).ToList();
        Assert.NotEmpty(kendi);
        // The element's own bindings must be properties of the view model.
        Assert.All(kendi, p => Assert.NotNull(viewModel.GetProperty(p)));
        if (row is null) return;
        // Every binding inside the element, such as on grid columns, must be a property of the row
        // type.
        var satir = element.Descendants().SelectMany(Yollar).ToList();
        Assert.NotEmpty(satir);
        Assert.All(satir, p => Assert.NotNull(row.GetProperty(p)));
    }

    [Fact]
    public async Task CashStatement_SubtractsAStoredNegativeOutflowOnce()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        // 500 is collected into the cash register, then 200 is paid from it.
        await MakbuzAsync(db, t, PaymentReceiptType.Collection, new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.Kasa, Amount = 500m, CashRegisterId = t.CashId });
        await MakbuzAsync(db, t, PaymentReceiptType.Payment, new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.Kasa, Amount = 200m, CashRegisterId = t.CashId });

        var vm = new CashStatementViewModel(db.Factory);
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Closing balance 500 − 200 = 300, with the outflow reported as 200.
        Assert.Equal((500m, 200m, 300m), (vm.TotalInflow, vm.TotalOutflow, vm.ClosingBalance));
    }

    [Fact]
    public async Task Statements_LeaveACancelledExpenseVoucherOut()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        var giderler = ActivatorUtilities.CreateInstance<ExpenseVoucherService>(db.Services, ActivatorUtilities.CreateInstance<AccountingPostingService>(db.Services));
        // Two vouchers: 175 paid from the cash register and 48 from the bank account, each on one
        // expense line.
        foreach (var (tur, kasa, banka, tutar) in new[] { (ExpensePaymentType.Cash, (int?)t.CashId, (int?)null, 175m), (ExpensePaymentType.Bank, null, t.BankId, 48m) })
        {
            var fis = await giderler.CreateExpenseVoucherAsync(new CreateExpenseVoucherDto
            {
                PaymentType = tur, CashRegisterId = kasa, BankAccountId = banka, CurrencyId = t.CurrencyId,
                Lines = { new CreateExpenseVoucherLineDto { ExpenseAccountCode = "770", ExpenseAccountName = "Genel Yönetim", Amount = tutar } },
            }, userId: 1);
            // Each voucher is confirmed and then cancelled, in that order, and both steps must
            // succeed.
            Assert.True((await giderler.ConfirmExpenseVoucherAsync(fis.Data, 1)).IsSuccess);
            Assert.True((await giderler.CancelExpenseVoucherAsync(fis.Data, 1)).IsSuccess);
        }

        var kasaEkstre = new CashStatementViewModel(db.Factory);
        await kasaEkstre.LoadDataCommand.ExecuteAsync(null);
        var bankaEkstre = new BankStatementViewModel(db.Factory);
        await bankaEkstre.LoadDataCommand.ExecuteAsync(null);

        // İptal kasayı ve bankayı sıfıra döndürdü; ekstreler de sıfırda kapanır.
        Assert.Equal((0m, 0m), (kasaEkstre.ClosingBalance, bankaEkstre.ClosingBalance));
    }

    [Fact]
    public async Task CashRegister_ListsOnlyActiveMovements()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        // A 500 collection, then a 175 cash expense that is confirmed and cancelled.
        await MakbuzAsync(db, t, PaymentReceiptType.Collection, new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.Kasa, Amount = 500m, CashRegisterId = t.CashId });
        var giderler = ActivatorUtilities.CreateInstance<ExpenseVoucherService>(db.Services, ActivatorUtilities.CreateInstance<AccountingPostingService>(db.Services));
        var fis = await giderler.CreateExpenseVoucherAsync(new CreateExpenseVoucherDto
        {
            PaymentType = ExpensePaymentType.Cash, CashRegisterId = t.CashId, CurrencyId = t.CurrencyId,
            Lines = { new CreateExpenseVoucherLineDto { ExpenseAccountCode = "770", ExpenseAccountName = "Genel Yönetim", Amount = 175m } },
        }, userId: 1);
        Assert.True((await giderler.ConfirmExpenseVoucherAsync(fis.Data, 1)).IsSuccess);
        Assert.True((await giderler.CancelExpenseVoucherAsync(fis.Data, 1)).IsSuccess);

        var vm = new CashRegisterViewModel(db.Factory);
        await vm.LoadDataCommand.ExecuteAsync(null);
        // Selecting the register loads its movements, and the test waits for the list to fill
        // instead of asserting right after the assignment.
        vm.SelectedRegister = vm.Registers.Single();
        await Operations.WarehouseScreenTests.BekleAsync(() => vm.Transactions.Count > 0);

        // Only the 500 collection is listed; the cancelled 175 expense does not appear.
        Assert.Equal(500m, Assert.Single(vm.Transactions).Amount);
    }

    [Fact]
    public async Task ReceiptForm_LoadedAsTheMenuOpensIt_OffersPartnersRegistersAndALine()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        var vm = new CreatePaymentReceiptViewModel(db.Factory, db.Services, Makbuzlar(db));

        // NavigationService "TahsilatMakbuzu" anahtarında formu bu çağrıyla yükler.
        await vm.InitializeAsync();

        // Only the customer is offered, not the supplier, and it is the seeded customer.
        Assert.Equal(t.CustomerId, Assert.Single(vm.Customers).Id);
        Assert.Equal(t.CurrencyId, vm.SelectedCurrency?.Id);
        Assert.Single(vm.CashRegisters);
        // Two bank accounts are expected: the transfer account and the POS account.
        Assert.Equal(2, vm.BankAccounts.Count);
        // The form starts with one line ready to be filled.
        Assert.Single(vm.Lines);
    }

    [Fact]
    public async Task ConfirmedPosReceipt_WaitsInPendingPosList_UntilNextBusinessDay()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        // Cuma günü alınan POS tahsilatı: valör pazartesi.
        await MakbuzAsync(db, t, PaymentReceiptType.Collection,
            new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.POS, Amount = 250m, GlAccountCode = "108.01" }, new DateTime(2026, 12, 11));

        var vm = new PendingPosReceiptsViewModel(Makbuzlar(db), db.Factory, new Kullanici());
        await vm.LoadDataCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.Receipts);
        // The planned value date falls three days after the receipt date.
        Assert.Equal(new DateTime(2026, 12, 14), row.PlannedValueDate);
        Assert.Equal(250m, row.Amount);
        // The suggested target is the bank the POS account names as its settlement target.
        Assert.Equal(t.BankId, row.SuggestedTargetBankAccountId);
    }

    [Fact]
    public async Task ConfirmedReceipt_ReachesFinanceReportIncome_AndLeavesNoUnpostedBankMovement()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        await MakbuzAsync(db, t, PaymentReceiptType.Collection, new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.BankaTransferi, Amount = 500m, BankAccountId = t.BankId });

        var report = new FinanceReportsViewModel(db.Factory);
        await report.LoadDataCommand.ExecuteAsync(null);
        // The 500 bank-transfer collection is expected as the report's whole income.
        Assert.Equal(500m, report.TotalIncome);

        var pending = new PendingPostingViewModel(db.Factory, db.Services);
        await pending.LoadDataCommand.ExecuteAsync(null);
        Assert.Null(pending.ErrorMessage);
        // No finding titled as an unposted bank movement may remain after the receipt is stored.
        Assert.DoesNotContain(pending.Findings, f => f.Title.StartsWith("Banka hareketi"));
    }

    [Fact]
    public async Task ReconciledPosReceipt_LeavesNoUnpostedBankMovement()
    {
        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        await MakbuzAsync(db, t, PaymentReceiptType.Collection,
            new MultiLineReceiptLineDto { PaymentMethod = PaymentMethod.POS, Amount = 250m, GlAccountCode = "108.01" });
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // A ledger account with the bank account's code is added before reconciliation; with
            // it, the reconciliation is expected to finish without an error.
            ctx.Add(new GeneralLedgerAccount { AccountCode = "102.01", AccountName = "Banka TL", AccountClass = 1, AccountGroup = 10 });
            await ctx.SaveChangesAsync();
        }
        var pos = new PendingPosReceiptsViewModel(Makbuzlar(db), db.Factory, new Kullanici());
        await pos.LoadDataCommand.ExecuteAsync(null);
        // The single pending receipt is selected and given a target bank before the reconciliation
        // command runs.
        pos.SelectedReceipt = Assert.Single(pos.Receipts);
        pos.TargetBankAccountId = t.BankId;

        await pos.CompleteReconciliationCommand.ExecuteAsync(null);

        Assert.Null(pos.ErrorMessage);
        var pending = new PendingPostingViewModel(db.Factory, db.Services);
        await pending.LoadDataCommand.ExecuteAsync(null);
        Assert.Null(pending.ErrorMessage);
        Assert.DoesNotContain(pending.Findings, f => f.Title.StartsWith("Banka hareketi"));
    }

    [Fact]
    public void BankTransactionsView_OffersTheFormsItsViewModelOpens()
    {
        var xaml = ViewXaml("Finance/BankTransactionsView.xaml");
        // Each command must appear in the XAML as an exact "{Binding Name}" and exist as a
        // property on the view model.
        foreach (var command in new[] { "GoToCollectionReceiptCommand", "GoToPaymentReceiptCommand", "GoToTransferCommand", "GoToExpenseVoucherCommand" })
        {
            Assert.Contains("{Binding " + command + "}", xaml);
            Assert.NotNull(typeof(BankTransactionsViewModel).GetProperty(command));
        }
    }

    [Fact]
    public async Task TrialBalanceAndVatViews_BindTheFiguresTheirViewModelsLoad()
    {
        var mizan = ViewXaml("Accounting/TrialBalanceView.xaml");
        // The grid's own bindings are checked against the view model and its columns against the
        // row type; the combo box has no rows.
        BaglamalarVar(mizan, "TrialBalanceGrid", typeof(TrialBalanceViewModel), typeof(TrialBalanceItem));
        BaglamalarVar(mizan, "BreakdownCombo", typeof(TrialBalanceViewModel), null);
        var kdv = ViewXaml("Accounting/VatSummaryView.xaml");
        BaglamalarVar(kdv, "DocumentGrid", typeof(VatSummaryViewModel), typeof(VatDocumentRow));
        BaglamalarVar(kdv, "AccountGrid", typeof(VatSummaryViewModel), typeof(VatAccountRow));

        await using var db = await TestDatabase.CreateAsync();
        var t = await TanimlarAsync(db);
        int invoiceId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // 5 × 105 = 525 net, plus 20% tax of 105, gives 630 in total.
            var inv = new SalesInvoice
            {
                InvoiceNumber = "SF-1", InvoiceDate = DateTime.Today, CustomerId = t.CustomerId, CurrencyId = t.CurrencyId,
                Status = InvoiceStatus.Approved, Subtotal = 525m, TaxAmount = 105m, TotalAmount = 630m,
            };
            inv.Details.Add(new SalesInvoiceDetail { LineNumber = 1, ProductId = t.ProductId, UnitId = t.UnitId, Quantity = 5, UnitPrice = 105, TaxId = t.TaxId, TaxRate = 20, TaxAmount = 105m, LineTotal = 525m });
            ctx.SalesInvoices.Add(inv);
            await ctx.SaveChangesAsync();
            invoiceId = inv.Id;
        }
        Assert.True((await ActivatorUtilities.CreateInstance<AccountingPostingService>(db.Services).PostSalesInvoiceAsync(invoiceId, 1)).Success);

        var trial = new TrialBalanceViewModel(db.Factory);
        await trial.LoadDataCommand.ExecuteAsync(null);
        // The posted invoice voucher balances: period debit and credit totals both equal the
        // invoice total of 630.
        Assert.Equal((630m, 630m), (trial.TotalPeriodDebit, trial.TotalPeriodCredit));
        Assert.NotEmpty(trial.Items);

        var vat = new VatSummaryViewModel(db.Factory);
        await vat.LoadDataCommand.ExecuteAsync(null);
        // Output VAT equals the invoice's 105 tax amount.
        Assert.Equal(105m, vat.OutputVat);
        Assert.NotEmpty(vat.DocumentRows);
        Assert.NotEmpty(vat.AccountRows);
    }

    [Fact]
    public async Task SubLedgerRange_CountsAnAccountStoredWithDotAndDashCodesOnce()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // An open period from yesterday to tomorrow, so vouchers dated today fall inside it.
            var donem = new AccountingPeriod { Code = "D1", Name = "Dönem", Year = DateTime.Today.Year, Month = DateTime.Today.Month,
                StartDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(1), Status = AccountingPeriodStatus.Open };
            var noktali = new LedgerAccount { AccountCode = "120.01", AccountName = "Güneş Market", IsPostable = true };
            // The same account name stored a second time under a dash code.
            var tireli = new LedgerAccount { AccountCode = "120-01", AccountName = "Güneş Market", IsPostable = true };
            var satis = new LedgerAccount { AccountCode = "600", AccountName = "Satışlar", IsPostable = true };
            ctx.AddRange(donem, noktali, tireli, satis);
            await ctx.SaveChangesAsync();
            // F-1 debits 100 on the dotted account and F-2 debits 50 on the dashed one; each is
            // balanced by a credit on "600".
            foreach (var (no, hesap, tutar) in new[] { ("F-1", noktali, 100m), ("F-2", tireli, 50m) })
                ctx.LedgerTransactions.Add(new LedgerTransaction
                {
                    VoucherNumber = no, PeriodId = donem.Id, TransactionDate = DateTime.Today, Status = VoucherStatus.Posted,
                    TotalDebit = tutar, TotalCredit = tutar,
                    Lines =
                    {
                        new LedgerTransactionLine { LineNumber = 1, AccountId = hesap.Id, DebitAmount = tutar },
                        new LedgerTransactionLine { LineNumber = 2, AccountId = satis.Id, CreditAmount = tutar },
                    },
                });
            await ctx.SaveChangesAsync();
        }

        // The range 120 to 120.99 covers both codes but not "600", so the credit lines stay out.
        var vm = new SubLedgerReportViewModel(db.Factory, db.Services) { IsRangeMode = true, RangeStartCode = "120", RangeEndCode = "120.99" };
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Both debit lines appear exactly once: 100 + 50 = 150 over two movements.
        Assert.Equal((150m, 2), (vm.GrandPeriodDebit, vm.TotalMovementCount));
    }

    /// <summary>
    /// Fixed user for the view models that need one: id 1 with a set name and source.
    /// </summary>
    private sealed class Kullanici : ICurrentUserProvider
    {
        public int? UserId => 1;
        public string? Username => "muhasebe";
        public string? Source => "TEST";
    }
}
