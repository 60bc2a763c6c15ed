/*
 * Code-behind for the journal entries screen that forwards UI events to JournalEntriesViewModel.
 * It runs the load command once when the control loads, and it cancels editing when Escape is
 * pressed or the overlay is clicked. If DataContext is not that view model, every handler is a
 * no-op.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class JournalEntriesView : UserControl
    {
        public JournalEntriesView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Guarding with IsDataInitialized avoids a repeat load when Loaded fires again after
            // the control is re-attached.
            if (DataContext is JournalEntriesViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is JournalEntriesViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Handled is set only when an edit was cancelled, so Escape passes through
                    // otherwise.
                    e.Handled = true;
                }
            }
        }

        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is JournalEntriesViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
            }
        }

        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swallows the press so it does not bubble up to ancestor handlers, such as one on the
            // overlay that would cancel.
            e.Handled = true;
        }
    }
}
