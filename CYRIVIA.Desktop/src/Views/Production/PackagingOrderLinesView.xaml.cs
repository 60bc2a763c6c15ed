/*
 * Loads the lines of the packaging order already set on the bound view model when the control
 * loads, passing the order's Id; nothing loads while no order is set.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Production;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class PackagingOrderLinesView : UserControl
    {
        public PackagingOrderLinesView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // There is no initialized flag here, so every Loaded event reloads the lines.
            if (DataContext is PackagingOrderLinesViewModel vm && vm.PackagingOrder != null)
            {
                await vm.LoadForOrderAsync(vm.PackagingOrder.Id);
            }
        }
    }
}
