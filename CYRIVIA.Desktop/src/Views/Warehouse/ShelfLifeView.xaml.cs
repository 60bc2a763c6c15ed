/*
 * Drives a shelf-life grid screen. It loads data through the view model on Loaded and exports
 * ShelfLifeGrid to Excel whenever the current view model raises ExportToExcelRequested. It also
 * lets the user show or hide grid columns from a popup menu. The export subscription follows
 * DataContextChanged, moving from the old view model to the new one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Warehouse;

namespace CYRIVIA.Desktop.Views.Warehouse
{
    public partial class ShelfLifeView : UserControl
    {
        public ShelfLifeView()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model keeps its later requests from exporting this grid.
            if (e.OldValue is ShelfLifeViewModel oldVm)
                oldVm.ExportToExcelRequested -= OnExportExcel;
            if (e.NewValue is ShelfLifeViewModel newVm)
                newVm.ExportToExcelRequested += OnExportExcel;
        }

        private void OnExportExcel()
        {
            DataGridExcelExporter.Export(ShelfLifeGrid, "SKT_Takip", "Liste");
        }

        private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sağ tık yapılan satırı seçili hale getir
            if (sender is DataGridRow row)
            {
                // Selecting the row under the right click makes a row context menu act on that row
                // rather than on the previous selection.
                row.IsSelected = true;
            }
        }

        private void ColumnChooser_Click(object sender, RoutedEventArgs e)
        {
            // Context menu oluştur
            if (sender is not FrameworkElement element)
                return;

            // The menu is rebuilt on every click, so its check marks always reflect the columns'
            // current Visibility.
            var menu = new ContextMenu
            {
                PlacementTarget = element,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
            };

            // Tüm kolonları listele
            foreach (var column in ShelfLifeGrid.Columns)
            {
                var header = column.Header?.ToString();
                // Columns with blank headers get no menu item and cannot be toggled here.
                if (string.IsNullOrWhiteSpace(header))
                    continue;

                var menuItem = new MenuItem
                {
                    Header = header,
                    IsCheckable = true,
                    IsChecked = column.Visibility == Visibility.Visible,
                    StaysOpenOnClick = true,
                    Tag = column
                };

                menuItem.Click += ColumnMenuItem_Click;
                menu.Items.Add(menuItem);
            }

            menu.IsOpen = true;
        }

        private void ColumnMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is DataGridColumn column)
            {
                // En az 1 kolon görünür olmalı
                if (!menuItem.IsChecked && ShelfLifeGrid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
                {
                    menuItem.IsChecked = true;
                    return;
                }

                column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is ShelfLifeViewModel viewModel)
                {
                    await viewModel.LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                // DataContext is read again because the try block's variable is out of scope here.
                // With no matching view model, the error is dropped.
                if (DataContext is ShelfLifeViewModel viewModel)
                {
                    viewModel.ErrorMessage = "Sayfa yuklenirken hata: " + ex.Message;
                }
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter tuşunu yakala (detay penceresi açıkken)
            if (e.Key == Key.Enter)
            {
                // Enter is consumed only while the detail view is open; otherwise it passes on to
                // the focused control.
                if (DataContext is ShelfLifeViewModel viewModel && viewModel.IsDetailViewOpen)
                {
                    viewModel.CloseDetailCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
    }
}
