/*
 * Exercises the legacy migration service without a legacy SQL Server, against the PostgreSQL test
 * database. Connection strings are checked through SqlConnectionStringBuilder. The private status
 * helpers are checked through reflection on an object built without its constructor. Failure
 * handling is checked by pointing the service at a server that cannot be reached. The steps that
 * run after a migration (current account balances, code sequences, ledger account balances) read
 * only rows seeded into PostgreSQL, so they are checked against exact worked totals.
 */
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.Migration;
using CYRIVIA.Tests.Support;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace CYRIVIA.Tests.Migration;

/// <summary>
/// Legacy (VALRETOR) migration rules that run without the legacy SQL Server, on PostgreSQL.
/// The legacy server is a loopback port where nothing listens.
/// </summary>
public class MigrationTests
{
    /// <summary>
    /// Server uses SQL Server's host,port form with the loopback host and port 1, where nothing
    /// listens, so each connection attempt fails. SQL login is selected, so no Windows identity is
    /// involved.
    /// </summary>
    private static readonly ValretorConnectionSettings Unreachable = new() { Server = "127.0.0.1,1", IntegratedSecurity = false, Username = "sa", Password = "x" };

    // Registered as App.ConfigureServices registers it.
    private static Task<TestDatabase> CreateAsync() =>
        TestDatabase.CreateAsync(s => s.AddScoped<IValretorMigrationService, ValretorMigrationService>());

    /// <summary>
    /// Each call resolves the scoped service from a new scope, so each call gets its own instance
    /// and its own scoped dependencies.
    /// </summary>
    private static IValretorMigrationService Service(TestDatabase db) => db.Services.CreateScope().ServiceProvider.GetRequiredService<IValretorMigrationService>();

    [Fact]
    public void Connection_settings_use_windows_or_sql_login()
    {
        // IntegratedSecurity is not set here, yet the builder reports Windows authentication. So
        // it defaults to true, and the username and password are left out of the string.
        var settings = new ValretorConnectionSettings { Server = "127.0.0.1,1", Database = "VALRETOR2013", Username = "sa", Password = "x" };

        var windows = new SqlConnectionStringBuilder(settings.GetConnectionString());
        Assert.True(windows.IntegratedSecurity);
        Assert.Equal("", windows.UserID);
        Assert.Equal(("127.0.0.1,1", "VALRETOR2013"), (windows.DataSource, windows.InitialCatalog));

        // With IntegratedSecurity turned off, the same settings emit the SQL login credentials.
        settings.IntegratedSecurity = false;
        var sqlLogin = new SqlConnectionStringBuilder(settings.GetConnectionString());
        Assert.False(sqlLogin.IntegratedSecurity);
        Assert.Equal(("sa", "x"), (sqlLogin.UserID, sqlLogin.Password));
    }

    [Fact]
    public void Production_slip_without_production_or_packaging_flag_is_not_migrated_as_completed()
    {
        // The status mappings are private helpers that read only the slip's two flags.
        var service = RuntimeHelpers.GetUninitializedObject(typeof(ValretorMigrationService));
        // Finds the private instance helper by name and invokes it on a header DTO carrying only a
        // slip number and the two flags. The uninitialized service has no injected dependencies,
        // which is enough because the helpers read only that DTO.
        object Status(string helper, bool produced, bool packed) => typeof(ValretorMigrationService)
            .GetMethod(helper, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(service, new object[] { new ValretorProductionHeaderDto { US_NUM = "U1", US_UIMAL = produced, US_PAKET = packed } })!;

        // Checked pairs: neither flag set maps to InProgress for both order kinds, and both flags
        // set maps to Completed.
        Assert.Equal(PackagingOrderStatus.InProgress, Status("DeterminePackagingStatus", false, false));
        Assert.Equal(ProductionStatus.InProgress, Status("DetermineProductionStatus", false, false));
        Assert.Equal(PackagingOrderStatus.Completed, Status("DeterminePackagingStatus", true, true));
        Assert.Equal(ProductionStatus.Completed, Status("DetermineProductionStatus", true, true));
    }

    [Fact]
    public async Task Unreachable_legacy_server_is_reported_and_nothing_is_written()
    {
        await using var db = await CreateAsync();
        var service = Service(db);

        // The connection test reports failure with a non-empty error text instead of throwing.
        var test = await service.TestConnectionAsync(Unreachable);
        Assert.False(test.IsConnected);
        Assert.False(string.IsNullOrEmpty(test.ErrorDetails));

        // A migration step against the unreachable server returns a failed result with errors, and
        // no Warehouse row is written.
        var result = await service.MigrateWarehousesAsync(Unreachable, new MigrationOptions());
        Assert.False(result.IsSuccess);
        Assert.NotEmpty(result.Errors);
        await using var ctx = await db.Factory.CreateDbContextAsync();
        Assert.Equal(0, await ctx.Set<Warehouse>().CountAsync());
    }

    [Fact]
    public async Task Weight_conversion_refresh_keeps_existing_conversions_when_the_legacy_read_fails()
    {
        await using var db = await CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var unit = new Unit { UnitCode = "AD", UnitName = "Adet" };
            var product = new Product
            {
                ProductCode = "U-A", ProductName = "Ürün A", BaseUnit = unit, Category = new ProductCategory { CategoryCode = "K1", CategoryName = "Kuru Gıda" },
                Brand = new Brand { BrandCode = "M1", BrandName = "Marka" }, Currency = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" }
            };
            // The product, its category, brand and currency, and the unit are all inserted through
            // this one conversion row. Its factor of 12 must survive the failed refresh.
            ctx.Add(new ProductUnitConversion { Product = product, FromUnit = unit, ToUnit = unit, ConversionFactor = 12 });
            await ctx.SaveChangesAsync();
        }

        // The legacy read fails, and the single existing conversion is still there afterwards.
        var result = await Service(db).RefreshWeightConversionsAsync(Unreachable);

        Assert.False(result.IsSuccess);
        await using var check = await db.Factory.CreateDbContextAsync();
        Assert.Equal(1, await check.Set<ProductUnitConversion>().CountAsync());
    }

