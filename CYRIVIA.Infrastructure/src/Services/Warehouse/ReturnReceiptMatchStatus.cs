namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// İade kabul belgesi eşleştirme sonucu sabitleri.
/// Match result constants for return receipt items.
/// </summary>
public static class ReturnReceiptMatchStatus
{
    /// <summary>
    /// Values are stored or compared as exact strings, so changing the text affects every existing
    /// match result.
    /// </summary>
    public const string Tam = "Tam";
    public const string Eksik = "Eksik";
    public const string Fazla = "Fazla";
    public const string Kismi = "Kismi";
    public const string MalKabulYok = "MalKabulYok";
}
