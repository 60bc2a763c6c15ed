/*
 * Code-behind for a chart of accounts editor. It triggers the first data load and closes the
 * editing modal on Escape or on a click on its overlay, while clicks on the card itself are
 * swallowed. It turns the posting filter combo box index into a nullable flag on the view model
 * and opens the editor when a data row is double-clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CYRIVIA.Desktop.ViewModels.Finance;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class ChartOfAccountsView : UserControl
    {
        public ChartOfAccountsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ChartOfAccountsViewModel vm && !vm.IsDataInitialized)
            {
                // IsDataInitialized prevents a second load when Loaded fires again for the same
                // view model.
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is ChartOfAccountsViewModel vm)
                {
                    // Modal editör açıksa onu kapat
                    if (vm.IsEditing)
                    {
                        vm.CancelEditCommand.Execute(null);
                        // Escape is marked handled only when an edit was actually cancelled, so
                        // otherwise it keeps routing to other handlers.
                        e.Handled = true;
                    }
                }
            }
        }

        // Modal overlay - arka plana tıklayınca kapat
        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ChartOfAccountsViewModel vm && vm.IsEditing)
                vm.CancelEditCommand.Execute(null);
        }

        // Modal karta tıklayınca event bubble'ı engelle
        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        // Hesap türü filtresi
        private void PostingFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ChartOfAccountsViewModel vm && sender is ComboBox cb)
            {
                // Any index other than 1 or 2 maps to null, including -1 when nothing is selected,
                // so an empty selection behaves like "all".
                vm.IsPostingFilter = cb.SelectedIndex switch
                {
                    1 => true,
                    2 => false,  // Sadece Başlık
                    _ => null    // Tümü
                };
            }
        }

        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ChartOfAccountsViewModel vm && vm.SelectedItem != null)
            {
                // Walks up the visual tree from the clicked element until it reaches a DataGridRow
                // or runs out of parents. Since SelectedItem is checked first, a double-click does
                // nothing when no item is selected.
                var row = e.OriginalSource as DependencyObject;
                while (row != null && row is not DataGridRow)
                    row = VisualTreeHelper.GetParent(row);
                // Header veya boş satıra tıklanırsa iptal et
                if (row is DataGridRow)
                {
                    vm.EditRecordCommand.Execute(null);
                }
            }
        }
    }
}
