/*
 * Code-behind whose only logic asks the view model to recompute totals each time a numeric up-down
 * value changes.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class LedgerTransactionDetailView : UserControl
{
    public LedgerTransactionDetailView()
    {
        InitializeComponent();
    }

    private void NumericUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
    {
        // Runs on every change, including to null; nothing happens unless DataContext is this view
        // model type.
        if (DataContext is LedgerTransactionDetailViewModel vm)
        {
            vm.RecalculateTotalsCommand.Execute(null);
        }
    }
}
