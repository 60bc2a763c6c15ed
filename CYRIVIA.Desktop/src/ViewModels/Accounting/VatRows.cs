using CYRIVIA.Desktop.Services.Accounting;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>KDV özeti evrak bölümünün satırı: oran grubu başına toplam, iskonto, matrah, KDV, yekûn.</summary>
public class VatDocumentRow
{
    public string GroupLabel { get; set; } = "";
    public string RateText { get; set; } = "";
    public decimal Toplam { get; set; }
    public decimal Iskonto { get; set; }
    public decimal Matrah { get; set; }
    public decimal Kdv { get; set; }
    public decimal Yekun { get; set; }
    /// <summary>Yalnız KDV tutarı taşıyan satır (kaynak evrağı olmayan muhasebe fişleri).</summary>
    public bool IsKdvOnly { get; set; }
    /// <summary>SATIS ya da ALIS.</summary>
    public string Family { get; set; } = "";
    public StatementRowKind Kind { get; set; } = StatementRowKind.Line;
    public bool IsHeader => Kind == StatementRowKind.Header;
    public bool IsBold => Kind is StatementRowKind.Header or StatementRowKind.Subtotal or StatementRowKind.GrandTotal;
}

/// <summary>KDV özeti muhasebe bölümünün satırı: 191/391 alt hesabının dönem borç, alacak ve KDV'si.</summary>
public class VatAccountRow
{
    public string GroupLabel { get; set; } = "";
    public string RateText { get; set; } = "";
    public string AccountNo { get; set; } = "";
    public string AccountName { get; set; } = "";
    public decimal Kdv { get; set; }
    public decimal Borc { get; set; }
    public decimal Alacak { get; set; }
    public decimal Bakiye { get; set; }
    /// <summary>Yalnız KDV tutarı gösterilen satır (devreden / ödenecek KDV).</summary>
    public bool KdvOnlyRow { get; set; }
    /// <summary>SATIS, ALIS ya da DEVIR.</summary>
    public string Family { get; set; } = "";
    public StatementRowKind Kind { get; set; } = StatementRowKind.Line;
    public bool IsHeader => Kind == StatementRowKind.Header;
    public bool IsBold => Kind is StatementRowKind.Header or StatementRowKind.Subtotal or StatementRowKind.GrandTotal;
}
