/*
 * Code-behind for a customer statement view with a searchable partner dropdown and a type filter
 * popup. When the partner popup opens, focus moves to its search box. Its arrow keys move the list
 * selection with wrap-around, Enter picks the selected partner and Escape closes the dropdown.
 * Keyboard picks and mouse clicks both go through the AccountStatementViewModel's
 * SelectPartnerCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CustomerStatementView : UserControl
{
    public CustomerStatementView()
    {
        InitializeComponent();
    }

    private void TypeFilterToggle_Click(object sender, RoutedEventArgs e)
    {
        TypeFilterPopup.IsOpen = !TypeFilterPopup.IsOpen;
    }

    // Popup açıldığında arama kutusuna odaklan
    private void PartnerPopup_Opened(object sender, EventArgs e)
    {
        // Deferred so the focus call runs after the Opened handler returns.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            CustomerSearchTextBox.Focus();
        }));
    }

    private void PartnerSearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down)
        {
            if (CustomerPartnerListBox.Items.Count > 0)
            {
                int idx = CustomerPartnerListBox.SelectedIndex;
                // Down wraps from the last item to the first; with nothing selected (-1) it
                // selects index 0.
                CustomerPartnerListBox.SelectedIndex = idx < CustomerPartnerListBox.Items.Count - 1 ? idx + 1 : 0;
                CustomerPartnerListBox.ScrollIntoView(CustomerPartnerListBox.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            if (CustomerPartnerListBox.Items.Count > 0)
            {
                int idx = CustomerPartnerListBox.SelectedIndex;
                // Up wraps from the first item to the last; with nothing selected (-1) it also
                // jumps to the last.
                CustomerPartnerListBox.SelectedIndex = idx > 0 ? idx - 1 : CustomerPartnerListBox.Items.Count - 1;
                CustomerPartnerListBox.ScrollIntoView(CustomerPartnerListBox.SelectedItem);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is marked handled even when nothing is selected or the DataContext is another
            // type.
            if (CustomerPartnerListBox.SelectedItem is BusinessPartner selected)
            {
                (DataContext as AccountStatementViewModel)?.SelectPartnerCommand.Execute(selected);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            if (DataContext is AccountStatementViewModel vm)
                vm.IsPartnerDropdownOpen = false;
            e.Handled = true;
        }
    }

    private void PartnerItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBoxItem item)
        {
            // ListBoxItem.Content will give us the BusinessPartner object since it's bound to ItemTemplate
            if (item.Content is BusinessPartner partner)
            {
                (DataContext as AccountStatementViewModel)?.SelectPartnerCommand.Execute(partner);
            }
        }
    }
}
