/*
 * Declares the application's Entity Framework context, with a DbSet per entity, plus static
 * helpers that work on a given context. CreateForMigrationScript builds a context from the
 * appsettings.json found beside the program. TrySetStateAsync and NextSequenceBaseAsync read and
 * save through the caller's context, the first inside the caller's transaction. ModulSemalari
 * assigns each table a schema from a name list, and SilinmisKayitFiltresi hides soft-deleted rows
 * from every query; both work on a ModelBuilder and so run during model building.
 */
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Communication;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Pdks.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// The sets of the master data, sales, production, HR, accounting and system modules. The other
/// modules' sets are in CyriviaDbContext.OtherModuleSets.cs, the mappings in
/// .IndexesProviderAndSave.cs and .OnModelCreating.cs.
/// </summary>
public partial class CyriviaDbContext : DbContext
{
    /// <summary>
    /// Takes fully built options, so the provider and connection are chosen by whoever builds them,
    /// as CreateForMigrationScript does below.
    /// </summary>
    public CyriviaDbContext(DbContextOptions<CyriviaDbContext> options) : base(options)
    {
    }

    // MDM module
    public DbSet<Product> Products => Set<Product>();
    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on every read, so it has no field and no setter and
    /// is never null.
    /// </summary>
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ProductCarton> ProductCartons => Set<ProductCarton>();
    public DbSet<ProductCost> ProductCosts => Set<ProductCost>();
    public DbSet<ProductPackaging> ProductPackagings => Set<ProductPackaging>();
    public DbSet<ProductPackageDefinition> ProductPackageDefinitions => Set<ProductPackageDefinition>();
    public DbSet<ProductPurchasePriceHistory> ProductPurchasePriceHistories => Set<ProductPurchasePriceHistory>();
    public DbSet<ProductUnitConversion> ProductUnitConversions => Set<ProductUnitConversion>();
    public DbSet<BusinessPartner> BusinessPartners => Set<BusinessPartner>();
    public DbSet<BusinessPartnerEInvoiceProfile> BusinessPartnerEInvoiceProfiles => Set<BusinessPartnerEInvoiceProfile>();
    public DbSet<Address> Addresses => Set<Address>();
    public DbSet<CYRIVIA.Domain.Entities.MDM.Warehouse> Warehouses => Set<CYRIVIA.Domain.Entities.MDM.Warehouse>();
    public DbSet<WarehouseLocation> WarehouseLocations => Set<WarehouseLocation>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<Country> Countries => Set<Country>();
    public DbSet<City> Cities => Set<City>();
    public DbSet<District> Districts => Set<District>();
    /// <summary>
    /// DeliveryZones, ProductBarcodes, ProductCartons, ProductCosts, ProductPackagings and
    /// LabelTemplates are listed under dbo in the schema list. PalletTypes, PalletLoadPlans and
    /// ProductPurchasePriceHistories appear in no list, so they stay in the default schema unless a
    /// ToTable call gives them one.
    /// </summary>
    public DbSet<DeliveryZone> DeliveryZones => Set<DeliveryZone>();
    public DbSet<Tax> Taxes => Set<Tax>();
    public DbSet<PaymentTerm> PaymentTerms => Set<PaymentTerm>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListItem> PriceListItems => Set<PriceListItem>();
    public DbSet<Brand> Brands => Set<Brand>();
    public DbSet<BrandBarcodeConfig> BrandBarcodeConfigs => Set<BrandBarcodeConfig>();
    public DbSet<BarcodePrefix> BarcodePrefixes => Set<BarcodePrefix>();
    public DbSet<BarcodeAllocation> BarcodeAllocations => Set<BarcodeAllocation>();
    public DbSet<Allergen> Allergens => Set<Allergen>();
    public DbSet<AccountingGroup> AccountingGroups => Set<AccountingGroup>();
    /// <summary>
    /// Although declared among the master data sets, GeneralLedgerAccounts is listed under the
    /// Accounting schema.
    /// </summary>
    public DbSet<GeneralLedgerAccount> GeneralLedgerAccounts => Set<GeneralLedgerAccount>();
    public DbSet<PalletType> PalletTypes => Set<PalletType>();
    public DbSet<PalletLoadPlan> PalletLoadPlans => Set<PalletLoadPlan>();
    public DbSet<LabelTemplate> LabelTemplates => Set<LabelTemplate>();

