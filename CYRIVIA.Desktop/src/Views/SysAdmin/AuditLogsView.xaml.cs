/*
 * Code-behind for the audit log screen that drives its view model. On first load it starts data
 * loading; while details are shown, Enter or a click on the overlay outside the card closes them,
 * and clicks on the card are marked handled so they never reach the overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.SysAdmin;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class AuditLogsView : UserControl
{
    public AuditLogsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again each time the control is re-added to the visual tree, so the flag
        // keeps the data from being reloaded.
        if (DataContext is AuditLogsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataCommand.ExecuteAsync(null);
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is AuditLogsViewModel vm && vm.ShowDetails)
            {
                vm.CloseDetailsCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Modal overlay click-outside to close
    /// </summary>
    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Source == sender && DataContext is AuditLogsViewModel vm)
        {
            vm.CloseDetailsCommand.Execute(null);
        }
    }

    /// <summary>
    /// Prevent card click from bubbling to overlay
    /// </summary>
    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }
}
