/*
 * Connects the select-all checkbox to the view model: checking runs SelectAllStoresCommand, while
 * unchecking clears selection directly on the rows.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Sales;

namespace CYRIVIA.Desktop.Views.Sales;

public partial class BulkOrderImportView : UserControl
{
    public BulkOrderImportView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// "Tümünü Seç" checkbox'ı işaretlendiğinde VM'deki SelectAllStoresCommand
    /// çalışır.
    /// </summary>
    private void SelectAll_Checked(object sender, RoutedEventArgs e)
    {
        if (DataContext is BulkOrderImportViewModel vm)
            vm.SelectAllStoresCommand.Execute(null);
    }

    private void SelectAll_Unchecked(object sender, RoutedEventArgs e)
    {
        // No command is used here; each store row's IsSelected is set to false one by one.
        if (DataContext is BulkOrderImportViewModel vm)
            foreach (var row in vm.StoreRows)
                row.IsSelected = false;
    }
}
