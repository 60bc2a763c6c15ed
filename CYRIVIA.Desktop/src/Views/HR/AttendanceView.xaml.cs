/*
 * Code-behind for the attendance list: each Loaded event runs the view model's data-load command,
 * and export requests from the view model are sent to the Excel exporter with the ExportGrid
 * element. The export handler moves from the old view model to the new one on each DataContext
 * change.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Puantaj Listesi View - Excel export destekli.
/// </summary>
public partial class AttendanceView : UserControl
{
    public AttendanceView()
    {
        InitializeComponent();

        // Export grid: DataContext değiştiğinde event subscription
        DataContextChanged += OnExportDataContextChanged;

        // View yüklendiğinde puantaj verisini yükle
        Loaded += async (s, e) =>
        {
            // No initialized check here, so the data loads again each time the control is loaded.
            if (DataContext is ViewModels.HR.AttendanceViewModel vm)
                await vm.LoadDataCommand.ExecuteAsync(null);
        };
    }

    private void OnExportDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is ViewModels.HR.AttendanceViewModel oldVm)
            oldVm.ExportToExcelRequested -= OnExportExcel;
        if (e.NewValue is ViewModels.HR.AttendanceViewModel newVm)
            newVm.ExportToExcelRequested += OnExportExcel;
    }

    private void OnExportExcel()
    {
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(ExportGrid, "Puantaj", "Puantaj");
    }
}
