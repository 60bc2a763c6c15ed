/*
 * Fills a bulk order import preview with one pallet product's details. The product's id, code,
 * name and base unit are read from the database and copied onto the preview, and then the price
 * service is asked for that customer's price. The preview's CustomerId must already be set before
 * this runs.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    /// <summary>Loads the pallet product and its sales price for the customer into the preview.
    /// Falls back to a zero price and a 20% tax rate (with a warning) when no price resolves.</summary>
    public async Task ApplyPalletProductAsync(BulkOrderImportPreview preview, int productId, CancellationToken ct = default)
    {
        // A short-lived context from the factory, disposed when the method returns.
        await using var palletCtx = await _contextFactory.CreateDbContextAsync(ct);

        var palletProduct = await palletCtx.Set<Product>()
            .Where(p => p.Id == productId)
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId })
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);

        // An unknown id throws before any preview field is written, so the preview stays
        // unchanged.
        if (palletProduct == null)
            throw new InvalidOperationException($"Palet ürünü bulunamadı (Id={productId}).");

        preview.PalletProductId = palletProduct.Id;
        preview.PalletProductCode = palletProduct.ProductCode;
        preview.PalletProductName = palletProduct.ProductName;
        preview.PalletUnitId = palletProduct.BaseUnitId;

        // A quantity of 1 asks for the price of a single pallet.
        var priceResult = await _priceService.GetSalesPriceAsync(preview.CustomerId, productId, 1m, ct);
        // A successful result with null Data also takes the fallback path.
        if (priceResult.IsSuccess && priceResult.Data != null)
        {
            preview.PalletUnitPrice = priceResult.Data.UnitPrice;
            preview.PalletTaxRate = priceResult.Data.TaxRate;
        }
        else
        {
            preview.PalletUnitPrice = 0m;
            preview.PalletTaxRate = 20m;
            // The warning is appended to the existing list, so calling this again adds a second
            // copy.
            preview.Warnings.Add($"Palet ürünü '{palletProduct.ProductName}' için fiyat çözülemedi — 0 ile eklenecek.");
        }
    }
}
