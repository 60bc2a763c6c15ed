/*
 * Converts quantities between units for one product and builds unit lists and labels from the same
 * data. Product-specific conversion rows take priority, and global unit factors are the fallback.
 * Convert hands off to a recursive search. That search tries a direct row, then a reversed row,
 * then a same-type base-factor ratio, then chains through rows that start or end at the current
 * unit. A visited set stops cycles. GetProductUnitOptions calls Convert for each candidate unit to
 * get its factor to the base unit, and FormatConversion wraps Convert in a display string.
 */
using System.Globalization;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Birim dönüşüm hesaplama motoru.
/// ProductUnitConversion kayıtlarından dinamik dönüşüm hesaplar.
/// Zincir dönüşüm destekler: KG → TON → PAKET
/// </summary>
public static class UnitConversionHelper
{
    /// <summary>
    /// FactorToBase is how many base units one of this unit equals; Description is the display text
    /// built in GetProductUnitOptions.
    /// </summary>
    public readonly record struct ProductUnitOption(Unit Unit, decimal FactorToBase, string Description);

    /// <summary>
    /// Returns null when no path links the two units; each call gets a fresh visited set so
    /// separate conversions do not affect each other.
    /// </summary>
    public static decimal? Convert(
        decimal quantity,
        int fromUnitId,
        int toUnitId,
        IEnumerable<ProductUnitConversion>? productConversions,
        IEnumerable<Unit> allUnits)
    {
        return ConvertInternal(quantity, fromUnitId, toUnitId, productConversions, allUnits, new HashSet<int>());
    }

