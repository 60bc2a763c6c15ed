/*
 * Code-behind for a purchase invoice list that connects its view model's export and
 * scroll-to-selection events to InvoicesGrid. The handlers move from the old view model to the new
 * one whenever DataContext changes. On Loaded it initializes the view model once, then scrolls the
 * selected row into view. A column chooser menu shows or hides columns but never hides the last
 * visible one.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class PurchaseInvoicesView : UserControl
{
    public PurchaseInvoicesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// ExportToExcelRequested ve SatiriGorunurYapIstendi event subscription'lari.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Removing the old handlers keeps a replaced view model from still driving this view.
        if (e.OldValue is PurchaseInvoicesViewModel oldVm)
        {
            oldVm.ExportToExcelRequested -= OnExportExcel;
            oldVm.SatiriGorunurYapIstendi -= SeciliSatiriGorunurYap;
        }
        if (e.NewValue is PurchaseInvoicesViewModel vm)
        {
            vm.ExportToExcelRequested += OnExportExcel;
            vm.SatiriGorunurYapIstendi += SeciliSatiriGorunurYap;
        }
    }

    /// <summary>
    /// DataGrid'de Dispatcher.BeginInvoke(Loaded) ile secili satiri goster.
    /// </summary>
    private void SeciliSatiriGorunurYap()
    {
        // Loaded priority lets binding and layout settle first; the request is dropped if the view
        // has unloaded or nothing is selected.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            if (!IsLoaded || InvoicesGrid.SelectedItem == null) return;
            InvoicesGrid.ScrollIntoView(InvoicesGrid.SelectedItem);
        }));
    }

    private void OnExportExcel()
    {
        DataGridExcelExporter.Export(InvoicesGrid, "Alis_Faturalari",
            "Liste");
    }

    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row)
        {
            // Selecting on the right-button preview makes selection-based commands act on the
            // clicked row.
            row.IsSelected = true;
        }
    }

    /// <summary>
    /// Sutun secim menusu acar.
    /// DataGrid icindeki tum sutunlarin goster/gizle menusunu olusturur.
    /// </summary>
    private void ColumnChooser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;

        var contextMenu = new ContextMenu
        {
            PlacementTarget = fe,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (var column in InvoicesGrid.Columns)
        {
            var header = column.Header?.ToString();
            // Columns without a header text are left out of the menu and cannot be hidden here.
            if (string.IsNullOrWhiteSpace(header)) continue;

            // StaysOpenOnClick allows toggling several columns per opening; Tag holds the column
            // for the click handler.
            var menuItem = new MenuItem
            {
                Header = header,
                IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
                Tag = column
            };
            menuItem.Click += ColumnMenuItem_Click;
            contextMenu.Items.Add(menuItem);
        }

        contextMenu.IsOpen = true;
    }

    private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DataGridColumn column) return;

        // The click has already toggled IsChecked, so false means hide; if 1 column or fewer is
        // visible, the check is restored and the column stays shown.
        if (!menuItem.IsChecked)
        {
            var visibleCount = InvoicesGrid.Columns.Count(c => c.Visibility == Visibility.Visible);
            if (visibleCount <= 1)
            {
                menuItem.IsChecked = true;
                return;
            }
        }

        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PurchaseInvoicesViewModel vm && !vm.IsDataInitialized)
        {
            // Data loads through InitializeAsync only while IsDataInitialized is false; the scroll
            // below runs after it finishes.
            await vm.InitializeAsync();
        }

        SeciliSatiriGorunurYap();
    }
}
