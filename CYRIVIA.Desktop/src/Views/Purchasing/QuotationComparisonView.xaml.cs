/*
 * Code-behind that only initializes its XAML and holds no logic.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Purchasing;

public partial class QuotationComparisonView : UserControl
{
    public QuotationComparisonView() => InitializeComponent();
}
