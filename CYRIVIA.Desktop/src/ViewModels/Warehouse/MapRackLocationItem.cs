using System.Windows;
using CYRIVIA.Domain.Entities.Warehouse;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Bin kartı görünümü: harita üstünden bir gözün içeriği.
/// </summary>
public class MapRackLocationItem
{
    public int LocationId { get; set; }
    public string LocationCode { get; set; } = "";
    public ObservableCollection<InventoryLot> Lots { get; set; } = [];
    /// <summary>
    /// Derived from Lots on every read; nothing raises change notifications, so a view binding must
    /// be refreshed after lots change.
    /// </summary>
    public bool IsEmpty => Lots.Count == 0;
    public string SummaryText => IsEmpty ? "boş" : $"{Lots.Count} lot · {Lots.Sum(l => l.Quantity):N0}";

    /// <summary>Seçili lotun taşıma hedefi olarak işlem görebilir mi?</summary>
    public bool HedefSecilebilir { get; set; }

    /// <summary>Seçili lot şu an bu gözde mi duruyor?</summary>
    public bool KaynakMi { get; set; }

    public string? Zone { get; set; }

    /// <summary>Seçili lot bu göze gidemiyorsa nedeni.</summary>
    public string? EngelNedeni { get; set; }
    /// <summary>
    /// Enabled only when targeting is allowed, the lot is elsewhere, and no block reason is set;
    /// any non-null reason, even empty, disables it.
    /// </summary>
    public bool HedefDugmesiAktif => HedefSecilebilir && !KaynakMi && EngelNedeni == null;
    public string HedefDugmeMetni => KaynakMi ? "ŞU AN BURADA" : EngelNedeni == null ? "BURAYA TAŞI" : "UYGUN DEĞİL";

    /// <summary>
    /// Source takes precedence over the block reason, matching the button text order.
    /// </summary>
    public string HedefIpucu => KaynakMi ? "Lot şu an bu gözde duruyor."
        : EngelNedeni ?? $"Lotu '{LocationCode}' gözüne taşımak için seç (onay panelde).";
}
