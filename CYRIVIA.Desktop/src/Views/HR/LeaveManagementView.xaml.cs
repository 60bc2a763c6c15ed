/*
 * Hosts the leave screen's two editing modals, one for leave records and one for leave types, and
 * loads the view model's data the first time it is needed. Enter and clicks on either overlay end
 * editing straight through the view model's cancel commands, with no unsaved-changes prompt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.HR;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Interaction logic for LeaveManagementView.xaml
/// </summary>
public partial class LeaveManagementView : UserControl
{
    public LeaveManagementView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // LoadDataCommand runs only while IsDataInitialized is false, so loading the control again
        // keeps the data already in place.
        if (DataContext is LeaveManagementViewModel viewModel && !viewModel.IsDataInitialized)
        {
            await viewModel.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is LeaveManagementViewModel viewModel)
            {
                // IsEditing is checked first, so if both flags were true only the leave edit is
                // cancelled; when neither modal is open Enter is left unhandled for other
                // controls.
                if (viewModel.IsEditing)
                {
                    viewModel.CancelEditCommand.Execute(null);
                    e.Handled = true;
                }
                else if (viewModel.IsEditingLeaveType)
                {
                    viewModel.CancelLeaveTypeEditCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LeaveManagementViewModel viewModel && viewModel.IsEditing)
        {
            viewModel.CancelEditCommand.Execute(null);
        }
    }

    private void LeaveTypeModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is LeaveManagementViewModel viewModel && viewModel.IsEditingLeaveType)
        {
            viewModel.CancelLeaveTypeEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Prevent clicks inside modal card from bubbling to overlay
        e.Handled = true;
    }
}
