using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

/// <summary>
/// Valretor 2013 E-Fatura Senkronizasyonu - Kod arkası
/// </summary>
public partial class Valretor2013SyncView : UserControl
{
    private bool _isFiltering;
    private int _lastClickedIndex = -1;

    public Valretor2013SyncView()
    {
        InitializeComponent();
        // The editable text box lives in the ComboBox template, which is only applied by Loaded,
        // so the lookup cannot run in the constructor.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // ComboBox editable TextBox'ını bul ve TextChanged subscribe et
        if (CariComboBox.Template.FindName("PART_EditableTextBox", CariComboBox) is TextBox textBox)
        {
            textBox.TextChanged += CariSearchTextChanged;
        }
    }

    private void CariSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes raised while this view is filtering or writing the chosen customer's
        // text, so those writes do not trigger a new filter.
        if (_isFiltering) return;

        var textBox = sender as TextBox;
        if (textBox == null) return;

        var vm = DataContext as Valretor2013SyncViewModel;
        if (vm == null) return;

        // Null text counts as empty, and surrounding spaces are dropped before filtering.
        var text = textBox.Text?.Trim() ?? "";

        _isFiltering = true;
        vm.FilterCustomers(text);
        _isFiltering = false;

        // Dropdown'ı aç (eşleşme varsa)
        if (text.Length >= 2 && vm.ValretorCustomers.Count > 0)
        {
            // The dropdown opens only when at least two characters are typed and the filter left
            // some customers; it is never closed here.
            CariComboBox.IsDropDownOpen = true;
        }
    }

    #region Checkbox Selection + Shift+Click Range Select

    /// <summary>
    /// Shift+click marks every row between the last plain click and this one. Rows already in Valretor
    /// are skipped, and existing selections are only added to, never cleared.
    /// </summary>
    private void InvoiceGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var vm = DataContext as Valretor2013SyncViewModel;
        if (vm == null) return;

        // Shift+Click: Seçili range'i işaretle
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            // Tıklanan satırı bul
            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null) return;

            int clickedIndex = row.GetIndex();

            // İlk tıklama ise, index'i başlangıç olarak kaydet
            if (_lastClickedIndex < 0)
            {
                // If no earlier click was recorded, the range is just the clicked row.
                _lastClickedIndex = clickedIndex;
            }

            // Range'deki tüm satırları seçili yap
            int startIndex = Math.Min(_lastClickedIndex, clickedIndex);
            int endIndex = Math.Max(_lastClickedIndex, clickedIndex);

            // Row indexes are positions in the grid's current (sorted) view, so items are taken
            // from that view and matched back to CompareItems.
            var grid = (ItemsControl)sender;
            for (int i = startIndex; i <= endIndex; i++)
            {
                if (i < grid.Items.Count)
                {
                    var viewItem = grid.Items[i];
                    var item = vm.CompareItems.FirstOrDefault(x => ReferenceEquals(x, viewItem));
                    if (item != null && !item.ExistsInValretor)
                        item.IsSelected = true;
                }
            }

            // The anchor is not moved by a shift+click, so repeated shift+clicks all extend from
            // the same row. Marking the event handled keeps the grid from processing this click as
            // well.
            e.Handled = true;
        }
        else
        {
            // Normal tıklama - son tıklanan index'i güncelle
            var row = FindParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row != null)
            {
                // A plain click only records the anchor row. Clicks outside any row keep the
                // previous anchor.
                _lastClickedIndex = row.GetIndex();
            }
        }
    }

    #endregion

    /// <summary>
    /// Datagrid satırına çift tıklandığında seçili faturanın detayını açar
    /// </summary>
    private void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is Valretor2013SyncViewModel vm && vm.SelectedItem != null)
        {
            if (vm.OpenDetailCommand.CanExecute(vm.SelectedItem))
                vm.OpenDetailCommand.Execute(vm.SelectedItem);
        }
    }

    /// <summary>
    /// Walks up the visual tree and returns the element itself if it already is T. Returns null
    /// when no ancestor is T.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T parent)
                return parent;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    private void CariComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var vm = DataContext as Valretor2013SyncViewModel;
        if (vm == null) return;

        if (CariComboBox.SelectedItem is ValretorCustomerItem selected)
        {
            vm.SelectedValretorCustomer = selected;
            // The flag stays raised while the display text is written, so the TextChanged handler
            // does not filter the list by that text.
            _isFiltering = true;
            // Editable TextBox'a DisplayText'i yaz
            if (CariComboBox.Template.FindName("PART_EditableTextBox", CariComboBox) is TextBox tb)
            {
                tb.Text = selected.DisplayText;
            }
            _isFiltering = false;
        }
    }
}
