namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Otomatik numara üretimi için numara serisi.
/// </summary>
public class NumberSequence
{
    /// <summary>Üretilen numaranın önüne eklenen önek.</summary>
    public string Prefix { get; set; } = null!;

    /// <summary>Bu seri üzerinden üretilecek sonraki değer.</summary>
    public int NextValue { get; set; }

    /// <summary>
    /// There is no default here, so it stays DateTime.MinValue until a caller assigns it.
    /// </summary>
    public DateTime ModifiedDate { get; set; }
}
