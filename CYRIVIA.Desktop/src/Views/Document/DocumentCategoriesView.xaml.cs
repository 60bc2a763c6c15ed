/*
 * Loads the DocumentCategoriesViewModel data the first time the view appears. It also lets the
 * user leave edit mode with Escape or a click on the modal overlay. A click on the modal card is
 * marked handled, so editing is cancelled only by clicks outside the card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Document;

namespace CYRIVIA.Desktop.Views.Document;

public partial class DocumentCategoriesView : UserControl
{
    public DocumentCategoriesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // IsDataInitialized stops a repeated Loaded event, such as re-entering the visual tree,
        // from fetching the data again.
        if (DataContext is DocumentCategoriesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is DocumentCategoriesViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Escape is consumed only while editing. Otherwise it goes on to other key
                // handlers.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is DocumentCategoriesViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it bubbling to elements that contain the card.
        e.Handled = true;
    }
}
