/*
 * Loads data once through the BarcodeAuditViewModel on first Loaded and makes a right-click select
 * the row beneath the pointer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM
{
    public partial class BarcodeAuditView : UserControl
    {
        public BarcodeAuditView()
        {
            InitializeComponent();
        }
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is BarcodeAuditViewModel viewModel && !viewModel.IsDataInitialized)
            {
                await viewModel.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // Doing this in the preview phase makes the row under the pointer the selected,
                // focused row before the right-click is processed further.
                row.IsSelected = true;
                row.Focus();
            }
        }
    }
}
