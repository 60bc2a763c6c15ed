/*
 * Loads inspection data on first display and lets Escape or a click on the modal overlay cancel an
 * open edit, while clicks on the card are absorbed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;
namespace CYRIVIA.Desktop.Views.Quality;
public partial class QualityInspectionsView : UserControl
{
    public QualityInspectionsView()
    {
        InitializeComponent();
    }
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is QualityInspectionsViewModel vm)
        {
            // Sadece henüz veri yüklenmediyse yükle
            if (!vm.IsDataInitialized)
            {
                await vm.LoadDataCommand.ExecuteAsync(null);
            }
        }
    }
    /// <summary>
    /// PreviewKeyDown tunnels, so Escape arrives before child controls; it is marked handled only
    /// when an edit is cancelled.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is QualityInspectionsViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is QualityInspectionsViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    /// <summary>
    /// Marking the press handled stops it bubbling to enclosing elements, so a click inside the
    /// card doesn't cancel the edit.
    /// </summary>
    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }
}
