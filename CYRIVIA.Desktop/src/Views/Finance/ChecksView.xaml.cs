/*
 * Code-behind for a checks editor view. It can be built with no arguments, with a ready view
 * model, or by the DI container through the service provider, and the last two chain so that
 * InitializeComponent runs before DataContext is set. At runtime it triggers the first load and
 * cancels editing on Escape or an overlay click. A right-click selects the row under the pointer,
 * and choosing a business partner fills in an empty drawer name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class ChecksView : UserControl
    {
        public ChecksView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to this() means the XAML is initialized before the view model is assigned.
        /// </summary>
        public ChecksView(ChecksViewModel viewModel) : this() => DataContext = viewModel;

        /// <summary>
        /// When the DI container builds this view it takes this constructor and resolves the view model
        /// itself; the other constructors stay for callers that already hold one.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public ChecksView(IServiceProvider serviceProvider) : this(serviceProvider.GetRequiredService<ChecksViewModel>()) { }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ChecksViewModel vm && !vm.IsDataInitialized)
            {
                // The load runs only once per view model, because Loaded can fire again.
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is ChecksViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    // Escape is consumed only when it actually closed the editor.
                    e.Handled = true;
                }
            }
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                // This runs in the tunneling preview phase, so the clicked row is already selected
                // when later handlers of the same right-click run.
                row.IsSelected = true;
            }
        }

        // Modal overlay - arka plana tıklayınca kapat
        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ChecksViewModel vm && vm.IsEditing)
                vm.CancelEditCommand.Execute(null);
        }

        // Modal karta tıklayınca event bubble'ı engelle
        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        // Cari secildiğinde DrawerName'e CompanyName yaz
        private void CustomerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ChecksViewModel vm && vm.EditingItem is not null && sender is ComboBox cb)
            {
                // The company name is copied only when DrawerName is blank, so a name the user
                // typed is kept. Picking a second partner after the first one filled the name does
                // not replace it.
                if (cb.SelectedItem is Domain.Entities.MDM.BusinessPartner bp &&
                    string.IsNullOrWhiteSpace(vm.EditingItem.DrawerName))
                {
                    vm.EditingItem.DrawerName = bp.CompanyName;
                }
            }
        }
    }
}
