/*
 * Code-behind for a customer transactions view that loads data on first load and manages an edit
 * modal. While IsEditing is true, Escape or a click on the overlay runs CancelEditCommand. Clicks
 * on the modal card are marked handled, stopping their bubbling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CustomerTransactionsView : UserControl
{
    public CustomerTransactionsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loads only while IsDataInitialized is false; this handler does not set the flag itself.
        if (DataContext is CustomerTransactionsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is CustomerTransactionsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // Escape stays unhandled when not editing, so it reaches other handlers.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CustomerTransactionsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    // Sağ tıklayınca satır seçilsin (kontekstsiz menü tetiklensin)
    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            row.IsSelected = true;
        }
    }
}
