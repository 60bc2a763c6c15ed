using System;

namespace CYRIVIA.Shared.Helpers;

/// <summary>
/// Lokasyon etiketi önek yorumlayıcısı: "LOC:" önekli okumaları tanır ve önek
/// sonrasındaki lokasyon kodunu döner. Kodun hangi alana yazılacağını çağıran seçer.
/// </summary>
public static class LocationScanHelper
{
    public const string Prefix = "LOC:";

    /// <summary>
    /// Raw input (baş/son boşluk kırpılarak) "LOC:" ile başlıyorsa TRUE döner + out
    /// param'ına prefix'siz lokasyon kodunu yazar. Case-insensitive. Prefix sonrası
    /// boş kalan değerde TRUE DÖNMEZ (boş lokasyon gönderilmez).
    /// </summary>
    public static bool TryParse(string raw, out string locationCode)
    {
        // locationCode is empty on every false return.
        locationCode = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var t = raw.Trim();
        // The match is case-insensitive, so "loc:" and "Loc:" also match.
        if (!t.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
        // Space after the prefix is trimmed as well. "LOC:  A-01" yields "A-01", and "LOC:" alone
        // yields false.
        locationCode = t[Prefix.Length..].Trim();
        return locationCode.Length > 0;
    }
}
