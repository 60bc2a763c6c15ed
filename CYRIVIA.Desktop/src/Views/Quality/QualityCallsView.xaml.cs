/*
 * Ties the calls view model's auto-refresh to the control's lifetime, starting it on Loaded and
 * stopping it on Unloaded, and loads data only once per view model.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Quality;
namespace CYRIVIA.Desktop.Views.Quality;
public partial class QualityCallsView : UserControl
{
    public QualityCallsView()
    {
        InitializeComponent();
    }
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is QualityCallsViewModel viewModel)
        {
            // Auto-refresh'i başlat
            viewModel.StartAutoRefresh();

            // Veri yükle
            if (!viewModel.IsDataInitialized)
            {
                await viewModel.LoadDataCommand.ExecuteAsync(null);
                viewModel.IsDataInitialized = true;
            }
        }
    }

    /// <summary>
    /// Paired with StartAutoRefresh in the Loaded handler.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        // Sayfa kapatılırken auto-refresh'i durdur
        if (DataContext is QualityCallsViewModel viewModel)
        {
            viewModel.StopAutoRefresh();
        }
    }
}
