/*
 * Code-behind that only builds the control from its XAML markup.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views;

public partial class ProcessGuideView : UserControl
{
    public ProcessGuideView()
    {
        InitializeComponent();
    }
}
