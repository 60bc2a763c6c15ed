/*
 * Code-behind for the templates view. On first load it runs the view model's load command. While
 * editing, Escape or a click on the overlay runs CancelEditCommand. Clicks on the modal card are
 * stopped so they do not cancel editing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Document;

namespace CYRIVIA.Desktop.Views.Document;

public partial class DocumentTemplatesView : UserControl
{
    public DocumentTemplatesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The flag check means re-entering the view, which raises Loaded again, skips a second
        // load.
        if (DataContext is DocumentTemplatesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is DocumentTemplatesViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Handled is set only when an edit was cancelled. Outside edit mode, Escape
                // reaches other handlers as usual.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DocumentTemplatesViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the click from bubbling on to any containing overlay, so clicks inside the card
        // keep the edit open.
        e.Handled = true;
    }
}
