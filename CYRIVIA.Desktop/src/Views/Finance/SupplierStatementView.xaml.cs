/*
 * Code-behind for a supplier statement screen whose DataContext is expected to be
 * AccountStatementViewModel. It toggles a type filter popup and manages a searchable partner
 * dropdown. When the dropdown opens, focus goes to the search box, and arrow keys there move the
 * list selection with wrap-around. Enter, or a click on an item, passes the chosen BusinessPartner
 * to SelectPartnerCommand, and Escape closes the dropdown by clearing IsPartnerDropdownOpen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class SupplierStatementView : UserControl
    {
        public SupplierStatementView()
        {
            InitializeComponent();
        }

        private void TypeFilterToggle_Click(object sender, RoutedEventArgs e)
        {
            TypeFilterPopup.IsOpen = !TypeFilterPopup.IsOpen;
        }

        private void PartnerPopup_Opened(object sender, EventArgs e)
        {
            // The focus call is queued on the dispatcher so it runs after the Opened handling
            // finishes, when the popup content can take focus.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                SupplierSearchTextBox.Focus();
            }));
        }

        private void PartnerSearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                if (SupplierPartnerListBox.Items.Count > 0)
                {
                    int currentIndex = SupplierPartnerListBox.SelectedIndex;
                    // Wraps past the end, so with 3 items index 2 goes to 0. With nothing
                    // selected, index -1 goes to 0.
                    SupplierPartnerListBox.SelectedIndex = currentIndex < SupplierPartnerListBox.Items.Count - 1 ? currentIndex + 1 : 0;
                    SupplierPartnerListBox.ScrollIntoView(SupplierPartnerListBox.SelectedItem);
                }
                // All four keys are marked handled even when the list is empty, so the text box
                // does not process them.
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (SupplierPartnerListBox.Items.Count > 0)
                {
                    int currentIndex = SupplierPartnerListBox.SelectedIndex;
                    // Wraps before the start, so with 3 items index 0 goes to 2. With nothing
                    // selected, -1 is not above 0, so it also goes to the last item.
                    SupplierPartnerListBox.SelectedIndex = currentIndex > 0 ? currentIndex - 1 : SupplierPartnerListBox.Items.Count - 1;
                    SupplierPartnerListBox.ScrollIntoView(SupplierPartnerListBox.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter does nothing unless a BusinessPartner is highlighted.
                if (SupplierPartnerListBox.SelectedItem is BusinessPartner partner)
                {
                    if (DataContext is AccountStatementViewModel vm)
                    {
                        vm.SelectPartnerCommand.Execute(partner);
                    }
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                if (DataContext is AccountStatementViewModel vm)
                {
                    vm.IsPartnerDropdownOpen = false;
                }
                e.Handled = true;
            }
        }

        private void PartnerItem_Click(object sender, MouseButtonEventArgs e)
        {
            // For a data-bound list, the ListBoxItem's Content is the bound item, which here must
            // be a BusinessPartner.
            if (sender is ListBoxItem item && item.Content is BusinessPartner partner)
            {
                if (DataContext is AccountStatementViewModel vm)
                {
                    vm.SelectPartnerCommand.Execute(partner);
                }
            }
        }
    }
}
