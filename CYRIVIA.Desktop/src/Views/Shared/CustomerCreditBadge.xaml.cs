/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Shared;

public partial class CustomerCreditBadge : UserControl
{
    public CustomerCreditBadge()
    {
        InitializeComponent();
    }
}
