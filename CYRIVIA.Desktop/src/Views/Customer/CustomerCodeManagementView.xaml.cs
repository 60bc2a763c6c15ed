/*
 * Code-behind that runs the view model's AnalyzeCommand on load, unless IsDataInitialized is
 * already set, so a repeated Loaded event does not analyse again.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Customer;

namespace CYRIVIA.Desktop.Views.Customer;

public partial class CustomerCodeManagementView : UserControl
{
    public CustomerCodeManagementView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CustomerCodeManagementViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.AnalyzeCommand.ExecuteAsync(null);
        }
    }
}
