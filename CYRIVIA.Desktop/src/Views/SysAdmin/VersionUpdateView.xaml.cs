/*
 * Code-behind that loads the changelog through the view model on every Loaded event, with no guard
 * against repeated loads.
 */
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class VersionUpdateView : UserControl
{
    public VersionUpdateView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is VersionUpdateViewModel vm)
        {
            await vm.LoadChangelogAsync();
        }
    }
}
