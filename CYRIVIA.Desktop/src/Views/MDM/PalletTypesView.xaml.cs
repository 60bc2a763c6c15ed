/*
 * Initializes the pallet-types view model when the control first loads.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM
{
    public partial class PalletTypesView : UserControl
    {
        public PalletTypesView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PalletTypesViewModel vm && !vm.IsDataInitialized)
            {
                await vm.InitializeAsync();
                // Set after the await, so a failed initialization leaves the flag false and a
                // later Loaded retries it.
                vm.IsDataInitialized = true;
            }
        }
    }
}
