namespace CYRIVIA.Desktop.Services.Accounting;

/// <summary>Bilanço / gelir tablosu satırının türü.</summary>
public enum StatementRowKind
{
    Line,
    Header,
    Subtotal,
    GrandTotal,
    Spacer
}
