namespace CYRIVIA.Desktop.Services.Accounting;

/// <summary>
/// Bilanço / Gelir Tablosu ekranında DataGrid'e verilen düzleşmiş ağaç satırı;
/// hiyerarşi <see cref="Indent"/> alanında düzleştiriliyor.
/// </summary>
public class StatementRow
{
    public string Code { get; set; }
    public string Label { get; set; } = "";
    public decimal? Amount { get; set; }
    public int Indent { get; set; }
    public StatementRowKind Kind { get; set; } = StatementRowKind.Line;

    public bool IsHeader => Kind == StatementRowKind.Header;
    public bool IsSubtotal => Kind == StatementRowKind.Subtotal;
    public bool IsGrandTotal => Kind == StatementRowKind.GrandTotal;
    /// <summary>
    /// Bold rows are exactly the header, subtotal and grand total kinds; plain lines stay regular.
    /// </summary>
    public bool IsBold => Kind is StatementRowKind.Header or StatementRowKind.Subtotal or StatementRowKind.GrandTotal;

    /// <summary>
    /// A null amount shows as an empty cell, which lets header rows stay blank rather than showing
    /// 0,00; the N2 format follows the current culture's separators.
    /// </summary>
    public string AmountText => Amount.HasValue ? $"{Amount.Value:N2} ₺" : "";

    /// <summary>
    /// Satırın hiyerarşideki seviyesini sol margine çevirir (her seviye 18 birim).
    /// </summary>
    public double LeftMargin => Indent * 18;
}
