/*
 * Window that takes its view model in the constructor and binds it. On load it awaits
 * initialization and then may run a comparison.
 */
using System.Windows;
using CYRIVIA.Desktop.ViewModels.SysAdmin;

namespace CYRIVIA.Desktop.Views.SysAdmin;

public partial class MigrationVerificationWindow : Window
{
    public MigrationVerificationWindow(MigrationVerificationViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Loaded += async (_, _) =>
        {
            await vm.InitializeAsync();
            // The check runs only after initialization completes, so the flag and the selected
            // partner reflect the state after InitializeAsync.
            if (vm.AutoRunCompare && vm.SelectedPartner is not null)
            {
                await vm.CompareCommand.ExecuteAsync(null);
            }
        };
    }
}
