/*
 * Defines the fixed special areas of a warehouse floor and builds their location codes and names.
 * It also tests whether a zone or location counts as special.
 */
namespace CYRIVIA.Domain.Helpers;

public readonly record struct SpecialAreaDefinition(
    string Key,
    string Prefix,
    string Label,
    string DisplayName,
    string LocationType,
    string Zone);

public static class SpecialAreas
{
    public const string KeyReceiving = "RECEIVING";
    public const string KeyShipping = "SHIPPING";
    public const string KeyQc = "QC";
    public const string KeyQuarantine = "QUARANTINE";

    /// <summary>
    /// Quarantine uses LocationType BULK while its zone stays QUARANTINE.
    /// </summary>
    public static readonly IReadOnlyList<SpecialAreaDefinition> All = new List<SpecialAreaDefinition>
    {
        new(KeyReceiving, "KABUL", "Kabul Alanı", "Kabul", "RECEIVING", "RECEIVING"),
        new(KeyShipping, "SEVK", "Sevk Alanı", "Sevk", "SHIPPING", "SHIPPING"),
        new(KeyQc, "KK", "Kalite Kontrol Alanı", "Kalite", "QC", "QC"),
        new(KeyQuarantine, "KAR", "Karantina Alanı", "Karantina", "BULK", "QUARANTINE"),
    };

    public static SpecialAreaDefinition? ByKey(string? key)
    {
        var match = All.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on this struct list yields a default value with a null Key when nothing
        // matches, which is turned into null here.
        return match.Key == null ? null : match;
    }

    /// <summary>
    /// Includes PRODUCTION and STAGING, which have no entry in All, so zone tests cover more than
    /// the defined areas; case is ignored.
    /// </summary>
    public static readonly IReadOnlySet<string> SpecialZones =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "RECEIVING", "SHIPPING", "QC", "QUARANTINE", "PRODUCTION", "STAGING" };

    /// <summary>
    /// Example: receiving on floor 2 with index 3 gives "K2-KABUL-03"; the index is padded to two
    /// digits.
    /// </summary>
    public static string BuildCode(SpecialAreaDefinition def, int floor, int index) =>
        $"K{floor}-{def.Prefix}-{index:00}";

    public static string BuildName(SpecialAreaDefinition def, int floor, int index) =>
        $"Kat {floor} {def.Label} {index}";

    public static bool IsSpecialZone(string? zone) =>
        !string.IsNullOrWhiteSpace(zone) && SpecialZones.Contains(zone);

    /// <summary>
    /// A location also counts as special when it lacks an aisle or a rack number, whatever its
    /// zone.
    /// </summary>
    public static bool IsSpecialLocation(string? zone, string? aisle, int? rackNumber) =>
        IsSpecialZone(zone) || string.IsNullOrWhiteSpace(aisle) || !rackNumber.HasValue;
}
