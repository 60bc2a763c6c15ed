/*
 * Immutable records holding a package line preview with total kilograms and an inventory lot
 * option with a display label.
 */
namespace CYRIVIA.Desktop.ViewModels.Production;

public sealed record PaketSatirOnizleme(
    string ProductCode, string ProductName, int Adet, string UnitCode, decimal ToplamKg);

public sealed record InventoryLotOption(string LotNumber, decimal Net, DateTime? ExpiryDate)
{
    /// <summary>
    /// Omits the SKT segment when ExpiryDate is null; N2 gives Net two decimals with
    /// current-culture grouping.
    /// </summary>
    public string Display => ExpiryDate.HasValue
        ? $"{LotNumber} · {Net:N2} · SKT {ExpiryDate:dd.MM.yyyy}"
        : $"{LotNumber} · {Net:N2}";
}