    // Sales module
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderDetail> SalesOrderDetails => Set<SalesOrderDetail>();
    public DbSet<SalesOrderReservation> SalesOrderReservations => Set<SalesOrderReservation>();
    public DbSet<SalesQuotation> SalesQuotations => Set<SalesQuotation>();
    public DbSet<SalesQuotationDetail> SalesQuotationDetails => Set<SalesQuotationDetail>();
    public DbSet<DeliveryNote> DeliveryNotes => Set<DeliveryNote>();
    public DbSet<DeliveryNoteDetail> DeliveryNoteDetails => Set<DeliveryNoteDetail>();
    /// <summary>
    /// DispatchLists and DispatchListItems are listed under dbo rather than Sales.
    /// SalesOrderReservations, ReturnReceipts, ReturnReceiptDetails, QualityCallRecords and
    /// BulkOrderImportBatches are in no schema list.
    /// </summary>
    public DbSet<DispatchList> DispatchLists => Set<DispatchList>();
    public DbSet<DispatchListItem> DispatchListItems => Set<DispatchListItem>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceDetail> SalesInvoiceDetails => Set<SalesInvoiceDetail>();
    public DbSet<SalesReturn> SalesReturns => Set<SalesReturn>();
    public DbSet<SalesReturnDetail> SalesReturnDetails => Set<SalesReturnDetail>();
    public DbSet<ReturnReceipt> ReturnReceipts => Set<ReturnReceipt>();
    public DbSet<QualityCallRecord> QualityCallRecords => Set<QualityCallRecord>();
    public DbSet<ReturnReceiptDetail> ReturnReceiptDetails => Set<ReturnReceiptDetail>();
    public DbSet<BulkOrderImportBatch> BulkOrderImportBatches => Set<BulkOrderImportBatch>();

    // Purchase module
    public DbSet<PurchaseRequisition> PurchaseRequisitions => Set<PurchaseRequisition>();
    /// <summary>
    /// Unlike the other purchasing tables, PurchaseQuotations, PurchaseQuotationRevisions and
    /// PurchaseInvoiceAttachments are in no schema list.
    /// </summary>
    public DbSet<PurchaseQuotation> PurchaseQuotations => Set<PurchaseQuotation>();
    public DbSet<PurchaseQuotationRevision> PurchaseQuotationRevisions => Set<PurchaseQuotationRevision>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderDetail> PurchaseOrderDetails => Set<PurchaseOrderDetail>();
    public DbSet<PurchaseInvoiceAttachment> PurchaseInvoiceAttachments => Set<PurchaseInvoiceAttachment>();
    public DbSet<GoodsReceipt> GoodsReceipts => Set<GoodsReceipt>();
    public DbSet<GoodsReceiptDetail> GoodsReceiptDetails => Set<GoodsReceiptDetail>();

