/*
 * Defines the EF Core context for the whole application: one DbSet per domain entity, a save
 * override, and the model configuration. On each async save, the override stamps audit times on
 * BaseEntity rows and fills a missing TenantId on new rows from the current tenant. Before the
 * saved changes are written, OnModelCreating sets decimal precision, relationships, unique indexes
 * and fixed seed rows. A final pass then turns every cascading foreign key into Restrict and gives
 * unconfigured decimal columns a precision of 18 and a scale of 4. Callers build the options
 * through UseCyriviaDb, which selects the SQL Server or PostgreSQL provider from configuration.
 */
using CYRIVIA.Application.Common.Interfaces;
using CYRIVIA.Domain.Common;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Procurement;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.QMS;
using CYRIVIA.Domain.Entities.FMS;
using CYRIVIA.Domain.Entities.Config;
using CYRIVIA.Domain.Entities.CDC;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public class CyriviaDbContext : DbContext
{
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<ProductPackagingTemplate> ProductPackagingTemplates => Set<ProductPackagingTemplate>();
    public DbSet<Uom> Uoms => Set<Uom>();
    public DbSet<UomConversion> UomConversions => Set<UomConversion>();
    public DbSet<AccountingCode> AccountingCodes => Set<AccountingCode>();
    public DbSet<Company> Companies => Set<Company>();

    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerContact> CustomerContacts => Set<CustomerContact>();

    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierItem> SupplierItems => Set<SupplierItem>();

    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderDetail> SalesOrderDetails => Set<SalesOrderDetail>();
    public DbSet<SalesOrderPackagingInfo> SalesOrderPackagingInfos => Set<SalesOrderPackagingInfo>();

    public DbSet<CYRIVIA.Domain.Entities.Procurement.PurchaseOrder> PurchaseOrders => Set<CYRIVIA.Domain.Entities.Procurement.PurchaseOrder>();
    public DbSet<CYRIVIA.Domain.Entities.Procurement.PurchaseOrderDetail> PurchaseOrderDetails => Set<CYRIVIA.Domain.Entities.Procurement.PurchaseOrderDetail>();

    public DbSet<CYRIVIA.Domain.Entities.Logistics.Vehicle> Vehicles => Set<CYRIVIA.Domain.Entities.Logistics.Vehicle>();
    public DbSet<CYRIVIA.Domain.Entities.Logistics.ShippingRoute> ShippingRoutes => Set<CYRIVIA.Domain.Entities.Logistics.ShippingRoute>();
    public DbSet<CYRIVIA.Domain.Entities.Logistics.Shipment> Shipments => Set<CYRIVIA.Domain.Entities.Logistics.Shipment>();
    public DbSet<CYRIVIA.Domain.Entities.Logistics.ShipmentDetail> ShipmentDetails => Set<CYRIVIA.Domain.Entities.Logistics.ShipmentDetail>();

    public DbSet<Department> Departments => Set<Department>();
    public DbSet<Position> Positions => Set<Position>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<LeaveRequest> LeaveRequests => Set<LeaveRequest>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<ShiftAssignment> ShiftAssignments => Set<ShiftAssignment>();

    public DbSet<Machine> Machines => Set<Machine>();
    public DbSet<MachineMaintenance> MachineMaintenances => Set<MachineMaintenance>();
    public DbSet<MachineDowntime> MachineDowntimes => Set<MachineDowntime>();

    public DbSet<QualityCheckPoint> QualityCheckPoints => Set<QualityCheckPoint>();
    public DbSet<ProductionOrder> ProductionOrders => Set<ProductionOrder>();
    public DbSet<ProductionOrderDetail> ProductionOrderDetails => Set<ProductionOrderDetail>();
    public DbSet<ProductionConsumption> ProductionConsumptions => Set<ProductionConsumption>();
    public DbSet<BOM> BOMs => Set<BOM>();
    public DbSet<BOMDetail> BOMDetails => Set<BOMDetail>();

    public DbSet<BaseProductionResult> BaseProductionResults => Set<BaseProductionResult>();
    public DbSet<FinalProductionResult> FinalProductionResults => Set<FinalProductionResult>();
    public DbSet<SemiFinalProductionResult> SemiFinalProductionResults => Set<SemiFinalProductionResult>();

    // CDC - Kuşbakışı Dashboard
    public DbSet<CdcAnomaly> CdcAnomalies => Set<CdcAnomaly>();
    public DbSet<MachineAlert> MachineAlerts => Set<MachineAlert>();
    public DbSet<MachineOeeRecord> MachineOeeRecords => Set<MachineOeeRecord>();
    public DbSet<ZayiEvent> ZayiEvents => Set<ZayiEvent>();

    public DbSet<WarehouseZone> WarehouseZones => Set<WarehouseZone>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<StockMove> StockMoves => Set<StockMove>();
    public DbSet<CashbookTransaction> CashbookTransactions => Set<CashbookTransaction>();
    public DbSet<StockLevel> StockLevels => Set<StockLevel>();
    public DbSet<CurrentAccount> CurrentAccounts => Set<CurrentAccount>();
    public DbSet<CurrentAccountTransaction> CurrentAccountTransactions => Set<CurrentAccountTransaction>();
    public DbSet<LotSerial> LotSerials => Set<LotSerial>();

    // QMS - Kalite Yönetim Sistemi
    public DbSet<InspectionPlan> InspectionPlans => Set<InspectionPlan>();
    public DbSet<Ncr> NcrRecords => Set<Ncr>();
    public DbSet<ProductSpecification> ProductSpecifications => Set<ProductSpecification>();
    public DbSet<SpecificationItem> SpecificationItems => Set<SpecificationItem>();

    // FMS - Bakım Yönetim Sistemi
    public DbSet<MaintenancePlan> MaintenancePlans => Set<MaintenancePlan>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<SparePart> SpareParts => Set<SparePart>();
    public DbSet<WorkOrderPart> WorkOrderParts => Set<WorkOrderPart>();
    public DbSet<Breakdown> Breakdowns => Set<Breakdown>();
    public DbSet<MaintenanceChecklist> MaintenanceChecklists => Set<MaintenanceChecklist>();

    // API Gateway - Lisanslama
    public DbSet<LisansKaydi> LisansKayitlari => Set<LisansKaydi>();
    public DbSet<LisansAktivasyon> LisansAktivasyonlari => Set<LisansAktivasyon>();
    public DbSet<LisansDogrulamaLogu> LisansDogrulamaLoglari => Set<LisansDogrulamaLogu>();

    /// <summary>
    /// The options arrive already built, for example through UseCyriviaDb, so the provider and
    /// connection string are decided outside this class.
    /// </summary>
    public CyriviaDbContext(DbContextOptions<CyriviaDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Changes are stamped in two passes before the base save runs, so the stamped values go into
    /// the same INSERT or UPDATE statements.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Only entries typed as BaseEntity are stamped. An Added row gets CreatedAt but not
        // UpdatedAt, a Modified row gets UpdatedAt, and Deleted or Unchanged rows are left as they
        // are.
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.Entity.CreatedAt = DateTime.UtcNow;
                    break;
                case EntityState.Modified:
                    entry.Entity.UpdatedAt = DateTime.UtcNow;
                    break;
            }
        }

        // Multi-tenant: yeni eklenen kayıtlara TenantId ataması
        var tenantId = ITenantService.GetTenantIdFromHttpContext();
        // When no tenant id comes back, new rows are saved with whatever TenantId they already
        // hold.
        if (tenantId != null)
        {
            // Every tracked entry is scanned, not only BaseEntity ones, because TenantId is found
            // by name in each entity's metadata.
            foreach (var entry in ChangeTracker.Entries())
            {
                if (entry.State == EntityState.Added)
                {
                    // The metadata check comes first because entry.Property throws for a property
                    // the entity type does not have.
                    var tenantIdProp = entry.Metadata.FindProperty("TenantId");
                    // Only a null TenantId is filled, so a value set explicitly by the caller is
                    // kept.
                    if (tenantIdProp != null && entry.Property("TenantId").CurrentValue == null)
                    {
                        entry.Property("TenantId").CurrentValue = tenantId;
                    }
                }
            }
        }

        // The base save runs last, after both passes have changed the tracked values.
        return await base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The order matters here: explicit settings come first, and the loop at the end then rewrites
    /// cascades and fills in precision only where none was set.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // Seed rows use this fixed UTC value instead of the current time, so HasData stays
        // identical between model builds and migrations do not see changed seed data.
        var defaultDateTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Decimal hassasiyet ayarları
        modelBuilder.Entity<UomConversion>().Property(uc => uc.Factor).HasPrecision(18, 6);
        modelBuilder.Entity<BOM>().Property(b => b.OutputQuantity).HasPrecision(18, 4);
        modelBuilder.Entity<BOMDetail>().Property(b => b.Quantity).HasPrecision(18, 4);
        // The Cascade set on the BOMDetail link here is turned into Restrict by the loop at the
        // end of this method. AlternativeProduct uses WithMany() with no argument, so Product has
        // no collection of alternatives.
        modelBuilder.Entity<BOMDetailAlternative>(e =>
        {
            e.Property(a => a.QuantityOverride).HasPrecision(18, 4);
            e.HasOne(a => a.BOMDetail)
                .WithMany(d => d.Alternatives)
                .HasForeignKey(a => a.BOMDetailId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne(a => a.AlternativeProduct)
                .WithMany()
                .HasForeignKey(a => a.AlternativeProductId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        // These explicit (18,4) settings match what the final loop would give, so they fix the
        // scale for these columns whatever that loop does.
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.DiscountRate).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.TotalAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.TotalAmountWithTax).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.NetAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.CommissionRate).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrder>().Property(p => p.TaxRate).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.QuantityOfBmi).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.QuantityEntered).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.QuantityApproved).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.UnitPrice).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.TotalAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.DiscountRate).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.NetUnitPrice).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.NetTotalAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.VatRate).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.VatAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.VatAddedNetTotalAmount).HasPrecision(18, 4);
        modelBuilder.Entity<PurchaseOrderDetail>().Property(p => p.QuantityImportRate).HasPrecision(18, 4);

        // Shipment and detail quantities and rates are kept at four decimal places, like the
        // purchase amounts.
        modelBuilder.Entity<Shipment>().Property(s => s.IxdaviaSaleLogisticQuantity).HasPrecision(18, 4);
        modelBuilder.Entity<Shipment>().Property(s => s.ExpenseRate).HasPrecision(18, 4);
        modelBuilder.Entity<ShipmentDetail>().Property(d => d.ActualSaleLogisticQuantity).HasPrecision(18, 4);
        modelBuilder.Entity<ShipmentDetail>().Property(d => d.TotalUnitCubage).HasPrecision(18, 4);

        // Seed Data with CreatedAt && UpdatedAt
        modelBuilder.Entity<Product>().HasData(new Product 
        { Id = "00000000-0000-0000-0000-000000000101", Code = "MAMUL-01", Name = "Standart Ekmek", ProductType = "MAMUL", Uom = "ADET", IsDeleted = false, CreatedAt = defaultDateTime, UpdatedAt = defaultDateTime }
        );

        // HasData needs explicit keys, so each seed row carries a fixed id string and the audit
        // dates set above.
        modelBuilder.Entity<Department>().HasData(new Department 
        { Id = "00000000-0000-0000-0000-000000000201", Code = "DEPT-01", Name = "Üretim", CreatedAt = defaultDateTime, UpdatedAt = defaultDateTime }
        );

        modelBuilder.Entity<Machine>().HasData(new Machine 
        { Id = "00000000-0000-0000-0000-000000000301", Name = "Fırın 1", Type = "OVEN", Status = "ACTIVE", CreatedAt = defaultDateTime, UpdatedAt = defaultDateTime }
        );

        // The seeded product refers to its unit by the string "ADET", which matches the code of
        // the first unit seeded here.
        modelBuilder.Entity<Uom>().HasData(new Uom 
        { Id = "00000000-0000-0000-0000-000000000401", Code = "ADET", Name = "Adet", CreatedAt = defaultDateTime, UpdatedAt = defaultDateTime },
          new Uom { Id = "00000000-0000-0000-0000-000000000402", Code = "KG", Name = "Kilogram", CreatedAt = defaultDateTime, UpdatedAt = defaultDateTime }
        );

        // ── Kalite + Uretim sertlemesi ──
        // ProductSpecification kendi grubuna KALITE yönetimi (ürüne özel reçete)
        modelBuilder.Entity<ProductSpecification>(e =>
        {
            // When an insert leaves SpecGroup unset, the database default "KALITE" is stored.
            e.Property(p => p.SpecGroup).HasDefaultValue("KALITE");
            e.Property(p => p.MinValue).HasPrecision(18, 4);
            e.Property(p => p.MaxValue).HasPrecision(18, 4);
            e.Property(p => p.NominalValue).HasPrecision(18, 4);
            // Restrict blocks deleting a product while specifications still point to it.
            e.HasOne(p => p.Product)
              .WithMany()
              .HasForeignKey(p => p.ProductId)
              .OnDelete(DeleteBehavior.Restrict);
        });

        // ProductionOrder — MachineId nullable (savunmalı), ilişki restrict
        modelBuilder.Entity<ProductionOrder>(e =>
        {
            // HasRejectionSpec is left out of the table, so it has no column and cannot be used in
            // database-side queries.
            e.Ignore(p => p.HasRejectionSpec);
            // TargetMachine uses MachineId as its key, and Restrict blocks deleting a machine that
            // production orders still target.
            e.HasOne(p => p.TargetMachine)
             .WithMany()
             .HasForeignKey(p => p.MachineId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // LisansKaydi — unique LisansKodu
        modelBuilder.Entity<LisansKaydi>(e =>
        {
            // A second licence row with the same LisansKodu fails at save with a database
            // unique-constraint error.
            e.HasIndex(l => l.LisansKodu).IsUnique();
        });

        // LisansAktivasyon — unique MakineParmakIzi
        modelBuilder.Entity<LisansAktivasyon>(e =>
        {
            // Each MakineParmakIzi value can appear in only one activation row; a duplicate fails
            // at save.
            e.HasIndex(l => l.MakineParmakIzi).IsUnique();
        });

        // Personel alanları
        var employee = modelBuilder.Entity<Employee>();
        // This index is not unique, so the same RegistrationNumber can appear on more than one
        // employee.
        employee.HasIndex(e => e.RegistrationNumber);
        // Department and Position both use Restrict, so neither can be deleted while employees
        // still reference it.
        employee.HasOne(e => e.Department)
            .WithMany()
            .HasForeignKey(e => e.DepartmentId)
            .OnDelete(DeleteBehavior.Restrict);
        employee.HasOne(e => e.Position)
            .WithMany()
            .HasForeignKey(e => e.PositionId)
            .OnDelete(DeleteBehavior.Restrict);

        // Tüm FK'lari Restrict — kullanici aktif FK silerse DB exception.
        // Bu sayede 'silinemeyen alt kayit' gibi sorun cikmaz; default olarak
        // FK fiziksel kirilmaz.
        foreach (var e in modelBuilder.Model.GetEntityTypes())
        {
            // Every foreign key in the model is visited, both the ones configured above and the
            // ones created by convention.
            foreach (var fk in e.GetForeignKeys())
            {
                // Any Cascade, including the one set for BOMDetailAlternative, becomes Restrict.
                // Deleting a principal that still has dependents then fails in the database
                // instead of removing the child rows.
                if (fk.DeleteBehavior == DeleteBehavior.Cascade)
                {
                    fk.DeleteBehavior = DeleteBehavior.Restrict;
                }
            }

            // decimal kolonlara default precision ver (18,2 yerine 18,4)
            foreach (var p in e.GetProperties())
            {
                // Nullable and non-nullable decimals are treated the same way.
                if (p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?))
                {
                    // Only decimals with no precision set are changed. UomConversion.Factor keeps
                    // (18,6) and the explicit (18,4) columns stay as they are, while an
                    // unconfigured decimal such as a price gets (18,4) instead of the provider
                    // default.
                    if (p.GetPrecision() == null)
                    {
                        p.SetPrecision(18);
                        p.SetScale(4);
                    }
                }
            }
        }
    }
}
