/*
 * Loads production transfer requests when the control appears. It calls LoadDataAsync only while
 * the view model reports IsDataInitialized as false, so later Loaded events do not reload.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse
{
    public partial class ProductionTransferRequestsView : UserControl
    {
        public ProductionTransferRequestsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProductionTransferRequestsViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
            }
        }
    }
}
