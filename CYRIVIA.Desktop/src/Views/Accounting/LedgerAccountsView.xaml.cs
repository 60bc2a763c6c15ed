/*
 * Code-behind that loads the view model's data once when the control first loads, and runs the
 * cancel-edit command when the modal backdrop is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class LedgerAccountsView : UserControl
{
    public LedgerAccountsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control re-enters the visual tree, so IsDataInitialized
        // stops a second load.
        if (DataContext is LedgerAccountsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LedgerAccountsViewModel vm) vm.CancelEditCommand.Execute(null);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it bubbling to ancestor handlers, so a click inside the
        // card does not trigger the backdrop's cancel.
        e.Handled = true;
    }
}
