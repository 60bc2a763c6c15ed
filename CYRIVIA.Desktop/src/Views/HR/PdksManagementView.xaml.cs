/*
 * Code-behind that runs the management view model's async data-load command once the control is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.HR;

namespace CYRIVIA.Desktop.Views.HR;

public partial class PdksManagementView : UserControl
{
    public PdksManagementView()
    {
        InitializeComponent();
        // WPF can raise Loaded again when the control re-enters the visual tree, so the load
        // reruns.
        Loaded += async (s, e) =>
        {
            if (DataContext is PdksManagementViewModel vm)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        };
    }
}
