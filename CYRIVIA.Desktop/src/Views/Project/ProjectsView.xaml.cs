using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Project;

namespace CYRIVIA.Desktop.Views.Project;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();

    /// <summary>
    /// View lifecycle hook — tab switch'inde ViewModel state'ini korumak icin yeniden
    /// olusturmak yerine DataContext persistence stratejisi.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded repeats on every re-display, and loading only while IsDataInitialized is false
        // keeps the existing state.
        if (DataContext is ProjectsViewModel vm && !vm.IsDataInitialized)
            await vm.LoadDataAsync();
    }

    /// <summary>
    /// This is a tunnelling event, so Escape is seen even when a focused control inside the modal
    /// would handle it.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape ile modal'i kapat (overlay alanına tıklama desteği separate handler'da)
        if (e.Key == System.Windows.Input.Key.Escape
            && DataContext is ProjectsViewModel vm
            && vm.IsEditing)
        {
            // Marked handled so Escape goes no further once it has closed the modal.
            vm.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Overlay alanına tıklanınca modal kapatılır.
        // Inner card'da e.Handled = true ile bu event stop edilmedikçe overlay'e düşer.
        if (DataContext is ProjectsViewModel vm)
            vm.CancelEditCommand.Execute(null);
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Inner card: tıklama overlay'e bubble olmasın diye handle et.
        e.Handled = true;
    }
}
