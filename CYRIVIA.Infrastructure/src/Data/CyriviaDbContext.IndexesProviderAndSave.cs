/*
 * Configures part of the EF Core model for this context and stamps audit fields on save. A static
 * helper declares unique and filtered indexes in SQL Server bracket syntax. The provider step then
 * maps concurrency tokens, and on PostgreSQL it rewrites every index filter already in the model
 * and applies a collation to every string property. Only indexes and properties present when
 * ConfigureProviderSpecifics runs are converted, so it has to run after the index helper.
 * SaveChangesAsync fills creation and modification dates and users on tracked BaseEntity rows
 * before delegating to the base save.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Data;

public partial class CyriviaDbContext : DbContext
{
    /// <summary>
    /// İş anahtarlarının tekil indeksleri. Silinebilen kayıtlarda filtre "[IsDeleted] = 0" olmalıdır;
    /// aksi halde silinmiş bir satır numarayı/anahtarı kalıcı olarak kilitler.
    /// </summary>
    private static void CanliIndexParitesi(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProductionOrder>().HasIndex(x => x.OrderNumber).IsUnique()
            .HasDatabaseName("UX_ProductionOrders_OrderNumber").HasFilter("[IsDeleted] = 0");
        modelBuilder.Entity<PackagingOrder>().HasIndex(x => x.OrderNumber).IsUnique()
            .HasDatabaseName("UX_PackagingOrders_OrderNumber").HasFilter("[IsDeleted] = 0");
        modelBuilder.Entity<ProductionBatch>().HasIndex(x => x.BatchNumber).IsUnique()
            .HasDatabaseName("UX_ProductionBatches_BatchNumber").HasFilter("[IsDeleted] = 0");
        modelBuilder.Entity<StockTransfer>().HasIndex(x => x.TransferNumber).IsUnique()
            .HasDatabaseName("UX_StockTransfers_TransferNumber").HasFilter("[IsDeleted] = 0");
        // The NOT NULL condition lets any number of transfers have no local dispatch number, while
        // each number that is set stays unique among non-deleted rows.
        modelBuilder.Entity<StockTransfer>().HasIndex(x => x.LocalDispatchNumber).IsUnique()
            .HasDatabaseName("UX_StockTransfers_LocalDispatchNumber")
            .HasFilter("[LocalDispatchNumber] IS NOT NULL AND [IsDeleted] = 0");
        modelBuilder.Entity<PaymentReceipt>().HasIndex(x => x.ReceiptNumber).IsUnique()
            .HasDatabaseName("UX_PaymentReceipts_ReceiptNumber").HasFilter("[IsDeleted] = 0");
        modelBuilder.Entity<SalesQuotation>().HasIndex(x => x.QuotationNumber).IsUnique()
            .HasDatabaseName("UX_SalesQuotations_QuotationNumber").HasFilter("[IsDeleted] = 0");
        modelBuilder.Entity<DispatchList>().HasIndex(x => x.DispatchNumber).IsUnique()
            .HasDatabaseName("UX_DispatchLists_DispatchNumber").HasFilter("[IsDeleted] = 0");
        // This filter has no IsDeleted condition, so a client operation key stays taken even after
        // its order is soft-deleted.
        modelBuilder.Entity<SalesOrder>().HasIndex(x => x.ClientOperationKey).IsUnique()
            .HasDatabaseName("UX_SalesOrders_ClientOperationKey").HasFilter("[ClientOperationKey] IS NOT NULL");
        // The index applies only while ReleasedDate is null, so a line and lot pair can have one
        // open reservation and any number of released ones.
        modelBuilder.Entity<SalesOrderReservation>()
            .HasIndex(x => new { x.SalesOrderDetailId, x.InventoryLotId }).IsUnique()
            .HasDatabaseName("UX_SalesOrderReservations_OpenLineLot").HasFilter("[ReleasedDate] IS NULL");
        // Tedarikçinin e-İrsaliye UUID'si yalnızca bir kez kabul edilir.
        modelBuilder.Entity<GoodsReceipt>().HasIndex(x => x.EDespatchUUID).IsUnique()
            .HasDatabaseName("UX_GoodsReceipts_EDespatchUUID").HasFilter("[EDespatchUUID] IS NOT NULL AND [IsDeleted] = 0");

        // Ana depo tek olmalıdır: filtreli tekil indeks.
        modelBuilder.Entity<Warehouse>().HasIndex(x => x.IsMainWarehouse).IsUnique()
            .HasDatabaseName("IX_Warehouses_IsMainWarehouse").HasFilter("[IsMainWarehouse] = 1");
        // Lokasyon kodu aynı depo içinde, silinmemiş satırlarda tekildir.
        modelBuilder.Entity<WarehouseLocation>().HasIndex(x => new { x.WarehouseId, x.LocationCode }).IsUnique()
            .HasDatabaseName("UX_WarehouseLocations_Wh_Code").HasFilter("[IsDeleted] = 0");
        // Aynı sayımda aynı ürün+lot+lokasyon satırı tekrar girilemez.
        modelBuilder.Entity<StockCountDetail>().HasIndex(x => new { x.StockCountId, x.ProductId, x.LotNumber, x.WarehouseLocationId }).IsUnique()
            .HasDatabaseName("UX_StockCountDetails_Count_Product_Lot").HasFilter("[IsDeleted] = 0");
        // This index is not unique; its filter limits it to active, non-deleted lots.
        modelBuilder.Entity<InventoryLot>().HasIndex(x => new { x.ProductId, x.WarehouseId, x.QualityStatus })
            .HasDatabaseName("IX_InventoryLots_Product_Wh_Sellable").HasFilter("[IsActive] = 1 AND [IsDeleted] = 0");
    }

    /// <summary>
    /// This is an instance method because it needs Database to detect the active provider.
    /// </summary>
    private void ConfigureProviderSpecifics(ModelBuilder modelBuilder)
    {
        var pg = Database.IsNpgsql();
        // PostgreSQL'de RowVersion yerine xmin eşzamanlılık belirteci kullanılır.
        foreach (var t in new[] { typeof(Product), typeof(BusinessPartner), typeof(Employee),
            typeof(ProductionOrder), typeof(SalesOrder), typeof(PurchaseOrder), typeof(InventoryLot),
            typeof(PayrollPeriod), typeof(PayrollItem), typeof(LeaveRequest), typeof(ProductList),
            typeof(SalesInvoice), typeof(DeliveryNote), typeof(LedgerTransaction) })
        {
            var eb = modelBuilder.Entity(t);
            if (pg)
            {
                // On PostgreSQL, RowVersion is dropped from the model and the uint xmin system
                // column is mapped as a shadow property. EF adds it to UPDATE and DELETE
                // conditions, so a row changed by someone else fails with a concurrency exception.
                eb.Ignore("RowVersion");
                eb.Property<uint>("xmin")
                  .HasColumnName("xmin")
                  .ValueGeneratedOnAddOrUpdate()
                  .IsConcurrencyToken();
            }
            else
            {
                // On SQL Server, the existing RowVersion property becomes the rowversion
                // concurrency token.
                eb.Property("RowVersion").IsRowVersion();
            }
        }
        // Every step after this point runs on PostgreSQL only.
        if (!pg) return;

        // SQL Server tarzındaki indeks filtreleri PostgreSQL sözdizimine çevrilir.
        foreach (var et in modelBuilder.Model.GetEntityTypes())
            foreach (var ix in et.GetIndexes())
            {
                // Indexes without a filter keep no filter; each filter that is present is
                // converted in place.
                var f = ix.GetFilter();
                if (!string.IsNullOrEmpty(f))
                    ix.SetFilter(FiltreyiPgyeCevir(f));
            }

        // Metin kolonları büyük/küçük harf duyarsız collation ile karşılaştırılır.
        // Deterministic, so LIKE and substring searches keep working on PostgreSQL before 18.
        modelBuilder.HasCollation("ci_und_as", locale: "und-u-ks-level2", provider: "icu", deterministic: true);
        // Covers every string property of every entity type in the model at this point.
        foreach (var et in modelBuilder.Model.GetEntityTypes())
            foreach (var p in et.GetProperties())
                if (p.ClrType == typeof(string))
                    p.SetCollation("ci_und_as");
    }

    /// <summary>SQL Server tarzındaki filtre metnini PostgreSQL sözdizimine çevirir.</summary>
    private static string FiltreyiPgyeCevir(string filtre)
    {
        // The (?!\d) lookahead keeps a comparison like "[X] = 10" from becoming "true0". For
        // example, "[IsMainWarehouse] = 1" becomes "\"IsMainWarehouse\" = true".
        var pg = System.Text.RegularExpressions.Regex.Replace(
            filtre, @"\[(\w+)\]\s*=\s*1(?!\d)", "\"$1\" = true");
        // The boolean rewrites must run before the general bracket rewrite on the next step,
        // because they match on the bracket form. "[IsDeleted] = 0" becomes "\"IsDeleted\" =
        // false".
        pg = System.Text.RegularExpressions.Regex.Replace(
            pg, @"\[(\w+)\]\s*=\s*0(?!\d)", "\"$1\" = false");
        // Any remaining bracketed identifier is quoted, so "[LocalDispatchNumber] IS NOT NULL AND
        // [IsDeleted] = 0" becomes "\"LocalDispatchNumber\" IS NOT NULL AND \"IsDeleted\" =
        // false".
        pg = System.Text.RegularExpressions.Regex.Replace(pg, @"\[(\w+)\]", "\"$1\"");
        // A bracket survives only when the name inside it has non-word characters, such as a
        // space. In that case model building stops here.
        if (pg.Contains('[') || pg.Contains(']'))
            // Desen tanınmadı — hatalı filtreli indeks sessizce üretilmesin.
            throw new InvalidOperationException(
                "Filtreli index metni PG'ye çevrilemedi (bilinmeyen desen): " + filtre);
        return pg;
    }
    /// <summary>
    /// Only this async overload stamps audit fields.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Kimlikli istekte oluşturan/değiştiren kullanıcı atanır; önceden atanmış değerler korunur.
        var userId = IslemGunlugu.Aktif?.KimlikUserId;
        // Only entities derived from BaseEntity are stamped, and rows in the Deleted state are
        // left unchanged.
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
        {
            if (entry.State == EntityState.Modified)
            {
                // Every save of a modified entity sets ModifiedDate to the current UTC time.
                // ModifiedBy is set to the current user unless the caller assigned it in this
                // change.
                entry.Entity.ModifiedDate = DateTime.UtcNow;
                // Comparing the original value with the current one shows whether the caller
                // changed ModifiedBy. With an original of 5 and a user id of 9, an untouched value
                // becomes 9, while a value the caller set to 7 stays 7. Without a user id,
                // ModifiedBy is never changed.
                if (userId.HasValue && Equals(entry.Property(e => e.ModifiedBy).OriginalValue, entry.Entity.ModifiedBy))
                    entry.Entity.ModifiedBy = userId;
            }
            else if (entry.State == EntityState.Added)
            {
                // CreatedDate is always overwritten, even if the caller set it, but CreatedBy is
                // only filled when it is still null.
                entry.Entity.CreatedDate = DateTime.UtcNow;
                if (userId.HasValue && !entry.Entity.CreatedBy.HasValue)
                    entry.Entity.CreatedBy = userId;
            }
        }
        // Stamping runs before the base save, so the new values are written in the same save.
        return base.SaveChangesAsync(cancellationToken);
    }
}
