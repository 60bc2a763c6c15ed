using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.Views.Base;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Views.Finance;

/// <summary>
/// Çek Yönetimi görünümü
/// </summary>
public partial class ChecksView : ModernListPageBase
{
    public ChecksView(ChecksViewModel viewModel) : base(viewModel)
    {
        InitializeComponent();
    }

    /// <summary>
    /// When the DI container builds this view it takes this constructor and resolves the view model
    /// itself; the other constructor stays for callers that already hold one.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public ChecksView(IServiceProvider serviceProvider) 
        : base(serviceProvider.GetRequiredService<ChecksViewModel>())
    {
        InitializeComponent();
    }
}
