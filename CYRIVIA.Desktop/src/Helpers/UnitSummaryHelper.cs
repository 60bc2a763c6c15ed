/*
 * Builds a one-line quantity summary of item lines, joined with " + ". Both public entry points
 * first normalize each unit (blank means "AD", or a UBL code is resolved), and then both use Join.
 */
namespace CYRIVIA.Desktop.Helpers;

public static class UnitSummaryHelper
{
    public static string Format(IEnumerable<(decimal Qty, string? Unit)> items) =>
        Join(items.Select(i => (i.Qty, string.IsNullOrWhiteSpace(i.Unit) ? "AD" : i.Unit.Trim())));

    public static string FormatUbl(IEnumerable<(decimal Qty, string? UblUnit)> items) =>
        Join(items.Select(i => (i.Qty, UblUnitMap.Resolve(i.UblUnit))));

    private static string Join(IEnumerable<(decimal Qty, string Unit)> items)
    {
        // Drops zero and negative quantities and groups units ignoring case, keeping the first
        // spelling seen. Whole totals print with N0 and fractional ones with N2, so 2 and 0.5 KG
        // give "2,5"-style two-decimal output under the current culture.
        var parts = items
            .Where(i => i.Qty > 0)
            .GroupBy(i => i.Unit, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Qty: g.Sum(x => x.Qty), Unit: g.First().Unit))
            .Select(t => t.Qty.ToString(t.Qty == decimal.Truncate(t.Qty) ? "N0" : "N2") + " " + t.Unit)
            .ToList();
        // When nothing is left to show, it returns a dash instead of an empty string.
        return parts.Count == 0 ? "—" : string.Join(" + ", parts);
    }
}
