using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

/// <summary>
/// Entegrasyon İş Geçmişi sayfası - Kod arkası
/// View ilk açıldığında job'ları yükler
/// </summary>
public partial class SyncJobsView : UserControl
{
    public SyncJobsView()
    {
        InitializeComponent();
    }
    
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SyncJobsViewModel vm && !vm.IsDataInitialized)
        {
            // The flag is not set here, so the load repeats on each Loaded unless LoadDataAsync
            // sets it.
            await vm.LoadDataAsync();
        }
    }
}
