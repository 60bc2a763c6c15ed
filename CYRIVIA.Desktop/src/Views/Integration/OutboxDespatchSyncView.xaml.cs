using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

/// <summary>
/// Gartevia Giden İrsaliye Sync View - Kod arkası
/// View ilk yüklendiğinde Gartevia'tan veriyi çeker
/// </summary>
public partial class OutboxDespatchSyncView : UserControl
{
    public OutboxDespatchSyncView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is OutboxDespatchSyncViewModel vm)
        {
            // Eğer veri yüklenmemişse Gartevia'tan çek
            if (vm.SyncItems.Count == 0)
            {
                // An empty item list counts as not loaded, so coming back to a view whose fetch
                // returned nothing fetches again.
                await vm.FetchFromGarteviaCommand.ExecuteAsync(null);
            }
        }
    }
}
