/*
 * Starts the dashboard view model's data load from the control's Loaded event.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class OEEDashboardView : UserControl
    {
        public OEEDashboardView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again whenever the control re-enters the visual tree, so the load is
            // skipped once the view model reports its data initialized.
            if (DataContext is OEEDashboardViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataAsync();
            }
        }
    }
}
