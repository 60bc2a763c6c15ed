/*
 * Builds the Entity Framework Core model for the context. It first runs IliskiEslemeleri, then
 * maps a series of entities to schema-qualified tables with column lengths, decimal precisions,
 * indexes and foreign-key delete rules. Finally it runs four helper steps in a fixed order. Fluent
 * settings keep the last value written for the same property or relationship, so those trailing
 * helpers can replace anything set inline here.
 */
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// CYRIVIA ana veritabanı bağlamı (Entity Framework Core)
/// </summary>
public partial class CyriviaDbContext : DbContext
{
    /// <summary>
    /// EF Core calls this once while building the model, not once per query or per request; every
    /// mapping below becomes part of that single shared model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Runs before the inline mappings, so any property these blocks configure again ends up
        // with the value set here rather than the one from IliskiEslemeleri.
        IliskiEslemeleri(modelBuilder);

        modelBuilder.Entity<CYRIVIA.Domain.Entities.Production.ProductionOrderStep>(e =>
        {
            e.ToTable("ProductionOrderSteps", "Production");
            e.Property(s => s.Name).HasMaxLength(100);
            e.Property(s => s.Notes).HasMaxLength(500);
            // Precision 5 with scale 1 leaves four integer digits and one decimal, so the widest
            // value is 9999.9.
            e.Property(s => s.TempMin).HasPrecision(5, 1);
            e.Property(s => s.TempMax).HasPrecision(5, 1);
            e.HasIndex(s => s.ProductionOrderId);
        });

        modelBuilder.Entity<RefreshToken>(e =>
        {
            e.ToTable("RefreshTokens", "System");
            // Required plus the unique index on this column means the database rejects a second
            // token row with the same hash, and EF surfaces that as a DbUpdateException on save.
            e.Property(t => t.TokenHash).HasMaxLength(64).IsRequired();
            e.Property(t => t.DeviceKey).HasMaxLength(64);
            // Forty-five characters covers the longest textual IPv6 form, including IPv4-mapped
            // addresses.
            e.Property(t => t.IpAddress).HasMaxLength(45);
            e.HasIndex(t => t.TokenHash).IsUnique();
            // Not unique, so one user and device pair may hold several token rows; the index only
            // speeds lookups that filter by user and then device.
            e.HasIndex(t => new { t.UserId, t.DeviceKey });
        });

        modelBuilder.Entity<ApiIdempotency>(e =>
        {
            e.ToTable("ApiIdempotency", "System");
            e.Property(x => x.IdempotencyKey).HasMaxLength(160).IsRequired();
            e.Property(x => x.Endpoint).HasMaxLength(120).IsRequired();
            e.Property(x => x.RequestHash).HasMaxLength(64).IsRequired();
            // Uniqueness is on the key alone, not per endpoint, so reusing a key on a different
            // endpoint still collides.
            e.HasIndex(x => x.IdempotencyKey).IsUnique();
        });

        modelBuilder.Entity<CYRIVIA.Domain.Entities.Sales.SalesOrderReservation>(e =>
        {
            e.ToTable("SalesOrderReservations", "Sales");
            // Ignored means no column exists, so a LINQ query that filters or sorts on AcikMiktar
            // cannot be translated to SQL; it only works on loaded objects.
            e.Ignore(r => r.AcikMiktar);
            e.Property(r => r.Quantity).HasPrecision(18, 4);
            e.Property(r => r.ReleasedQuantity).HasPrecision(18, 4);
            e.Property(r => r.ReleaseReason).HasMaxLength(40);
            e.HasIndex(r => r.SalesOrderId);
            e.HasIndex(r => r.InventoryLotId);
        });

