using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Represents one sub-branch letter together with whether it is available.
/// </summary>
public partial class BranchLetterItem : ObservableObject
{
    public string Letter { get; set; } = string.Empty;

    /// <summary>
    /// The toolkit generates an IsAvailable property that raises change notification, unlike
    /// Letter.
    /// </summary>
    [ObservableProperty]
    private bool _isAvailable;
}
