/*
 * Code-behind for the documents view. It runs the DocumentsViewModel load command once, then maps
 * Escape and overlay clicks to cancelling an open edit. Clicks on the modal card are swallowed so
 * they do not count as overlay clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Document;

namespace CYRIVIA.Desktop.Views.Document;

public partial class DocumentsView : UserControl
{
    public DocumentsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Skips loading when the view model already holds data, for example when the view is
        // loaded again.
        if (DataContext is DocumentsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is DocumentsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Marking the key handled keeps Escape from reaching other handlers once it has
                // closed the edit.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DocumentsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A handled click does not bubble to the card's ancestors, so it cannot trigger the
        // overlay's cancel.
        e.Handled = true;
    }
}
