/*
 * Holds uppercase string codes for location types as const fields, which the compiler copies into
 * every caller.
 */
namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Lokasyon tipi sabitleri.
/// </summary>
public static class LocationTypes
{
    public const string Pallet = "PALLET";
    public const string Shelf = "SHELF";
    public const string Bulk = "BULK";
    public const string Receiving = "RECEIVING";
    public const string Shipping = "SHIPPING";
    public const string Qc = "QC";
}
