/*
 * Describes one product column of a branch order grid and one branch row of editable cells. The
 * column derives its unit mode and header labels from its pack and pallet counts; the row holds
 * the branch's cells, a settable total and a shipping-address warning.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public class BranchOrderProductColumn
{
    public int ColumnIndex { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int BaseUnitId { get; set; }
    public string UnitCode { get; set; } = "";
    public decimal TaxRate { get; set; }
    /// <summary>null/0 = adet modu; >0 = koli modu birim çarpanı.</summary>
    public int? PackQuantity { get; set; }
    /// <summary>Palette kaç koli var; >0 = palet modu.</summary>
    public int? CasesPerPallet { get; set; }
    /// <summary>
    /// A null, zero or negative pack quantity means piece mode.
    /// </summary>
    public bool IsCaseMode => PackQuantity is > 0;
    public bool HasPallet => IsCaseMode && CasesPerPallet is > 0;
    public string HeaderText => ProductName;
    /// <summary>
    /// Example: code "A1", pack 12, pallet 40 gives "A1 · koli×12 · plt×40"; pallet size only shows
    /// in case mode.
    /// </summary>
    public string HeaderSub => !IsCaseMode
        ? $"{ProductCode} · adet"
        : HasPallet ? $"{ProductCode} · koli×{PackQuantity} · plt×{CasesPerPallet}"
                    : $"{ProductCode} · koli×{PackQuantity}";
    public string UnitTag => !IsCaseMode ? "adet" : "koli";
}

/// <summary>Tek şube satırı: düzenlenebilir sipariş hücreleri.</summary>
public partial class BranchOrderRow : ObservableObject
{
    public int BranchId { get; init; }
    public string BranchName { get; init; } = "";
    public string ExternalCode { get; init; } = "";
    public List<BranchOrderCell> Cells { get; init; } = new();

    /// <summary>
    /// Nothing here sums Cells into this; it is set from outside.
    /// </summary>
    [ObservableProperty] private decimal _rowTotal;

    public int? ShippingAddressId { get; init; }
    public bool HasShippingAddress => ShippingAddressId.HasValue;
    /// <summary>
    /// A null ShippingAddressId yields the warning text.
    /// </summary>
    public string ShippingWarn => HasShippingAddress ? "" : "⚠ sevk adresi yok";

    [ObservableProperty] private string _rowStatus;
}
