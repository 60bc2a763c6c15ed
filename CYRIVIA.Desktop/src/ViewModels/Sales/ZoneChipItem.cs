/*
 * Wraps a zone summary DTO as a selectable chip, passing its fields through read-only and adding a
 * display label and a notifying selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class ZoneChipItem : ObservableObject
{
    public DispatchPoolZoneSummaryDto Kaynak { get; }
    public ZoneChipItem(DispatchPoolZoneSummaryDto dto) { Kaynak = dto; }
    public string ZoneKey => Kaynak.ZoneKey;
    public string ZoneName => Kaynak.ZoneName;
    public int OrderCount => Kaynak.OrderCount;
    public bool IsDerived => Kaynak.IsDerived;
    /// <summary>
    /// For example, ZoneName "North" with OrderCount 12 shows "North (12)".
    /// </summary>
    public string Gosterim => $"{ZoneName} ({OrderCount})";

    [ObservableProperty] private bool _isSelected;
}