    [Fact]
    public async Task Current_account_balances_are_recalculated_from_the_migrated_movements()
    {
        await using var db = await CreateAsync();
        int customerId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var currency = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
            ctx.Add(currency);
            await ctx.SaveChangesAsync();
            var customer = new BusinessPartner { PartnerCode = "120.001", CompanyName = "Deneme Gıda", PartnerType = BusinessPartnerType.Customer, CurrencyId = currency.Id };
            ctx.Add(customer);
            await ctx.SaveChangesAsync();
            customerId = customer.Id;
            // Builds a customer movement: a positive debit makes it a sales invoice, otherwise it
            // is a collection. All dates are UTC.
            CurrentAccountTransaction Movement(int day, decimal debit, decimal credit, DateTime? due = null) => new()
            {
                TransactionDate = new DateTime(2025, 1, day, 0, 0, 0, DateTimeKind.Utc), AccountType = CurrentAccountType.Customer, CustomerId = customer.Id,
                TransactionType = debit > 0 ? CurrentTransactionType.SALES_INVOICE : CurrentTransactionType.Collection,
                DebitAmount = debit, CreditAmount = credit, CurrencyId = currency.Id, DueDate = due
            };
            // Three movements: a debit of 100 with a due date already past, a credit of 40, and a
            // debit of 250 due thirty days from now.
            ctx.AddRange(Movement(2, 100, 0, new DateTime(2025, 1, 10, 0, 0, 0, DateTimeKind.Utc)), Movement(5, 0, 40), Movement(9, 250, 0, DateTime.UtcNow.AddDays(30)));
            await ctx.SaveChangesAsync();
        }

