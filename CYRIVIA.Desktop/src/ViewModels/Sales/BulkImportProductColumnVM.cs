/*
 * Wraps one imported product column for display, turning the model's match, price, pack and pallet
 * data into ready-made texts, flags and a status icon. Every property reads Model live, so once
 * Model changes, RefreshAll must be called for bindings to pick up the new values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Infrastructure.Services.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public class BulkImportProductColumnVM : ObservableObject
{
    public BulkImportProductColumn Model { get; }

    public BulkImportProductColumnVM(BulkImportProductColumn model)
    {
        Model = model;
    }

    public string ExternalCode => Model.ExternalCode;

    public string ExternalName => Model.ExternalName;

    public string MatchedText =>
        Model.IsMatched
            ? $"{Model.ProductCode} — {Model.ProductName}"
            : "Eşleşmedi";

    public bool IsMatched => Model.IsMatched;

    public string UnitsPerCaseText => $"Koli içi: {Model.UnitsPerCase:0.##}";

    public string PriceText =>
        Model.UnitPrice > 0
            ? $"{Model.UnitPrice:N2} ₺ + KDV %{Model.TaxRate:0.#}"
            : "Fiyat yok";

    /// <summary>
    /// A null CasesPerPallet and a zero or negative one both count as missing. HasPalletWarning
    /// below applies the same test, so the text and the flag always agree.
    /// </summary>
    public string PalletInfoText =>
        Model.CasesPerPallet is { } pallet && pallet > 0
            ? $"Palet: {Model.CasesPerPallet:0.##} koli"
            : "⚠ palet dönüşümü yok";

    public bool HasPalletWarning =>
        !(Model.CasesPerPallet is { } p && p > 0);

    public string? PackMismatchWarning => Model.PackMismatchWarning;
    public bool HasPackWarning => Model.PackMismatchWarning != null;

    public string StatusIcon
    {
        get
        {
            // A missing match is checked before a missing price, so an unmatched column with no
            // price still shows the cross rather than the warning sign.
            if (!Model.IsMatched) return "✗";
            if (Model.UnitPrice <= 0) return "⚠";
            return "✓";
        }
    }

    public void RefreshAll() => OnPropertyChanged(string.Empty);
}
