/*
 * Code-behind for the supplier performance view. It loads data on first show and closes whichever
 * of its two edit modals is open. Pressing Enter or clicking the overlay cancels the performance
 * edit if it is active, and otherwise the quality edit. Performance is checked first, so each
 * press closes at most one modal. Closing here runs the cancel command directly, with no
 * unsaved-changes prompt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Supplier;

namespace CYRIVIA.Desktop.Views.Supplier;

public partial class SupplierPerformanceView : UserControl
{
    public SupplierPerformanceView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // ✅ PERFORMANS: Veri henuz yuklenmemisse LoadDataAsync cagir
        if (DataContext is SupplierPerformanceViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Without the expected view model, no key is handled and input passes through unchanged.
        if (DataContext is not SupplierPerformanceViewModel viewModel) return;

        // Enter tusu ile modal'ı kapat (sadece duzenleme modunda)
        if (e.Key == Key.Enter)
        {
            if (viewModel.IsEditingPerformance)
            {
                viewModel.CancelPerformanceEditCommand.Execute(null);
                // The key is handled only when a modal was actually closed, so Enter behaves
                // normally everywhere else.
                e.Handled = true;
            }
            else if (viewModel.IsEditingQuality)
            {
                viewModel.CancelQualityEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Performans veya Kalite modalını kapat (overlay'e tıklanınca)
        if (DataContext is SupplierPerformanceViewModel viewModel)
        {
            // There is no source check here, so keeping card clicks from closing the modal depends
            // on ModalCard_MouseLeftButtonDown marking them handled.
            if (viewModel.IsEditingPerformance)
            {
                viewModel.CancelPerformanceEditCommand.Execute(null);
            }
            else if (viewModel.IsEditingQuality)
            {
                viewModel.CancelQualityEditCommand.Execute(null);
            }
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Modal kartına tıklanınca event'i durdur (overlay'e geçmesini engelle)
        e.Handled = true;
    }
}
