/*
 * Holds the unit choice and quantity for one line. Initialize fills the product labels and unit
 * options and preselects the current unit. The commands record the outcome in WasSuccessful and
 * set IsDialogOpen to false so the view closes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static CYRIVIA.Domain.Helpers.UnitConversionHelper;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Satır birimi ve miktarı seçimi. Onay/İptal IsDialogOpen'ı kapatır; pencere WasSuccessful'ı
/// DialogResult olarak alır.
/// </summary>
public partial class UnitQuantityDialogViewModel : ObservableObject
{
    [ObservableProperty] private string _productCode = "";
    [ObservableProperty] private string _productName = "";
    [ObservableProperty] private string _currentUnitCode = "";
    [ObservableProperty] private ObservableCollection<ProductUnitOption> _options = new();
    [ObservableProperty] private ProductUnitOption? _selectedOption;
    [ObservableProperty] private decimal _inputQuantity;
    [ObservableProperty] private bool _isDialogOpen = true;
    public bool WasSuccessful { get; private set; }

    public void Initialize(string? productCode, string? productName, string currentUnitCode, IEnumerable<ProductUnitOption> options, decimal quantity)
    {
        ProductCode = productCode ?? "";
        ProductName = productName ?? "";
        CurrentUnitCode = currentUnitCode;
        Options = new(options);
        // ProductUnitOption is a value type, so the options are cast to its nullable form to let
        // FirstOrDefault return null when nothing matches. The current unit wins, then the first
        // option; an empty list leaves no selection.
        SelectedOption = Options.Cast<ProductUnitOption?>().FirstOrDefault(o => o!.Value.Unit.UnitCode == currentUnitCode) ?? Options.Cast<ProductUnitOption?>().FirstOrDefault();
        InputQuantity = quantity;
    }

    [RelayCommand]
    private void Confirm()
    {
        // With no unit, or a quantity of zero or less, Confirm does nothing and the dialog stays
        // open.
        if (SelectedOption == null || InputQuantity <= 0) return;
        WasSuccessful = true;
        IsDialogOpen = false;
    }

    [RelayCommand]
    private void Cancel()
    {
        WasSuccessful = false;
        IsDialogOpen = false;
    }
}