        // ── Stok Sayımı Satırları ────────────────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Warehouse.StockCountEntry>(e =>
        {
            e.ToTable("StockCountEntries", "Warehouse");

            e.Property(x => x.LotNumber).HasMaxLength(100);
            // A literal column type string is provider-specific, unlike HasPrecision used
            // elsewhere, though on SQL Server both yield decimal(18,4).
            e.Property(x => x.QuantityDelta).HasColumnType("decimal(18,4)");
            e.Property(x => x.EntryLabel).HasMaxLength(60);
            e.Property(x => x.CountedBy).HasMaxLength(100);

            // StockCountId ascending and CreatedAt descending, so reading entries of one count in
            // index order returns the newest first.
            e.HasIndex(x => new { x.StockCountId, x.CreatedAt })
             .IsDescending(false, true)
             .HasDatabaseName("IX_StockCountEntries_Count_CreatedAt");
        });

        // ── Konum Hareketi (raf↔raf transfer) ────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Warehouse.LocationMovement>(e =>
        {
            e.ToTable("LocationMovements", "Warehouse");

            e.Property(x => x.Quantity).HasColumnType("decimal(18,4)");
            e.Property(x => x.MovedBy).HasMaxLength(100);
            e.Property(x => x.Source).HasMaxLength(20);

            e.HasIndex(x => new { x.InventoryLotId, x.CreatedAt })
             .IsDescending(false, true)
             .HasDatabaseName("IX_LocationMovements_Lot_CreatedAt");
        });

        // ── Numara Sayacı ─────────────────────────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.System.NumberSequence>(e =>
        {
            e.ToTable("NumberSequences", "System");
            // The string prefix is the primary key, giving exactly one row per prefix and capping
            // a prefix at 40 characters.
            e.HasKey(x => x.Prefix);
            e.Property(x => x.Prefix).HasMaxLength(40);
        });

        // ── Fotoğraf Albümü (kalite kontrol) ─────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Quality.InspectionPhoto>(e =>
        {
            e.ToTable("InspectionPhotos", "Quality");

            e.Property(x => x.PhotoKind).HasMaxLength(30);
            e.Property(x => x.FileName).HasMaxLength(260);
            e.Property(x => x.ContentType).HasMaxLength(60);
            // Fixed length makes a char-style column, so a stored value shorter than 64 characters
            // comes back padded with trailing spaces.
            e.Property(x => x.ContentHash).HasMaxLength(64).IsFixedLength();
            e.Property(x => x.Description).HasMaxLength(500);
            e.Property(x => x.Source).HasMaxLength(20);
            e.Property(x => x.DeviceName).HasMaxLength(100);
            e.Property(x => x.LegacyFilePath).HasMaxLength(1000);

            // A filtered unique index written in SQL Server bracket syntax. For example, uploading
            // the same hash twice to inspection order 5 fails, but it succeeds once the first row
            // has IsDeleted set to 1. Rows with a null hash never collide.
            e.HasIndex(x => new { x.InspectionOrderId, x.ContentHash })
             .IsUnique()
             .HasDatabaseName("UX_InspectionPhotos_Hash")
             .HasFilter("[IsDeleted] = 0 AND [ContentHash] IS NOT NULL");
            e.HasIndex(x => new { x.InspectionOrderId, x.UploadedAt })
             .HasDatabaseName("IX_InspectionPhotos_Order");
            e.HasIndex(x => x.InspectionOrderDetailId)
             .HasDatabaseName("IX_InspectionPhotos_Detail");

            // No navigation property on either side; NoAction leaves the database constraint
            // without a cascade, so deleting an inspection order that still has photos fails.
            e.HasOne<CYRIVIA.Domain.Entities.Quality.InspectionOrder>()
             .WithMany()
             .HasForeignKey(x => x.InspectionOrderId)
             .OnDelete(DeleteBehavior.NoAction)
             .HasConstraintName("FK_InspectionPhotos_InspectionOrders");
        });

        // ── PostalCodeOverrides ──────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.MDM.PostalCodeOverride>(entity =>
        {
            // Unlike the other tables here, this one lives in the dbo schema.
            entity.ToTable("PostalCodeOverrides", "dbo");

            entity.Property(e => e.City).HasMaxLength(100);
            entity.Property(e => e.District).HasMaxLength(100);
            entity.Property(e => e.Neighborhood).HasMaxLength(150);
            entity.Property(e => e.Code).HasMaxLength(10);
        });

        // ── Tahsilat/Ödeme döviz toleransı ───────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Finance.PaymentReceiptAllocation>(e =>
        {
            e.ToTable("PaymentReceiptAllocations", "Finance");
            // Exchange rates keep six decimals while the amounts keep four, so a rate such as
            // 34.123456 survives unrounded.
            e.Property(x => x.InvoiceExchangeRate).HasPrecision(18, 6);
            e.Property(x => x.ReceiptExchangeRate).HasPrecision(18, 6);
            e.Property(x => x.ForeignAmount).HasPrecision(18, 4);
            e.Property(x => x.AmountAtInvoiceRate).HasPrecision(18, 4);
            e.Property(x => x.AmountAtReceiptRate).HasPrecision(18, 4);
            e.Property(x => x.FxDifference).HasPrecision(18, 4);
        });

        // ── Toplu Sipariş İçe Aktarma ─────────────────────────────
        modelBuilder.Entity<CYRIVIA.Domain.Entities.Customer.CustomerOrderImportTemplate>(b =>
        {
            b.ToTable("CustomerOrderImportTemplates", "Customer");

            b.Property(x => x.TemplateName).HasMaxLength(100).IsRequired();
            b.Property(x => x.FileType).HasMaxLength(10).IsRequired();
            b.Property(x => x.LayoutJson).IsRequired();

            // Restrict blocks deleting a business partner while any template still references it
            // as its customer.
            b.HasOne<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
             .WithMany()
             .HasForeignKey(x => x.CustomerId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CYRIVIA.Domain.Entities.Customer.CustomerBranchCodeMatch>(b =>
        {
            b.ToTable("CustomerBranchCodeMatches", "Customer");

            b.Property(x => x.ExternalBranchCode).HasMaxLength(50).IsRequired();
            b.Property(x => x.ExternalBranchName).HasMaxLength(200);

            // Soft-delete güvenli benzersizlik: aktif satırlar arası tek eşleme.
            b.HasIndex(x => new { x.CustomerId, x.ExternalBranchCode })
             .IsUnique()
             .HasFilter("[IsDeleted]=0")
             .HasDatabaseName("UX_CustomerBranchCodeMatches_Customer_Code");

            // Two relationships point at the same partner table. With Restrict on both there is no
            // cascade path, and a partner used either as customer or as branch cannot be deleted.
            b.HasOne<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
             .WithMany()
             .HasForeignKey(x => x.CustomerId)
             .OnDelete(DeleteBehavior.Restrict);
            b.HasOne<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
             .WithMany()
             .HasForeignKey(x => x.BranchPartnerId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<CYRIVIA.Domain.Entities.Sales.BulkOrderImportBatch>(b =>
        {
            b.ToTable("BulkOrderImportBatches", "Sales");

            b.Property(x => x.FileName).HasMaxLength(260).IsRequired();
            b.Property(x => x.FileHash).HasMaxLength(64).IsRequired();

            // Not unique, so the same file may be imported again for a customer; the index only
            // makes it quick to find earlier batches with that hash.
            b.HasIndex(x => new { x.CustomerId, x.FileHash })
             .HasDatabaseName("IX_BulkOrderImportBatches_Customer_Hash");

            b.HasOne<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
             .WithMany()
             .HasForeignKey(x => x.CustomerId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // ============================================================
        // PACKAGE HIERARCHY (Paket Hiyerarşi)
        // ============================================================

        modelBuilder.Entity<ProductPackageDefinition>(e =>
        {
            // No ToTable call here, so the table name and schema come from EF conventions or from
            // the helper steps below.
            e.Property(d => d.ContentQuantity).HasPrecision(18, 3);
            e.Property(d => d.TotalBaseQuantity).HasPrecision(18, 3);
            e.Property(d => d.MaterialQuantity).HasPrecision(18, 3);
            e.Property(d => d.GrossWeight).HasPrecision(18, 3);
            e.Property(d => d.TareWeight).HasPrecision(18, 3);
            e.Property(d => d.Length).HasPrecision(18, 2);
            e.Property(d => d.Width).HasPrecision(18, 2);
            e.Property(d => d.Height).HasPrecision(18, 2);

            // Deleting a product removes its package definitions; every other reference from a
            // definition is Restrict.
            e.HasOne(d => d.Product).WithMany(p => p.PackageDefinitions)
                .HasForeignKey(d => d.ProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(d => d.PackageTypeUnit).WithMany()
                .HasForeignKey(d => d.PackageTypeUnitId).OnDelete(DeleteBehavior.Restrict);
            // A self-reference: a definition that is another definition's parent cannot be deleted
            // until its children are gone.
            e.HasOne(d => d.ParentPackageDefinition).WithMany()
                .HasForeignKey(d => d.ParentPackageDefinitionId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(d => d.PackagingMaterialProduct).WithMany()
                .HasForeignKey(d => d.PackagingMaterialProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(d => d.Supplier).WithMany()
                .HasForeignKey(d => d.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<ProductPurchasePriceHistory>(e =>
        {
            e.Property(h => h.OldPrice).HasPrecision(18, 4);
            e.Property(h => h.NewPrice).HasPrecision(18, 4);

            // Price history rows are deleted together with their product.
            e.HasOne(h => h.Product).WithMany()
                .HasForeignKey(h => h.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        // These four helpers run after every inline mapping and in this order, so each may
        // override what came before it.
        CanliIndexParitesi(modelBuilder);
        ModulSemalari(modelBuilder);
        SilinmisKayitFiltresi(modelBuilder);
        ConfigureProviderSpecifics(modelBuilder);
    }
}
