/*
 * Code-behind for the warehouse detail screen that only builds the XAML content and holds no
 * loading logic of its own.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Warehouse;

/// <summary>Depo detayı; kaydı WarehouseDetailViewModel.InitializeAsync yükler.</summary>
public partial class WarehouseDetailView : UserControl
{
    public WarehouseDetailView()
    {
        InitializeComponent();
    }
}