    private static decimal? ConvertInternal(
        decimal quantity,
        int fromUnitId,
        int toUnitId,
        IEnumerable<ProductUnitConversion>? productConversions,
        IEnumerable<Unit> allUnits,
        HashSet<int> visited)
    {
        // Equal ids return the quantity unchanged even for an unknown unit; this is also the
        // success end of a chained search.
        if (fromUnitId == toUnitId)
            return quantity;

        // A unit already tried ends the branch with null, so cycles such as A→B→A cannot recurse
        // forever; the set is shared by sibling branches, so a unit reached once is not explored
        // again through another path.
        if (!visited.Add(fromUnitId))
            return null;

        if (productConversions != null)
        {
            // A row is read as quantity × factor from FromUnit to ToUnit, e.g. a KG→TON row with
            // factor 0.001 turns 500 KG into 0.5 TON.
            var directConv = productConversions.FirstOrDefault(c =>
                c.FromUnitId == fromUnitId && c.ToUnitId == toUnitId);
            if (directConv != null)
                return quantity * directConv.ConversionFactor;

            // A row in the opposite direction is applied by dividing, e.g. a TON→KG row with
            // factor 1000 turns 500 KG into 500 / 1000 = 0.5 TON; a zero factor is skipped to
            // avoid dividing by zero.
            var reverseConv = productConversions.FirstOrDefault(c =>
                c.FromUnitId == toUnitId && c.ToUnitId == fromUnitId);
            if (reverseConv != null && reverseConv.ConversionFactor != 0)
                return quantity / reverseConv.ConversionFactor;
        }

        // Without a product row, units of the same UnitType convert through their own
        // ConversionFactor, with a missing factor read as 1, e.g. from factor 1000 to factor 1
        // gives 2 × 1000 / 1 = 2000.
        var fromUnit = allUnits.FirstOrDefault(u => u.Id == fromUnitId);
        var toUnit = allUnits.FirstOrDefault(u => u.Id == toUnitId);

        if (fromUnit != null && toUnit != null &&
            fromUnit.UnitType == toUnit.UnitType)
        {
            var fromBase = fromUnit.ConversionFactor ?? 1m;
            var toBase = toUnit.ConversionFactor ?? 1m;
            // Equal factors fall through rather than returning the quantity, so two distinct units
            // with the same factor are only linked through product rows.
            if (toBase != 0 && fromBase != toBase)
                return quantity * fromBase / toBase;
        }

        if (productConversions != null)
        {
            // Forward chaining applies each row leaving the current unit and recurses from its
            // target; the first branch that reaches the goal wins, in enumeration order.
            foreach (var conv in productConversions.Where(c => c.FromUnitId == fromUnitId))
            {
                var result = ConvertInternal(quantity * conv.ConversionFactor, conv.ToUnitId, toUnitId, productConversions, allUnits, visited);
                if (result.HasValue)
                    return result;
            }

            // Backward chaining walks rows ending at the current unit by dividing, so one row
            // serves both directions inside a chain.
            foreach (var conv in productConversions.Where(c => c.ToUnitId == fromUnitId && c.ConversionFactor != 0))
            {
                var result = ConvertInternal(quantity / conv.ConversionFactor, conv.FromUnitId, toUnitId, productConversions, allUnits, visited);
                if (result.HasValue)
                    return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Ürünün base_unit_id'si ile productConversions'tan tüm kullanılabilir birimleri döndürür.
    /// Aynı UnitType olan birimler de dahil edilir (yerli prefix desteği).
    /// </summary>
    public static List<Unit> GetConvertibleUnits(
        int productBaseUnitId,
        IEnumerable<ProductUnitConversion>? productConversions,
        IEnumerable<Unit> allUnits)
    {
        // Membership comes only from row presence and shared UnitType, without calling Convert.
        // Ids not found in allUnits are dropped by the final filter.
        var unitIds = new HashSet<int> { productBaseUnitId };
        if (productConversions != null)
        {
            foreach (var conv in productConversions)
            {
                unitIds.Add(conv.FromUnitId);
                unitIds.Add(conv.ToUnitId);
            }
        }

        var baseUnit = allUnits.FirstOrDefault(u => u.Id == productBaseUnitId);
        if (baseUnit != null)
        {
            foreach (var u in allUnits.Where(u => u.UnitType == baseUnit.UnitType))
                unitIds.Add(u.Id);
        }

        if (productConversions != null)
        {
            foreach (var conv in productConversions)
            {
                var convFromUnit = allUnits.FirstOrDefault(u => u.Id == conv.FromUnitId);
                var convToUnit = allUnits.FirstOrDefault(u => u.Id == conv.ToUnitId);

                if (convToUnit != null)
                {
                    foreach (var u in allUnits.Where(u => u.UnitType == convToUnit.UnitType))
                        unitIds.Add(u.Id);
                }

                if (convFromUnit != null)
                {
                    foreach (var u in allUnits.Where(u => u.UnitType == convFromUnit.UnitType))
                        unitIds.Add(u.Id);
                }
            }
        }

        // The result keeps the order of allUnits.
        return allUnits.Where(u => unitIds.Contains(u.Id)).ToList();
    }

    /// <summary>
    /// Ürüne özel birim seçeneklerini hazırlar.
    /// Sadece tanımlı, bozan dönüşümü olan ve >0 olan birimleri döndürür.
    /// </summary>
    public static List<ProductUnitOption> GetProductUnitOptions(
        int baseUnitId,
        IEnumerable<ProductUnitConversion>? productConversions,
        IEnumerable<Unit>? allUnits)
    {
        // Inputs are materialized once, so the repeated lookups and the Convert calls below work
        // on lists; a null input acts as empty.
        var units = allUnits?.ToList() ?? new List<Unit>();
        var conversions = productConversions?.ToList() ?? new List<ProductUnitConversion>();
        var options = new List<ProductUnitOption>();
        var baseUnit = units.FirstOrDefault(u => u.Id == baseUnitId);
        // With no base unit there is nothing to express factors against, so an empty list is
        // returned.
        if (baseUnit == null) return options;

        // Unlike GetConvertibleUnits, candidates are only the base unit and units named in product
        // rows; other same-type units are not offered.
        var candidateIds = new HashSet<int> { baseUnitId };
        foreach (var conv in conversions)
        {
            candidateIds.Add(conv.FromUnitId);
            candidateIds.Add(conv.ToUnitId);
        }

        // Turkish culture writes a comma decimal separator and "0.####" keeps at most four
        // decimals, so 2.5 shows as "2,5".
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        foreach (var unitId in candidateIds)
        {
            var unit = units.FirstOrDefault(x => x.Id == unitId);
            if (unit == null) continue;

            // Converting one unit to the base gives its factor, e.g. a PAKET→KG row with factor 25
            // yields 25 and "1 PAKET = 25 KG"; units with no path or a non-positive factor are
            // left out.
            var factorToBase = Convert(1m, unitId, baseUnitId, conversions, units);
            if (!factorToBase.HasValue || factorToBase.Value <= 0) continue;

            var desc = unitId != baseUnitId
                ? $"1 {unit.UnitCode} = {factorToBase.Value.ToString("0.####", culture)} {baseUnit.UnitCode}"
                : "Temel birim";

            options.Add(new ProductUnitOption(unit, factorToBase.Value, desc));
        }

        // The base unit sorts first because true orders before false when descending; the rest
        // follow by UnitCode.
        return options.OrderByDescending(o => o.Unit.Id == baseUnitId).ThenBy(o => o.Unit.UnitCode).ToList();
    }

    /// <summary>
    /// Dönüşürülebilir birim çiftleri arasında formatted string döndürür.
    /// </summary>
    public static string? FormatConversion(
        decimal quantity,
        int fromUnitId,
        int toUnitId,
        IEnumerable<ProductUnitConversion>? productConversions,
        IEnumerable<Unit> allUnits)
    {
        // Null means no conversion path; an unknown unit id still formats, with an empty code, and
        // N2 uses the current culture.
        var result = Convert(quantity, fromUnitId, toUnitId, productConversions, allUnits);
        if (result == null) return null;

        var fromUnit = allUnits.FirstOrDefault(u => u.Id == fromUnitId);
        var toUnit = allUnits.FirstOrDefault(u => u.Id == toUnitId);

        return $"{quantity:N2} {fromUnit?.UnitCode} = {result:N2} {toUnit?.UnitCode}";
    }
}