    // Production module
    public DbSet<BillOfMaterials> BillOfMaterials => Set<BillOfMaterials>();
    public DbSet<BOMDetail> BOMDetails => Set<BOMDetail>();
    public DbSet<BOMOutput> BOMOutputs => Set<BOMOutput>();
    public DbSet<BOMProductionParameter> BOMProductionParameters => Set<BOMProductionParameter>();
    public DbSet<ProductionOrder> ProductionOrders => Set<ProductionOrder>();
    /// <summary>
    /// ProductionOrderLines, ProductionOrderOutputs, ProductionGroups, PackagingOrders and the
    /// operation tables go to dbo, while ProductionOrderReservations and ProductionOrderSteps
    /// appear in no list.
    /// </summary>
    public DbSet<ProductionOrderLine> ProductionOrderLines => Set<ProductionOrderLine>();
    public DbSet<ProductionOrderOutput> ProductionOrderOutputs => Set<ProductionOrderOutput>();
    public DbSet<ProductionOrderReservation> ProductionOrderReservations => Set<ProductionOrderReservation>();
    public DbSet<ProductionOrderStep> ProductionOrderSteps => Set<ProductionOrderStep>();
    public DbSet<ProductionBatch> ProductionBatches => Set<ProductionBatch>();
    public DbSet<ProductionConsumption> ProductionConsumptions => Set<ProductionConsumption>();
    public DbSet<ProductionCCPMeasurement> ProductionCCPMeasurements => Set<ProductionCCPMeasurement>();
    public DbSet<ProductionGroup> ProductionGroups => Set<ProductionGroup>();
    public DbSet<ProductionLine> ProductionLines => Set<ProductionLine>();
    public DbSet<ProductionPlan> ProductionPlans => Set<ProductionPlan>();
    public DbSet<ProductionPlanDetail> ProductionPlanDetails => Set<ProductionPlanDetail>();
    public DbSet<PackagingOrder> PackagingOrders => Set<PackagingOrder>();
    public DbSet<PackagingOrderLine> PackagingOrderLines => Set<PackagingOrderLine>();
    public DbSet<OperationProcedure> OperationProcedures => Set<OperationProcedure>();
    public DbSet<OperationStep> OperationSteps => Set<OperationStep>();
    public DbSet<Routing> Routings => Set<Routing>();
    public DbSet<RoutingOperation> RoutingOperations => Set<RoutingOperation>();
    public DbSet<WorkCenter> WorkCenters => Set<WorkCenter>();
    public DbSet<WorkCenterCalendar> WorkCenterCalendars => Set<WorkCenterCalendar>();
    public DbSet<OEERecord> OEERecords => Set<OEERecord>();

    // Logistics module
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    /// <summary>
    /// Vehicles and Drivers make up the whole Logistics schema list.
    /// </summary>
    public DbSet<Driver> Drivers => Set<Driver>();

    // Accounting module
    public DbSet<AccountingPeriod> AccountingPeriods => Set<AccountingPeriod>();
    public DbSet<LedgerAccount> LedgerAccounts => Set<LedgerAccount>();
    public DbSet<LedgerTransaction> LedgerTransactions => Set<LedgerTransaction>();
    public DbSet<LedgerTransactionLine> LedgerTransactionLines => Set<LedgerTransactionLine>();

    // HR module
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Position> Positions => Set<Position>();
    public DbSet<ShiftDefinition> ShiftDefinitions => Set<ShiftDefinition>();
    public DbSet<ShiftAssignment> ShiftAssignments => Set<ShiftAssignment>();
    public DbSet<LeaveType> LeaveTypes => Set<LeaveType>();
    public DbSet<LeaveRequest> LeaveRequests => Set<LeaveRequest>();
    public DbSet<PublicHoliday> PublicHolidays => Set<PublicHoliday>();
    public DbSet<AttendanceRecord> AttendanceRecords => Set<AttendanceRecord>();
    public DbSet<MonthlyAttendanceSummary> MonthlyAttendanceSummaries => Set<MonthlyAttendanceSummary>();
    public DbSet<Overtime> Overtimes => Set<Overtime>();
    public DbSet<PayrollPeriod> PayrollPeriods => Set<PayrollPeriod>();
    public DbSet<PayrollItem> PayrollItems => Set<PayrollItem>();
    public DbSet<Salary> Salaries => Set<Salary>();
    public DbSet<EmployeeEducation> EmployeeEducations => Set<EmployeeEducation>();
    public DbSet<EmployeeFamilyMember> EmployeeFamilyMembers => Set<EmployeeFamilyMember>();
    public DbSet<EmployeeEmergencyContact> EmployeeEmergencyContacts => Set<EmployeeEmergencyContact>();
    public DbSet<EmployeeDocumentChecklist> EmployeeDocumentChecklists => Set<EmployeeDocumentChecklist>();
    public DbSet<TimeClockDevice> TimeClockDevices => Set<TimeClockDevice>();
    public DbSet<TimeClockLog> TimeClockLogs => Set<TimeClockLog>();
    /// <summary>
    /// These two sets use entities from this project's Pdks namespace, and their tables are listed
    /// under dbo.
    /// </summary>
    public DbSet<PdksConnectionSetting> PdksConnectionSettings => Set<PdksConnectionSetting>();
    public DbSet<PdksPersonnelMapping> PdksPersonnelMappings => Set<PdksPersonnelMapping>();

