using System.Windows;
using System.Windows.Controls;
namespace CYRIVIA.Desktop.Views.Purchasing;
/// <summary>
/// Mal Kabulü Tamamlama sayfası.
/// </summary>
public partial class CompleteGoodsReceiptView : UserControl
{
    /// <summary>
    /// There is no logic in the code-behind; behaviour comes from the XAML and DataContext.
    /// </summary>
    public CompleteGoodsReceiptView()
    {
        InitializeComponent();
    }
}
