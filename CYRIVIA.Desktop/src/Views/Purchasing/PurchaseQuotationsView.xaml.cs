using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CYRIVIA.Desktop.Views.Purchasing;

/// <summary>Teklif Takip listesi code-behind — satır sağ-tıklandığında aynı satıra context menü.</summary>
public partial class PurchaseQuotationsView : UserControl
{
    public PurchaseQuotationsView() => InitializeComponent();

    /// <summary>
    /// Selects the clicked row first, so context menu commands act on it rather than on the
    /// previous selection.
    /// </summary>
    private void DataGridRow_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow row) row.IsSelected = true;
    }
}
