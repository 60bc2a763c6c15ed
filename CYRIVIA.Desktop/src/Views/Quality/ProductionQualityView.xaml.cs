/*
 * Initializes the production quality view model whenever the control loads, shown as an error
 * message on failure instead of an unhandled exception.
 */
using System.Windows;
using System.Windows.Controls;
namespace CYRIVIA.Desktop.Views.Quality;
public partial class ProductionQualityView : UserControl
{
    public ProductionQualityView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }
    /// <summary>
    /// Loaded can fire more than once, and each time InitializeAsync is awaited again because
    /// nothing here guards it.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.Quality.ProductionQualityViewModel vm)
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
