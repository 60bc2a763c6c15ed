/*
 * Code-behind for the shift schedule view, which loads its view model's data.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.HR;

namespace CYRIVIA.Desktop.Views.HR
{
    public partial class ShiftScheduleView : UserControl
    {
        public ShiftScheduleView()
        {
            InitializeComponent();
            // There is no initialized check here, so data reloads on every Loaded event.
            Loaded += async (s, e) => { if (DataContext is ShiftScheduleViewModel vm) await vm.LoadDataCommand.ExecuteAsync(null); };
        }
    }
}
