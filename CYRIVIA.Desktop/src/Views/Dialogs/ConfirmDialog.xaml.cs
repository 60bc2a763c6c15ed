/*
 * Confirmation window driven by a ConfirmDialogViewModel. The parameterized constructor loads the
 * XAML first, then sets that view model, holding this window, as DataContext.
 */
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public ConfirmDialog(string message, string title, bool isDangerous = false, string? details = null) : this()
    {
        DataContext = new ConfirmDialogViewModel(this, message, title, isDangerous, details);
    }
}
