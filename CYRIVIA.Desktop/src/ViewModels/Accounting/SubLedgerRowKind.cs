namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>Muavin ekstresi satır türü: devir, hareket, hesap ara toplamı, genel toplam.</summary>
public enum SubLedgerRowKind
{
    Opening,
    Movement,
    Subtotal,
    GrandTotal,
}
