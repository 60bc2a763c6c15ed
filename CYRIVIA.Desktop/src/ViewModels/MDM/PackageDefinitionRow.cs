/*
 * Represents one editable package definition in which rows form a parent chain and their content
 * quantities multiply along it. Changes to the unit, the default flag and the active flag are
 * reported to the owning EditProductViewModel, and its PackageDefinitions list is scanned to find
 * child rows.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class PackageDefinitionRow : ObservableObject
{
    [ObservableProperty] private Unit _packageTypeUnit;
    [ObservableProperty] private PackageDefinitionRow _parentRow;
    [ObservableProperty] private int? _packagingMaterialProductId;
    [ObservableProperty] private string _packagingMaterialDisplay;
    [ObservableProperty] private BusinessPartner _supplier;
    [ObservableProperty] private string _barcode;
    [ObservableProperty] private int? _resultProductId;
    [ObservableProperty] private string _resultProductDisplay;
    [ObservableProperty] private ResultLinkType _resultLinkType;
    [ObservableProperty] private bool _useOwnBarcode;
    [ObservableProperty] private decimal? _grossWeight;
    [ObservableProperty] private decimal? _tareWeight;
    [ObservableProperty] private bool _isDefault;
    [ObservableProperty] private string _packageCode = string.Empty;
    [ObservableProperty] private string _packageName = string.Empty;
    [ObservableProperty] private decimal _contentQuantity = decimal.One;
    [ObservableProperty] private ObservableCollection<PackageDefinitionRow> _parentOptions = [];
    [ObservableProperty] private decimal _materialQuantity = decimal.One;
    [ObservableProperty] private bool _isActive = true;

    public PackageDefinitionRow(EditProductViewModel owner)
    {
        _owner = owner;
    }

    private readonly EditProductViewModel _owner;

    public int Id { get; set; }
    public int TempId { get; set; }
    /// <summary>
    /// Rows without a database Id (0 or less) use TempId instead: Id 0 with TempId 3 gives 3.
    /// </summary>
    public int EffectiveId => Id > 0 ? Id : TempId;
    /// <summary>
    /// Multiplies up the parent chain: a content of 12 under a parent whose total is 10 gives 120.
    /// </summary>
    public decimal TotalBaseQuantity => ParentRow is null ? ContentQuantity : ContentQuantity * ParentRow.TotalBaseQuantity;

    public override string ToString()
        => !string.IsNullOrWhiteSpace(PackageName) ? PackageName : PackageCode;

    /// <summary>
    /// Writes the field directly, so OnIsDefaultChanged and the owner call are skipped while
    /// bindings still get notified.
    /// </summary>
    internal void SetDefaultSilent(bool value)
    {
        if (_isDefault == value) return;

        _isDefault = value;
        OnPropertyChanged(nameof(IsDefault));
    }

    partial void OnPackageTypeUnitChanged(Unit value) => _owner.OnPackageRowChanged(this);
    partial void OnContentQuantityChanged(decimal value) => NotifyChildTotals();
    partial void OnParentRowChanged(PackageDefinitionRow value) => NotifyChildTotals();
    partial void OnIsDefaultChanged(bool value)
    {
        if (value) _owner.OnPackageRowChanged(this, defaultChanged: true);
    }
    partial void OnIsActiveChanged(bool value)
    {
        // Clears the default flag silently, so the owner receives only the single call below.
        if (!value && IsDefault) SetDefaultSilent(false);
        _owner.OnPackageRowChanged(this);
    }

    /// <summary>
    /// Recursive: each child found in the owner's list refreshes its own total and then its
    /// children's.
    /// </summary>
    internal void NotifyChildTotals()
    {
        OnPropertyChanged(nameof(TotalBaseQuantity));
        foreach (var child in _owner.PackageDefinitions.Where(r => r.ParentRow == this))
            child.NotifyChildTotals();
    }

    internal void RefreshParentOptions(IEnumerable<PackageDefinitionRow> all)
    {
        // Only other rows are offered, and only when both rows have a unit, the units differ and
        // the candidate has no parent of its own.
        var newOptions = all
            .Where(r => r != this
                     && r.PackageTypeUnit is not null
                     && PackageTypeUnit is not null
                     && r.PackageTypeUnit.Id != PackageTypeUnit.Id
                     && r.ParentRow is null)
            .ToList();
        // Saved before ParentOptions is replaced, so a parent that is no longer allowed can be
        // cleared, which runs OnParentRowChanged.
        var currentParent = ParentRow;
        ParentOptions = new ObservableCollection<PackageDefinitionRow>(newOptions);
        if (currentParent is not null && !newOptions.Contains(currentParent))
            ParentRow = null;
    }
}
