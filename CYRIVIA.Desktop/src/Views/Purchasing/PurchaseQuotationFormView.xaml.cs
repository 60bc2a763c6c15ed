/*
 * Recomputes the quotation preview after each cell edit in the items grid.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Purchasing;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class PurchaseQuotationFormView : UserControl
{
    public PurchaseQuotationFormView()
    {
        InitializeComponent();
    }

    private void Items_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Hücre düzenlemesi satıra işlendikten sonra önizlemeyi yeniden hesapla.
        if (DataContext is PurchaseQuotationFormViewModel vm)
        {
            // CellEditEnding fires before the edited value reaches the row item, so the
            // recalculation is queued at Background priority to run after it.
            Dispatcher.BeginInvoke(new Action(vm.HesaplaOnizleme), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
