/*
 * Result of a single package barcode operation. Ok builds a success holding the barcode, while
 * Hata builds a failure that carries only the message, with the barcode and indicator set to null.
 */
namespace CYRIVIA.Application.Interfaces.MDM
{
    public sealed record PackageBarcodeSonuc(
        bool Basarili,
        string? Barkod,
        bool ZatenVardi,
        short? IndicatorDigit,
        string? Mesaj)
    {
        public static PackageBarcodeSonuc Ok(string barkod, bool zatenVardi, short? ind, string? mesaj = null)
            => new(true, barkod, zatenVardi, ind, mesaj);
        public static PackageBarcodeSonuc Hata(string mesaj)
            => new(false, null, false, null, mesaj);
    }
}