    // Document module
    public DbSet<CYRIVIA.Domain.Entities.Document.Document> Documents => Set<CYRIVIA.Domain.Entities.Document.Document>();
    public DbSet<CYRIVIA.Domain.Entities.Document.DocumentCategory> DocumentCategories => Set<CYRIVIA.Domain.Entities.Document.DocumentCategory>();
    public DbSet<CYRIVIA.Domain.Entities.Document.DocumentVersion> DocumentVersions => Set<CYRIVIA.Domain.Entities.Document.DocumentVersion>();
    public DbSet<CYRIVIA.Domain.Entities.Document.DocumentTemplate> DocumentTemplates => Set<CYRIVIA.Domain.Entities.Document.DocumentTemplate>();

    // Messages and notifications
    public DbSet<InternalMessage> InternalMessages => Set<InternalMessage>();
    public DbSet<InternalMessageRecipient> InternalMessageRecipients => Set<InternalMessageRecipient>();
    public DbSet<UserTask> UserTasks => Set<UserTask>();
    public DbSet<NotificationChannel> NotificationChannels => Set<NotificationChannel>();
    public DbSet<NotificationTemplate> NotificationTemplates => Set<NotificationTemplate>();
    public DbSet<NotificationLog> NotificationLogs => Set<NotificationLog>();
    public DbSet<UserNotification> UserNotifications => Set<UserNotification>();

    // System module
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    /// <summary>
    /// ApprovalChains and ClientMachines are the only system sets missing from the System list.
    /// </summary>
    public DbSet<ApprovalChain> ApprovalChains => Set<ApprovalChain>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
    public DbSet<CodeSequence> CodeSequences => Set<CodeSequence>();
    public DbSet<ClientMachine> ClientMachines => Set<ClientMachine>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();

    /// <summary>
    /// Uygulama dışından çalışan betikler için: uygulama klasöründeki appsettings.json'un
    /// bağlantı dizesi ve sağlayıcısıyla kendi context'ini kurar.
    /// </summary>
    public static CyriviaDbContext CreateForMigrationScript()
    {
        // optional: false makes a missing appsettings.json throw when Build runs, before any
        // connection is tried. The file is looked for under AppContext.BaseDirectory, the folder
        // the program was loaded from, and not in the current working directory.
        var ayarlar = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        // The ! only silences the nullable warning, so a missing DefaultConnection entry still
        // passes null on to UseCyriviaDb.
        var secenekler = new DbContextOptionsBuilder<CyriviaDbContext>()
            .UseCyriviaDb(ayarlar.GetConnectionString("DefaultConnection")!, ayarlar.SecilenSaglayici())
            .Options;
        // The caller owns the returned context and must dispose of it; no dependency-injection
        // scope manages it.
        return new CyriviaDbContext(secenekler);
    }

