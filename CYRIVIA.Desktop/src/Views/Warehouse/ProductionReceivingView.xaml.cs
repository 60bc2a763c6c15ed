/*
 * Runs the receiving screen's startup. On Loaded it awaits the view model's InitializeAsync and
 * puts any exception into the view model's ErrorMessage. It also marks Enter as handled while that
 * view model is the DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse
{
    public partial class ProductionReceivingView : UserControl
    {
        public ProductionReceivingView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        /// <summary>
        /// Because this is async void, an escaping exception would reach the dispatcher rather than
        /// a caller, so failures are caught here.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ProductionReceivingViewModel viewModel)
                {
                    await viewModel.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                if (DataContext is ProductionReceivingViewModel viewModel)
                {
                    viewModel.ErrorMessage = "Sayfa yuklenirken hata: " + ex.Message;
                }
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter tusunu yakala (arama kutusunda)
            if (e.Key == Key.Enter && DataContext is ProductionReceivingViewModel viewModel)
            {
                // Marking the key handled in the tunneling phase keeps Enter from reaching the
                // focused element's own KeyDown handlers.
                e.Handled = true;
            }
        }
    }
}
