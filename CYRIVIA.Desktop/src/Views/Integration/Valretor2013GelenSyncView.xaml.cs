/*
 * Code-behind for the incoming-invoice sync grid. A double-click opens the detail for the view
 * model's selected item, but only when an item is selected and OpenDetailCommand can execute for
 * it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Integration;

namespace CYRIVIA.Desktop.Views.Integration;

/// <summary>
/// Valretor 2013 Gelen Faturalar Senkronizasyonu - Kod arkası
/// </summary>
public partial class Valretor2013GelenSyncView : UserControl
{
    public Valretor2013GelenSyncView()
    {
        InitializeComponent();
    }

    private void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is Valretor2013GelenSyncViewModel vm && vm.SelectedItem != null)
        {
            if (vm.OpenDetailCommand.CanExecute(vm.SelectedItem))
                vm.OpenDetailCommand.Execute(vm.SelectedItem);
        }
    }
}
