/*
 * Turns unit codes, whether UBL codes or local abbreviations, into one short system unit key, and
 * turns that key into a Turkish display name. Resolve looks the code up in Map. TurkishName calls
 * Resolve first and then looks the result up in SysToTr, so both tables must spell the system keys
 * the same way.
 */
namespace CYRIVIA.Desktop.Helpers;

public static class UblUnitMap
{
    /// <summary>
    /// Lookup ignores case, so "kgm" and "KGM" both give "KG". Each system key also maps to itself,
    /// so input that is already a system key passes through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["C62"] = "AD", ["EA"] = "AD", ["PCE"] = "AD", ["H87"] = "AD", ["NIU"] = "AD", ["XPP"] = "AD", ["XUN"] = "AD", ["NPR"] = "AD",
        ["AD"] = "AD", ["ADET"] = "AD", ["PR"] = "AD",
        ["KGM"] = "KG", ["KG"] = "KG",
        ["GRM"] = "GR", ["GR"] = "GR", ["G"] = "GR", ["MGM"] = "GR",
        ["TNE"] = "TON", ["TON"] = "TON",
        ["LTR"] = "LT", ["L"] = "LT", ["LT"] = "LT",
        ["MLT"] = "ML", ["ML"] = "ML",
        ["MTR"] = "MT", ["M"] = "MT", ["MT"] = "MT",
        ["CMT"] = "CM", ["CM"] = "CM",
        ["PK"] = "PKT", ["PA"] = "PKT", ["PKT"] = "PKT",
        ["XBX"] = "KOL", ["BX"] = "KOL", ["KOL"] = "KOL", ["CT"] = "KOL",
        ["XPX"] = "PLT", ["PF"] = "PLT", ["PLT"] = "PLT",
        ["XCS"] = "KAS", ["CS"] = "KAS", ["KAS"] = "KAS",
        ["SA"] = "CUV", ["SACK"] = "CUV", ["CUV"] = "CUV", ["CUVAL"] = "CUV", ["ÇUVAL"] = "CUV",
    };

    private static readonly Dictionary<string, string> SysToTr = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AD"] = "Adet", ["KG"] = "Kilogram", ["GR"] = "Gram", ["TON"] = "Ton",
        ["LT"] = "Litre", ["ML"] = "Mililitre", ["MT"] = "Metre", ["CM"] = "Santimetre",
        ["PKT"] = "Paket", ["KOL"] = "Koli", ["KAS"] = "Kasa", ["PLT"] = "Palet", ["CUV"] = "Çuval",
    };

    public static string Resolve(string? ublCode)
    {
        var code = (ublCode ?? "").Trim();
        // Null, empty or whitespace-only input gives "AD". An unknown code comes back trimmed and
        // upper-cased, so " box " gives "BOX".
        return code.Length == 0
            ? "AD"
            : Map.TryGetValue(code, out var key) ? key : code.ToUpperInvariant();
    }

    public static string TurkishName(string? ublCode)
    {
        var key = Resolve(ublCode);
        // A key with no Turkish entry, such as the unknown "BOX", is shown as the key itself.
        return SysToTr.TryGetValue(key, out var name) ? name : key;
    }
}
