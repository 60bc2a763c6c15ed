/*
 * Code-behind for the transfers view. It loads TransfersViewModel data on first display and
 * cancels an open edit on Escape or an overlay click. It swallows clicks on the modal card. It
 * also selects a grid row on right-click, so row commands target the row under the pointer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class TransfersView : UserControl
{
    public TransfersView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // IsDataInitialized prevents a second load when Loaded fires again for the same view
        // model.
        if (DataContext is TransfersViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is TransfersViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Escape is consumed only when it ended an edit.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is TransfersViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Handling the click here keeps it from bubbling to containing elements, such as the
        // overlay that cancels editing.
        e.Handled = true;
    }

    /// <summary>
    /// DataGrid satırına sağ tıklanınca o satırı seçer → context menü seçili satıra uygular.
    /// </summary>
    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Senders other than a DataGridRow are ignored. The event is not marked handled, so the
        // right-click still goes on to open the context menu.
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
        }
    }
}
