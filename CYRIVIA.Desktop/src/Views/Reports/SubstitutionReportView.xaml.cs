/*
 * Starts the YukleCommand of SubstitutionReportViewModel the first time the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Reports;

namespace CYRIVIA.Desktop.Views.Reports;

public partial class SubstitutionReportView : UserControl
{
    public SubstitutionReportView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SubstitutionReportViewModel vm && !vm.IsDataInitialized)
        {
            // The flag is set before awaiting so that a second Loaded during the running command
            // does not start another one.
            vm.IsDataInitialized = true;
            await vm.YukleCommand.ExecuteAsync(null);
        }
    }
}
