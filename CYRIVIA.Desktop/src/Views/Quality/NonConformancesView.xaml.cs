/*
 * Thin code-behind for the non-conformance screen that forwards load and cancel-edit actions to
 * NonConformancesViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;

namespace CYRIVIA.Desktop.Views.Quality;

public partial class NonConformancesView : UserControl
{
    public NonConformancesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded is async void, so an exception from the awaited load surfaces on the dispatcher
        // rather than to a caller.
        if (DataContext is NonConformancesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is NonConformancesViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is NonConformancesViewModel vm && vm.IsEditing)
        {
            // The overlay click, like Escape, cancels only while IsEditing is true; otherwise the
            // click is ignored.
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent closing when clicking inside the card
    }
}
