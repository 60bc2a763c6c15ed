/*
 * Compares outgoing e-invoices from the remote service with local sales invoices for a date range,
 * and shows which ones have a local counterpart. The fetch command pages the remote list and loads
 * every local SalesInvoice's id, number, UUID and status. Each remote invoice is then matched,
 * first by UUID and then by invoice number, and the results are kept in _hamKayitlar. Filtrele
 * derives the visible SyncItems from that list using the chosen filter and the search text, while
 * the counters always describe the whole list. Filtrele reruns whenever either the filter or the
 * search text changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>Giden fatura senkron satırı: Gartevia kaydı ve yerel satış faturası eşleşmesi.</summary>
public partial class OutboxInvoiceSyncItem : ObservableObject
{
    public EInvoiceSummary Summary { get; init; } = null!;
    public int? LocalInvoiceId { get; init; }
    public string? LocalStatus { get; init; }
    /// <summary>
    /// One of 'Yok', 'UUID' or 'Numara', telling how the local invoice was found.
    /// </summary>
    public string MatchType { get; init; } = "Yok";
    public bool ExistsInLocal => LocalInvoiceId.HasValue;
    /// <summary>
    /// A matched row shows ✓ plus the match kind, e.g. '✓ Numara'; an unmatched row shows '✗
    /// Eksik'.
    /// </summary>
    public string StatusDisplay => ExistsInLocal ? $"✓ {MatchType}" : "✗ Eksik";
}

/// <summary>Gartevia giden e-faturaları ile yerel satış faturalarını karşılaştırır (UUID, sonra numara).</summary>
public partial class OutboxSyncViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEInvoiceService _eInvoiceService;
    /// <summary>
    /// Every compared row, unfiltered; the counters are always taken from here.
    /// </summary>
    private List<OutboxInvoiceSyncItem> _hamKayitlar = new();

    [ObservableProperty] private ObservableCollection<OutboxInvoiceSyncItem> _syncItems = new();
    [ObservableProperty] private OutboxInvoiceSyncItem? _selectedItem;
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _selectedFilter = "Tümü";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _matchedCount;
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private string _statusMessage = "";
    /// <summary>
    /// These strings are compared literally in Filtrele; any other value shows all rows.
    /// </summary>
    public List<string> FilterOptions { get; } = ["Tümü", "Eşleşen", "Eksik"];

    public override string RequiredPermissionCode => "INT.EINVOICE.VIEW";

    public OutboxSyncViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IEInvoiceService eInvoiceService)
        : base("Giden Fatura Senkronizasyonu", "Gartevia giden e-faturaları ile lokal DB karşılaştırma", "CloudSync")
    {
        _contextFactory = contextFactory;
        _eInvoiceService = eInvoiceService;
    }

    partial void OnSearchTextChanged(string value) => Filtrele();
    partial void OnSelectedFilterChanged(string value) => Filtrele();

    [RelayCommand]
    private async Task FetchFromGarteviaAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            StatusMessage = "Gartevia'tan giden faturalar çekiliyor...";
            var liste = new List<EInvoiceSummary>();
            for (var sayfa = 0; liste.Count < 3000; sayfa++)
            {
                var r = await _eInvoiceService.GetOutboxInvoicesPagedAsync(StartDate, EndDate.Date.AddDays(1).AddTicks(-1), sayfa, 100);
                if (!r.IsSuccess || r.Data == null) { SetError($"Gartevia bağlantı hatası: {r.Message}"); return; }
                liste.AddRange(r.Data.Items);
                // Math.Max keeps the displayed total from dropping below the number already
                // fetched when the reported total is smaller.
                StatusMessage = $"Gartevia'tan çekiliyor... {liste.Count} / {Math.Max(r.Data.TotalCount, liste.Count)}";
                if (r.Data.Items.Count < 100 || liste.Count >= r.Data.TotalCount) break;
            }
            StatusMessage = "Lokal veritabanı ile karşılaştırılıyor...";
            await using var db = await _contextFactory.CreateDbContextAsync();
            // All local sales invoices are read, not only those in the date range, so a match is
            // found whatever the local date; only four columns are projected.
            var yerel = await db.Set<SalesInvoice>().AsNoTracking()
                .Select(i => new { i.Id, i.InvoiceNumber, i.EInvoiceUUID, i.EInvoiceStatus }).ToListAsync();
            // Rows without a UUID are left out, and UUIDs differing only in case collapse to the
            // first row, so ToDictionary never meets a duplicate key.
            var uuidMap = yerel.Where(x => x.EInvoiceUUID != null).GroupBy(x => x.EInvoiceUUID!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Likewise, the first local invoice with a given number (ignoring case) is the one
            // matched by number.
            var noMap = yerel.GroupBy(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Remote rows are de-duplicated by UUID ignoring case; rows without a UUID get a
            // 'NO-UUID:' key built from their number, so they are de-duplicated by number instead
            // of all collapsing into one.
            _hamKayitlar = liste
                .GroupBy(x => string.IsNullOrEmpty(x.Uuid) ? $"NO-UUID:{x.InvoiceNumber}" : x.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(s =>
                {
                    // A UUID match takes precedence, and the number is tried only without one, so
                    // MatchType reads 'UUID' even when the number would also match.
                    var byUuid = s.Uuid != null && uuidMap.TryGetValue(s.Uuid, out var u) ? u : null;
                    var byNo = byUuid == null && s.InvoiceNumber != null && noMap.TryGetValue(s.InvoiceNumber, out var n) ? n : null;
                    var m = byUuid ?? byNo;
                    // Unmatched rows keep LocalInvoiceId null, which is what ExistsInLocal and the
                    // 'Eksik' filter test.
                    return new OutboxInvoiceSyncItem { Summary = s, LocalInvoiceId = m?.Id, LocalStatus = m?.EInvoiceStatus, MatchType = byUuid != null ? "UUID" : byNo != null ? "Numara" : "Yok" };
                })
                .OrderByDescending(x => x.Summary.InvoiceDate).ToList();
            Filtrele();
            // Filtrele has just filled the counters from the whole list: 120 rows with 95 matched
            // read '120 fatura: 95 eşleşen, 25 eksik'.
            StatusMessage = $"{TotalCount} fatura: {MatchedCount} eşleşen, {MissingCount} eksik";
            // Set only after a full compare; a failed page or an exception returns before this
            // line.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Senkronizasyon hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Filtrele()
    {
        var q = _hamKayitlar.AsEnumerable();
        // Filter choice is applied first, then the search text narrows the result further.
        if (SelectedFilter == "Eşleşen") q = q.Where(x => x.ExistsInLocal);
        else if (SelectedFilter == "Eksik") q = q.Where(x => !x.ExistsInLocal);
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(x => (x.Summary.InvoiceNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (x.Summary.TargetTitle?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (x.Summary.TargetVknTckn?.Contains(SearchText) ?? false));
        SyncItems = new(q);
        // The totals ignore both filter and search, so they stay fixed while the grid narrows.
        TotalCount = _hamKayitlar.Count;
        MatchedCount = _hamKayitlar.Count(x => x.ExistsInLocal);
        MissingCount = TotalCount - MatchedCount;
    }
}
