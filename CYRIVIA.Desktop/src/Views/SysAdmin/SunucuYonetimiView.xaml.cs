/*
 * Code-behind for the SunucuYonetimi screen; on Loaded it runs the view model's load command only
 * while IsDataInitialized is false, so re-attaching the control does not fetch again.
 */
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.SysAdmin
{
    public partial class SunucuYonetimiView : UserControl
    {
        public SunucuYonetimiView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is SunucuYonetimiViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }
}
