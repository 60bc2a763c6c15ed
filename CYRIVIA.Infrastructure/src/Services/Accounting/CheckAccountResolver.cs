using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Çek/senet hesap kodları (Tekdüzen Hesap Planı) ve bu kodların görünen adları.
/// Alınan çek 101, alınan senet 121 (vadesi bir yıldan uzunsa 221); verilen çek 103, verilen senet
/// 321 (vadesi bir yıldan uzunsa 421). Tahsile verilenler portföyden "-02" alt hesabına geçer.
/// </summary>
public static class CheckAccountResolver
{
    private static readonly Dictionary<string, string> Names = new()
    {
        ["101-01"] = "Portföydeki Çekler", ["101-02"] = "Tahsildeki Çekler",
        ["121-01"] = "Portföydeki Senetler", ["121-02"] = "Tahsildeki Senetler",
        ["221-01"] = "Portföydeki Senetler (Uzun Vadeli)",
        ["103"] = "Verilen Çekler ve Ödeme Emirleri", ["321"] = "Borç Senetleri", ["421"] = "Borç Senetleri (Uzun Vadeli)",
        ["128"] = "Şüpheli Ticari Alacaklar", ["129"] = "Şüpheli Ticari Alacaklar Karşılığı (-)",
        ["654"] = "Karşılık Giderleri",
    };

    /// <summary>Belgenin portföyde durduğu hesap.</summary>
    public static string PortfolioCode(CheckType type, CheckDirection direction, DateTime dueDate)
    {
        bool longTerm = dueDate.Date > DateTime.Today.AddYears(1);
        if (direction == CheckDirection.RECEIVED)
            return type == CheckType.CHECK ? "101-01" : (longTerm ? "221-01" : "121-01");
        return type == CheckType.CHECK ? "103" : (longTerm ? "421" : "321");
    }

    /// <summary>Bankaya tahsile verilen alınmış belgenin hesabı.</summary>
    public static string InCollectionCode(CheckType type) => type == CheckType.CHECK ? "101-02" : "121-02";

    /// <summary>Bilinen çek/senet hesabının adı; bilinmeyen kodda null.</summary>
    public static string? DisplayName(string code) => Names.TryGetValue(code, out var n) ? n : null;

    /// <summary>
    /// Boş, yer tutucu ("Hesap 101") ya da bozuk karakterli ad: yerine daha iyi bir ad yazılabilir.
    /// </summary>
    public static bool IsGarbageName(string? name)
        => string.IsNullOrWhiteSpace(name)
           || name.Contains('\uFFFD')
           || (name.StartsWith("Hesap ") && name.Length > 6 && char.IsDigit(name[6]));
}
