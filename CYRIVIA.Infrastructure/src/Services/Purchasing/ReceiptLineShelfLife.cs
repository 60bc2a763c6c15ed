/*
 * Holds one receipt line's Skt status and builds the display text Metin from it: the ShelfLifeMath
 * badge for Seviye, then the Skt date and the remaining or overdue day count.
 */
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Mal kabul formunda bir kalem icin SKT durum uyarisi satiri (C09-03).
/// </summary>
public sealed class ReceiptLineShelfLife
{
    public int DetailId { get; set; }
    public int LineNumber { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public DateTime? Skt { get; set; }
    public int? KalanGun { get; set; }
    public int EsikGun { get; set; }
    public SktSeviye Seviye { get; set; }
    /// <summary>
    /// Computed from Seviye, so it is true only for Gecmis and cannot drift from the level.
    /// </summary>
    public bool KapiGerekli => Seviye == SktSeviye.Gecmis;
    public string OnerilenDurumKodu { get; set; } = "OK";
    public string Metin
    {
        get
        {
            var rozet = ShelfLifeMath.RozetliEtiket(Seviye);
            if (Skt is null)
                return rozet;
            // A negative count flips sign, so -3 reads "3 gün GEÇMİŞ"; a null count drops the
            // parenthesis and the threshold.
            var kalan = KalanGun is null
                ? ""
                : (KalanGun >= 0 ? $"{KalanGun} gün kaldı" : $"{-KalanGun} gün GEÇMİŞ");
            return $"{rozet} · {Skt.Value:dd.MM.yyyy}" +
                   (kalan.Length > 0 ? $" ({kalan}, eşik {EsikGun} gün)" : "");
        }
    }
}
