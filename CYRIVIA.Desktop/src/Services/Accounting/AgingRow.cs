namespace CYRIVIA.Desktop.Services.Accounting;

/// <summary>
/// Alacak/borç yaşlandırmasında bir carinin satırı: vadesi gelmemiş tutar ve gecikme gün
/// aralıklarına dağıtılmış açık bakiye.
/// </summary>
public class AgingRow
{
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";

    public decimal Current { get; set; }
    public decimal Days1To30 { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal Over90 { get; set; }

    /// <summary>Vadesi geçmiş kısım (1 gün ve üzeri).</summary>
    public decimal Overdue => Days1To30 + Days31To60 + Days61To90 + Over90;
    public decimal Total => Current + Overdue;
}
