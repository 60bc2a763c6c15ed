/*
 * Code-behind for the VpnYonetimi screen: it loads data through LoadDataAsync on Loaded while
 * IsDataInitialized is false, and calls SayfadanCikildi on the view model whenever the control is
 * unloaded.
 */
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.SysAdmin
{
    public partial class VpnYonetimiView : UserControl
    {
        public VpnYonetimiView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is VpnYonetimiViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataAsync();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is VpnYonetimiViewModel vm)
                vm.SayfadanCikildi();
        }
    }
}
