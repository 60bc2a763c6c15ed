/*
 * Loads a scanned product's packaging and lot data for a stock count and fills the view model's
 * display and entry fields. Fallback pack and pallet sizes start from product fields, and positive
 * unit conversion factors replace them. Active package definitions are split two ways: "PLT"
 * definitions are kept privately for pallet calculations, and "KOL" definitions become selectable
 * options with the default listed first. Existing lots in the count's warehouse supply a stock
 * total, a summary text and prefilled lot and expiry inputs. Small display classes for sync
 * summaries, package options and recent scans follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class StockCountScanViewModel : PageViewModel
    {
        /// <summary>
        /// The product fields are reset before the database work, so they stay set even if loading
        /// fails. caseBarcodeQty only takes effect when IsCaseBarcode is true and the value is
        /// positive.
        /// </summary>
        private async Task ResolvePackLotsAsync(Product product, int caseBarcodeQty)
        {
            CurrentProduct = product;
            HasCurrentProduct = true;
            CurrentProductName = product.ProductName;
            CurrentProductCode = product.ProductCode;
            // A missing PackQuantity counts as 1 unit per case, and a missing CasesPerPallet
            // counts as 0.
            CurrentPackQuantity = (decimal)(product.PackQuantity ?? 1);
            CurrentPalletCases = (decimal)(product.CasesPerPallet ?? 0);
            _fallbackPackQuantity = CurrentPackQuantity;
            _fallbackPalletCases = CurrentPalletCases;
            _currentPltDefs = new List<PltDefInfo>();
            PackageOptions = new ObservableCollection<PackageOptionItem>();
            SelectedPackageOption = null;

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                var productId = product.Id;
                var units = await context.ProductUnitConversions.AsNoTracking().Include(c => c.FromUnit).Include(c => c.ToUnit).Where(c => c.ProductId == productId).ToListAsync();
                // Takes the first "KOL" conversion whose target is "AD" or "PKT". A missing, zero
                // or negative factor leaves the fallback as it is.
                var conv = units.FirstOrDefault(c => c.FromUnit.UnitCode == "KOL" && (c.ToUnit.UnitCode == "AD" || c.ToUnit.UnitCode == "PKT"))?.ConversionFactor;
                var palConv = units.FirstOrDefault(c => c.FromUnit.UnitCode == "PLT" && c.ToUnit.UnitCode == "KOL")?.ConversionFactor;
                if (conv.HasValue && conv.Value > 0) _fallbackPackQuantity = conv.Value;
                if (palConv.HasValue && palConv.Value > 0) _fallbackPalletCases = palConv.Value;

                var pltDefs = await context.ProductPackageDefinitions
                    .Include(d => d.PackageTypeUnit)
                    .Where(d => d.ProductId == productId && d.IsActive && !d.IsDeleted)
                    .AsNoTracking()
                    .ToListAsync();

                // Defaults sort first and ties go by Id, so index 0 is the preferred pallet
                // definition when there is one.
                _currentPltDefs = pltDefs
                    .Where(d => d.PackageTypeUnit.UnitCode == "PLT")
                    .OrderByDescending(d => d.IsDefault)
                    .ThenBy(d => d.Id)
                    .Select(d => new PltDefInfo(d.ParentPackageDefinitionId, d.ContentQuantity, d.IsDefault))
                    .ToList();

                PackageOptions = new ObservableCollection<PackageOptionItem>(
                    pltDefs
                        .Where(d => d.PackageTypeUnit.UnitCode == "KOL")
                        .OrderByDescending(d => d.IsDefault)
                        .ThenBy(d => d.Id)
                        .Select(d => new PackageOptionItem
                        {
                            Id = d.Id,
                            Code = d.PackageCode,
                            Name = d.PackageName,
                            UnitsPerPackage = d.TotalBaseQuantity,
                            IsDefault = d.IsDefault
                        }));

                // Because of the ordering, a default "KOL" option is selected when one exists.
                // With no options it stays null and the fallback values apply.
                SelectedPackageOption = PackageOptions.FirstOrDefault();

                if (SelectedPackageOption == null)
                {
                    CurrentPackQuantity = _fallbackPackQuantity;
                    // Passing null means no case option is selected when the pallet case count is
                    // resolved.
                    CurrentPalletCases = ResolvePalletCases(null);
                }

                // Depodaki Mevcut Lotları Getir
                var existingLotsRaw = await context.InventoryLots
                    .Where(il => il.ProductId == product.Id && il.WarehouseId == StockCount!.WarehouseId && il.IsActive && il.Quantity > 0)
                    .OrderBy(il => il.ExpiryDate)
                    .AsNoTracking()
                    .ToListAsync();
                    
                // Sums only active lots with positive quantity, so emptied lots add nothing to the
                // total.
                CurrentProductWarehouseStock = existingLotsRaw.Sum(l => l.Quantity);
                // Each lot reads as its number and whole-number quantity, plus its expiry when
                // set, and lots are joined with " | " in expiry order.
                ExistingLotsInfo = existingLotsRaw.Count == 0 ? "Depoda mevcut lot yok" 
                    : string.Join(" | ", existingLotsRaw.Select(l => $"{l.LotNumber} ({l.Quantity:N0} AD{(l.ExpiryDate.HasValue ? $", SKT:{l.ExpiryDate:dd.MM.yy}" : "")})"));

                // Only a single existing lot is unambiguous enough to prefill. With zero or
                // several, the lot input is left empty.
                if (existingLotsRaw.Count == 1)
                {
                    LotNumberInput = existingLotsRaw[0].LotNumber;
                    ExpiryDateText = existingLotsRaw[0].ExpiryDate?.ToString("dd.MM.yyyy") ?? "";
                }
                else
                {
                    LotNumberInput = string.Empty;
                    // The suggested expiry is today plus the shelf life, for example 30 days ahead
                    // when ShelfLifeDays is 30.
                    ExpiryDateText = product.ShelfLifeDays.HasValue 
                        ? DateTime.Today.AddDays(product.ShelfLifeDays.Value).ToString("dd.MM.yyyy") 
                        : string.Empty;
                }
            }
            catch
            {
                // Any loading error is swallowed. The lot and stock fields are cleared, but the
                // product and package values set earlier remain.
                CurrentProductWarehouseStock = 0;
                ExistingLotsInfo = string.Empty;
                LotNumberInput = string.Empty;
                ExpiryDateText = string.Empty;
            }

            // Both branches start the entry at one case. A case barcode's quantity runs after the
            // database values, so it overrides the pack quantity.
            if (IsCaseBarcode)
            {
                PaletCountText = "0";
                KoliCountText = "1";
                AdetCountText = "0";
                if (caseBarcodeQty > 0)
                {
                    CurrentPackQuantity = caseBarcodeQty;
                }
            }
            else
            {
                PaletCountText = "0";
                KoliCountText = "1";
                AdetCountText = "0";
            }

            // The counts and pack quantity were set directly, so the derived total is refreshed
            // explicitly.
            OnPropertyChanged(nameof(CalculatedTotal));
            ScanInput = string.Empty;
        }
    }

    public class SyncSummaryItem
    {
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string LotNumber { get; set; } = string.Empty;
        public decimal SystemQuantity { get; set; }
        public decimal CountedQuantity { get; set; }
        public decimal Variance { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string UnitCode { get; set; } = string.Empty;
        /// <summary>
        /// Positive, negative and zero variances each get their own colour.
        /// </summary>
        public string VarianceColor => Variance > 0 ? "#66BB6A" : Variance < 0 ? "#EF5350" : "#9E9E9E";
        /// <summary>
        /// Negative values already carry a minus sign, so only positives get "+", for example 5
        /// gives "+5".
        /// </summary>
        public string VarianceText => Variance > 0 ? $"+{Variance:N0}" : $"{Variance:N0}";
    }

    public class PackageOptionItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal UnitsPerPackage { get; set; }
        public bool IsDefault { get; set; }
        /// <summary>
        /// Shows up to three decimals without trailing zeros, for example 12.5 units gives "×12.5".
        /// </summary>
        public string DisplayText => $"{Name} — ×{UnitsPerPackage:#,0.###} [{Code}]";
    }

    public class RecentScanItem
    {
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public decimal AddedQuantity { get; set; }
        public decimal TotalQuantity { get; set; }
        public decimal SystemQuantity { get; set; }
        public decimal Variance { get; set; }
        /// <summary>
        /// Defaults to the same colour SyncSummaryItem uses for zero variance.
        /// </summary>
        public string VarianceColor { get; set; } = "#9E9E9E";
        public DateTime ScannedAt { get; set; }
    }
}
