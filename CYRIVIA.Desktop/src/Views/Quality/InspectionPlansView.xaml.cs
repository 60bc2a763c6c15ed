/*
 * Code-behind for the inspection plans screen: InspectionPlansViewModel does the loading and edit
 * cancelling, and the view adds a save click handler that flushes pending ParamsGrid edits into
 * the bound items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;

namespace CYRIVIA.Desktop.Views.Quality;

public partial class InspectionPlansView : UserControl
{
    public InspectionPlansView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is InspectionPlansViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is InspectionPlansViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is InspectionPlansViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent closing when clicking inside the card
    }

    /// <summary>
    /// If the button also has a bound command, WPF raises Click before executing it, so the grid
    /// values are committed before the save runs.
    /// </summary>
    private void SavePlan_Click(object sender, RoutedEventArgs e)
    {
        // The cell is committed first so its typed value reaches the row item, and then the row is
        // committed; true ends edit mode for each.
        ParamsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ParamsGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }
}
