namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// İade kararı — bir iade satırı için kullanılan string kodların tek kaynağı
/// (SALEABLE / QUARANTINE / SCRAP).
/// </summary>
public static class ReturnDisposition
{
    /// <summary>Yeniden satılabilir.</summary>
    public const string Saleable = "SALEABLE";

    /// <summary>Karantina.</summary>
    public const string Quarantine = "QUARANTINE";

    /// <summary>İmha.</summary>
    public const string Scrap = "SCRAP";
}
