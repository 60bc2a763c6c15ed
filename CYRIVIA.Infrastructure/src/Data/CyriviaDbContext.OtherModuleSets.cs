/*
 * Registers entity sets for the purchase, warehouse, numbering, quality, finance, customer,
 * supplier, maintenance, CRM, project and integration modules on the EF Core context. Each
 * property is expression-bodied and calls Set<T>(), so it holds no state of its own and creates
 * nothing at construction. EF Core still discovers public DbSet properties on a derived context by
 * convention, so every type listed here becomes part of the model. By default, its table takes the
 * property name rather than the class name, unless model configuration sets a table name.
 */
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Project;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Entities.System;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class CyriviaDbContext : DbContext
{
    // Purchase module
    public DbSet<PurchaseRequisitionDetail> PurchaseRequisitionDetails => Set<PurchaseRequisitionDetail>();
    /// <summary>
    /// Invoice headers, detail lines and payments get three separate sets, and by convention three
    /// separate tables. Nothing in this class links them; any relationship between them comes from
    /// the entity types or model configuration.
    /// </summary>
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceDetail> PurchaseInvoiceDetails => Set<PurchaseInvoiceDetail>();
    public DbSet<PurchaseInvoicePayment> PurchaseInvoicePayments => Set<PurchaseInvoicePayment>();

    // Warehouse module
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.InventoryLot> InventoryLots => Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>();
    /// <summary>
    /// The warehouse types are written with full namespaces because no using directive imports the
    /// Warehouse entity namespace. A using would allow short names only if no other imported
    /// namespace declares a type with the same name, or references would become ambiguous.
    /// </summary>
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.InventoryTransaction> InventoryTransactions => Set<CYRIVIA.Domain.Entities.Warehouse.InventoryTransaction>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.Shipment> Shipments => Set<CYRIVIA.Domain.Entities.Warehouse.Shipment>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.ShipmentDetail> ShipmentDetails => Set<CYRIVIA.Domain.Entities.Warehouse.ShipmentDetail>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.StockCount> StockCounts => Set<CYRIVIA.Domain.Entities.Warehouse.StockCount>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.StockCountDetail> StockCountDetails => Set<CYRIVIA.Domain.Entities.Warehouse.StockCountDetail>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.StockTransfer> StockTransfers => Set<CYRIVIA.Domain.Entities.Warehouse.StockTransfer>();
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.StockTransferDetail> StockTransferDetails => Set<CYRIVIA.Domain.Entities.Warehouse.StockTransferDetail>();
    /// <summary>
    /// Because set names become default table names, renaming any property in this class without an
    /// explicit table mapping changes the table EF Core expects, and the schema then needs a
    /// migration to match.
    /// </summary>
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.ProductionWarehouseHandoff> ProductionWarehouseHandoffs => Set<CYRIVIA.Domain.Entities.Warehouse.ProductionWarehouseHandoff>();

    // Warehouse sayım ve lokasyon modülü
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.StockCountEntry> StockCountEntries => Set<CYRIVIA.Domain.Entities.Warehouse.StockCountEntry>();
    /// <summary>
    /// These two sets use the same fully qualified Warehouse namespace as the ones above.
    /// </summary>
    public DbSet<CYRIVIA.Domain.Entities.Warehouse.LocationMovement> LocationMovements => Set<CYRIVIA.Domain.Entities.Warehouse.LocationMovement>();
   
    // System module (auto numbering)
    public DbSet<CYRIVIA.Domain.Entities.System.NumberSequence> NumberSequences => Set<CYRIVIA.Domain.Entities.System.NumberSequence>();
      
            // Quality module
    public DbSet<InspectionPhoto> InspectionPhotos => Set<InspectionPhoto>();
    /// <summary>
    /// PostalCodeOverride comes from the MDM namespace even though it sits among the quality sets.
    /// The grouping and comments are for readers only and have no effect on the model.
    /// </summary>
    public DbSet<CYRIVIA.Domain.Entities.MDM.PostalCodeOverride> PostalCodeOverrides => Set<CYRIVIA.Domain.Entities.MDM.PostalCodeOverride>();
    public DbSet<QualityInspection> QualityInspections => Set<QualityInspection>();
    public DbSet<QualityInspectionDetail> QualityInspectionDetails => Set<QualityInspectionDetail>();
    public DbSet<NonConformance> NonConformances => Set<NonConformance>();
    /// <summary>
    /// With the default naming convention, the table name follows the property, so CAPA rows map to
    /// a table named CAPAs.
    /// </summary>
    public DbSet<CAPA> CAPAs => Set<CAPA>();
    public DbSet<InspectionOrder> InspectionOrders => Set<InspectionOrder>();
    public DbSet<InspectionOrderDetail> InspectionOrderDetails => Set<InspectionOrderDetail>();
    public DbSet<InspectionOrderDocument> InspectionOrderDocuments => Set<InspectionOrderDocument>();
    public DbSet<Certificate> Certificates => Set<Certificate>();
    public DbSet<CertificateDocument> CertificateDocuments => Set<CertificateDocument>();
    public DbSet<CertificateProduct> CertificateProducts => Set<CertificateProduct>();
    public DbSet<InspectionPlan> InspectionPlans => Set<InspectionPlan>();
    public DbSet<InspectionPlanParameter> InspectionPlanParameters => Set<InspectionPlanParameter>();
    /// <summary>
    /// RetentionSamples is the last quality set; the finance sets follow.
    /// </summary>
    public DbSet<RetentionSample> RetentionSamples => Set<RetentionSample>();

    // Finance module
    public DbSet<Bank> Banks => Set<Bank>();
    public DbSet<BankAccount> BankAccounts => Set<BankAccount>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    /// <summary>
    /// Checks, their history, endorsements and documents are exposed as independent sets. Code that
    /// needs a check together with its related rows must load them through navigations or separate
    /// queries on these sets.
    /// </summary>
    public DbSet<Check> Checks => Set<Check>();
    public DbSet<CheckHistory> CheckHistories => Set<CheckHistory>();
    public DbSet<CheckEndorsement> CheckEndorsements => Set<CheckEndorsement>();
    public DbSet<CheckDocument> CheckDocuments => Set<CheckDocument>();
    public DbSet<CurrentAccountTransaction> CurrentAccountTransactions => Set<CurrentAccountTransaction>();
    /// <summary>
    /// Balances and transactions are separate sets, so a change written through
    /// CurrentAccountTransactions does not by itself update any CurrentAccountBalance row. Only
    /// code that handles both keeps them in step.
    /// </summary>
    public DbSet<CurrentAccountBalance> CurrentAccountBalances => Set<CurrentAccountBalance>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalEntryDetail> JournalEntryDetails => Set<JournalEntryDetail>();
    public DbSet<CostCenter> CostCenters => Set<CostCenter>();
    public DbSet<CashFlowTransaction> CashFlowTransactions => Set<CashFlowTransaction>();
    public DbSet<CashFlowForecast> CashFlowForecasts => Set<CashFlowForecast>();
    public DbSet<CashFlowForecastDetail> CashFlowForecastDetails => Set<CashFlowForecastDetail>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetLine> BudgetLines => Set<BudgetLine>();
    public DbSet<CashPosition> CashPositions => Set<CashPosition>();
    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();
    /// <summary>
    /// Cash register and cash transaction sets close the finance group; the receipt and voucher
    /// sets below belong to the same Finance namespace import.
    /// </summary>
    public DbSet<CashTransaction> CashTransactions => Set<CashTransaction>();

    // Payment Receipt (Tahsilat Makbuzu)
    public DbSet<PaymentReceipt> PaymentReceipts => Set<PaymentReceipt>();
    public DbSet<PaymentReceiptLine> PaymentReceiptLines => Set<PaymentReceiptLine>();
    /// <summary>
    /// Receipt headers, their lines and their allocations each have their own set, so each is
    /// queried and saved on its own unless navigations tie them together.
    /// </summary>
    public DbSet<PaymentReceiptAllocation> PaymentReceiptAllocations => Set<PaymentReceiptAllocation>();

    // Expense Voucher (Masraf Fısı)
    public DbSet<ExpenseVoucher> ExpenseVouchers => Set<ExpenseVoucher>();
    public DbSet<ExpenseVoucherLine> ExpenseVoucherLines => Set<ExpenseVoucherLine>();

    // Virman + Döviz Kuru
    public DbSet<Transfer> Transfers => Set<Transfer>();
    /// <summary>
    /// Transfers and ExchangeRates are ordinary sets with no query or conversion logic here.
    /// </summary>
    public DbSet<ExchangeRate> ExchangeRates => Set<ExchangeRate>();

    // Customer (CRM) module
    public DbSet<CustomerCategory> CustomerCategories => Set<CustomerCategory>();
    public DbSet<CustomerSegment> CustomerSegments => Set<CustomerSegment>();
    public DbSet<CustomerSegmentMember> CustomerSegmentMembers => Set<CustomerSegmentMember>();
    public DbSet<CustomerContact> CustomerContacts => Set<CustomerContact>();
    public DbSet<CustomerBankAccount> CustomerBankAccounts => Set<CustomerBankAccount>();
    public DbSet<CustomerCreditLimit> CustomerCreditLimits => Set<CustomerCreditLimit>();
    public DbSet<CustomerPaymentTerm> CustomerPaymentTerms => Set<CustomerPaymentTerm>();
    public DbSet<CustomerDiscount> CustomerDiscounts => Set<CustomerDiscount>();
    public DbSet<CustomerDiscountTier> CustomerDiscountTiers => Set<CustomerDiscountTier>();
    public DbSet<CustomerDiscountExclusion> CustomerDiscountExclusions => Set<CustomerDiscountExclusion>();
    public DbSet<CustomerDocument> CustomerDocuments => Set<CustomerDocument>();
    public DbSet<CustomerNote> CustomerNotes => Set<CustomerNote>();
    public DbSet<CustomerCommunication> CustomerCommunications => Set<CustomerCommunication>();
    public DbSet<CustomerPriceGroup> CustomerPriceGroups => Set<CustomerPriceGroup>();
    /// <summary>
    /// The property has the same name as its entity type, CustomerStatistics. Its default table
    /// name is therefore also CustomerStatistics, with no plural added.
    /// </summary>
    public DbSet<CustomerStatistics> CustomerStatistics => Set<CustomerStatistics>();
    /// <summary>
    /// The entity type here is ProductList, but the property name makes its default table
    /// CustomerProductLists rather than ProductLists. Calling Set&lt;ProductList&gt;() directly
    /// reaches the same entity set, because both go through the same generic call.
    /// </summary>
    public DbSet<ProductList> CustomerProductLists => Set<ProductList>();
    /// <summary>
    /// ProductListItem follows the same pattern, with its default table named
    /// CustomerProductListItems after the property.
    /// </summary>
    public DbSet<ProductListItem> CustomerProductListItems => Set<ProductListItem>();
    public DbSet<CustomerProductAssignment> CustomerProductAssignments => Set<CustomerProductAssignment>();
    public DbSet<CustomerOrderImportTemplate> CustomerOrderImportTemplates => Set<CustomerOrderImportTemplate>();
    public DbSet<CustomerBranchCodeMatch> CustomerBranchCodeMatches => Set<CustomerBranchCodeMatch>();

    // Supplier module
    public DbSet<SupplierCategory> SupplierCategories => Set<SupplierCategory>();
    public DbSet<SupplierGroup> SupplierGroups => Set<SupplierGroup>();
    public DbSet<SupplierContact> SupplierContacts => Set<SupplierContact>();
    public DbSet<SupplierBankAccount> SupplierBankAccounts => Set<SupplierBankAccount>();
    public DbSet<SupplierEvaluation> SupplierEvaluations => Set<SupplierEvaluation>();
    public DbSet<SupplierPerformanceScore> SupplierPerformanceScores => Set<SupplierPerformanceScore>();
    public DbSet<SupplierQualityRating> SupplierQualityRatings => Set<SupplierQualityRating>();
    public DbSet<SupplierPriceAgreement> SupplierPriceAgreements => Set<SupplierPriceAgreement>();
    public DbSet<SupplierDocument> SupplierDocuments => Set<SupplierDocument>();
    public DbSet<SupplierNote> SupplierNotes => Set<SupplierNote>();
    public DbSet<SupplierPaymentTerm> SupplierPaymentTerms => Set<SupplierPaymentTerm>();
    /// <summary>
    /// SupplierCreditTerms ends the supplier group. Like the customer sets, these are plain
    /// registrations with no filtering.
    /// </summary>
    public DbSet<SupplierCreditTerm> SupplierCreditTerms => Set<SupplierCreditTerm>();

    // Maintenance module
    public DbSet<EquipmentCategory> EquipmentCategories => Set<EquipmentCategory>();
    /// <summary>
    /// The property shares the name Equipment with its entity type, so the default table is named
    /// Equipment, without a plural form.
    /// </summary>
    public DbSet<Equipment> Equipment => Set<Equipment>();
    public DbSet<EquipmentMaintenance> EquipmentMaintenances => Set<EquipmentMaintenance>();
    public DbSet<MaintenancePlan> MaintenancePlans => Set<MaintenancePlan>();
    public DbSet<MaintenancePlanDetail> MaintenancePlanDetails => Set<MaintenancePlanDetail>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<WorkOrderDetail> WorkOrderDetails => Set<WorkOrderDetail>();
    public DbSet<SparePart> SpareParts => Set<SparePart>();
    /// <summary>
    /// Spare parts and their usages are separate sets; the maintenance sets above do not record any
    /// usage themselves.
    /// </summary>
    public DbSet<SparePartUsage> SparePartUsages => Set<SparePartUsage>();

    // CRM module
    public DbSet<Lead> Leads => Set<Lead>();
    public DbSet<Opportunity> Opportunities => Set<Opportunity>();
    public DbSet<OpportunityProduct> OpportunityProducts => Set<OpportunityProduct>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<Activity> Activities => Set<Activity>();
    /// <summary>
    /// CRMNotes keeps CRM notes in their own set, apart from CustomerNotes and SupplierNotes, so
    /// each kind of note is stored and queried independently.
    /// </summary>
    public DbSet<CRMNote> CRMNotes => Set<CRMNote>();

    // Project module
    public DbSet<ProjectEntity> Projects => Set<ProjectEntity>();
    /// <summary>
    /// Like Projects just above, which maps ProjectEntity under the property name Projects, each
    /// project set takes its default table name from its property.
    /// </summary>
    public DbSet<ProjectTask> ProjectTasks => Set<ProjectTask>();
    public DbSet<TaskDependency> TaskDependencies => Set<TaskDependency>();
    public DbSet<ProjectMilestone> ProjectMilestones => Set<ProjectMilestone>();
    public DbSet<ProjectResource> ProjectResources => Set<ProjectResource>();
    public DbSet<ProjectCost> ProjectCosts => Set<ProjectCost>();
    public DbSet<ProjectDocument> ProjectDocuments => Set<ProjectDocument>();

    // Integration module
    public DbSet<ExternalSystem> ExternalSystems => Set<ExternalSystem>();
    public DbSet<IntegrationEndpoint> IntegrationEndpoints => Set<IntegrationEndpoint>();
    public DbSet<IntegrationLog> IntegrationLogs => Set<IntegrationLog>();
    public DbSet<WebhookSubscription> WebhookSubscriptions => Set<WebhookSubscription>();
    public DbSet<WebhookLog> WebhookLogs => Set<WebhookLog>();
    public DbSet<DataMapping> DataMappings => Set<DataMapping>();
    public DbSet<DataMappingField> DataMappingFields => Set<DataMappingField>();
    public DbSet<SyncJob> SyncJobs => Set<SyncJob>();
    public DbSet<SyncJobLog> SyncJobLogs => Set<SyncJobLog>();
    /// <summary>
    /// ApiKeys is an ordinary entity set, so any query against it returns whatever the mapped
    /// columns hold, with no extra handling in this class.
    /// </summary>
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<IntegrationQueue> IntegrationQueues => Set<IntegrationQueue>();
    public DbSet<EInvoice> EInvoices => Set<EInvoice>();
    public DbSet<EDeliveryNote> EDeliveryNotes => Set<EDeliveryNote>();
    public DbSet<EDocumentLog> EDocumentLogs => Set<EDocumentLog>();
    public DbSet<EDocumentProductMatch> EDocumentProductMatches => Set<EDocumentProductMatch>();
    /// <summary>
    /// IntegratorSettings shares its name with its entity type, so its default table is also
    /// IntegratorSettings. Each access calls Set&lt;IntegratorSettings&gt;() like every other
    /// property here.
    /// </summary>
    public DbSet<IntegratorSettings> IntegratorSettings => Set<IntegratorSettings>();
}
