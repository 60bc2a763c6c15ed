/*
 * Code-behind for a modal window whose cancel button sets DialogResult to false and closes it.
 */
using System.Windows;

namespace CYRIVIA.Desktop.Views.Dialogs;

/// <summary>
/// Barkod Üretim Dialog'u
/// </summary>
public partial class BarcodeGenerationDialog : Window
{
    public BarcodeGenerationDialog()
    {
        InitializeComponent();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
