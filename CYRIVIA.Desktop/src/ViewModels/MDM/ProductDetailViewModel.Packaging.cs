/*
 * Fills the product page's packaging fields in one async pass. Unit conversions give a per-piece
 * net weight, the active case packaging gives case quantity, size and weights, and the active
 * pallet packaging gives cases per pallet. The piece weight must be set before the case block,
 * because the case net weight is built from it.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductDetailViewModel : PageViewModel
{
    private async System.Threading.Tasks.Task LoadPackagingInfoAsync(CyriviaDbContext context)
    {
        var unitConversions = await context.ProductUnitConversions
            .Include(c => c.FromUnit)
            .Include(c => c.ToUnit)
            .Where(c => c.ProductId == this.ProductId && c.IsActive)
            .AsNoTracking()
            .ToListAsync();

        var units = await context.Units
            .AsNoTracking()
            .Where(u => u.IsActive)
            .ToListAsync();

        var adUnit = units.FirstOrDefault(u => u.UnitCode == "AD");

        var kgUnit = units.FirstOrDefault(u => u.UnitCode == "KG");

        // The piece weight is set only when both unit codes exist; otherwise PieceNetWeightKg
        // keeps its earlier value.
        if (adUnit != null && kgUnit != null)
        {
            this.PieceNetWeightKg = UnitConversionHelper.Convert(decimal.One, adUnit.Id, kgUnit.Id, unitConversions, units);
        }

        var cartonPackaging = await context.ProductPackagings
            .Include(p => p.CartonProduct)
            .Where(p => p.ProductId == this.ProductId && p.Level == PackagingLevel.Case && p.IsActive)
            .AsNoTracking()
            .FirstOrDefaultAsync();

        if (cartonPackaging != null)
        {
            // A zero or negative quantity counts as unknown (null), which later stops the net
            // weight product.
            this.DynPackQuantity = cartonPackaging.QuantityPerParent > 0 ? cartonPackaging.QuantityPerParent : null;

            this.CaseLength = cartonPackaging.Length;
            this.CaseWidth = cartonPackaging.Width;
            this.CaseHeight = cartonPackaging.Height;
            this.CartonProductName = cartonPackaging.CartonProduct?.ProductName;

            if (cartonPackaging.CartonProduct?.GrossWeight != null)
            {
                // The carton product's gross weight is divided by 1000 and takes precedence over
                // the packaging's tare, so 250 gives 0.25.
                this.CaseTareWeightKg = cartonPackaging.CartonProduct.GrossWeight / 1000m;
            }
            else
            {
                this.CaseTareWeightKg = cartonPackaging.TareWeight;
            }

            if (this.PieceNetWeightKg != null && this.DynPackQuantity != null)
            {
                // For example, 0.5 kg per piece times 12 pieces gives a 6 kg case net weight.
                this.CaseNetWeightKg = this.PieceNetWeightKg.Value * this.DynPackQuantity.Value;
            }

            // Fallback when the piece-based product is unavailable: stored gross minus stored
            // tare.
            if (this.CaseNetWeightKg == null && cartonPackaging.GrossWeight != null && cartonPackaging.TareWeight != null)
            {
                this.CaseNetWeightKg = cartonPackaging.GrossWeight - cartonPackaging.TareWeight;
            }

            if (this.CaseNetWeightKg != null && this.CaseTareWeightKg != null)
            {
                // For example, 6 net plus 0.25 tare gives 6.25; otherwise the stored gross weight
                // is used as-is.
                this.CaseGrossWeightKg = this.CaseNetWeightKg + this.CaseTareWeightKg;
            }
            else
            {
                this.CaseGrossWeightKg = cartonPackaging.GrossWeight;
            }
        }

        var palletPackaging = await context.ProductPackagings
            .Where(p => p.ProductId == this.ProductId && p.Level == PackagingLevel.Pallet && p.IsActive)
            .AsNoTracking()
            .FirstOrDefaultAsync();

        // Null when no active pallet record exists or its quantity is not positive.
        this.DynCasesPerPallet = palletPackaging?.QuantityPerParent > 0 ? palletPackaging.QuantityPerParent : null;
    }
}
