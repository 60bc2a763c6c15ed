/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class AddressResolutionView : UserControl
{
    public AddressResolutionView()
    {
        InitializeComponent();
    }
}
