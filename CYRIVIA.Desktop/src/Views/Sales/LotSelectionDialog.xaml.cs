/*
 * Lets the user enter per-lot allocation quantities, holding each entry to the view model's cap
 * and closing the dialog with the view model's outcome. The dialog follows the current view
 * model's PropertyChanged and moves that subscription when the DataContext changes. When
 * IsDialogOpen becomes false, WasSuccessful becomes the DialogResult. Each edit of a quantity
 * control writes the capped value back to the row DTO and the control, then asks the view model to
 * recalculate.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.ViewModels.Sales;
using MahApps.Metro.Controls;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class LotSelectionDialog : MetroWindow
{
    /// <summary>
    /// Set only while the capped value is written back, so the ValueChanged raised by that write
    /// returns at once instead of capping again.
    /// </summary>
    private bool _isAdjusting; // Doğrulama döngüsünü önlemek için kilit

    public LotSelectionDialog()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is LotSelectionDialogViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
        }
        // Detaching the old view model stops a replaced view model from still setting this
        // dialog's result.
        if (e.OldValue is LotSelectionDialogViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LotSelectionDialogViewModel.IsDialogOpen))
        {
            if (DataContext is LotSelectionDialogViewModel vm && !vm.IsDialogOpen)
            {
                DialogResult = vm.WasSuccessful;
            }
        }
    }

    private void OnAllocationValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        if (_isAdjusting) return; // Eğer kod tarafından biz set ediyorsak döngüden kaçın

        if (DataContext is LotSelectionDialogViewModel vm &&
            sender is NumericUpDown numeric &&
            numeric.DataContext is LotAllocationDto dto)
        {
            // When the returned value equals the DTO's quantity, nothing is written back and only
            // the recalculation below runs.
            decimal cappedQty = vm.GetCappedAllocation(dto);
            
            // Eğer girilen değer maksimumdan fazlaysa, sınırlanmış değeri hem modele hem kontrole yaz
            if (dto.QuantityToAllocate != cappedQty)
            {
                _isAdjusting = true;
                dto.QuantityToAllocate = cappedQty;
                numeric.Value = (double)cappedQty;
                _isAdjusting = false;
            }

            // Recalculation runs after every accepted edit, whether or not a cap was applied.
            vm.RecalculateFromUiCommand.Execute(null);
        }
    }
}
