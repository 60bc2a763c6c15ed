using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Warehouse;

/// <summary>Yeni transfer; depolar ve ürünler CreateStockTransferViewModel.InitializeAsync ile yüklenir.</summary>
public partial class CreateStockTransferView : UserControl
{
    public CreateStockTransferView()
    {
        InitializeComponent();
    }
}
