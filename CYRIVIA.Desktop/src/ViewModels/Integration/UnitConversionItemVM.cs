/*
 * Carries one line's supplier unit and the product's base unit, and asks the user how many base
 * units one supplier unit holds. The prompt is built from the unit display and the base unit name,
 * and only Factor raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace CYRIVIA.Desktop.ViewModels.Integration;
public partial class UnitConversionItemVM : ObservableObject
{
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int? SupplierUnitId { get; set; }
    public string SupplierUnitCode { get; set; } = "";
    public string? SupplierUnitName { get; set; }
    /// <summary>Birim gösterimi: ad koddan farklıysa "CODE (ad)", yoksa yalnız code.</summary>
    public string SupplierUnitDisplay =>
        !string.IsNullOrWhiteSpace(SupplierUnitName) && !string.Equals(SupplierUnitName, SupplierUnitCode, StringComparison.OrdinalIgnoreCase)
            ? $"{SupplierUnitCode} ({SupplierUnitName})" : SupplierUnitCode;
    public int BaseUnitId { get; set; }
    public string BaseUnitName { get; set; } = "Adet";
    public decimal Quantity { get; set; }
    /// <summary>
    /// Starts at 1, so an unchanged prompt treats one supplier unit as one base unit.
    /// </summary>
    [ObservableProperty] private decimal _factor = 1m;
    /// <summary>Prompt metni: "1 {tedarikçi birimi} = ? {temel birim}".</summary>
    public string Prompt => $"1 {SupplierUnitDisplay} = ? {BaseUnitName}";
}
