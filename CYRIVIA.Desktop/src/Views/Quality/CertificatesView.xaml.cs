/*
 * Code-behind for the certificates screen that stays thin by handing loading and edit cancellation
 * to CertificatesViewModel through its commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CYRIVIA.Desktop.ViewModels.Quality;

namespace CYRIVIA.Desktop.Views.Quality;

public partial class CertificatesView : UserControl
{
    public CertificatesView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The load is skipped when the view model reports its data as initialized, so showing the
        // view again does not refetch.
        if (DataContext is CertificatesViewModel vm && !vm.IsDataInitialized)
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
        }
    }

    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (DataContext is CertificatesViewModel vm && vm.IsEditing)
            {
                vm.CancelEditCommand.Execute(null);
                // PreviewKeyDown tunnels from this control downward, so marking it handled keeps
                // the Escape press from reaching the focused input inside the editor.
                e.Handled = true;
            }
        }
    }

    private void ModalOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is CertificatesViewModel vm && vm.IsEditing)
        {
            vm.CancelEditCommand.Execute(null);
        }
    }

    private void ModalCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // Prevent closing when clicking inside the card
    }
}
