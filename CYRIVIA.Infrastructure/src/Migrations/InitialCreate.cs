/*
 * Reverts the database schema by dropping, through Entity Framework Core's migration builder, each
 * table named below across module schemas such as Accounting, HR, MDM, Production and Sales, and
 * every row those tables hold. Two foreign keys are removed first; the table drops come after
 * them. The drops run strictly top to bottom, so a table is removed before any table it may point
 * to. An alphabetical run of detail and leaf tables comes first, then a dependency-ordered run of
 * header tables and shared master data, and last the HR and Document tables whose links were cut
 * at the start.
 */
namespace CYRIVIA.Infrastructure.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

public partial class InitialCreate : Migration
{
    /// <summary>
    /// EF Core calls this when the migration is rolled back, and it issues each operation in the
    /// order written. Most steps have nothing to undo with: once a table is dropped its data is
    /// gone, so running this against a database with real data loses that data for good. Any new
    /// drop added here must sit below every table that still references it, or the database rejects
    /// it.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Departments holds a key to Employees, yet Employees is dropped further down before
        // Departments. Removing this constraint first is what lets that later drop of Employees
        // succeed. Without it, a database that enforces foreign keys would refuse to drop
        // Employees while Departments still points at it, and the rollback would stop partway. The
        // name, schema and table must match the constraint exactly as it exists, or this step
        // fails.
        migrationBuilder.DropForeignKey(
            name: "FK_Departments_Employees_ManagerEmployeeId",
            schema: "HR",
            table: "Departments");

        // DocumentVersions keys to Documents, but Documents is dropped before DocumentVersions at
        // the very end. Cutting this link here lets that order work. Moving this call below the
        // Documents drop would make the Documents drop fail while the version rows still reference
        // it.
        migrationBuilder.DropForeignKey(
            name: "FK_DocumentVersions_Documents_DocumentId",
            schema: "Document",
            table: "DocumentVersions");

        // The alphabetical run starts here and lasts through WorkOrderDetails. Each table in it is
        // dropped ahead of everything in the later, hand-ordered run, so any key from one of these
        // tables into a later table is already gone when that later table is reached. Dropping a
        // table also takes its own indexes and outgoing constraints with it, which is why only the
        // two constraints above need an explicit drop.
        migrationBuilder.DropTable(
            name: "AccountBalances",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "Activities",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "ApiKeys",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "AttendanceExceptions",
            schema: "HR");

        // AuditLogs sits in the System schema and is dropped long before Users and Companies
        // further down. This order holds whether or not audit rows key to those tables.
        migrationBuilder.DropTable(
            name: "AuditLogs",
            schema: "System");

        migrationBuilder.DropTable(
            name: "BankTransactions",
            schema: "Finance");

        // BOMDetails and BOMProductionParameters go here, well ahead of BillOfMaterials near the
        // end. Any key from a detail or parameter row to its bill is therefore gone before the
        // bill table is dropped.
        migrationBuilder.DropTable(
            name: "BOMDetails",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "BOMProductionParameters",
            schema: "Production");

        // Branches leaves in this first run, ahead of Companies, which starts the second run
        // below.
        migrationBuilder.DropTable(
            name: "Branches",
            schema: "System");

        migrationBuilder.DropTable(
            name: "BudgetItems",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "BudgetLines",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "BusinessPartnerEInvoiceProfiles",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "BusinessPartnerIdentifications",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "CapacityPlans",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "CAPAs",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "CashFlowForecastDetails",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CashFlowTransactions",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CashPositions",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CertificateDocuments",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "CheckHistories",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CRMNotes",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "CurrentAccountBalances",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CurrentAccountTransactions",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CustomerBankAccounts",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerCommunications",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerCreditLimits",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerDiscounts",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerDocuments",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerNotes",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerPaymentTerms",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerPriceGroups",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerSegmentMembers",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerStatistics",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "DataMappingFields",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "DemandForecasts",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "DocumentAccesses",
            schema: "Document");

        migrationBuilder.DropTable(
            name: "DocumentActivityLogs",
            schema: "Document");

