/*
 * Holds one row of product data for a list, where changing IsPendingRemoval also raises a change
 * notice for CikarMetni, so the bound label switches between its two texts.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class AlternativeSiblingRow : ObservableObject
{
    public int ProductId { get; set; }
    public bool IsAnchor { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CikarMetni))]
    private bool _isPendingRemoval;
    /// <summary>
    /// Computed from IsActive, which raises no notifications, so bindings see a new value only when
    /// they re-read the property.
    /// </summary>
    public bool IsPasif => !IsActive;
    public bool IsPendingAdd { get; set; }
    public bool CanRemove { get; set; }

    public string CikarMetni => IsPendingRemoval ? "Geri Al" : "Çıkar";
    public string Display => ProductCode + " - " + ProductName;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
}
