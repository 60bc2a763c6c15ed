/*
 * Code-behind for a product picker window. It sizes itself to the screen and turns the view
 * model's close signal into the window's DialogResult. The constructor sizes the window first and
 * then subscribes to DataContextChanged, which moves a PropertyChanged handler from the old view
 * model to the new one. When IsDialogOpen turns false, the handler copies WasSuccessful into
 * DialogResult. Double-clicking a grid row selects that row's product and runs the view model's
 * confirm command.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Shared;

namespace CYRIVIA.Desktop.Views.Shared;

public partial class ProductPickerDialog : MetroWindow
{
    public ProductPickerDialog()
    {
        InitializeComponent();
        ApplyResponsiveSize();
        DataContextChanged += OnDataContextChanged;
    }

    private void ApplyResponsiveSize()
    {
        var workArea = SystemParameters.WorkArea;
        // If the work area reports no size, sizing is skipped and the window keeps its XAML or
        // default size.
        if (workArea.Width <= 0 || workArea.Height <= 0)
            return;

        // For example, a 1920x1040 work area gives 1920*0.68 = 1305.6, rounded to 1306 wide, and
        // 1040*0.82 = 852.8, rounded to 853 high. The clamps hold the size between 900-1700 by
        // 620-1100.
        Width = Math.Round(Math.Clamp(workArea.Width * 0.68, 900d, 1700d));
        Height = Math.Round(Math.Clamp(workArea.Height * 0.82, 620d, 1100d));

        // The clamp minimums can exceed a small screen (an 800-wide work area still yields 900),
        // so the size is capped to the work area afterwards.
        if (Width > workArea.Width) Width = workArea.Width;
        if (Height > workArea.Height) Height = workArea.Height;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing keeps a replaced view model from still setting this window's DialogResult.
        if (e.OldValue is ProductPickerDialogViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }

        if (e.NewValue is ProductPickerDialogViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ProductPickerDialogViewModel.IsDialogOpen))
        {
            // IsDialogOpen false olduğunda DialogResult'ı set et
            if (DataContext is ProductPickerDialogViewModel vm && !vm.IsDialogOpen)
            {
                DialogResult = vm.WasSuccessful;
            }
        }
    }

    private void OnDataGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = VisualTreeUtils.FindRowAncestor(e.OriginalSource as DependencyObject);
        var product = row?.Item as ProductPickerRow;
        // Double-clicks that land outside a row, or on a row whose item is not a ProductPickerRow,
        // do nothing.
        if (product is null)
        {
            return;
        }

        if (DataContext is ProductPickerDialogViewModel viewModel)
        {
            // The selection is set before confirming, so the command acts on the double-clicked
            // row rather than on the previous selection.
            viewModel.SelectedProduct = product;
            viewModel.ConfirmCommand.Execute(null);
        }
    }
}
