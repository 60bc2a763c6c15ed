/*
 * Code-behind for the journal integrity check screen, which exports FindingsGrid when the view
 * model asks, runs the first load and opens the source of a finding on row double-click. The
 * export subscription follows DataContext changes, and double-clicks are filtered so only those
 * landing on a row reach OpenSourceCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class JournalIntegrityView : UserControl
{
    public JournalIntegrityView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is JournalIntegrityViewModel oldVM)
        {
            // Removing the handler from the old view model avoids exporting this grid on its
            // behalf.
            oldVM.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is JournalIntegrityViewModel newVM)
        {
            newVM.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        CYRIVIA.Desktop.Helpers.DataGridExcelExporter.Export(FindingsGrid, "Yevmiye Bütünlük Denetimi");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is JournalIntegrityViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void FindingsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource is the innermost element clicked, which is needed to find the row that
        // contains it.
        var source = e.OriginalSource as DependencyObject;
        if (source == null) return;
        // ContainerFromElement returns null when the click is not inside an item container, such
        // as on a header or empty space.
        var row = ItemsControl.ContainerFromElement(FindingsGrid, source);
        if (row is DataGridRow && DataContext is JournalIntegrityViewModel vm)
        {
            // No row data is passed as the command parameter; the row check only keeps clicks
            // outside rows from triggering it.
            vm.OpenSourceCommand.Execute(null);
        }
    }
}
