using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.Helpers;
namespace CYRIVIA.Desktop.Views.Purchasing;
/// <summary>
/// Satın Alma Faturası Oluşturma sayfası.
/// </summary>
public partial class CreatePurchaseInvoiceView : UserControl
{
    public CreatePurchaseInvoiceView()
    {
        InitializeComponent();
        // İlk açılışta tedarikçi seçim alanı etkin ve görünürse ona focus ver.
        Loaded += (_, _) =>
        {
            if (SupplierCombo.IsEnabled && SupplierCombo.IsVisible)
                FocusChainBehavior.FocusElement(SupplierCombo);
        };
    }
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.Purchasing.CreatePurchaseInvoiceViewModel vm)
        {
            // An empty Suppliers list counts as not yet initialized, so a load that returns no
            // suppliers repeats on every Loaded.
            if (vm.Suppliers.Count == 0)
                await vm.InitializeAsync(null);
        }
    }
}