    /// <summary>
    /// Durum geçişi: <paramref name="from"/> hâlâ bir satır veriyorsa <paramref name="configure"/>
    /// uygulanır ve çağıranın işlemi içinde kaydedilir. Süzgece uyan satır yoksa hiçbir şey
    /// değişmez ve false döner.
    /// </summary>
    public static async Task<bool> TrySetStateAsync<T>(CyriviaDbContext context, IDbContextTransaction transaction,
        int id, string entityName, IQueryable<T> from, Action<T> configure, CancellationToken ct = default)
        where T : class
    {
        // A context without a transaction of its own is enlisted in the caller's, so the read and
        // the save below run inside it. When the context already has a current transaction, that
        // one is used and the given transaction is not attached.
        if (context.Database.CurrentTransaction == null)
            await context.Database.UseTransactionAsync(transaction.GetDbTransaction(), ct);
        // The row filter, including any expected-state condition, comes wholly from the caller's
        // query, while id and entityName serve only the log line below. FirstOrDefaultAsync takes
        // the first match, so a query matching several rows changes only one of them.
        var satir = await from.FirstOrDefaultAsync(ct);
        if (satir == null)
        {
            // A miss is only written to the console and raises no exception, so the caller has to
            // check the return value.
            Console.WriteLine($"[TrySetState] {entityName} #{id}: durum uygun değil, geçiş yapılmadı.");
            return false;
        }
        // configure changes the entity the query returned; for that change to be saved, the query
        // must come from this context with tracking on.
        configure(satir);
        // Saves every pending change in the context, not just this entity, and leaves commit or
        // rollback to the caller.
        await context.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Numara sayacı: önekin sıradaki değerini verir ve sayacı bir artırır. Önek ilk kez
    /// istendiğinde sayaç 1'den başlar.
    /// </summary>
    public static async Task<int> NextSequenceBaseAsync(CyriviaDbContext context, string prefix, CancellationToken ct = default)
    {
        // Counters are found by prefix. A prefix seen for the first time gets a new row starting
        // at 1, which is added here and saved together with the increment below.
        var sayac = await context.NumberSequences.FirstOrDefaultAsync(s => s.Prefix == prefix, ct);
        if (sayac == null)
        {
            sayac = new NumberSequence { Prefix = prefix, NextValue = 1 };
            context.NumberSequences.Add(sayac);
        }
        // Returns the value held before the increment: the first call for a prefix returns 1 and
        // leaves NextValue at 2, and the next call returns 2 and leaves 3.
        var deger = sayac.NextValue;
        sayac.NextValue = deger + 1;
        sayac.ModifiedDate = DateTime.UtcNow;
        // Also writes any other pending changes the context is tracking.
        await context.SaveChangesAsync(ct);
        return deger;
    }

    /// <summary>
    /// The schema of each module's tables, by table name (the tables the migrations and the raw
    /// SQL of the services name). A table not listed here stays in the default schema.
    /// </summary>
    private static readonly Dictionary<string, string> ModulSemalariListesi = new()
    {
        ["Accounting"] = "AccountBalances AccountingPeriods Accounts BudgetItems CostCenters " +
            "GeneralLedgerAccounts IntegrationRules JournalEntries JournalEntryDetails " +
            "LedgerAccounts LedgerTransactionLines LedgerTransactions " +
            "TrialBalanceSnapshotLines TrialBalanceSnapshots",
        ["CRM"] = "Activities CRMNotes Campaigns Leads Opportunities OpportunityProducts",
        ["Communication"] = "InternalMessageRecipients InternalMessages UserTasks",
        ["Customer"] = "CustomerBankAccounts CustomerCategories CustomerCommunications CustomerContacts " +
            "CustomerCreditLimits CustomerDiscountExclusions CustomerDiscountTiers " +
            "CustomerDiscounts CustomerDocuments CustomerNotes CustomerPaymentTerms " +
            "CustomerPriceGroups CustomerProductAssignments CustomerSegmentMembers " +
            "CustomerSegments CustomerStatistics ProductListItems ProductLists",
        ["Document"] = "DocumentAccesses DocumentActivityLogs DocumentApprovals DocumentCategories " +
            "DocumentTags DocumentTemplates DocumentVersions Documents",
        ["Finance"] = "BankAccounts BankTransactions Banks BudgetLines Budgets CashFlowForecastDetails " +
            "CashFlowForecasts CashFlowTransactions CashPositions CheckHistories Checks " +
            "CurrentAccountBalances CurrentAccountTransactions",
        ["HR"] = "AttendanceExceptions AttendanceRecords Departments EmployeeDocumentChecklists " +
            "EmployeeEducations EmployeeEmergencyContacts EmployeeFamilyMembers Employees " +
            "LeaveBalances LeaveRequestHistories LeaveRequests LeaveTypes " +
            "MonthlyAttendanceSummaries Overtimes PaymentTypeDefinitions PayrollItemDetails " +
            "PayrollItems PayrollPeriods Positions PublicHolidays Salaries SalaryAdvances " +
            "ShiftAssignments ShiftDefinitions TimeClockDevices TimeClockLogs WorkCalendars",
        ["Integration"] = "ApiKeys DataMappingFields DataMappings ExternalSystems IntegrationEndpoints " +
            "IntegrationLogs IntegrationQueues SyncJobLogs SyncJobs WebhookLogs " +
            "WebhookSubscriptions",
        ["Logistics"] = "Drivers Vehicles",
        ["MDM"] = "AccountingGroups Addresses Allergens BarcodeAllocations BarcodePrefixes " +
            "BrandBarcodeConfigs Brands BusinessPartnerEInvoiceProfiles " +
            "BusinessPartnerIdentifications BusinessPartners Cities Countries Currencies " +
            "Districts PaymentTerms PriceListItemHistories PriceListItems PriceLists " +
            "ProductAllergens ProductCategories ProductNutritions ProductPackageDefinitions " +
            "ProductQualitySpecs ProductUnitConversions Products Taxes Units " +
            "WarehouseLocations Warehouses",
        ["Maintenance"] = "Equipment EquipmentCategories EquipmentMaintenances MaintenancePlanDetails " +
            "MaintenancePlans SparePartUsages SpareParts WorkOrderDetails WorkOrders",
        ["Notification"] = "NotificationChannels NotificationGroupMembers NotificationGroups " +
            "NotificationLogs NotificationTemplates ScheduledNotifications " +
            "UserNotificationPreferences UserNotifications",
        ["Production"] = "BOMDetails BOMOutputs BOMProductionParameters BillOfMaterials CapacityPlans " +
            "DemandForecasts OEERecords ProductionBatches ProductionCCPMeasurements " +
            "ProductionCheckpoints ProductionConsumptions ProductionLines ProductionOrders " +
            "ProductionPlanDetails ProductionPlans RoutingOperations Routings " +
            "WorkCenterCalendars WorkCenters",
        ["Project"] = "ProjectCosts ProjectDocuments ProjectMilestones ProjectResources ProjectTasks " +
            "Projects TaskDependencies",
        ["Purchasing"] = "GoodsReceiptDetails GoodsReceipts PurchaseInvoiceDetails PurchaseInvoicePayments " +
            "PurchaseInvoices PurchaseOrderDetails PurchaseOrders PurchaseRequisitionDetails " +
            "PurchaseRequisitions",
        ["Quality"] = "CAPAs CertificateDocuments Certificates InspectionOrderDetails " +
            "InspectionOrderDocuments InspectionOrders InspectionPlanParameters " +
            "InspectionPlans NonConformances QualityInspectionDetails QualityInspections " +
            "RetentionSamples",
        ["Sales"] = "DeliveryNoteDetails DeliveryNotes SalesInvoiceDetails SalesInvoices " +
            "SalesOrderDetails SalesOrders SalesQuotationDetails SalesQuotations " +
            "SalesReturnDetails SalesReturns",
        ["Supplier"] = "SupplierBankAccounts SupplierCategories SupplierContacts SupplierCreditTerms " +
            "SupplierDocuments SupplierEvaluations SupplierGroups SupplierNotes " +
            "SupplierPaymentTerms SupplierPerformanceScores SupplierPriceAgreements " +
            "SupplierQualityRatings",
        ["System"] = "AuditLogs Branches CodeSequences Companies Permissions RolePermissions Roles " +
            "SystemSettings UserRoles Users",
        ["Warehouse"] = "InventoryLots InventoryTransactions ProductionWarehouseHandoffs ShipmentDetails " +
            "Shipments StockCountDetails StockCounts StockTransferDetails StockTransfers",
        ["dbo"] = "CashRegisters CashTransactions DeliveryZones DispatchListItems DispatchLists " +
            "EDeliveryNotes EDocumentLogs EInvoices IntegratorSettings LabelTemplates " +
            "OperationProcedures OperationSteps PackagingOrderLines PackagingOrders " +
            "PaymentReceipts PdksConnectionSettings PdksPersonnelMappings ProductBarcodes " +
            "ProductCartons ProductCostDetails ProductCosts ProductPackagings " +
            "ProductionGroups ProductionOrderLines ProductionOrderOutputs Transfers",
    };

    /// <summary>
    /// Puts every table of the model in its module's schema. Tables already given a schema by
    /// ToTable keep it.
    /// </summary>
    private static void ModulSemalari(ModelBuilder modelBuilder)
    {
        // These two Customer types get their table names first, so the lookup below finds them as
        // ProductLists and ProductListItems under the Customer schema.
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Customer.ProductList>().ToTable("ProductLists");
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Customer.ProductListItem>().ToTable("ProductListItems");
        // Turns ModulSemalariListesi into a table-to-schema map by splitting each space-separated
        // list, and RemoveEmptyEntries drops doubled spaces. A table listed under two schemas
        // keeps only the one written last. Ordinal comparison makes the names case-sensitive.
        var semalar = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (sema, tablolar) in ModulSemalariListesi)
            foreach (var tablo in tablolar.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                semalar[tablo] = sema;
        // Works on the model as it stands when called, so it sees only the table names and schemas
        // set by earlier configuration.
        foreach (var et in modelBuilder.Model.GetEntityTypes())
        {
            // Derived types share their root type's table, so only roots are handled, and a schema
            // that is already set is kept.
            if (et.BaseType != null || et.GetSchema() != null) continue;
            var tablo = et.GetTableName();
            // Types not mapped to a table have a null name and are skipped.
            if (tablo == null) continue;
            // A type without a set of its own is named after its class; its table has the plural name.
            if (!semalar.ContainsKey(tablo))
                foreach (var cogul in new[] { tablo + "s", tablo + "es", tablo.EndsWith('y') ? tablo[..^1] + "ies" : tablo })
                    if (semalar.ContainsKey(cogul)) { et.SetTableName(cogul); tablo = cogul; break; }
            // By this point a singular name may have been swapped for its plural: a table named
            // SupplierCategory would try SupplierCategorys, SupplierCategoryes and then
            // SupplierCategories, be renamed to the last, and get the Supplier schema. A name that
            // matches nothing keeps no schema.
            if (semalar.TryGetValue(tablo, out var sema))
                et.SetSchema(sema);
        }
    }

    /// <summary>
    /// Soft-deleted rows (IsDeleted) are left out of every query; IgnoreQueryFilters reads them.
    /// </summary>
    private static void SilinmisKayitFiltresi(ModelBuilder modelBuilder)
    {
        // EF Core allows a query filter only on a root entity type, so derived types are skipped;
        // they are covered by their root's filter.
        foreach (var et in modelBuilder.Model.GetEntityTypes())
        {
            if (et.BaseType != null || !typeof(CYRIVIA.Domain.Entities.BaseEntity).IsAssignableFrom(et.ClrType)) continue;
            // Builds e => !e.IsDeleted for the concrete CLR type at run time, because no generic
            // lambda can be written for types known only from the model.
            var e = System.Linq.Expressions.Expression.Parameter(et.ClrType, "e");
            var silinmemis = System.Linq.Expressions.Expression.Not(
                System.Linq.Expressions.Expression.Property(e, nameof(CYRIVIA.Domain.Entities.BaseEntity.IsDeleted)));
            // SetQueryFilter replaces any filter the type already had. The filter also applies to
            // related rows loaded through Include.
            et.SetQueryFilter(System.Linq.Expressions.Expression.Lambda(silinmemis, e));
        }
    }
}
