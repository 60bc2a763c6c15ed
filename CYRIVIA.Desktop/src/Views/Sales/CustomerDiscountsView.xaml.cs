/*
 * Code-behind for the customer discounts screen. It loads data once when the control loads, and
 * maps Escape and overlay clicks to view-model commands that close the exclusions and edit panels.
 */
using CYRIVIA.Desktop.ViewModels.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Sales
{
    public partial class CustomerDiscountsView : UserControl
    {
        public CustomerDiscountsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The IsDataInitialized check keeps a repeated Loaded from reloading data.
            if (DataContext is CustomerDiscountsViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Esc: önce istisnalar paneli, o kapalıysa düzenleme paneli kapanır.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            if (DataContext is not CustomerDiscountsViewModel vm) return;

            // The exclusions panel has priority. Each Escape press closes at most one panel.
            if (vm.ShowExclusionsPanel)
            {
                vm.CloseExclusionsCommand.Execute(null);
                e.Handled = true;
                return;
            }

            if (vm.ShowEditPanel)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void ExclusionOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CustomerDiscountsViewModel vm)
                vm.CloseExclusionsCommand.Execute(null);
        }

        private void ExclusionCard_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled stops the MouseDown from bubbling further, so handlers on
            // ancestor elements do not run.
            e.Handled = true;
        }
    }
}
