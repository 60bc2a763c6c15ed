/*
 * Wraps one imported store row for a grid, exposing its branch match, shipping-address status and
 * totals, and passing edits back to the owning BulkOrderImportViewModel. Selection changes are
 * copied into Model before the owner's summary is refreshed. A new branch choice is handed to the
 * owner's ApplyBranchSelectionAsync without being awaited.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Infrastructure.Services.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class BulkImportStoreRowVM : ObservableObject
{
    private readonly BulkOrderImportViewModel _owner;

    [ObservableProperty]
    private bool _isSelected;

    private BulkImportBranchInfo? _selectedBranch;
    /// <summary>
    /// Incremented for each branch choice that is passed on. ApplyGuardedAsync compares its
    /// captured copy with this counter before calling the owner.
    /// </summary>
    private int _branchSelectionVersion;

    public BulkImportStoreRow Model { get; }

    public BulkImportStoreRowVM(BulkImportStoreRow model, BulkOrderImportViewModel owner)
    {
        Model = model;
        _owner = owner;
        _isSelected = model.IsSelected;
    }

    public BulkImportBranchInfo? SelectedBranch
    {
        get => _selectedBranch;
        set
        {
            // Stops when the value is unchanged or cleared, or when it is the branch Model already
            // holds, so only a switch to a different branch reaches the owner.
            if (!SetProperty(ref _selectedBranch, value)) return;
            if (value is null) return;
            if (value.Id == Model.BranchPartnerId) return;
            var version = ++_branchSelectionVersion;
            // The task is discarded, so the setter returns before the owner finishes applying the
            // branch.
            _ = ApplyGuardedAsync(value, version);
        }
    }

    private async Task ApplyGuardedAsync(BulkImportBranchInfo branch, int version)
    {
        if (version != _branchSelectionVersion) return;
        await _owner.ApplyBranchSelectionAsync(this, branch);
    }

    public string ExternalCode => Model.ExternalCode;
    public string ExternalName => Model.ExternalName;
    public string BranchDisplay => Model.BranchName ?? "—";
    public string? MatchReason => Model.MatchReason;

    public bool IsMatched => Model.IsMatched;
    public bool HasShippingAddress => Model.HasShippingAddress;

    /// <summary>
    /// True when the row requires attention before committing (no branch match,
    /// or branch has no shipping address). This is a visual signal only, not a commit gate.
    /// </summary>
    public bool NeedsAttention => !Model.IsMatched || !Model.HasShippingAddress;

    public string StatusIcon
    {
        get
        {
            if (!Model.IsMatched) return "✗";
            if (!Model.HasShippingAddress) return "⚠";
            return "✓";
        }
    }

    public string AddressText
    {
        get
        {
            if (!Model.IsMatched) return "";
            if (!Model.HasShippingAddress) return "Sevk adresi YOK";
            return "Sevk ✓";
        }
    }

    public decimal TotalCases => Model.TotalCases;
    public decimal TotalUnits => Model.TotalUnits;
    public decimal TotalPallets => Model.TotalPallets;
    public decimal Total => Model.Total;
    public string? CommitInfo => Model.CommitInfo;

    /// <summary>
    /// Runs after IsSelected changes. Model is updated first so it holds the new value before the
    /// owner recomputes its summary.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        Model.IsSelected = value;
        _owner.RefreshSummary();
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all wrappers over
    /// Model are re-read.
    /// </summary>
    public void RefreshAll() => OnPropertyChanged(string.Empty);
}