        migrationBuilder.DropTable(
            name: "DocumentApprovals",
            schema: "Document");

        migrationBuilder.DropTable(
            name: "DocumentTags",
            schema: "Document");

        migrationBuilder.DropTable(
            name: "DocumentTemplates",
            schema: "Document");

        // EDeliveryNotes, EDocumentLogs, EInvoices and IntegratorSettings are addressed in the dbo
        // schema, not a module schema. The schema given must be the one the table actually lives
        // in, or the drop targets a table that does not exist there.
        migrationBuilder.DropTable(
            name: "EDeliveryNotes",
            schema: "dbo");

        migrationBuilder.DropTable(
            name: "EDocumentLogs",
            schema: "dbo");

        migrationBuilder.DropTable(
            name: "EInvoices",
            schema: "dbo");

        migrationBuilder.DropTable(
            name: "EquipmentMaintenances",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "InspectionOrderDetails",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "InspectionOrderDocuments",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "InspectionPlanParameters",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "IntegrationLogs",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "IntegrationQueues",
            schema: "Integration");

        // IntegrationRules is dropped from the Accounting schema, not from Integration, even
        // though other Integration-named tables use the Integration schema. Keep this schema as
        // written when editing.
        migrationBuilder.DropTable(
            name: "IntegrationRules",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "IntegratorSettings",
            schema: "dbo");

        // InventoryTransactions is dropped here, and InventoryLots much later. Any reference from
        // a transaction to a lot is therefore gone before the lot table is removed.
        migrationBuilder.DropTable(
            name: "InventoryTransactions",
            schema: "Warehouse");

        // JournalEntryDetails goes here, and JournalEntries and Accounts further down. A detail
        // row keyed to either one no longer exists when those tables are dropped.
        migrationBuilder.DropTable(
            name: "JournalEntryDetails",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "LeaveBalances",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "LeaveRequestHistories",
            schema: "HR");

        // LedgerTransactionLines precedes LedgerTransactions and LedgerAccounts in the second run,
        // the same detail-before-header pattern used throughout.
        migrationBuilder.DropTable(
            name: "LedgerTransactionLines",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "MaintenancePlanDetails",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "MonthlyAttendanceSummaries",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "NotificationGroupMembers",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "OpportunityProducts",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "Overtimes",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PaymentTypeDefinitions",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PayrollItemDetails",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "ProductAllergens",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "ProductionBatches",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "ProductionPlanDetails",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "ProductNutritions",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "ProductQualitySpecs",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "ProjectCosts",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "ProjectDocuments",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "PublicHolidays",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PurchaseInvoiceDetails",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "PurchaseInvoicePayments",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "PurchaseRequisitionDetails",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "QualityInspectionDetails",
            schema: "Quality");

        // RolePermissions here and UserRoles later in this run are both dropped before
        // Permissions, Roles and Users. Those three can then be dropped in the second run without
        // join rows still pointing at them.
        migrationBuilder.DropTable(
            name: "RolePermissions",
            schema: "System");

        migrationBuilder.DropTable(
            name: "RoutingOperations",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "Salaries",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "SalaryAdvances",
            schema: "HR");

        // SalesInvoiceDetails, SalesQuotationDetails and SalesReturnDetails leave here. Their
        // header tables, SalesInvoices, SalesQuotations and SalesReturns, follow only in the
        // second run.
        migrationBuilder.DropTable(
            name: "SalesInvoiceDetails",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "SalesQuotationDetails",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "SalesReturnDetails",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "ScheduledNotifications",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "ShiftAssignments",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "ShipmentDetails",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "SparePartUsages",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "StockCountDetails",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "StockTransferDetails",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "SupplierBankAccounts",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierCategories",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierContacts",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierCreditTerms",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierDocuments",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierEvaluations",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierGroups",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierNotes",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierPaymentTerms",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierPerformanceScores",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierPriceAgreements",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SupplierQualityRatings",
            schema: "Supplier");

