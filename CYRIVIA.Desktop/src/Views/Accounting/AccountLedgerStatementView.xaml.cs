/*
 * Code-behind for the account statement screen, which wires the Excel export event to the view
 * model, auto-selects right-clicked rows and builds the column chooser menu. The handlers share
 * one piece of state, the visibility of each StatementGrid column, which the chooser menu reads
 * when it opens and writes on each toggle. Loading is started from the Loaded event through the
 * view model's load command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

/// <summary>
/// "Hesap Ekstresi" ekranı.
///
/// Sütun seçici butonu StatementGrid'in sütunlarını bir menüde listeler.
/// Sağ tıklanan satır UI'da otomatik seçilir.
/// </summary>
public partial class AccountLedgerStatementView : UserControl
{
    public AccountLedgerStatementView()
    {
        InitializeComponent();
        // Subscribing here, not in the constructor body, lets the export handler follow whichever
        // view model is assigned later.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops a replaced view model from still triggering
        // exports of this grid.
        if (e.OldValue is AccountLedgerStatementViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
        }
        if (e.NewValue is AccountLedgerStatementViewModel newVm)
        {
            newVm.ExportToExcelRequested += OnExportExcel;
        }
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(StatementGrid, "Hesap_Ekstresi");
    }

    /// <summary>
    /// Sağ tıkta satır seçimi yapar; böylece bağlam menüsü komutları
    /// (SelectedItem olarak işaretlenmiş satır üzerinden) çalışır.
    /// </summary>
    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Selecting the row before the context menu opens makes the menu commands act on the
        // clicked row, not the previous selection.
        if (sender is DataGridRow row) row.IsSelected = true;
    }

    /// <summary>
    /// Sayfa sütun seçici — StatementGrid'in tüm sütunları için IsVisible
    /// toggle'ı.
    /// </summary>
    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;

        // A new menu is built on every click, so each check mark reflects the column's current
        // visibility.
        var menu = new ContextMenu { PlacementTarget = fe, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        foreach (var col in StatementGrid.Columns)
        {
            var header = col.Header?.ToString();
            // Columns without header text are left out of the menu, though they still count in the
            // visible total used below.
            if (string.IsNullOrWhiteSpace(header)) continue;

            // StaysOpenOnClick keeps the menu open so several columns can be toggled in one go;
            // Tag carries the column back to the click handler.
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = col.Visibility == System.Windows.Visibility.Visible, StaysOpenOnClick = true, Tag = col };
            item.Click += ColumnMenuItem_Click;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Tag is not DataGridColumn col) return;

        // A checkable MenuItem has already flipped IsChecked when Click fires, so false here means
        // the user is hiding the column.
        if (!mi.IsChecked)
        {
            // En az 1 sütun kalsın
            var visibleCount = StatementGrid.Columns.Count(c => c.Visibility == System.Windows.Visibility.Visible);
            if (visibleCount <= 1)
            {
                // Example: only one column is visible and the user unchecks it, so visibleCount is
                // 1, the check is restored and the column stays visible.
                mi.IsChecked = true;
                return;
            }
        }

        col.Visibility = mi.IsChecked
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Sayfa yüklendiğinde ekstreyi otomatik yükle.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The IsDataInitialized guard keeps a repeated Loaded event from starting a second load.
        if (DataContext is AccountLedgerStatementViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

}
