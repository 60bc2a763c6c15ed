/*
 * Loads a product's detail data into this view model's bound collections and properties. It opens
 * one database context per call and reads barcodes, packaging levels and package definitions, all
 * filtered to active rows of the current ProductId. It then fills in the product's Gtin and
 * CaseGTIN if no barcode rows already cover them. It reads IsSemiFinished and IsFinished to choose
 * the next step: load packaging output and history for a semi-finished product, or find the source
 * semi-finished product of a finished one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductDetailViewModel : PageViewModel
{
    // ===== DATA LOADING =====

    private async Task LoadDataAsync()
    {
        // Every query below shares this one context, and `await using` disposes it when the method
        // returns, so the loaded items must not depend on lazy loading afterwards.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Barkodları yükle
        var barcodes = await context.ProductBarcodes
            .AsNoTracking()
            .Where(b => b.ProductId == ProductId && b.IsActive)
            .OrderBy(b => b.PackagingLevel)
            .ToListAsync();

        // Clearing before refilling keeps a repeated load from showing duplicate rows.
        Barcodes.Clear();
        foreach (var barcode in barcodes)
        {
            Barcodes.Add(new BarcodeItem
            {
                BarcodeType = GetBarcodeTypeName(barcode.BarcodeType),
                Barcode = barcode.Barcode,
                PackagingLevel = GetPackagingLevelName(barcode.PackagingLevel),
                IsPrimary = barcode.IsPrimary,
                Quantity = barcode.Quantity
            });
        }

        // Ürünün eski GTIN ve CaseGTIN bilgisini kontrol et ve listede yoksa ekle
        if (Barcodes.Count == 0 && !string.IsNullOrEmpty(Gtin))
        {
            // This fallback runs only when no active barcode rows exist. The type is chosen by
            // length: 13 characters gives "EAN-13", 14 gives "ITF-14", and any other length, such
            // as 8, gives plain "GTIN".
            Barcodes.Add(new BarcodeItem
            {
                BarcodeType = Gtin.Length == 13 ? "EAN-13" : (Gtin.Length == 14 ? "ITF-14" : "GTIN"),
                Barcode = Gtin,
                PackagingLevel = "Adet",
                IsPrimary = true,
                Quantity = 1
            });
        }

        // Only CaseGTIN is projected. The result is null when no product has this id, and the `?.`
        // check below handles that case.
        var product = await context.Products
            .Where(p => p.Id == ProductId)
            .Select(p => new { p.CaseGTIN })
            .FirstOrDefaultAsync();

        // The case barcode is skipped when an equal barcode is already listed, for example one
        // stored as a barcode row. When PackQuantity is null, its quantity falls back to 1.
        if (!string.IsNullOrEmpty(product?.CaseGTIN) && !Barcodes.Any(b => b.Barcode == product.CaseGTIN))
        {
            Barcodes.Add(new BarcodeItem
            {
                BarcodeType = "ITF-14",
                Barcode = product.CaseGTIN,
                PackagingLevel = "Koli",
                IsPrimary = false,
                Quantity = PackQuantity ?? 1
            });
        }

        // Ambalaj hiyerarşisini yükle
        var hierarchy = await context.ProductPackagings
            .Include(p => p.Unit)
            .Where(p => p.ProductId == ProductId && p.IsActive)
            .OrderBy(p => p.Level)
            .AsNoTracking()
            .ToListAsync();

        // The untracked entities are added as they are, ordered by Level, with Unit already
        // included.
        PackagingLevels.Clear();
        foreach (var level in hierarchy)
        {
            PackagingLevels.Add(level);
        }

        // Sorting descending on IsDefault puts true before false, so default definitions come
        // first, then the rest by PackageCode.
        var definitions = await context.ProductPackageDefinitions
            .Include(d => d.PackageTypeUnit)
            .Include(d => d.PackagingMaterialProduct)
            .Include(d => d.Supplier)
            .Where(d => d.ProductId == ProductId && d.IsActive && !d.IsDeleted)
            .OrderByDescending(d => d.IsDefault)
            .ThenBy(d => d.PackageCode)
            .AsNoTracking()
            .ToListAsync();

        // A new collection instance replaces the old one rather than being cleared. TypeCode shows
        // "-" when the definition has no package type unit.
        PackageDefinitionItems = new ObservableCollection<PackageDefinitionItem>(definitions.Select(d => new PackageDefinitionItem
        {
            TypeCode = d.PackageTypeUnit?.UnitCode ?? "-",
            PackageCode = d.PackageCode,
            PackageName = d.PackageName,
            ContentQuantity = d.ContentQuantity,
            TotalBaseQuantity = d.TotalBaseQuantity,
            IsDefault = d.IsDefault,
            SupplierName = d.Supplier?.CompanyName,
            MaterialProductName = d.PackagingMaterialProduct?.ProductName,
            Barcode = d.Barcode
        }));
        HasPackageDefinitions = PackageDefinitionItems.Count > 0;
        // Change notifications for both flags are raised here, after the data has loaded, so
        // bindings re-read them.
        OnPropertyChanged(nameof(IsSemiFinished));
        OnPropertyChanged(nameof(IsFinished));

        // Hareketleri Yükle
        if (IsSemiFinished)
        {
            // Lines from every packaging order sourced from this product are grouped per target
            // product. TotalPackaged sums ActualQuantity, OrderCount counts distinct orders, and
            // LastPackagingDate is the latest order date; the largest total comes first.
            var packageables = await context.PackagingOrderLines
                .Include(l => l.TargetProduct)
                .Include(l => l.PackagingOrder)
                .Where(l => l.PackagingOrder.SourceProductId == ProductId)
                .GroupBy(l => new { l.TargetProductId, l.TargetProduct.ProductCode, l.TargetProduct.ProductName })
                .Select(g => new PackageableProductItem
                {
                    ProductId = g.Key.TargetProductId,
                    ProductCode = g.Key.ProductCode,
                    ProductName = g.Key.ProductName,
                    TotalPackaged = g.Sum(x => x.ActualQuantity),
                    OrderCount = g.Select(x => x.PackagingOrderId).Distinct().Count(),
                    LastPackagingDate = g.Max(x => x.PackagingOrder.OrderDate)
                })
                .OrderByDescending(p => p.TotalPackaged)
                .AsNoTracking()
                .ToListAsync();

            PackageableProducts.Clear();
            foreach (var pp in packageables)
            {
                PackageableProducts.Add(pp);
            }

            // Only the 10 most recent orders are read. Waste is the source quantity minus the sum
            // of line quantity times target NetWeight (a missing weight counts as 0), taken as a
            // percentage of the source quantity. For example, 100 source with 40 units at 2 gives
            // (100 − 80) / 100 × 100 = 20. A zero source quantity yields 0 instead of dividing by
            // zero.
            var history = await context.PackagingOrders
                .Where(po => po.SourceProductId == ProductId)
                .OrderByDescending(po => po.OrderDate)
                .Take(10)
                .Select(po => new PackagingHistoryItem
                {
                    OrderNumber = po.OrderNumber,
                    OrderDate = po.OrderDate,
                    Status = po.Status.ToString(),
                    PlannedQuantity = po.PlannedSourceQuantity,
                    ActualQuantity = po.ActualSourceQuantity,
                    WastePercentage = po.ActualSourceQuantity > 0
                        ? ((po.ActualSourceQuantity - po.Lines.Sum(l => l.ActualQuantity * (l.TargetProduct.NetWeight ?? 0))) / po.ActualSourceQuantity) * 100
                        : 0
                })
                .AsNoTracking()
                .ToListAsync();

            PackagingHistory.Clear();
            foreach (var h in history)
            {
                PackagingHistory.Add(h);
            }
        }
        else if (IsFinished)
        {
            // The most recent line targeting this product decides which product is taken as its
            // source semi-finished product.
            var sourceConsumed = await context.PackagingOrderLines
                .Include(l => l.PackagingOrder)
                .ThenInclude(po => po.SourceProduct)
                .Where(l => l.TargetProductId == ProductId)
                .OrderByDescending(l => l.PackagingOrder.OrderDate)
                .Select(l => new { l.PackagingOrder.SourceProductId, ProductName = l.PackagingOrder.SourceProduct.ProductName })
                .FirstOrDefaultAsync();

            if (sourceConsumed != null)
            {
                SourceSemiFinishedId = sourceConsumed.SourceProductId;
                SourceSemiFinishedName = sourceConsumed.ProductName;
            }
            else
            {
                // Resetting to null keeps a value from an earlier load from showing when no
                // packaging line exists.
                SourceSemiFinishedId = null;
                SourceSemiFinishedName = null;
            }
        }
    }
}
