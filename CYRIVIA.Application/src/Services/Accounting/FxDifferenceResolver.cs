namespace CYRIVIA.Application.Services.Accounting;

/// <summary>
/// Kur farkı hesabı. Fark = tahsil/tediye kuruyla TL karşılık − fatura kuruyla TL karşılık
/// (pozitif: fatura kaydından fazla TL el değiştirdi).
/// Tahsilatta fazla TL kâr (646), eksik TL zarar (656); aynı yıl içindeki ihracat faturasında kâr
/// satışa (601), zarar diğer indirimlere (612) yazılır. Tediyede fazla TL zarar (656), eksik TL kâr (646).
/// </summary>
public static class FxDifferenceResolver
{
    /// <summary>Kuruşun altındaki farklar fiş üretmez.</summary>
    public static bool IsSignificant(decimal fxDifference) => Math.Abs(fxDifference) >= 0.01m;

    /// <summary>Kur farkının yazılacağı hesap, hesabın borç tarafında olup olmadığı ve mutlak tutar.</summary>
    public static (string Account, bool OnDebit, decimal Amount) Resolve(bool isReceipt, bool isExportDocument, bool isSameYear, decimal fxDifference)
    {
        var amount = Math.Abs(fxDifference);
        bool gain = isReceipt ? fxDifference > 0 : fxDifference < 0;
        string account = isReceipt && isExportDocument && isSameYear
            ? (gain ? "601" : "612")
            : (gain ? "646" : "656");
        return (account, !gain, amount);
    }

    /// <summary>Fiş satırı açıklaması.</summary>
    public static string Describe(string account, bool isReceipt, bool isExportDocument, bool isSameYear)
        => $"{LeafName(account)} — {(isReceipt ? "tahsilat" : "tediye")} kur farkı"
           + (isExportDocument && isSameYear && isReceipt ? " (ihracat, aynı yıl)" : "");

    /// <summary>Hesabın fişte görünen kodu.</summary>
    public static string LeafCode(string account) => account;

    /// <summary>Hesabın adı.</summary>
    public static string LeafName(string account) => account switch
    {
        "601" => "Yurtdışı Satışlar",
        "612" => "Diğer İndirimler",
        "646" => "Kambiyo Kârları",
        "656" => "Kambiyo Zararları",
        _ => "Hesap " + account
    };
}
