/*
 * Sorts invoice lines that have been matched to products into lines whose quantity can be
 * converted to the product's base unit automatically and lines that need a factor entered by hand.
 * It loads all non-deleted units, plus the base unit, name and conversions of each matched
 * product, once in a single context. Each line's supplier unit code is then resolved and compared
 * with the base unit. A positive converted quantity goes into scan.Known as line number, quantity
 * and base unit id; anything else becomes an editable item in scan.Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    private async Task<UnitConvScan> ScanUnitConversionsAsync()
    {
        UnitConvScan scan = new UnitConvScan();
        // Only lines that have both a matched product and a source line are scanned, and with none
        // an empty scan is returned before any database context is opened.
        List<ProductMatchResult> matched = _currentMatchResults
            .Where((ProductMatchResult r) => r.MatchedProductId.HasValue && r.SourceLine != null)
            .ToList();
        if (matched.Count == 0)
        {
            return scan;
        }

        using CyriviaDbContext db = await _contextFactory.CreateDbContextAsync();

        // Soft-deleted units are left out of both lookups and out of the unit list passed to the
        // converter.
        List<Unit> units = await db.Set<Unit>().Where((Unit u) => !u.IsDeleted).AsNoTracking().ToListAsync();
        // Codes are trimmed and compared ignoring case, and when two units share a code the later
        // one in the list wins.
        Dictionary<string, Unit> unitsByCode = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase);
        foreach (Unit unit in units)
        {
            unitsByCode[unit.UnitCode.Trim()] = unit;
        }
        Dictionary<int, Unit> unitsById = units.ToDictionary((Unit u) => u.Id);

        // Product ids are deduplicated, so several lines for one product share one product row and
        // one conversion list.
        List<int> productIds = matched.Select((ProductMatchResult r) => r.MatchedProductId.Value)
            .Distinct()
            .ToList();
        var products = await (from p in db.Set<Product>()
            where productIds.Contains(p.Id)
            select new
            {
                p.Id,
                p.ProductName,
                p.BaseUnitId
            }).AsNoTracking().ToListAsync();
        Dictionary<int, int> baseUnitByProduct = products.ToDictionary(p => p.Id, p => p.BaseUnitId);
        Dictionary<int, string> nameByProduct = products.ToDictionary(p => p.Id, p => p.ProductName);

        List<ProductUnitConversion> conversionList = await db.Set<ProductUnitConversion>()
            .Where((ProductUnitConversion c) => productIds.Contains(c.ProductId))
            .AsNoTracking()
            .ToListAsync();
        Dictionary<int, List<ProductUnitConversion>> conversionsByProduct = conversionList
            .GroupBy((ProductUnitConversion c) => c.ProductId)
            .ToDictionary((IGrouping<int, ProductUnitConversion> g) => g.Key,
                (IGrouping<int, ProductUnitConversion> g) => g.ToList());

        foreach (ProductMatchResult match in matched)
        {
            // Lines already recorded in _convertedLines are left out of both Known and Unknown.
            if (_convertedLines.Contains(match.LineNumber))
            {
                continue;
            }

            int productId = match.MatchedProductId.Value;
            // A matched id with no loaded product row is skipped entirely.
            if (!baseUnitByProduct.TryGetValue(productId, out int baseUnitId))
            {
                continue;
            }

            string rawCode = (match.SourceLine.UnitCode ?? "").Trim();
            // The raw code, which is empty when the line has none, is mapped through UblUnitMap
            // before it is looked up in unitsByCode.
            string resolvedCode = UblUnitMap.Resolve(rawCode);
            unitsByCode.TryGetValue(resolvedCode, out Unit supplierUnit);
            int? supplierUnitId = supplierUnit?.Id;
            // A supplier unit equal to the base unit needs no conversion, while an unrecognised
            // code (null id) falls through and ends up in Unknown.
            if (supplierUnitId.HasValue && supplierUnitId.Value == baseUnitId)
            {
                continue;
            }

            conversionsByProduct.TryGetValue(productId, out List<ProductUnitConversion> conversions);
            decimal? converted;
            if (!supplierUnitId.HasValue)
            {
                converted = null;
            }
            else
            {
                converted = UnitConversionHelper.Convert(match.SourceLine.Quantity, supplierUnitId.Value, baseUnitId,
                    conversions, units);
            }

            // Only a positive result counts as known, so a null, zero or negative result (for
            // example, quantity 0 converting to 0) produces an item for manual entry.
            if (converted.HasValue && converted.Value > 0m)
            {
                scan.Known.Add((match.LineNumber, converted.Value, baseUnitId));
            }
            else
            {
                // Factor starts at 1. The shown unit code prefers the matched unit's code, then
                // the raw code, then the resolved code when the raw code is blank. The base unit
                // name falls back to a fixed literal when the base unit id is not among the loaded
                // units.
                UnitConversionItemVM item = new UnitConversionItemVM
                {
                    LineNumber = match.LineNumber,
                    ProductId = productId,
                    ProductName = nameByProduct.GetValueOrDefault(productId, match.MatchedProductName ?? ""),
                    SupplierUnitId = supplierUnitId,
                    SupplierUnitCode = supplierUnit?.UnitCode ?? (string.IsNullOrWhiteSpace(rawCode)
                        ? resolvedCode
                        : rawCode),
                    SupplierUnitName = supplierUnit?.UnitName,
                    BaseUnitId = baseUnitId,
                    BaseUnitName = unitsById.TryGetValue(baseUnitId, out Unit baseUnit)
                        ? baseUnit.UnitName
                        : "Adet",
                    Quantity = match.SourceLine.Quantity,
                    Factor = 1m
                };
                scan.Unknown.Add(item);
            }
        }

        return scan;
    }
}
