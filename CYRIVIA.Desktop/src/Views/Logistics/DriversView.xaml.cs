/*
 * Code-behind that only initializes the control from its XAML and adds nothing else.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Logistics;

/// <summary>Şoför tanımları ekranı.</summary>
public partial class DriversView : UserControl
{
    public DriversView()
    {
        InitializeComponent();
    }
}
