/*
 * Routes screen events to CAPAsViewModel: loading the control starts the view model's data load
 * unless it reports being initialized, and Escape or an overlay click cancels an edit in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;

namespace CYRIVIA.Desktop.Views.Quality;

public partial class CAPAsView : UserControl
{
    public CAPAsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded may fire more than once, for example after the control re-enters the visual tree,
        // so the flag check stops repeated loads.
        if (DataContext is CAPAsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is CAPAsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Handled is set only when an edit was cancelled, so otherwise Escape still
                // reaches child controls.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CAPAsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent closing when clicking inside the card
    }
}
