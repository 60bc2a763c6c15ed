using CYRIVIA.Application.DTOs.Migration;

namespace CYRIVIA.Application.Interfaces.Migration;

/// <summary>
/// VALRETOR Migration Service Interface
/// </summary>
public interface IValretorMigrationService
{
    /// <summary>
    /// Test SQL Server connection
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(ValretorConnectionSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Get migration statistics from source database
    /// </summary>
    Task<MigrationStatistics> GetStatisticsAsync(ValretorConnectionSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Migrate groups
    /// </summary>
    Task<MigrationResult> MigrateGroupsAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate products (with T-code generation)
    /// </summary>
    Task<MigrationResult> MigrateProductsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate packaging data (multi-unit products)
    /// </summary>
    Task<MigrationResult> MigratePackagingDataAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate product price lists
    /// </summary>
    Task<MigrationResult> MigrateProductPriceListsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Update product tax rates from VALRETOR source data (orphan products not in primary stages migration)
    /// </summary>
    Task<MigrationResult> UpdateProductTaxFromValretorAsync(ValretorConnectionSettings settings, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customers (cari hesaplar) with T-code generation
    /// </summary>
    Task<MigrationResult> MigrateCustomersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customer branches (LOGREF) and update source_cari_no from KNMMAIN
    /// </summary>
    Task<MigrationResult> MigrateCustomerBranchesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Seed chain (zincir) code → customer ID mapping (CRS01→CUST maps to 19)
    /// Must run after MigrateCustomerBranchesAsync
    /// </summary>
    Task<MigrationResult> SeedChainOrderMappingsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate salespeople (personel) with T-code generation
    /// </summary>
    Task<MigrationResult> MigrateSalespeopleAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate car regions (ARAC_BOLGELERI → CarRegions)
    /// </summary>
    Task<MigrationResult> MigrateCarBolgeAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customer contacts (BOSCARI → Customer.AuthorizedPerson)
    /// </summary>
    Task<MigrationResult> MigrateCustomerContactsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate warehouses with T-code generation
    /// </summary>
    Task<MigrationResult> MigrateWarehousesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate production/quality groups (Uretim, Kalite tables)
    /// </summary>
    Task<MigrationResult> MigrateProductionGroupsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate production orders (URETIM before OF* / PLC*, KLTNO linkage begins here)
    /// </summary>
    Task<MigrationResult> MigrateProductionOrdersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate production order lines (URETIM_TNR)
    /// </summary>
    Task<MigrationResult> MigrateProductionLinesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate production data (FIFO layers + movements) from VALRETOR table STKHRK
    /// </summary>
    Task<MigrationResult> MigrateProductionDataAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate warehouse stock levels from VALRETOR source view VW_WHSTOCKTOTALS
    /// </summary>
    Task<MigrationResult> MigrateWarehouseStocksAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Copy missing devir stokları (AmbarId=0, OpeningBalance/MIGR_000+MIGR_001) into WarehouseStocks
    /// so they participate in the authoritative opening-stock picture on the fatura pad.
    /// </summary>
    Task<MigrationResult> MigrateStockOpeningFromDevirAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Clean existing data before migration
    /// </summary>
    Task<MigrationResult> CleanExistingDataAsync(MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Clean sales-related non-core data only (sales docs, quotes, orders, returns, shipments, etc.)
    /// Preserves critical data parents.
    /// </summary>
    Task<MigrationResult> CleanSalesDataAsync(MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Refresh weight-based unit conversions after product migration/update.
    /// Reads weight data from VALRETOR TUALHAM via GetValretorProductPackagingDataAsync,
    /// then creates/updates weight conversions in ProductUnitConversions.
    /// </summary>
    Task<MigrationResult> RefreshWeightConversionsAsync(ValretorConnectionSettings settings, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate recipe/BOM headers from VALRETOR (REC_BASLIK → BillOfMaterials)
    /// Creates recipe→KLTNO mapping in koli_to_product_mapping for detail migration.
    /// </summary>
    Task<MigrationResult> MigrateRecipesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate recipe details from VALRETOR (REC_DETAY → BillOfMaterialDetails)
    /// Joins recipe header mapping (REICRC→infnum), koli mapping (KLTNRC→UrunId), and stock mapping (ststok→stkodu).
    /// </summary>
    Task<MigrationResult> MigrateRecipeDetailsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate all recipe/BOM data (headers + details).
    /// </summary>
    Task<MigrationResult> MigrateRecipeDataAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customer addresses (irsaliye adresleri) from CRDADRDEF.
    /// Each distinct shipping address → Address record linked to CustomerId.
    /// </summary>
    Task<MigrationResult> MigrateAddressesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customer discount rules from VALRETOR IKMECARI + IKMEUGROUP.
    /// </summary>
    Task<MigrationResult> MigrateCustomerDiscountsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate product campaigns from VALRETOR IKMEKAMPANYA + IKMEKMPNREC.
    /// </summary>
    Task<MigrationResult> MigrateKampanyaAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate customer-specific defined products from VALRETOR IKMETANIM.
    /// </summary>
    Task<MigrationResult> MigrateCustomerDefinedProductsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate sales documents (invoice/order/waybill) from VALRETOR source.
    /// </summary>
    Task<MigrationResult> MigrateSalesDocumentsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate purchase documents (purchase invoice/order/waybill) from VALRETOR source.
    /// </summary>
    Task<MigrationResult> MigratePurchaseDocumentsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate chart of accounts from VALRETOR source (KOZA.MUS)
    /// </summary>
    Task<MigrationResult> MigrateChartOfAccountsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate account opening balances from VALRETOR source (MIZAN.KAPBAK)
    /// </summary>
    Task<MigrationResult> MigrateAccountOpeningBalancesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate bank accounts from VALRETOR source (BANKA_HESAPLAR)
    /// </summary>
    Task<MigrationResult> MigrateBankAccountsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate cash registers from VALRETOR source (KASA_HESAPLAR)
    /// </summary>
    Task<MigrationResult> MigrateCashRegistersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate cost centers from VALRETOR source (MRP_TANIMLAR)
    /// </summary>
    Task<MigrationResult> MigrateCostCentersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate general journal entries from VALRETOR source (KOZA.MUS + KOZA.YPK + MIZAN)
    /// </summary>
    Task<MigrationResult> MigrateJournalEntriesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate ledger transactions from VALRETOR source (KASA_HAREKETLERI + BANKA_HAREKETLERI)
    /// </summary>
    Task<MigrationResult> MigrateLedgerTransactionsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate opening balance ledger transaction from VALRETOR MIZAN.KAPBAK.
    /// Must run after ledger transactions and accounts.
    /// </summary>
    Task<MigrationResult> MigrateOpeningBalanceLedgerTransactionAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate check records from VALRETOR source (ALINANCEK tables + STOCKSLI)
    /// </summary>
    Task<MigrationResult> MigrateChecksAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate inter-account transfer ledger transactions from VALRETOR (KAHAXLINE, BAHAXLINE)
    /// </summary>
    Task<MigrationResult> MigrateTransfersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Remove duplicate VirmanIn/VirmanOut ledger transactions created by dual hook-up
    /// </summary>
    Task<MigrationResult> CleanupDuplicateVirmanTransactionsAsync(CancellationToken ct = default);

    /// <summary>
    /// Fix expense transactions that were created with Direction=In instead of Direction=Out
    /// for accounts with AccountType=Gider. This is a one-time fix for data created before
    /// the MigrateExpensesAsync direction fix.
    /// </summary>
    Task<MigrationResult> FixExpenseTransactionDirectionAsync(CancellationToken ct = default);

    /// <summary>
    /// Migrate payment receipts (makbuzlar) from VALRETOR source (KASHRK tables)
    /// </summary>
    Task<MigrationResult> MigratePaymentReceiptsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate expense transactions from VALRETOR source (KAS tables)
    /// </summary>
    Task<MigrationResult> MigrateExpensesAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate current account (customer) opening balances from VALRETOR.
    /// Creates CurrentAccountOpenings + opening balance CurrentAccountTransactions.
    /// Must run after CustomerMigration.
    /// </summary>
    Task<MigrationResult> MigrateCurrentAccountOpeningsAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate current account transactions from VALRETOR CARHAR table.
    /// Creates CurrentAccountTransactions for each customer movement.
    /// Must run after CustomerMigration.
    /// </summary>
    Task<MigrationResult> MigrateCurrentAccountTransactionsFromCarharAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate current account transactions from VALRETOR FISDATA.CARHAR table (database 2).
    /// Creates CurrentAccountTransactions for each customer movement.
    /// Must run after CustomerMigration and ProductMigration.
    /// </summary>
    Task<MigrationResult> MigrateCurrentAccountFromFisdataAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate ALL finance-related tables in proper FK dependency order.
    /// Wraps 7 individual methods: COA → AccountOpeningBalances → Ledger+Opening →
    /// Recalculate → Checks → TransitLog → Transfers → RecalculateBalances
    /// </summary>
    Task<MigrationResult> MigrateAllFinanceAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Recalculate Account entity OpeningBalance/CurrentBalance from
    /// SubCurrentAccountTransaction data (which uses opening transactions).
    /// Call this after all financial migrations (SubCurrentAccountTransactions, Checks, LedgerTransactions).
    /// </summary>
    Task<MigrationResult> RecalculateAccountBalancesAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Recalculate CurrentAccount OpeningBalance and CurrentBalance from migrated CurrentAccountTransaction records.
    /// Groups transactions by CustomerId and Direction, then sets OpeningBalance = Debit - Credit,
    /// CurrentBalance = sum of all transactions. Call this after all current account migrations.
    /// </summary>
    Task<MigrationResult> RecalculateCurrentAccountBalancesAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Verify balance signs between VALRETOR source and CYRIVIA migration data.
    /// Compares customer balances (SingleList), cash register balances (KASACRD),
    /// bank account balances (BANKACRD), and SubLedger sign conventions.
    /// Generates a detailed report of discrepancies.
    /// </summary>
    Task<MigrationBalanceVerificationResult> VerifyMigrationBalancesAsync(ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR accounts for interactive selection dialog
    /// </summary>
    Task<List<ValretorAccountDto>> GetValretorAccountsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR journal entries (KOZA) for interactive selection dialog
    /// </summary>
    Task<List<ValretorJournalHeaderDto>> GetValretorJournalEntriesAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR checks (ALINANCEK) for interactive selection dialog
    /// </summary>
    Task<List<ValretorReceivedCheckDto>> GetValretorChecksAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR transfers (KAHAXLINE/BAHAXLINE) for interactive selection dialog
    /// </summary>
    Task<List<ValretorTransferDto>> GetValretorTransfersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Migrate all data (groups, products, customers, salespeople, warehouses)
    /// </summary>
    Task<List<MigrationResult>> MigrateAllAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Migrate first 10 customers as test
    /// </summary>
    Task<List<MigrationResult>> MigrateTestCustomersAsync(ValretorConnectionSettings settings, MigrationOptions options, IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Backup all current ImageUrl values from products to a temporary dictionary.
    /// ImageUrls persist across migration runs (in-memory) but this provides a safety net.
    /// </summary>
    Task<int> BackupImageUrlsAsync(CancellationToken ct = default);

    /// <summary>
    /// Restore ImageUrls that were cleared by a migration run (e.g. VALRETOR migration).
    /// Only restores if ImageUrl is currently null/empty but exists in backup.
    /// </summary>
    Task<MigrationResult> RestoreImageUrlsAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Batch-assign ImageUrls in database from VALRETOR source (TICNO/TIC2NO fields).
    /// </summary>
    Task<MigrationResult> AssignProductImagesAsync(IProgress<MigrationProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR products for interactive selection dialog
    /// </summary>
    Task<List<ValretorProductDto>> GetValretorProductsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR customers for interactive selection dialog
    /// </summary>
    Task<List<ValretorCustomerDto>> GetValretorCustomersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR groups for interactive selection dialog
    /// </summary>
    Task<List<ValretorGroupDto>> GetValretorGroupsAsync(ValretorConnectionSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR production groups for interactive selection dialog
    /// </summary>
    Task<List<ValretorProductionGroupDto>> GetValretorProductionGroupsAsync(ValretorConnectionSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR production orders for interactive selection dialog
    /// </summary>
    Task<List<ValretorProductionHeaderDto>> GetValretorProductionOrdersAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default, DateTime? dateStart = null, DateTime? dateEnd = null);

    /// <summary>
    /// Get VALRETOR production lines for interactive selection dialog
    /// </summary>
    Task<List<ValretorProductionLineDto>> GetValretorProductionLinesAsync(ValretorConnectionSettings settings, string? orderNumber = null, CancellationToken ct = default, DateTime? dateStart = null, DateTime? dateEnd = null);

    /// <summary>
    /// Get VALRETOR recipes for interactive selection dialog
    /// </summary>
    Task<List<ValretorRecipeHeaderDto>> GetValretorRecipesAsync(ValretorConnectionSettings settings, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR recipe details for interactive selection dialog
    /// </summary>
    Task<List<ValretorRecipeDetailDto>> GetValretorRecipeDetailsAsync(ValretorConnectionSettings settings, string? recipeNumber = null, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR customer discounts for interactive selection dialog
    /// </summary>
    Task<List<ValretorDiscountDto>> GetValretorDiscountsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Get VALRETOR customer products for interactive selection dialog
    /// </summary>
    Task<List<ValretorCustomerProductDto>> GetValretorCustomerProductsAsync(ValretorConnectionSettings settings, int skip = 0, int take = 100, CancellationToken ct = default);

    /// <summary>
    /// Diagnostic: Compare VALRETOR current account transactions with CYRIVIA migrated data for a specific partner.
    /// Extracts customer from VALRETOR shipment headers via KngRef, queries CARHAR, and compares with CYRIVIA migration rows.
    /// </summary>
    Task<string> ComparePartnerTransactionsAsync(ValretorConnectionSettings settings, string[] chnos, int cyriviaPartnerId, string partnerName, CancellationToken ct = default);

    /// <summary>
    /// Run cross-DB partner verification reports.
    /// </summary>
    Task<MigrationVerificationReport> VerifyPartnerDataAsync(ValretorConnectionSettings settings, string partnerName, string[] cyriviaChnos, int? cyriviaPartnerId, CancellationToken ct = default);

    /// <summary>
    /// Sync Code sequences with the actual maximum code values found in the database.
    /// Should be called after migration to ensure code sequences are properly synchronized.
    /// </summary>
    Task<MigrationResult> SyncCodeSequencesAsync(ValretorConnectionSettings settings, CancellationToken ct = default);
}
