/*
 * Code-behind for a dialog that closes with a true result only when the bound view model's TrySave
 * succeeds, and with false on cancel.
 */
using System.Windows;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.ViewModels.Dialogs;

namespace CYRIVIA.Desktop.Views.Dialogs;

public partial class RequisitionSupplierCandidatesDialog : Window
{
    public RequisitionSupplierCandidatesDialog()
    {
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not RequisitionSupplierCandidatesDialogViewModel vm)
        {
            return;
        }

        // A failed save leaves DialogResult unset, so the window stays open for the user to
        // correct the input.
        if (!vm.TrySave())
        {
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
