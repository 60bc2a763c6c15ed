/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class PriceListDetailView : UserControl
{
    public PriceListDetailView()
    {
        InitializeComponent();
    }
}
