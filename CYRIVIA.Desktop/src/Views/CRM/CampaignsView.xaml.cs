/*
 * Loads CampaignsViewModel data when not yet initialized and closes the edit modal through
 * CancelEditCommand, either on Escape during an edit or on a click on the modal overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.CRM;

namespace CYRIVIA.Desktop.Views.CRM;

public partial class CampaignsView : UserControl
{
    public CampaignsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CampaignsViewModel viewModel && !viewModel.IsDataInitialized)
            await viewModel.LoadDataAsync();
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is CampaignsViewModel viewModel && viewModel.IsEditing)
        {
            viewModel.CancelEditCommand.Execute(null);
            // Setting Handled keeps the Escape key from reaching other handlers once the edit is
            // cancelled.
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CampaignsViewModel viewModel)
            viewModel.CancelEditCommand.Execute(null);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Swallowing the click stops it bubbling to an enclosing overlay that would cancel the
        // edit.
        e.Handled = true;
    }
}
