/*
 * Drives the ledger-account tree view. Loaded reloads data on every call with no initialized
 * check. Escape while editing and presses on the bare overlay close the popup through CancelEdit
 * without any unsaved-changes prompt. Tree selection is copied by hand into the view model's
 * SelectedAccount.
 */
using CYRIVIA.Desktop.ViewModels.MDM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class GeneralLedgerAccountsView : UserControl
{
    public GeneralLedgerAccountsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is GeneralLedgerAccountsViewModel vm)
        {
            await vm.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is GeneralLedgerAccountsViewModel vm && vm.IsEditing)
        {
            // Escape closes the popup through CancelEdit, as a click on the overlay does; Enter
            // stays with the text box.
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Source == sender && DataContext is GeneralLedgerAccountsViewModel vm)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
    {
        // TreeView SelectedItem binding'i MVVM'de çalışmadığı için manuel bağlıyoruz
        if (sender is TreeViewItem treeViewItem && treeViewItem.DataContext is GeneralLedgerAccountNode node)
        {
            if (DataContext is GeneralLedgerAccountsViewModel vm)
            {
                vm.SelectedAccount = node;
            }
        }
        // Selected bubbles through each ancestor TreeViewItem, so handling it here keeps a parent
        // item from then replacing SelectedAccount with its own node; it is set even when the
        // casts fail.
        e.Handled = true;
    }
}
