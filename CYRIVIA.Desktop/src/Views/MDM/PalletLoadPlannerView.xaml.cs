/*
 * Connects the pallet load planner view model to its 3D view. Each new view model gets a snapshot
 * callback, Loaded starts initialization without awaiting it, and two buttons reset GorunenKatman
 * and call Sigdir.
 */
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM;

namespace CYRIVIA.Desktop.Views.MDM;

public partial class PalletLoadPlannerView : UserControl
{
    public PalletLoadPlannerView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is PalletLoadPlannerViewModel vm)
            {
                vm.AnlikGoruntuSaglayici = () => Gorunum3D.AnlikGoruntuAl(1000, 750);
            }
        };
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PalletLoadPlannerViewModel vm && !vm.IsDataInitialized)
        {
            // The task is discarded, so Loaded returns at once and this handler observes no
            // failure from it.
            _ = vm.InitializeAsync();
        }
    }

    private void HepsiniGoster_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is PalletLoadPlannerViewModel vm)
            vm.GorunenKatman = null;
    }

    private void Sigdir_Click(object sender, RoutedEventArgs e)
    {
        Gorunum3D.Sigdir();
    }
}