        migrationBuilder.DropTable(
            name: "SyncJobLogs",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "SystemSettings",
            schema: "System");

        migrationBuilder.DropTable(
            name: "TaskDependencies",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "TimeClockLogs",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "TrialBalanceSnapshotLines",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "UserNotificationPreferences",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "UserNotifications",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "UserRoles",
            schema: "System");

        migrationBuilder.DropTable(
            name: "WebhookLogs",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "WorkCalendars",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "WorkCenterCalendars",
            schema: "Production");

        // WorkOrderDetails closes the alphabetical run. WorkOrders and Equipment are dropped only
        // further down.
        migrationBuilder.DropTable(
            name: "WorkOrderDetails",
            schema: "Maintenance");

        // From here on the order is not alphabetical. Each table is placed after every table that
        // may still reference it and before the tables it may reference, so swapping two
        // neighbours can break the rollback.
        migrationBuilder.DropTable(
            name: "Companies",
            schema: "System");

        migrationBuilder.DropTable(
            name: "Budgets",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "NonConformances",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "CashFlowForecasts",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "Certificates",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "Checks",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "CustomerContacts",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerCategories",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "CustomerSegments",
            schema: "Customer");

        migrationBuilder.DropTable(
            name: "DataMappings",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "InspectionPlans",
            schema: "Quality");

        // Accounts, CostCenters and JournalEntries come after all their detail and balance tables
        // above. GeneralLedgerAccounts and AccountingPeriods come later still.
        migrationBuilder.DropTable(
            name: "Accounts",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "CostCenters",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "JournalEntries",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "LeaveRequests",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "LedgerAccounts",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "LedgerTransactions",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "Opportunities",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "AttendanceRecords",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PayrollItems",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "Allergens",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "ProductionPlans",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "ProjectResources",
            schema: "Project");

        // GoodsReceiptDetails precedes PurchaseInvoices and GoodsReceipts. PurchaseOrderDetails is
        // dropped further on and PurchaseOrders after it, so the purchasing chain unwinds from
        // receipt lines up to orders.
        migrationBuilder.DropTable(
            name: "GoodsReceiptDetails",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "PurchaseInvoices",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "PurchaseRequisitions",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "Permissions",
            schema: "System");

        migrationBuilder.DropTable(
            name: "Routings",
            schema: "Production");

        // DeliveryNoteDetails goes here, but DeliveryNotes only after SalesInvoices,
        // SalesOrderDetails and PurchaseOrders. It also precedes SalesOrders, so a note is gone
        // before the order it may point to.
        migrationBuilder.DropTable(
            name: "DeliveryNoteDetails",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "SalesQuotations",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "SalesReturns",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "NotificationGroups",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "Shipments",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "SpareParts",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "StockCounts",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "StockTransfers",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "SyncJobs",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "ProjectTasks",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "TimeClockDevices",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "TrialBalanceSnapshots",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "NotificationLogs",
            schema: "Notification");

        // Roles and Users are dropped together after every join table in the first run. They still
        // come before the master data below, so any keys they hold into MDM or HR tables vanish
        // first.
        migrationBuilder.DropTable(
            name: "Roles",
            schema: "System");

        migrationBuilder.DropTable(
            name: "Users",
            schema: "System");

        migrationBuilder.DropTable(
            name: "WebhookSubscriptions",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "WorkCenters",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "WorkOrders",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "QualityInspections",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "InspectionOrders",
            schema: "Quality");

        migrationBuilder.DropTable(
            name: "BankAccounts",
            schema: "Finance");

        migrationBuilder.DropTable(
            name: "IntegrationEndpoints",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "LeaveTypes",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "Leads",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "ShiftDefinitions",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PayrollPeriods",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "PurchaseOrderDetails",
            schema: "Purchasing");

        migrationBuilder.DropTable(
            name: "GoodsReceipts",
            schema: "Purchasing");

        // InventoryLots comes after InventoryTransactions and ShipmentDetails, and before Products
        // and Warehouses, which lots may reference.
        migrationBuilder.DropTable(
            name: "InventoryLots",
            schema: "Warehouse");

