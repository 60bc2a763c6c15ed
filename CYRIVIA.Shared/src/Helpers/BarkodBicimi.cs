/*
 * Barcode formats whose numeric values equal their digit lengths; zero means unknown.
 */
namespace CYRIVIA.Shared.Helpers
{
    /// <summary>Barkodun bicimi (uzunluguna gore).</summary>
    public enum BarkodBicimi
    {
        Bilinmiyor = 0,
        Ean8 = 8,
        Ean13 = 13,
        Gtin14 = 14,
        Sscc18 = 18
    }
}
