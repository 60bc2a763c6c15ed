using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.Views.Base;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Views.Finance;

public partial class CostCentersView : ModernListPageBase
{
    public CostCentersView(CostCentersViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }

    /// <summary>
    /// Marked so the DI container picks this constructor, resolving CostCentersViewModel from the
    /// provider instead of needing it passed in.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CostCentersView(IServiceProvider serviceProvider) 
        : base(serviceProvider.GetRequiredService<CostCentersViewModel>())
    {
        InitializeComponent();
    }
}
