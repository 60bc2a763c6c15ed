/*
 * Empties every transaction table of the database in one run. Plan reads the EF Core model and
 * widens the fixed list of DbSet names with every table tied to them by a required foreign key. It
 * then orders that set so children come before parents, and it collects optional foreign-key
 * columns in other tables that must be set to NULL first. GetPreviewAsync only counts the rows of
 * each planned table. ResetAsync nulls those columns, deletes table by table, zeroes stored
 * balances and can restart identity counters, all in one database transaction that is rolled back
 * on any exception.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Admin;

/// <summary>
/// Hareket tablolarını EF modelinden bulur (aşağıdaki kümeler + bunlara zorunlu FK ile bağlı tablolar),
/// çocuktan ebeveyne tek transaction'da siler. Tanım tablolarının bu kayıtlara isteğe bağlı bağları NULL'lanır.
/// SQL yalnız modelden gelen tablo/kolon adlarıyla kurulur (PostgreSQL ve SQL Server).
/// </summary>
public class TransactionDataResetService : ITransactionDataResetService
{
    /// <summary>
    /// Each entry must be the name of a DbSet property on CyriviaDbContext, because Plan resolves
    /// it through reflection; a name with no such property makes the null-forgiving chain there
    /// throw.
    /// </summary>
    private static readonly string[] HareketKumeleri =
    {
        // Satış
        "SalesQuotations", "SalesQuotationDetails", "SalesOrders", "SalesOrderDetails", "SalesOrderReservations",
        "DeliveryNotes", "DeliveryNoteDetails", "DispatchLists", "DispatchListItems", "SalesInvoices", "SalesInvoiceDetails",
        "SalesReturns", "SalesReturnDetails", "ReturnReceipts", "ReturnReceiptDetails", "BulkOrderImportBatches",
        // Satın alma / mal kabul
        "PurchaseRequisitions", "PurchaseRequisitionDetails", "PurchaseQuotations", "PurchaseQuotationRevisions",
        "PurchaseOrders", "PurchaseOrderDetails", "PurchaseInvoices", "PurchaseInvoiceDetails", "PurchaseInvoicePayments",
        "PurchaseInvoiceAttachments", "GoodsReceipts", "GoodsReceiptDetails",
        // Stok
        "InventoryLots", "InventoryTransactions", "Shipments", "ShipmentDetails", "StockCounts", "StockCountDetails",
        "StockCountEntries", "StockTransfers", "StockTransferDetails", "ProductionWarehouseHandoffs", "LocationMovements",
        // Üretim hareketleri
        "ProductionPlans", "ProductionPlanDetails", "ProductionOrders", "ProductionOrderLines", "ProductionOrderOutputs",
        "ProductionOrderReservations", "ProductionOrderSteps", "ProductionBatches", "ProductionConsumptions",
        "ProductionCCPMeasurements", "PackagingOrders", "PackagingOrderLines",
        // Finans: tahsilat/tediye, çek, cari/kasa/banka hareketleri, bakiye snapshot
        "BankTransactions", "Checks", "CheckHistories", "CheckEndorsements", "CheckDocuments", "CurrentAccountTransactions",
        "CurrentAccountBalances", "CashFlowTransactions", "CashPositions", "CashTransactions", "PaymentReceipts",
        "PaymentReceiptLines", "PaymentReceiptAllocations", "ExpenseVouchers", "ExpenseVoucherLines", "Transfers",
        // Muhasebe fişleri ve e-belgeler
        "JournalEntries", "JournalEntryDetails", "LedgerTransactions", "LedgerTransactionLines",
        "EInvoices", "EDeliveryNotes", "EDocumentLogs",
    };

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<TransactionDataResetService> _logger;

    public TransactionDataResetService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<TransactionDataResetService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    public async Task<ResetPreview> GetPreviewAsync(CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var onizleme = new ResetPreview { DatabaseName = ctx.Database.GetDbConnection().Database };
        // Rows are counted in the same child-before-parent order that ResetAsync deletes in, since
        // both rebuild the plan from the same model.
        foreach (var t in Plan(ctx).Sira)
            onizleme.Tables.Add(new ResetPreviewRow { Table = t.Name, Rows = await SayAsync(ctx, t, ct) });
        return onizleme;
    }

    public async Task<Result<ResetResult>> ResetAsync(bool reseedIdentity, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var (sira, bosaltilacak) = Plan(ctx);
        var sonuc = new ResetResult();
        // The raw SQL, the ExecuteUpdateAsync balance resets and the reseed all run on this one
        // context, so they share this transaction and commit or roll back together.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        try
        {
            // Tanım tablolarının (ve döngüdeki hareket tablolarının) isteğe bağlı bağları önce kopar.
            foreach (var (tablo, kolonlar) in bosaltilacak)
                await ctx.Database.ExecuteSqlRawAsync($"UPDATE {Ad(ctx, tablo)} SET {string.Join(", ", kolonlar.Select(k => Kolon(ctx, k) + " = NULL"))} " +
                    $"WHERE {string.Join(" OR ", kolonlar.Select(k => Kolon(ctx, k) + " IS NOT NULL"))};", ct);

            var silinenTablolar = new List<StoreObjectIdentifier>();
            foreach (var t in sira)
            {
                // This is a whole-table DELETE with no WHERE; the order from Plan empties each
                // dependent table before the table it points to.
                var silinen = await ctx.Database.ExecuteSqlRawAsync($"DELETE FROM {Ad(ctx, t)};", ct);
                sonuc.DeletedRows += silinen;
                // ClearedTables counts every planned table, even one that was already empty, while
                // only tables that lost rows are kept for reseeding.
                sonuc.ClearedTables++;
                if (silinen > 0) silinenTablolar.Add(t);
            }

            // Bakiyeler: cari (kullanılan kredi), kasa, banka, hesap planı.
            sonuc.BalanceResets =
                await ctx.BusinessPartners.IgnoreQueryFilters().Where(x => x.CreditUsed != 0)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CreditUsed, 0m), ct)
                + await ctx.CashRegisters.IgnoreQueryFilters().Where(x => x.CurrentBalance != 0)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CurrentBalance, 0m), ct)
                + await ctx.BankAccounts.IgnoreQueryFilters().Where(x => x.CurrentBalance != 0 || x.AvailableBalance != 0)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.CurrentBalance, 0m).SetProperty(x => x.AvailableBalance, 0m), ct)
                + await ctx.Accounts.IgnoreQueryFilters().Where(x => x.Balance != 0 || x.DebitBalance != 0 || x.CreditBalance != 0)
                    .ExecuteUpdateAsync(s => s.SetProperty(x => x.Balance, 0m).SetProperty(x => x.DebitBalance, 0m).SetProperty(x => x.CreditBalance, 0m), ct);

            if (reseedIdentity)
                sonuc.Reseeded = await KimlikleriSifirlaAsync(ctx, silinenTablolar, ct);

            await tx.CommitAsync(ct);
            _logger.LogWarning("Hareket verileri sıfırlandı: {Tablo} tablo, {Satir} satır, {Bakiye} bakiye.",
                sonuc.ClearedTables, sonuc.DeletedRows, sonuc.BalanceResets);
            return Result<ResetResult>.Success(sonuc);
        }
        catch (Exception ex)
        {
            // The rollback also undoes the NULL updates and the deletes, which is why the failure
            // text can say nothing was removed.
            await tx.RollbackAsync(ct);
            _logger.LogError(ex, "Hareket verisi sıfırlama hatası (geri alındı).");
            return Result<ResetResult>.Failure($"Sıfırlama hatası (geri alındı, hiçbir şey silinmedi): {ex.Message}");
        }
    }

    /// <summary>
    /// Silinecek tablolar (çocuklar önce) ve NULL'lanacak isteğe bağlı FK kolonları.
    /// </summary>
    private static (List<StoreObjectIdentifier> Sira, List<(StoreObjectIdentifier Tablo, List<string> Kolonlar)> Bosalt) Plan(CyriviaDbContext ctx)
    {
        // Her tablo için FK'ler: (bağımlı tablo, asıl tablo, kolonlar, zorunlu mu)
        var fkler = ctx.Model.GetEntityTypes().Where(e => Tablo(e) != null)
            .SelectMany(e => e.GetForeignKeys().Where(fk => Tablo(fk.PrincipalEntityType) != null).Select(fk =>
            {
                // Column names are resolved against the dependent table d, because a property's
                // column name is looked up per table. Self-referencing keys are dropped a few
                // lines below, so a table that points at itself never blocks its own deletion in
                // the ordering loop.
                var d = Tablo(e)!.Value;
                return (Bagimli: d, Asil: Tablo(fk.PrincipalEntityType)!.Value,
                        Kolonlar: fk.Properties.Select(p => p.GetColumnName(d)!).ToList(), fk.IsRequired);
            }))
            .Where(f => !f.Bagimli.Equals(f.Asil)).Distinct().ToList();

        // Each DbSet name is turned into its entity type through the generic argument of the
        // property type (DbSet<T> gives T), and then into a table identifier. The loop after this
        // adds one dependent at a time, which makes the growth transitive. It ends when
        // FirstOrDefault finds nothing and returns the default tuple, whose null Kolonlar fails
        // the property pattern.
        var kume = HareketKumeleri
            .Select(n => Tablo(ctx.Model.FindEntityType(typeof(CyriviaDbContext).GetProperty(n)!.PropertyType.GenericTypeArguments[0])!)!.Value)
            .ToHashSet();
        // Zorunlu FK ile hareket kaydına bağlı her satır onsuz var olamaz: kümeye katılır.
        while (fkler.FirstOrDefault(f => f.IsRequired && kume.Contains(f.Asil) && !kume.Contains(f.Bagimli)) is { Kolonlar: not null } ek)
            kume.Add(ek.Bagimli);

        // Optional keys that lead from tables outside the set into it name the columns to NULL.
        // Rows of those outside tables survive while the rows they point at are deleted.
        var bosalt = fkler.Where(f => !f.IsRequired && kume.Contains(f.Asil) && !kume.Contains(f.Bagimli)).ToList();
        var kalan = fkler.Where(f => kume.Contains(f.Asil) && kume.Contains(f.Bagimli)).ToList();
        var sira = new List<StoreObjectIdentifier>();
        // Sorting by name makes the order repeatable among tables that become ready in the same
        // round.
        var bekleyen = kume.OrderBy(t => t.Name).ToList();
        // Example: if table A holds a key to table B, only A is ready in the first round. Once A
        // is queued its edge is dropped, and B is ready in the next round.
        while (bekleyen.Count > 0)
        {
            // Kendisine bekleyen bir tablodan bağ kalmamış tablolar silinebilir.
            var hazir = bekleyen.Where(t => !kalan.Any(f => f.Asil.Equals(t))).ToList();
            // No table is ready only when the remaining edges inside the set form a cycle.
            if (hazir.Count == 0)
            {
                // Döngü: döngüdeki isteğe bağlı bağlar önce NULL'lanır.
                var kopar = kalan.Where(f => !f.IsRequired).ToList();
                // When only required edges are left there is nothing to break, so the remaining
                // tables are appended in name order and the loop ends.
                if (kopar.Count == 0) { sira.AddRange(bekleyen); break; }
                // Every optional edge still in kalan goes to the NULL list, not only the ones on
                // the cycle. ResetAsync runs that list before any DELETE.
                bosalt.AddRange(kopar);
                kalan.RemoveAll(f => !f.IsRequired);
                continue;
            }
            sira.AddRange(hazir);
            bekleyen.RemoveAll(hazir.Contains);
            // Edges whose dependent is now queued no longer hold their principal back.
            kalan.RemoveAll(f => hazir.Contains(f.Bagimli));
        }
        // Columns are grouped per dependent table so each table gets a single UPDATE; Distinct
        // drops a column named by more than one key.
        return (sira, bosalt.GroupBy(f => f.Bagimli)
            .Select(g => (g.Key, g.SelectMany(f => f.Kolonlar).Distinct().ToList())).ToList());
    }

    /// <summary>
    /// Entity types without a table name, such as those mapped only to a view or a SQL query, give
    /// null and are left out of the plan.
    /// </summary>
    private static StoreObjectIdentifier? Tablo(IReadOnlyEntityType e) =>
        e.GetTableName() is { } ad ? StoreObjectIdentifier.Table(ad, e.GetSchema()) : null;

    /// <summary>
    /// Quotes schema and table in the current provider's syntax, for example double quotes on
    /// PostgreSQL and brackets on SQL Server.
    /// </summary>
    private static string Ad(DbContext ctx, StoreObjectIdentifier t) =>
        ctx.GetService<ISqlGenerationHelper>().DelimitIdentifier(t.Name, t.Schema);

    private static string Kolon(DbContext ctx, string kolon) => ctx.GetService<ISqlGenerationHelper>().DelimitIdentifier(kolon);

    /// <summary>
    /// The CAST keeps the result 64-bit on SQL Server too, where COUNT returns int. The column is
    /// named Value because SqlQueryRaw for a scalar type reads a column of that name.
    /// </summary>
    private static Task<long> SayAsync(DbContext ctx, StoreObjectIdentifier t, CancellationToken ct) =>
        ctx.Database.SqlQueryRaw<long>($"SELECT CAST(COUNT(*) AS BIGINT) AS {Kolon(ctx, "Value")} FROM {Ad(ctx, t)}").SingleAsync(ct);

    /// <summary>
    /// Satır silinen tabloların tek kolonlu, veritabanının ürettiği anahtar sayacını 1'e alır.
    /// Yalnız PostgreSQL ve SQL Server'da; başka sağlayıcıda false.
    /// </summary>
    private static async Task<bool> KimlikleriSifirlaAsync(CyriviaDbContext ctx, List<StoreObjectIdentifier> tablolar, CancellationToken ct)
    {
        var pg = ctx.Database.IsNpgsql();
        if (!pg && !ctx.Database.IsSqlServer()) return false;
        foreach (var t in tablolar)
        {
            // Only root entity types of the table are checked, and only a single-column int or
            // long key generated on add qualifies; any other table is skipped.
            var anahtar = ctx.Model.GetEntityTypes().Where(e => Tablo(e)?.Equals(t) == true && e.BaseType == null)
                .Select(e => e.FindPrimaryKey()).FirstOrDefault(k => k is { Properties.Count: 1 }
                    && k.Properties[0].ValueGenerated == ValueGenerated.OnAdd
                    && (k.Properties[0].ClrType == typeof(int) || k.Properties[0].ClrType == typeof(long)));
            if (anahtar == null) continue;
            // On PostgreSQL, setval with false makes the next generated value 1. On SQL Server,
            // RESEED 0 on a table that has held rows also makes the next identity 1.
            var kolon = anahtar.Properties[0].GetColumnName(t)!;
            // Ad ve kolon modelden gelir; tek tırnak içerebilecek bir ad yoktur.
            await ctx.Database.ExecuteSqlRawAsync(pg
                ? $"SELECT setval(pg_get_serial_sequence('{Ad(ctx, t)}', '{kolon}'), 1, false);"
                : $"DBCC CHECKIDENT ('{Ad(ctx, t)}', RESEED, 0);", ct);
        }
        // True means the provider is supported, even when no table had a qualifying key.
        return true;
    }
}
