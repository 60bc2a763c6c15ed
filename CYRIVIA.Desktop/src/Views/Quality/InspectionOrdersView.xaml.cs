/*
 * Connects the inspection orders screen to InspectionOrdersViewModel with a one-time data load on
 * Loaded and cancels the open edit on Escape or on a click on the modal overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;

namespace CYRIVIA.Desktop.Views.Quality;

public partial class InspectionOrdersView : UserControl
{
    public InspectionOrdersView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is InspectionOrdersViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is InspectionOrdersViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is InspectionOrdersViewModel vm && vm.IsEditing)
        {
            // Unlike the Escape handler, this leaves the click unhandled, so it keeps bubbling
            // after the edit is cancelled.
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the click from bubbling further, so it cannot reach the overlay handler if the
        // card is nested inside the overlay.
        e.Handled = true;
    }
}
