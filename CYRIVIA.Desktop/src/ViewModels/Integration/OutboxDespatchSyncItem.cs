/*
 * Holds one despatch row for an outbox sync list, pairing a summary with flat copies of its
 * fields. Only the three generated observable properties raise change notifications, so the plain
 * properties should be filled before the row is bound. The computed flags decide which import path
 * a row offers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class OutboxDespatchSyncItem : ObservableObject
{
    public EDespatchSummary Summary { get; set; } = null!;
    public string Uuid { get; set; } = "";
    public string DespatchNumber { get; set; } = "";
    public DateTime DespatchDate { get; set; }
    public string CustomerVkn { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string Ettn { get; set; } = "";
    public DateTime? CreatedDate { get; set; }
    public DateTime? ActualDespatchDate { get; set; }

    /// <summary>
    /// Changing this re-evaluates both import flags, since either flag is false once the despatch
    /// already exists locally.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBulkImport))]
    [NotifyPropertyChangedFor(nameof(CanImportAsTransfer))]
    private bool _existsInLocal;

    [ObservableProperty] private string _matchType = "Yok";
    [ObservableProperty] private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanBulkImport))]
    [NotifyPropertyChangedFor(nameof(CanImportAsTransfer))]
    private bool _isSelfDespatch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelfDespatchBadge))]
    [NotifyPropertyChangedFor(nameof(CanImportAsTransfer))]
    private bool _isSelfDespatchMatched;

    /// <summary>
    /// Bulk import and transfer import never both hold: with ExistsInLocal false, IsSelfDespatch
    /// true gives transfer only, and false gives bulk only.
    /// </summary>
    public bool CanBulkImport => !ExistsInLocal && !IsSelfDespatch;
    public bool CanImportAsTransfer => IsSelfDespatch && !ExistsInLocal;

    /// <summary>
    /// MatchType is shown only for rows found locally, and it starts as "Yok" until it is set.
    /// </summary>
    public string StatusDisplay => ExistsInLocal ? $"✓ {MatchType}" : "✗ Eksik";
    public string SelfDespatchBadge => IsSelfDespatchMatched
        ? "KENDİ · Depo Transferi (eşleşti)"
        : "KENDİ · Depo Transferi";
}
