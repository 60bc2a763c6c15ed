/*
 * Initializes the load-plans view model on first load.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM
{
    public partial class PalletLoadPlansView : UserControl
    {
        public PalletLoadPlansView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PalletLoadPlansViewModel vm && !vm.IsDataInitialized)
            {
                await vm.InitializeAsync();
                // The flag is set only after InitializeAsync completes, so if it throws the flag
                // stays false and the next Loaded tries again.
                vm.IsDataInitialized = true;
            }
        }
    }
}