        migrationBuilder.DropTable(
            name: "SalesOrderDetails",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "SalesInvoices",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "ProjectMilestones",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "AccountingPeriods",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "NotificationTemplates",
            schema: "Notification");

        migrationBuilder.DropTable(
            name: "MaintenancePlans",
            schema: "Maintenance");

        // ProductionOrders follows ProductionBatches, ProductionPlanDetails and WorkCenters.
        // BillOfMaterials, ProductionLines and Products remain for later.
        migrationBuilder.DropTable(
            name: "ProductionOrders",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "GeneralLedgerAccounts",
            schema: "Accounting");

        migrationBuilder.DropTable(
            name: "ExternalSystems",
            schema: "Integration");

        migrationBuilder.DropTable(
            name: "Campaigns",
            schema: "CRM");

        migrationBuilder.DropTable(
            name: "PurchaseOrders",
            schema: "Purchasing");

        // WarehouseLocations lives in MDM and is dropped before Warehouses, so a location's
        // reference to its warehouse is already gone.
        migrationBuilder.DropTable(
            name: "WarehouseLocations",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "DeliveryNotes",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "Projects",
            schema: "Project");

        migrationBuilder.DropTable(
            name: "NotificationChannels",
            schema: "Notification");

        // Equipment is removed after WorkOrders, MaintenancePlans and EquipmentMaintenances.
        // EquipmentCategories follows a few steps later.
        migrationBuilder.DropTable(
            name: "Equipment",
            schema: "Maintenance");

        migrationBuilder.DropTable(
            name: "BillOfMaterials",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "ProductionLines",
            schema: "Production");

        migrationBuilder.DropTable(
            name: "SalesOrders",
            schema: "Sales");

        migrationBuilder.DropTable(
            name: "EquipmentCategories",
            schema: "Maintenance");

        // The shared master data starts here and covers Products, Warehouses, Addresses,
        // PaymentTerms, AccountingGroups, Brands, categories, Taxes and Units. It comes after
        // every module table, since sales, purchasing, stock and production rows above may key
        // into these.
        migrationBuilder.DropTable(
            name: "Products",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Warehouses",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Addresses",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "PaymentTerms",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "AccountingGroups",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Brands",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "ProductCategories",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Taxes",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Units",
            schema: "MDM");

        // BusinessPartners goes only after its identification and e-invoice profile tables and the
        // customer and supplier tables above. Addresses precedes it.
        migrationBuilder.DropTable(
            name: "BusinessPartners",
            schema: "MDM");

        // Districts, Cities and Countries run from the narrowest place to the widest. Each one is
        // dropped before any table it may point to, and Addresses is already gone.
        migrationBuilder.DropTable(
            name: "Districts",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Cities",
            schema: "MDM");

        migrationBuilder.DropTable(
            name: "Countries",
            schema: "MDM");

        // Currencies is among the last master tables, after the finance, sales and partner tables
        // that may carry currency keys.
        migrationBuilder.DropTable(
            name: "Currencies",
            schema: "MDM");

        // Employees can be dropped ahead of Departments only because the Departments-to-Employees
        // constraint was removed first. Positions and Departments follow.
        migrationBuilder.DropTable(
            name: "Employees",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "Positions",
            schema: "HR");

        migrationBuilder.DropTable(
            name: "Departments",
            schema: "HR");

        // Documents is dropped before DocumentVersions. That order works only because the
        // DocumentVersions-to-Documents key was cut at the start. Any other key into these tables
        // is already gone with the Document tables dropped in the first run.
        migrationBuilder.DropTable(
            name: "Documents",
            schema: "Document");

        migrationBuilder.DropTable(
            name: "DocumentCategories",
            schema: "Document");

        // DocumentVersions is the last table removed. With its constraint to Documents gone,
        // nothing above still depends on it, and the schema is then empty of every table this step
        // names.
        migrationBuilder.DropTable(
            name: "DocumentVersions",
            schema: "Document");
    }
}
