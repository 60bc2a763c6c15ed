/*
 * Code-behind for the project task list. It loads view-model data only on the first load. It
 * closes the edit modal through the view model's cancel command on Escape or a click on the
 * overlay, while clicks inside the card are kept from reaching the overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Project;

namespace CYRIVIA.Desktop.Views.Project;

public partial class ProjectTasksView : UserControl
{
    public ProjectTasksView() => InitializeComponent();

    /// <summary>
    /// View lifecycle hook — tab switch'inde ViewModel state'ini korumak için
    /// IsDataInitialized kontrolü (Refresh butonu DB'den yeniden çeker).
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProjectTasksViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is consumed only while editing; otherwise it passes on to other handlers.
        if (e.Key == Key.Escape
            && DataContext is ProjectTasksViewModel vm
            && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProjectTasksViewModel vm)
            vm.CancelEditCommand.Execute(null);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Inner card click → overlay'e bubble etme
    }
}
