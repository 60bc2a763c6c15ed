/*
 * Window code-behind that only loads its XAML content.
 */
using System.Windows;

namespace CYRIVIA.Desktop.Views.Dialogs;

public partial class DuplicateOrderDialog : Window
{
    public DuplicateOrderDialog()
    {
        InitializeComponent();
    }
}
