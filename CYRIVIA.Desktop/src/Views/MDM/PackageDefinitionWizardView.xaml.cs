/*
 * Starts the wizard's view model the first time the control loads.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class PackageDefinitionWizardView : UserControl
{
    public PackageDefinitionWizardView()
    {
        InitializeComponent();
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PackageDefinitionWizardViewModel vm && !vm.IsDataInitialized)
        {
            // The flag is set before awaiting, so a repeat Loaded during initialization does not
            // start it a second time.
            vm.IsDataInitialized = true;
            await vm.InitializeAsync();
        }
    }
}
