using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>A product that can cover a recipe line at completion: the line's own or a substitute.</summary>
public record ComponentCandidate(int ProductId, string Display, bool IsPrimary, decimal? OverrideQuantity)
{
    public override string ToString() => Display;
}

/// <summary>
/// A recipe line of the completion dialog: what the order needs, the product chosen to cover it and
/// the stock of that product in the source warehouse (in the line's unit). Choosing another
/// candidate reloads the stock figures of the dialog.
/// </summary>
public partial class CompletionComponentRow : ObservableObject
{
    private readonly ProductionOrdersViewModel _owner;

    public CompletionComponentRow(ProductionOrdersViewModel owner) => _owner = owner;

    public int BOMDetailId { get; set; }
    public int PrimaryProductId { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal OriginalRequired { get; set; }
    public ObservableCollection<ComponentCandidate> Candidates { get; set; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShort))]
    private decimal _requiredQuantity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShort))]
    private decimal _availableQuantity;

    [ObservableProperty] private bool _hasConversionIssue;

    [ObservableProperty] private ComponentCandidate? _selectedCandidate;

    /// <summary>The stock of the chosen product does not cover the need.</summary>
    public bool IsShort => AvailableQuantity < RequiredQuantity;

    private bool _silent;

    /// <summary>Sets the choice without reloading the stocks (used while the dialog is built).</summary>
    public void SetSelectedSilent(ComponentCandidate? candidate)
    {
        _silent = true;
        SelectedCandidate = candidate;
        _silent = false;
    }

    partial void OnSelectedCandidateChanged(ComponentCandidate? value)
    {
        // A substitute with its own quantity replaces the recipe need; otherwise the need stays.
        RequiredQuantity = value?.OverrideQuantity ?? OriginalRequired;
        if (!_silent) _ = _owner.RefreshCompletionStocksAsync();
    }
}
