/*
 * On first load, triggers the view model's data load only while IsDataInitialized is false, so
 * later Loaded events do not reload.
 */
using CYRIVIA.Desktop.ViewModels.Production;
using System.Windows;
using System.Windows.Controls;

namespace CYRIVIA.Desktop.Views.Production
{
    public partial class PlanMaterialRequirementsView : UserControl
    {
        public PlanMaterialRequirementsView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PlanMaterialRequirementsViewModel vm && !vm.IsDataInitialized)
                await vm.LoadDataAsync();
        }
    }
}
