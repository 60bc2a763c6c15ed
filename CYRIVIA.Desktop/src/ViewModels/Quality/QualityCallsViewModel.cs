/*
 * Loads quality-control call records of one call kind and time window from the database, shows
 * them pending-first with per-status counts, and lets the user claim a selected call and then
 * complete it. LoadDataAsync opens a fresh DbContext for each run, projects the records into
 * QualityCallRow objects, replaces Calls, recounts statuses from each row's Status text and
 * restores the selection by Id. Changing DaysBack, HideCompleted or CallKind triggers a reload, as
 * does a 15-second timer once StartAutoRefresh has been called. Claim and complete each run one
 * conditional database update and then reload the list. ProductionQcItem only carries lot fields
 * and has no behaviour.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows.Threading;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>
/// Bir üretim LOT'u için QC sonuçlarını girme ekranına taşınacak öğe.
/// </summary>
public class ProductionQcItem
{
    public int LotId { get; set; }
    public string LotNumber { get; set; } = "";
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = "";
    public string WarehouseName { get; set; } = "";
    /// <summary>
    /// Both dates are nullable, so a lot may carry neither a manufacturing date nor an expiry date.
    /// </summary>
    public DateTime? ManufacturingDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
}

/// <summary>
/// Sahadan gelen kalite kontrol (QC) çağrı kuyruğu.
/// Ekran bu listeyi periyodik olarak yeniler; personel Üstlen → Tamamla akışıyla
/// kaydı kapatır.
/// </summary>
public partial class QualityCallsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INotificationService _notificationService;
    private readonly IAuthService? _authService;
    /// <summary>
    /// Created in the constructor but left stopped; only StartAutoRefresh and StopAutoRefresh turn
    /// the periodic reload on and off.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer;

    [ObservableProperty]
    private ObservableCollection<QualityCallRow> _calls = new();

    [ObservableProperty]
    private QualityCallRow? _selectedCall;

    [ObservableProperty]
    private int _daysBack = 7;

    [ObservableProperty]
    private bool _hideCompleted;

    /// <summary>
    /// Aktif çağrı tipi — "QualityCall" (hammadde kalite kontrol) veya
    /// "ProductDefinitionCall" (ürün tanıtım). Sekmeyle değişince liste yeniden yüklenir.
    /// </summary>
    [ObservableProperty]
    private string _callKind = "QualityCall";

    /// <summary>
    /// These are computed from CallKind and raise no notifications of their own, which is why
    /// OnCallKindChanged raises them by hand.
    /// </summary>
    public bool IsKindQuality => CallKind == "QualityCall";
    public bool IsKindDefinition => CallKind == "ProductDefinitionCall";

    [RelayCommand]
    private void SetCallKind(string kind) => CallKind = kind;

    /// <summary>
    /// Builds a new array on every read; the values are day counts for the DaysBack selector.
    /// </summary>
    public int[] DaysBackOptions => new[] { 1, 3, 7, 14, 30 };

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>Yeni (henüz üstlenilmedi) çağrı sayısı.</summary>
    [ObservableProperty]
    private int _newCount;

    /// <summary>Üstlenilmiş ama sonuçlanmamış çağrı sayısı.</summary>
    [ObservableProperty]
    private int _claimedCount;

    /// <summary>Tamamlanmış çağrı sayısı.</summary>
    [ObservableProperty]
    private int _completedCount;

    /// <summary>Listelenen toplam çağrı sayısı.</summary>
    [ObservableProperty]
    private int _totalCount;

    public override string RequiredPermissionCode => "QC.CALLS.VIEW";

    public QualityCallsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        INotificationService notificationService,
        IAuthService? authService = null)
        : base("Kalite Çağrıları", "Sahadan gelen kalite kontrol çağrı kuyruğu (Üstlen / Tamamla)", "BellAlert")
    {
        _contextFactory = contextFactory;
        _notificationService = notificationService;
        _authService = authService;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _refreshTimer.Tick += async (_, _) =>
        {
            // A tick is skipped while the base IsLoading flag is set, so a slow load is not
            // started again on top of itself.
            if (!IsLoading)
                await LoadDataAsync();
        };
    }

    /// <summary>
    /// The reload task is discarded, so the property setter returns before the new list arrives.
    /// </summary>
    partial void OnDaysBackChanged(int value) => _ = LoadDataAsync();
    partial void OnHideCompletedChanged(bool value) => _ = LoadDataAsync();
    partial void OnCallKindChanged(string value)
    {
        OnPropertyChanged(nameof(IsKindQuality));
        OnPropertyChanged(nameof(IsKindDefinition));
        _ = LoadDataAsync();
    }

    public void StartAutoRefresh() => _refreshTimer.Start();
    public void StopAutoRefresh() => _refreshTimer.Stop();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // Filter values are copied into locals before the first await, so the query uses one
        // consistent snapshot even if the user changes them mid-load.
        var kind = CallKind;
        // The window is measured in UTC. With DaysBack 7, a load at 12:00 UTC keeps records
        // created at or after 12:00 UTC seven days earlier.
        var since = DateTime.UtcNow.AddDays(-DaysBack);

        // Yenileme sonrası mevcut seçimi (varsa) korumak için.
        var selectedId = SelectedCall?.Id;
        var hideCompleted = HideCompleted;

        await using var context = await _contextFactory.CreateDbContextAsync();

        var query = context.Set<QualityCallRecord>()
            .AsNoTracking()
            .Where(c => c.CallKind == kind && c.CreatedDate >= since);

        if (hideCompleted)
            query = query.Where(c => c.CompletedDate == null);

        var rows = await query
            .OrderByDescending(c => c.CompletedDate == null) // bekleyen önce
            .ThenByDescending(c => c.CreatedDate)
            .Take(1000)
            .Select(c => new QualityCallRow
            {
                Id = c.Id,
                CreatedDateUtc = c.CreatedDate,
                Source = c.Source,
                Note = string.IsNullOrWhiteSpace(c.Note) ? "Kalite / ürün tanıtım çağrısı" : c.Note,
                SenderUserId = c.SenderUserId,
                CallerName = c.SenderUser == null ? "—" : (c.SenderUser.FullName ?? c.SenderUser.Username ?? "—"),
                ClaimedByName = c.ClaimedByUser == null ? null : (c.ClaimedByUser.FullName ?? c.ClaimedByUser.Username),
                ClaimedDateUtc = c.ClaimedDate,
                CompletedByName = c.CompletedByUser == null ? null : (c.CompletedByUser.FullName ?? c.CompletedByUser.Username),
                CompletedDateUtc = c.CompletedDate
            })
            .ToListAsync();

        // Replacing the whole collection raises one property change instead of one change per row.
        Calls = new ObservableCollection<QualityCallRow>(rows);

        // These literals must match the strings returned by QualityCallRow.Status, or the counts
        // fall to zero.
        NewCount = Calls.Count(r => r.Status == "Yeni");
        ClaimedCount = Calls.Count(r => r.Status == "Üstlenildi");
        CompletedCount = Calls.Count(r => r.Status == "Tamamlandı");
        TotalCount = Calls.Count;

        // If the previously selected call is no longer listed, for example because it was filtered
        // out or fell past the cap, the selection becomes null.
        SelectedCall = selectedId == null ? null : Calls.FirstOrDefault(c => c.Id == selectedId.Value);
    }

    [RelayCommand]
    private async Task ClaimAsync()
    {
        var row = SelectedCall;
        // Only a call that is neither claimed nor completed in the local copy can be claimed.
        if (row == null || row.CompletedDateUtc != null || row.ClaimedDateUtc != null) return;

        // When there is no auth service or no current user, userId is null. The claim date is
        // still written, with an empty claimer.
        var userId = _authService?.CurrentUser?.Id;

        await using var context = await _contextFactory.CreateDbContextAsync();
        {
            var now = DateTime.UtcNow;
            // The same conditions are checked again inside the single UPDATE. If another user
            // claimed the call after the last refresh, zero rows change and no success message is
            // shown.
            var updated = await context.Set<QualityCallRecord>()
                .Where(c => c.Id == row.Id && c.ClaimedDate == null && c.CompletedDate == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.ClaimedUserId, userId)
                    .SetProperty(c => c.ClaimedDate, now));

            if (updated > 0)
                SuccessMessage = $"Çağrı #{row.Id} üstlenildi.";
        }

        // The list reloads whether or not the update changed a row, so a claim made by someone
        // else becomes visible.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        var row = SelectedCall;
        // Completing requires the local row to be claimed and not yet completed.
        if (row == null || row.CompletedDateUtc != null || row.ClaimedDateUtc == null) return;

        var userId = _authService?.CurrentUser?.Id;

        await using var context = await _contextFactory.CreateDbContextAsync();
        {
            var now = DateTime.UtcNow;
            // The database condition checks only that the call is not completed. Whoever completes
            // first wins, and a second attempt updates zero rows.
            var updated = await context.Set<QualityCallRecord>()
                .Where(c => c.Id == row.Id && c.CompletedDate == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(c => c.CompletedUserId, userId)
                    .SetProperty(c => c.CompletedDate, now));

            if (updated > 0)
                SuccessMessage = $"Çağrı #{row.Id} tamamlandı.";
        }

        await LoadDataAsync();
    }
}

/// <summary>
/// Display row filled by the query projection. The Info texts and Status are derived only from the
/// stored names and UTC timestamps.
/// </summary>
public class QualityCallRow
{
    public int Id { get; set; }
    public DateTime CreatedDateUtc { get; set; }
    public DateTime CreatedDateLocal => CreatedDateUtc.ToLocalTime();
    public string Source { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public int? SenderUserId { get; set; }
    public string CallerName { get; set; } = "—";
    public string? ClaimedByName { get; set; }
    public DateTime? ClaimedDateUtc { get; set; }
    /// <summary>
    /// With a name and a date, this shows the name followed by the local time as day.month
    /// hour:minute in parentheses. With a name only, it shows the name. With no name, it shows a
    /// dash.
    /// </summary>
    public string ClaimedInfo => ClaimedByName == null ? "—"
        : ClaimedDateUtc.HasValue ? $"{ClaimedByName} ({ClaimedDateUtc.Value.ToLocalTime():dd.MM HH:mm})" : ClaimedByName;
    public string? CompletedByName { get; set; }
    public DateTime? CompletedDateUtc { get; set; }
    public string CompletedInfo => CompletedByName == null ? "—"
        : CompletedDateUtc.HasValue ? $"{CompletedByName} ({CompletedDateUtc.Value.ToLocalTime():dd.MM HH:mm})" : CompletedByName;

    // Görünümde renklendirme ve sayım için düz metin durum.
    public string Status => CompletedDateUtc != null ? "Tamamlandı"
        : ClaimedDateUtc != null ? "Üstlenildi" : "Yeni";
}
