/*
 * Computes summary stock, BOM, expiry and production figures for the product identified by
 * ProductId, and rebuilds the StockLots rows with per-lot expiry flags and overall totals; the
 * rest of the file declares property-only row classes. The statistics method runs its queries one
 * after another on a context the caller supplies and keeps open, while LoadStockLotsAsync creates
 * and disposes its own context. Both filter on ProductId, so it must be set before either is
 * called.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// ViewModel cho Products trong MDM (ProductType)
/// </summary>
public partial class ProductDetailViewModel : PageViewModel
{
    #region Statistics

    /// <summary>
    /// Each query is awaited before the next starts, because a single EF Core DbContext does not
    /// support concurrent operations; the caller owns the context's lifetime.
    /// </summary>
    private async Task LoadProductListAsync(CyriviaDbContext context)
    {
        // Tổng tồn
        CurrentStock = await context.InventoryLots
            .Where(l => l.ProductId == ProductId && l.AvailableQuantity > 0)
            .SumAsync(l => l.AvailableQuantity);

        // BOM
        BomCount = await context.BillOfMaterials
            .CountAsync(b => b.ProductId == ProductId && b.IsActive);

        // Hạn dùng
        var thirtyDaysFromNow = DateTime.Now.AddDays(30);
        // The cutoff has no lower bound, so already-expired lots with stock left are counted too.
        // For example, a lot that expired five days ago falls under the cutoff of now plus 30
        // days. Lots without an expiry date are excluded.
        ExpiringLotsCount = await context.InventoryLots
            .CountAsync(l => l.ProductId == ProductId
                && l.AvailableQuantity > 0
                && l.ExpiryDate.HasValue
                && l.ExpiryDate.Value <= thirtyDaysFromNow);

        // Last Production
        var lastProduction = await context.ProductionBatches
            .Where(b => b.ProductId == ProductId)
            .OrderByDescending(b => b.ManufacturingDate)
            .FirstOrDefaultAsync();

        // With no batches for the product, FirstOrDefaultAsync yields null and the date becomes
        // null.
        LastProductionDate = lastProduction?.ManufacturingDate;

        // Pending Orders - Chưa có entity
        PendingOrdersCount = 0;
    }

    #endregion

    #region Tab3_ProductStock

    /// <summary>
    /// Replaces StockLots with one row per lot that still has available or reserved quantity, and
    /// sets the two totals from the same rows.
    /// </summary>
    private async Task LoadStockLotsAsync()
    {
        // A fresh context is created for each load and disposed when the method returns.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Dated lots come first, earliest expiry first, and undated lots go last; ties are ordered
        // by received date. AsNoTracking fits because the entities are only read and copied into
        // rows.
        var lots = await context.InventoryLots
            .Include(l => l.Warehouse)
            .Include(l => l.Location)
            .Where(l => l.ProductId == ProductId && (l.AvailableQuantity > 0 || l.ReservedQuantity > 0))
            .OrderBy(l => l.ExpiryDate == null ? 1 : 0)
            .ThenBy(l => l.ExpiryDate)
            .ThenBy(l => l.ReceivedDate)
            .AsNoTracking()
            .ToListAsync();

        // The clear happens only after the query has finished, so a failed query leaves the
        // previous rows in place.
        StockLots.Clear();

        // These are summed in the same loop that builds the rows, so the totals always match the
        // rows shown.
        decimal totalAvailable = 0, totalReserved = 0;

        foreach (var lot in lots)
        {
            // TimeSpan.Days drops the fractional part. Expiry 7.9 days from now gives 7, and a lot
            // that expired 2.5 days ago gives -2.
            var daysToExpiry = lot.ExpiryDate.HasValue
                ? (int?)(lot.ExpiryDate.Value - DateTime.Now).Days
                : null;

            // Missing lot, warehouse or location values show as "-". Expired lots (zero or
            // negative days) also count as expiring soon. For example, 5 days sets IsExpiringSoon,
            // 20 days sets IsExpiringWarning, and a lot with no expiry sets neither.
            StockLots.Add(new StockLotItem
            {
                LotNumber = lot.LotNumber ?? "-",
                WarehouseName = lot.Warehouse?.WarehouseName ?? "-",
                LocationName = lot.Location?.LocationCode ?? "-",
                ManufacturingDate = lot.ManufacturingDate,
                ExpiryDate = lot.ExpiryDate,
                DaysToExpiry = daysToExpiry,
                AvailableQuantity = lot.AvailableQuantity,
                ReservedQuantity = lot.ReservedQuantity,
                QualityStatus = lot.QualityStatus.GetDescription(),
                IsExpiringSoon = daysToExpiry.HasValue && daysToExpiry <= 7,
                IsExpiringWarning = daysToExpiry.HasValue && daysToExpiry > 7 && daysToExpiry <= 30
            });

            // A lot kept only for its reservation adds zero here but still adds to the reserved
            // total.
            totalAvailable += lot.AvailableQuantity;
            totalReserved += lot.ReservedQuantity;
        }

        TotalAvailableStock = totalAvailable;
        TotalReservedStock = totalReserved;
    }

    #endregion
}

#region Supporting Classes

/// <summary>
/// Property-only row class with no logic; its text properties start as empty strings rather than
/// null.
/// </summary>
public class BomListItem
{
    public int Id { get; set; }
    public string BOMCode { get; set; } = string.Empty;
    public string BOMVersion { get; set; } = string.Empty;
    public string BOMType { get; set; } = string.Empty;
    public decimal BatchSize { get; set; }
    public string BatchSizeUnit { get; set; } = string.Empty;
    public decimal ExpectedYield { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public bool IsActive { get; set; }
}

public class BomDetailItem
{
    public int Sequence { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal ScrapPercentage { get; set; }
}

/// <summary>
/// Filled only by LoadStockLotsAsync, which replaces missing names with "-".
/// </summary>
public class StockLotItem
{
    public string LotNumber { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// This is null when the lot has no expiry date, and negative once the lot is past expiry.
    /// </summary>
    public int? DaysToExpiry { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public string QualityStatus { get; set; } = string.Empty;
    /// <summary>
    /// The two flags never both hold: soon means seven days or fewer, warning means from eight to
    /// thirty.
    /// </summary>
    public bool IsExpiringSoon { get; set; }
    public bool IsExpiringWarning { get; set; }
}

/// <summary>
/// Holds plain values with no behavior; the text properties default to empty strings.
/// </summary>
public class ProductOrderItem
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public decimal OrderedQuantity { get; set; }
    public decimal ShippedQuantity { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public class ProductPurchaseItem
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public decimal OrderedQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public class ProductProductionItem
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime PlannedStartDate { get; set; }
    public decimal PlannedQuantity { get; set; }
    public decimal? ActualQuantity { get; set; }
    public string ProductionLineName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public class BarcodeItem
{
    public string BarcodeType { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string PackagingLevel { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
    public int Quantity { get; set; }
}

/// <summary>A product of the alternative group (the master and its alternatives) with its available stock.</summary>
public class AlternativeProductItem
{
    /// <summary>
    /// IsCurrent and IsMaster are independent flags, so one row can have both set.
    /// </summary>
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? ProductCode { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsMaster { get; set; }
    public decimal Stock { get; set; }
}

/// <summary>
/// Unlike PackageCode and PackageName, the supplier, material and barcode properties are nullable
/// and may be left unset.
/// </summary>
public class PackageDefinitionItem
{
    public string TypeCode { get; set; } = string.Empty;
    public string PackageCode { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public decimal ContentQuantity { get; set; }
    public decimal TotalBaseQuantity { get; set; }
    public bool IsDefault { get; set; }
    public string? SupplierName { get; set; }
    public string? MaterialProductName { get; set; }
    public string? Barcode { get; set; }
}

/// <summary>
/// UnitPrice and TransactionDate always hold a value, while the other properties are nullable.
/// </summary>
public class PurchasePriceHistoryItem
{
    public decimal UnitPrice { get; set; }
    public DateTime TransactionDate { get; set; }
    public string? SupplierName { get; set; }
    public string? PriceSource { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A packaging order that used this semi-finished product as its source.</summary>
public class PackagingHistoryItem
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal PlannedQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal WastePercentage { get; set; }
}

/// <summary>A finished product packaged from this semi-finished product, with totals over its packaging orders.</summary>
public class PackageableProductItem
{
    /// <summary>
    /// TotalPackaged and OrderCount are set by the code that builds these rows; this class does not
    /// compute them.
    /// </summary>
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public decimal TotalPackaged { get; set; }
    public int OrderCount { get; set; }
    public DateTime LastPackagingDate { get; set; }
}

#endregion