        var result = await Service(db).RecalculateCurrentAccountBalancesAsync();

        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        await using var check = await db.Factory.CreateDbContextAsync();
        var balance = await check.Set<CurrentAccountBalance>().SingleAsync(b => b.CustomerId == customerId);
        // Totals: debit 100 + 250 = 350, credit 40, balance 350 − 40 = 310, over 3 movements.
        Assert.Equal((350m, 40m, 310m, 3), (balance.TotalDebit, balance.TotalCredit, balance.Balance, balance.TransactionCount));
        // Only the first debit is past due, so OverdueAmount is 100 and CurrentAmount is the rest
        // of the balance, 310 − 100 = 210.
        Assert.Equal((100m, 210m), (balance.OverdueAmount, balance.CurrentAmount));
        var running = await check.Set<CurrentAccountTransaction>().OrderBy(t => t.TransactionDate).Select(t => t.BalanceAfter).ToListAsync();
        // BalanceAfter is a running balance in date order: 100, then 100 − 40 = 60, then 60 + 250
        // = 310.
        Assert.Equal(new[] { 100m, 60m, 310m }, running);
    }

    [Fact]
    public async Task Code_sequences_move_up_to_the_highest_migrated_code()
    {
        await using var db = await CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var currency = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası", IsDefault = true };
            ctx.Add(currency);
            await ctx.SaveChangesAsync();
            // CUST uses prefix S- and stands at 3; SUPP uses T- and stands at 50. The partners
            // include a supplier code with the customer prefix and a supplier code below the
            // supplier sequence.
            ctx.AddRange(
                new CodeSequence { Code = "CUST", Name = "Müşteri", DocumentType = DocumentTypes.Customer, Prefix = "S-", NumberLength = 4, CurrentNumber = 3 },
                new CodeSequence { Code = "SUPP", Name = "Satıcı", DocumentType = DocumentTypes.Supplier, Prefix = "T-", NumberLength = 4, CurrentNumber = 50 },
                new BusinessPartner { PartnerCode = "S-0007", CompanyName = "A", PartnerType = BusinessPartnerType.Customer, CurrencyId = currency.Id },
                new BusinessPartner { PartnerCode = "S-0012", CompanyName = "B", PartnerType = BusinessPartnerType.Customer, CurrencyId = currency.Id },
                new BusinessPartner { PartnerCode = "S-9999", CompanyName = "C", PartnerType = BusinessPartnerType.Supplier, CurrencyId = currency.Id },
                new BusinessPartner { PartnerCode = "T-0009", CompanyName = "D", PartnerType = BusinessPartnerType.Supplier, CurrencyId = currency.Id });
            await ctx.SaveChangesAsync();
        }

        // Succeeds although the legacy server is unreachable, so the sync works from the partner
        // codes already in PostgreSQL.
        var result = await Service(db).SyncCodeSequencesAsync(Unreachable);

        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        await using var check = await db.Factory.CreateDbContextAsync();
        // Ordered by Code, so the list reads CUST, then SUPP.
        var numbers = await check.Set<CodeSequence>().OrderBy(s => s.Code).Select(s => s.CurrentNumber).ToListAsync();
        // Customers: S-0012 is the highest customer code (S-9999 is a supplier's); suppliers never move down.
        Assert.Equal(new[] { 12, 50 }, numbers);
    }
    /// <summary>
    /// Account balance recalculation: only posted journal lines count, opening amounts are added,
    /// and a parent account sums its children.
    /// </summary>
    [Fact]
    public async Task Account_balances_come_from_posted_journal_lines_and_roll_up()
    {
        await using var db = await CreateAsync();
        int parentId, cashId, bankId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var parent = new Account { Code = "10", Name = "Hazır Değerler", Level = 1 };
            ctx.Add(parent);
            await ctx.SaveChangesAsync();
            var cash = new Account { Code = "100.01", Name = "Kasa", Level = 2, ParentAccountId = parent.Id, AllowPosting = true, OpeningDebit = 100 };
            var bank = new Account { Code = "102.01", Name = "Banka", Level = 2, ParentAccountId = parent.Id, AllowPosting = true };
            ctx.AddRange(cash, bank);
            await ctx.SaveChangesAsync();
            (parentId, cashId, bankId) = (parent.Id, cash.Id, bank.Id);
            // Builds a two-line entry that debits cash and credits bank by the same amount, with
            // the given status.
            JournalEntry Entry(string no, JournalEntryStatus status, decimal amount) => new()
            {
                EntryNumber = no, EntryDate = new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc), Status = status,
                Details =
                {
                    new JournalEntryDetail { LineNumber = 1, AccountId = cash.Id, DebitAmount = amount },
                    new JournalEntryDetail { LineNumber = 2, AccountId = bank.Id, CreditAmount = amount }
                }
            };
            // F1 is posted for 400. F2 is a draft for 999 and must not affect any balance.
            ctx.AddRange(Entry("F1", JournalEntryStatus.POSTED, 400), Entry("F2", JournalEntryStatus.DRAFT, 999));
            await ctx.SaveChangesAsync();
        }

        var result = await Service(db).RecalculateAccountBalancesAsync();

        Assert.True(result.IsSuccess, string.Join("; ", result.Errors));
        await using var check = await db.Factory.CreateDbContextAsync();
        var balances = await check.Set<Account>().ToDictionaryAsync(a => a.Id, a => (a.DebitBalance, a.CreditBalance, a.Balance));
        // Cash: opening debit 100 + posted debit 400 = 500. Bank: credit 400, so balance 0 − 400 =
        // −400. Parent: its children's debits of 500 and credits of 400, balance 100. Balance is
        // debit minus credit throughout.
        Assert.Equal((500m, 0m, 500m), balances[cashId]);
        Assert.Equal((0m, 400m, -400m), balances[bankId]);
        Assert.Equal((500m, 400m, 100m), balances[parentId]);
    }
}
