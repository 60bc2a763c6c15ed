/*
 * Runs the dashboard view model's data load whenever this control raises Loaded, provided its
 * DataContext is that view model.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

/// <summary>
/// Yönetici Dashboard View
/// </summary>
public partial class ExecutiveDashboardView : UserControl
{
    public ExecutiveDashboardView()
    {
        InitializeComponent();
        // Loaded can fire again each time the control re-enters the visual tree, so the data
        // reloads on every such load.
        Loaded += async (s, e) =>
        {
            if (DataContext is ExecutiveDashboardViewModel vm)
            {
                await vm.LoadDataAsync();
            }
        };
    }
}
