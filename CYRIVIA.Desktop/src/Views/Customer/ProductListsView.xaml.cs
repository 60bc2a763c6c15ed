/*
 * Loads ProductListsViewModel data on Loaded unless a load is already running. Escape closes the
 * add-product panel or, when that is not shown, the add-list panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer;

/// <summary>
/// Ürün Listeleri View
/// </summary>
public partial class ProductListsView : UserControl
{
    public ProductListsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // This checks IsLoading rather than an initialized flag, so each new Loaded event reloads
        // the data.
        if (DataContext is ProductListsViewModel viewModel && !viewModel.IsLoading)
        {
            await viewModel.LoadDataAsync();
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is ProductListsViewModel viewModel)
        {
            // The add-product panel takes precedence, so with both panels open one Escape closes
            // only that panel.
            if (viewModel.ShowAddProductPanel)
            {
                viewModel.CloseAddProductPanelCommand.Execute(null);
                e.Handled = true;
            }
            else if (viewModel.ShowAddListPanel)
            {
                viewModel.CloseAddListPanelCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
