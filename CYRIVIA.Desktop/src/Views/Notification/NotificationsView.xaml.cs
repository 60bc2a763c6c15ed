/*
 * Loads data from the NotificationsViewModel in DataContext when the control loads.
 */
using CYRIVIA.Desktop.ViewModels.Notification;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Notification;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        InitializeComponent();
        Loaded += async (s, e) =>
        {
            // There is no initialized check here, so every Loaded event reloads.
            if (DataContext is NotificationsViewModel vm)
                await vm.LoadDataCommand.ExecuteAsync(null);
        };
    }
}
