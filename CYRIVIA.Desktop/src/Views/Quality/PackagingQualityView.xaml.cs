/*
 * Initializes the packaging quality view model whenever the control loads and reports any failure
 * through the view model's ErrorMessage.
 */
using System.Windows;
using System.Windows.Controls;
namespace CYRIVIA.Desktop.Views.Quality;
public partial class PackagingQualityView : UserControl
{
    public PackagingQualityView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }
    /// <summary>
    /// Nothing happens when DataContext is null or another type, and initialization runs again each
    /// time the view is reattached.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.Quality.PackagingQualityViewModel vm)
        {
            try
            {
                await vm.InitializeAsync();
            }
            catch (Exception ex)
            {
                vm.ErrorMessage = $"Sayfa yüklenirken hata: {ex.Message}";
            }
        }
    }
}
