using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Finance;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Views.Finance
{
    public partial class CostCentersView : UserControl
    {
        public CostCentersView()
        {
            InitializeComponent();
        }

        public CostCentersView(CostCentersViewModel viewModel) : this() => DataContext = viewModel;

        /// <summary>
        /// When the DI container builds this view it takes this constructor and resolves the view model
        /// itself; the other constructors stay for callers that already hold one.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public CostCentersView(IServiceProvider serviceProvider) : this(serviceProvider.GetRequiredService<CostCentersViewModel>()) { }

        /// <summary>
        /// Data is fetched only the first time the view is shown.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CostCentersViewModel vm && !vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }

        /// <summary>
        /// Escape is consumed only while the editor is open, so it does nothing else in that state.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (DataContext is CostCentersViewModel vm && vm.IsEditing)
                {
                    vm.CancelEditCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }

        // Modal overlay - arka plana tıklayınca kapat
        private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is CostCentersViewModel vm && vm.IsEditing)
                vm.CancelEditCommand.Execute(null);
        }

        // Modal karta tıklayınca event bubble'ı engelle
        private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Right-click selects the row first, so a context menu acts on the row under the pointer
        /// rather than the previous selection.
        /// </summary>
        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                row.IsSelected = true;
            }
        }
    }
}
