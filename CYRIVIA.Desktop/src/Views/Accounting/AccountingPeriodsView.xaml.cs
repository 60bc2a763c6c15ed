/*
 * Code-behind for the accounting periods screen, which loads data on first Loaded and closes the
 * edit modal. Pressing Escape and clicking the overlay both cancel editing through the view
 * model's CancelEditCommand, and clicks on the card are stopped from reaching the overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Accounting;

namespace CYRIVIA.Desktop.Views.Accounting;

public partial class AccountingPeriodsView : UserControl
{
    public AccountingPeriodsView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AccountingPeriodsViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only while editing, so outside edit mode the key passes on to other
        // handlers.
        if (e.Key == Key.Escape && DataContext is AccountingPeriodsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click on the dimmed overlay outside the card cancels the edit the same way Escape
        // does.
        if (DataContext is AccountingPeriodsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    /// <summary>
    /// Modal kart üzerindeki tıklamanın overlay'e geçmesini engeller
    /// (kart tıklanınca modal kapanmasın).
    /// </summary>
    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }
}
