/*
 * Code-behind that runs the attendance view model's async data-load command once the control is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.HR;

namespace CYRIVIA.Desktop.Views.HR;

public partial class PdksAttendanceView : UserControl
{
    public PdksAttendanceView()
    {
        InitializeComponent();
        Loaded += async (s, e) =>
        {
            // With no DataContext or one of another type, nothing is loaded.
            if (DataContext is PdksAttendanceViewModel vm)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        };
    }
}
