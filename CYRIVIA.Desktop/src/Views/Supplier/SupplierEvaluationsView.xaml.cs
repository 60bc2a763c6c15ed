/*
 * Code-behind for the supplier evaluations screen. Data is loaded once through LoadDataAsync when
 * the control loads. Escape while editing and any overlay press both run CancelEditCommand
 * directly, with no unsaved-changes prompt. The card handler keeps presses inside the modal from
 * closing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Supplier;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierEvaluationsView : UserControl
{
    public SupplierEvaluationsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Because of the IsDataInitialized guard, LoadDataAsync runs only when the view model has
        // not yet been initialized.
        if (DataContext is SupplierEvaluationsViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is SupplierEvaluationsViewModel viewModel)
        {
            if (viewModel.IsEditing)
            {
                // This view shows no unsaved-changes prompt. Escape and an overlay click both
                // cancel the edit straight away.
                viewModel.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // There is no IsEditing or e.Source check here. Every press that reaches the overlay runs
        // CancelEditCommand.
        if (DataContext is SupplierEvaluationsViewModel viewModel)
        {
            viewModel.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the press keeps it from bubbling on to the overlay, which would otherwise
        // cancel the edit.
        e.Handled = true;
    }
}
