/*
 * Fetches outgoing e-despatch summaries from the Gartevia service in pages for the chosen date
 * range. Each summary is matched against local delivery notes, first by UUID and then by number. A
 * summary is flagged as a self-despatch when its counterparty tax number equals the company's or
 * it already exists as a stock transfer. The full result is kept in _hamKayitlar, and SyncItems is
 * a filtered, date-descending copy that is rebuilt whenever the filter or search text changes.
 * Selected missing items can be imported in bulk, each outcome being written back to the row
 * before the counters are recomputed. A modal flow previews a self-despatch as a historical stock
 * transfer, lets the user choose warehouses and match products by hand, and then creates the
 * transfer.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using static CYRIVIA.Desktop.Helpers.MessageBoxHelper;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// Gartevia giden e-İrsaliye kayıtları ile lokal DB'deki eşleşmeleri gösterir
/// ve eksik irsaliyeleri toplu olarak içeri almayı sağlar.
/// </summary>
public partial class OutboxDespatchSyncViewModel : PageViewModel
{
    /// <summary>
    /// Every operation that needs the database creates its own short-lived context from this
    /// factory and disposes it with await using.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEDespatchService _eDespatchService;
    private readonly IOutboxDocumentImportService _outboxImportService;
    /// <summary>
    /// Optional; when absent or when no user is logged in, imports and transfers are recorded with
    /// user id 0.
    /// </summary>
    private readonly IAuthService? _authService;

    public OutboxDespatchSyncViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IEDespatchService eDespatchService,
        IOutboxDocumentImportService outboxImportService,
        IAuthService? authService = null)
        : base("Giden İrsaliye Senkronizasyonu", "Gartevia giden e-İrsaliye'leri ile lokal DB karşılaştırma", "CloudSync")
    {
        _contextFactory = contextFactory;
        _eDespatchService = eDespatchService;
        _outboxImportService = outboxImportService;
        _authService = authService;
    }

    /// <summary>
    /// Replaced with a new collection on every fetch or filter change rather than edited in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OutboxDespatchSyncItem> _syncItems = [];

    [ObservableProperty]
    private OutboxDespatchSyncItem? _selectedItem;

    /// <summary>
    /// The default range is the last 30 days up to today.
    /// </summary>
    [ObservableProperty]
    private DateTime _startDate = DateTime.Today.AddDays(-30);

    [ObservableProperty]
    private DateTime _endDate = DateTime.Today;

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// Compared with == against "Eşleşen" and "Eksik" in ApplyLocalFilters; "Tümü" or any other
    /// value shows every row.
    /// </summary>
    [ObservableProperty]
    private string _selectedFilter = "Tümü";

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _matchedCount;

    [ObservableProperty]
    private int _missingCount;

    [ObservableProperty]
    private bool _isFetching;

    [ObservableProperty]
    private string _statusMessage = "";

    /// <summary>
    /// Recomputed only where UpdateSelectedCount is called, and it counts only rows in the current
    /// filtered view.
    /// </summary>
    [ObservableProperty]
    private int _selectedMissingCount;

    [ObservableProperty]
    private string? _successMessage;

    public List<string> FilterOptions { get; } = ["Tümü", "Eşleşen", "Eksik"];

    /// <summary>
    /// The unfiltered result of the last successful fetch; filtering and all matched/missing
    /// counters read from it, so rows hidden by the filter still count.
    /// </summary>
    private List<OutboxDespatchSyncItem> _hamKayitlar = [];

    /// <summary>
    /// Re-filters the stored list on each change without calling the service again.
    /// </summary>
    partial void OnSearchTextChanged(string value) => FiltreleriUygula();

    partial void OnSelectedFilterChanged(string value) => FiltreleriUygula();

    /// <summary>
    /// Gartevia'tan giden e-İrsaliyeleri çeker ve lokal DB ile karşılaştırır.
    /// Büyük tarih aralıklarında tüm sayfaları sırasıyla çeker (birden fazla 100'lük istek).
    /// </summary>
    [RelayCommand]
    private async Task FetchFromGarteviaAsync()
    {
        try
        {
            // Both flags are reset in the finally block, so an early return on a failed page still
            // clears them.
            IsFetching = true;
            IsLoading = true;
            ClearError();
            SuccessMessage = null;
            StatusMessage = "Gartevia'tan giden irsaliyeler çekiliyor...";

            // Birden fazla sayfa çek — tüm kayıtları al
            var allItems = new List<EDespatchSummary>();
            int requestSize = 100; // Gartevia GetLogsWithFilter max 100/istek
            int page = 0;
            int totalOnService = 0;

            // The loop ends either by returning on a failed page or by breaking when
            // morePagesAvailable is false.
            while (true)
            {
                var result = await _eDespatchService.GetOutboxDespatchesPagedAsync(
                    startDate: StartDate, endDate: EndDate,
                    pageIndex: page, pageSize: requestSize);

                // A failed page aborts the whole fetch: pages already collected are discarded and
                // the previous SyncItems and counters stay as they were.
                if (!result.IsSuccess || result.Data == null)
                {
                    SetError($"Gartevia bağlantı hatası: {result.Message}");
                    return;
                }

                var pageItems = result.Data.Items;
                allItems.AddRange(pageItems);
                // Max protects against a reported total that is smaller than what has arrived; for
                // example, a TotalCount of 0 with 100 items gives 100, and the loop then stops
                // because the count is no longer below the total.
                totalOnService = Math.Max(result.Data.TotalCount, allItems.Count);

                StatusMessage = $"Gartevia'tan çekiliyor... {allItems.Count} / {totalOnService}";

                // Sonraki sayfa: sayfa doluysa ve KALAN kayıt varsa devam et
                bool pageWasFull = pageItems.Count > 0
                    && (result.Data.TotalPages == 0 || page + 1 < result.Data.TotalPages);
                // Fetching continues only if this page was non-empty, further pages remain (or
                // TotalPages is unknown as 0), fewer items than the total have arrived, and the
                // 3000 cap is not reached. For example, a total of 250 over 3 pages fetches pages
                // 0, 1 and 2 and then stops at 250, while a total of 5000 stops after 30 pages.
                bool morePagesAvailable = pageWasFull && allItems.Count < totalOnService && allItems.Count < 3000;

                if (!morePagesAvailable)
                    break;

                // Page indices start at 0.
                page++;
            }

            // Aynı UUID'lere sahip kayıtları tekilleştir (bilinçli: bazen Gartevia aynı UUID'yi tekrarlıyor)
            // Ama farklı UUID'ler (ör. aynı irsaliyenin LineResponse/Response yansıması) yeni tekil kabul edilir.
            var benzersiz = allItems
                .GroupBy(x => string.IsNullOrEmpty(x.Uuid) ? $"NO-UUID:{x.DespatchNumber}" : x.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // At this point benzersiz keeps the first summary per UUID, compared
            // case-insensitively. Summaries without a UUID are keyed by despatch number instead,
            // so two UUID-less summaries with the same number collapse into one.
            StatusMessage = "Lokal veritabanı ile karşılaştırılıyor...";

            // One context serves all the lookups below and is disposed when the method leaves the
            // try block.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // UUID bazlı ve numara bazlı eşleştir
            var localUuidMap = await context.Set<Domain.Entities.Sales.DeliveryNote>()
                .Where(d => d.EDispatchUUID != null)
                .Select(d => new { d.EDispatchUUID, d.Id, d.DeliveryNoteNumber })
                .AsNoTracking()
                .ToListAsync();

            // Local notes that share a UUID collapse to the first one; only the presence of the
            // key is used later. This query has no status filter, so cancelled notes still match
            // by UUID.
            var uuidDict = localUuidMap
                .Where(x => x.EDispatchUUID != null)
                .GroupBy(x => x.EDispatchUUID!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The number lookup leaves out cancelled delivery notes, so a cancelled note can match
            // only through its UUID.
            var localNumberMap = await context.Set<Domain.Entities.Sales.DeliveryNote>()
                .Where(d => d.Status != Domain.Enums.DeliveryNoteStatus.Cancelled)
                .Select(d => new { d.DeliveryNoteNumber, d.Id })
                .AsNoTracking()
                .ToListAsync();

            // The stored value is the note's Id, but only ContainsKey is used below.
            var localNumberDict = localNumberMap
                .Where(x => x.DeliveryNoteNumber != null)
                .GroupBy(x => x.DeliveryNoteNumber!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            // Lokal firma VKN (kendi-kesim → depo transferi tespiti karşı taraf VKN'si üzerinden)
            var firmaVknHam = await context.IntegratorSettings
                .Where(s => s.IsActive && s.IsDefault && s.Type == Domain.Entities.Integration.IntegratorType.Gartevia)
                .Select(s => s.CompanyVkn)
                .FirstOrDefaultAsync() ?? "";
            // Only digits are compared, so spaces or other characters in the stored or received
            // number do not break the match. With no active default Gartevia settings row this is
            // empty.
            var firmaVknDigits = new string(firmaVknHam.Where(char.IsDigit).ToArray());

            // Zaten içe alınmış (mevcut) depo transferlerinin UUID'leri — bunlar kendi-kesim olsa da normal Eşleşen
            var mevcutTransferUuidleri = new HashSet<string>(
                await context.Set<Domain.Entities.Warehouse.StockTransfer>().AsNoTracking()
                    .Where(t => t.EDispatchUUID != null)
                    .Select(t => t.EDispatchUUID!).ToListAsync(),
                StringComparer.OrdinalIgnoreCase);

            // Tüm mevcut transfer numaraları — self-transfer zaten içeri alınmış mı kontrolü
            var mevcutTransferNos = new HashSet<string>(
                (await context.Set<Domain.Entities.Warehouse.StockTransfer>().AsNoTracking()
                    .Select(t => t.TransferNumber).ToListAsync())
                    .Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.OrdinalIgnoreCase);

            // One row is built for each de-duplicated summary.
            var items = new List<OutboxDespatchSyncItem>();

            foreach (var summary in benzersiz)
            {
                // Missing text fields become empty strings and a missing date becomes
                // DateTime.MinValue, which puts undated rows last in the descending sort; Ettn
                // prefers EnvelopeIdentifier over EnvelopeId.
                var item = new OutboxDespatchSyncItem
                {
                    Summary = summary,
                    Uuid = summary.Uuid ?? "",
                    DespatchNumber = summary.DespatchNumber ?? "",
                    DespatchDate = summary.DespatchDate ?? DateTime.MinValue,
                    CustomerVkn = summary.TargetVknTckn ?? "",
                    CustomerName = summary.TargetTitle ?? "",
                    Status = summary.Status ?? "",
                    StatusText = summary.StatusDisplay,
                    CreatedDate = summary.CreatedDate,
                    ActualDespatchDate = summary.ActualDespatchDate,
                    Ettn = summary.EnvelopeIdentifier ?? summary.EnvelopeId ?? ""
                };

                // UUID veya numara ile karşılaştır
                if (!string.IsNullOrEmpty(summary.Uuid) && uuidDict.TryGetValue(summary.Uuid, out _))
                {
                    // A UUID match takes precedence over a number match.
                    item.ExistsInLocal = true;
                    item.MatchType = "UUID";
                }
                else if (!string.IsNullOrEmpty(summary.DespatchNumber) &&
                         localNumberDict.ContainsKey(summary.DespatchNumber))
                {
                    // Reached only when the UUID is empty or unknown locally, so a summary with an
                    // unmatched UUID but a number equal to a non-cancelled note still counts as
                    // existing.
                    item.ExistsInLocal = true;
                    item.MatchType = "Numara";
                }
                else
                {
                    // ExistsInLocal is not set here, so it keeps the item's initial value.
                    item.MatchType = "Yok";
                }

                // Kendi-kesim (self-transfer) tespiti — karşı taraf VKN'si firma VKN'si ile aynıysa
                // veya belge zaten depo transferi olarak kayıtlıysa bu belge "Giden irsaliye" değil "Depo Transferi"dir.
                var karsiVkn = new string((summary.TargetVknTckn ?? "").Where(char.IsDigit).ToArray());
                // The company number must have at least 10 digits, so an empty or short setting
                // never flags anything. For example, a company value of "123 456 7890" and a
                // counterparty value of "1234567890" both reduce to the same digits and match.
                var karsiVknFirma = firmaVknDigits.Length >= 10 && karsiVkn == firmaVknDigits;
                // An existing transfer is recognised by its UUID or by a transfer number equal to
                // the despatch number.
                var mevcutTransfer = (!string.IsNullOrEmpty(summary.Uuid) && mevcutTransferUuidleri.Contains(summary.Uuid))
                                  || (!string.IsNullOrEmpty(summary.DespatchNumber) && mevcutTransferNos.Contains(summary.DespatchNumber));
                // Self-despatch tespiti: karşı taraf VKN firma VKN'siyle eşleşiyor veya transfer zaten mevcut
                if (karsiVknFirma || mevcutTransfer)
                {
                    // The self-despatch label overrides the earlier MatchType. When no transfer
                    // exists, ExistsInLocal keeps the delivery-note result, so such a row can
                    // still count as matched while being labelled "KENDİ (transfer yok)".
                    item.IsSelfDespatch = true;
                    item.IsSelfDespatchMatched = mevcutTransfer;
                    if (mevcutTransfer)
                    {
                        item.ExistsInLocal = true;
                        item.MatchType = "Depo Transferi";
                    }
                    else
                    {
                        item.MatchType = "KENDİ (transfer yok)";
                    }
                }

                items.Add(item);
            }

            // Stored before filtering so that later filter changes and counter refreshes work on
            // the complete set.
            _hamKayitlar = items;

            var filtered = ApplyLocalFilters(items);

            SyncItems = new ObservableCollection<OutboxDespatchSyncItem>(
                filtered.OrderByDescending(i => i.DespatchDate));

            // The counters are taken from the full list, not from the filtered view.
            TotalCount = items.Count;
            MatchedCount = items.Count(i => i.ExistsInLocal);
            MissingCount = items.Count(i => !i.ExistsInLocal);
            // Reset because every row in the new list starts unselected.
            SelectedMissingCount = 0;

            // items.Count is measured after de-duplication, so the warning appears when the 3000
            // cap was hit and also when removed duplicates alone leave fewer rows than the service
            // total.
            StatusMessage = items.Count < totalOnService
                ? $"⚠ İlk {items.Count} irsaliye listelendi — aralıkta TOPLAM {totalOnService} var. Tarih aralığını daraltın."
                : $"{TotalCount} irsaliye bulundu — {MatchedCount} eşleşen, {MissingCount} eksik";
        }
        catch (Exception ex)
        {
            SetError($"Hata: {ex.Message}");
        }
        finally
        {
            IsFetching = false;
            IsLoading = false;
        }
    }

    private void FiltreleriUygula()
    {
        // Before the first fetch with results, filter or search changes do nothing.
        if (_hamKayitlar.Count == 0) return;

        var filtered = ApplyLocalFilters(_hamKayitlar);

        SyncItems = new ObservableCollection<OutboxDespatchSyncItem>(
            filtered.OrderByDescending(i => i.DespatchDate));
    }

    /// <summary>
    /// Applies the status filter first, then the search text, and returns a new list without
    /// touching the input.
    /// </summary>
    private List<OutboxDespatchSyncItem> ApplyLocalFilters(List<OutboxDespatchSyncItem> items)
    {
        IEnumerable<OutboxDespatchSyncItem> filtered = items;

        if (SelectedFilter == "Eşleşen")
            filtered = filtered.Where(i => i.ExistsInLocal);
        else if (SelectedFilter == "Eksik")
            filtered = filtered.Where(i => !i.ExistsInLocal);

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is normalised once, and each row matches if its number, customer
            // name or tax number contains it under the same Turkish-aware normalisation.
            var normalSearch = TurkishSearch.Normalize(SearchText);
            filtered = filtered.Where(i =>
                TurkishSearch.NormalizedContains(i.DespatchNumber, normalSearch) ||
                TurkishSearch.NormalizedContains(i.CustomerName, normalSearch) ||
                TurkishSearch.NormalizedContains(i.CustomerVkn, normalSearch));
        }

        return filtered.ToList();
    }

    /// <summary>
    /// Eksik irsaliyeleri seçer (hepsini checkbox işaretler).
    /// </summary>
    [RelayCommand]
    private void SelectAllMissing()
    {
        // Only visible rows whose CanBulkImport is true are selected; rows hidden by the current
        // filter are left unchanged.
        foreach (var item in SyncItems.Where(i => i.CanBulkImport))
        {
            item.IsSelected = true;
        }
        UpdateSelectedCount();
    }

    [RelayCommand]
    private void DeselectAll()
    {
        // Only visible rows are cleared, so rows hidden by the filter keep their IsSelected value.
        foreach (var item in SyncItems)
        {
            item.IsSelected = false;
        }
        UpdateSelectedCount();
    }

    private void UpdateSelectedCount()
    {
        // Already-local rows are excluded even when they are ticked.
        SelectedMissingCount = SyncItems.Count(i => i.IsSelected && !i.ExistsInLocal);
    }

    [RelayCommand]
    private void CopyEttn(string? ettn)
    {
        // Blank values are ignored.
        if (string.IsNullOrWhiteSpace(ettn)) return;
        try
        {
            // Any clipboard exception is swallowed and no message is shown.
            Clipboard.SetText(ettn);
            SuccessMessage = "ETTN panoya kopyalandı.";
        }
        catch { }
    }

    [RelayCommand]
    private async Task CreateMissingDespatchesAsync()
    {
        // Only ticked rows in the current filtered view that are not yet local are imported.
        var selectedItems = SyncItems.Where(i => i.IsSelected && !i.ExistsInLocal).ToList();
        if (selectedItems.Count == 0)
        {
            SetError("Lütfen içeri alınacak irsaliyeleri seçin!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;
            StatusMessage = $"{selectedItems.Count} irsaliye içeri alınıyor...";

            var userId = _authService?.CurrentUser?.Id ?? 0;

            int created = 0, draft = 0, skipped = 0, failed = 0, selfDespatch = 0;
            // Items are imported one after another; the inner catch makes one item's exception
            // count as a failure without stopping the rest.
            foreach (var item in selectedItems)
            {
                try
                {
                    // A row without a summary counts as failed and is not sent to the service.
                    if (item.Summary == null) { failed++; item.MatchType = "Özet yok"; continue; }

                    var result = await _outboxImportService.ImportOutboxDespatchAsync(
                        item.Summary, userId);

                    // The service's status text replaces the row's MatchType for every returned
                    // result, and the tick is cleared.
                    item.MatchType = result.StatusText;
                    item.IsSelected = false;

                    // Self-despatch is checked before Success, so it is counted as a transfer
                    // whatever the Success flag says, and the row becomes local only when a stock
                    // transfer id came back.
                    if (result.IsSelfDespatch)
                    {
                        // Self-despatch: DeliveryNote olarak içeri ALINMAZ, StockTransfer olarak eşleştirilir.
                        selfDespatch++;
                        item.IsSelfDespatch = true;
                        if (result.MatchedStockTransferId != null)
                        {
                            item.IsSelfDespatchMatched = true;
                            item.ExistsInLocal = true;
                        }
                        continue;
                    }

                    if (!result.Success)
                    {
                        failed++;
                        continue;
                    }

                    // A skipped result means the document is already present, so the row is marked
                    // local but not counted as created.
                    if (result.Skipped)
                    {
                        skipped++;
                        item.ExistsInLocal = true;  // Zaten var → işaretle
                        continue;
                    }

                    // Drafts count as existing as well and are tallied separately from created
                    // documents.
                    item.ExistsInLocal = true;  // Başarıyla içeri alındı (draft dahil!)
                    if (result.IsDraft)
                        draft++;
                    else
                        created++;
                }
                catch (Exception ex)
                {
                    failed++;
                    item.MatchType = $"Hata: {ex.Message}";
                }
            }

            // The counters are recomputed from the full list, but SyncItems is not rebuilt, so
            // under the "Eksik" filter imported rows stay visible until the filter or search
            // changes.
            MatchedCount = _hamKayitlar.Count(i => i.ExistsInLocal);
            MissingCount = _hamKayitlar.Count(i => !i.ExistsInLocal);
            UpdateSelectedCount();

            var msgParts = new List<string>();
            if (created > 0) msgParts.Add($"{created} oluşturuldu");
            if (draft > 0) msgParts.Add($"{draft} taslak (ürün eşleşmedi)");
            if (selfDespatch > 0) msgParts.Add($"{selfDespatch} depo transferi (satış aktarılmadı)");
            if (skipped > 0) msgParts.Add($"{skipped} atlandı");
            if (failed > 0) msgParts.Add($"{failed} başarısız");

            // For example, 3 created and 1 failed gives "3 oluşturuldu, 1 başarısız"; with no
            // counts at all the generic text is used.
            var picked = msgParts.Count > 0 ? string.Join(", ", msgParts) : "İşlem tamamlandı";
            StatusMessage = picked;
            SuccessMessage = picked;
        }
        catch (Exception ex)
        {
            SetError($"İçeri alma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task GidenPdfGoruntuleAsync(OutboxDespatchSyncItem? item)
    {
        if (item == null) return;
        if (_eDespatchService == null) { SetError("e-İrsaliye servisi kullanılamıyor."); return; }
        // Both previews need a UUID to ask the service for the document.
        if (string.IsNullOrWhiteSpace(item.Uuid)) { SetError("Bu kayıt e-İrsaliye değil (UUID yok) — PDF/HTML önizleme yok."); return; }

        try
        {
            IsLoading = true;
            ClearError();
            var result = await _eDespatchService.GetDespatchPdfAsync(item.Uuid!);
            if (result.IsSuccess && result.Data != null)
            {
                // Named from the customer and the despatch number in the temp folder, so reopening
                // the same document overwrites the earlier file.
                var tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    DosyaAdiTemizle(item.CustomerName) + "_" + DosyaAdiTemizle(item.DespatchNumber ?? "") + ".pdf");
                await System.IO.File.WriteAllBytesAsync(tempPath, result.Data);
                // Opened with the shell's default application for .pdf.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
            else SetError(result.Message ?? "PDF alınamadı!");
        }
        catch (Exception ex) { SetError($"PDF hatası: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    [RelayCommand]
    private async Task GidenHtmlGoruntuleAsync(OutboxDespatchSyncItem? item)
    {
        if (item == null) return;
        if (_eDespatchService == null) { SetError("e-İrsaliye servisi kullanılamıyor."); return; }
        if (string.IsNullOrWhiteSpace(item.Uuid)) { SetError("Bu kayıt e-İrsaliye değil (UUID yok) — PDF/HTML önizleme yok."); return; }

        try
        {
            IsLoading = true;
            ClearError();
            // The same flow as the PDF preview, but the service returns text that is written as a
            // .html file.
            var result = await _eDespatchService.GetDespatchViewAsync(item.Uuid!);
            if (result.IsSuccess && result.Data != null)
            {
                var tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    DosyaAdiTemizle(item.CustomerName) + "_" + DosyaAdiTemizle(item.DespatchNumber ?? "") + ".html");
                await System.IO.File.WriteAllTextAsync(tempPath, result.Data);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
            else SetError(result.Message ?? "HTML alınamadı!");
        }
        catch (Exception ex) { SetError($"HTML hatası: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' (for example "A/B" becomes
    /// "A_B"), and returns "irsaliye" for null or blank input.
    /// </summary>
    private static string DosyaAdiTemizle(string? ad)
    {
        var s = (ad ?? "").Trim();
        if (s.Length == 0) return "irsaliye";
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            s = s.Replace(c, '_');
        return s.Length > 0 ? s : "irsaliye";
    }

    // ====================================================
    //   DEPO TRANSFERİ İÇERİ AKTARIM (Tarihsel Transfer)
    // ====================================================

    [ObservableProperty]
    private bool _isTransferModalOpen;

    [ObservableProperty]
    private bool _isTransferProductSearchOpen;

    [ObservableProperty]
    private ObservableCollection<ProductMatchLineVM> _transferLines = [];

    [ObservableProperty]
    private ProductMatchLineVM? _selectedTransferLine;

    [ObservableProperty]
    private ObservableCollection<WarehouseSelectItem> _transferWarehouses = [];

    /// <summary>
    /// The four fields marked this way raise change notification for CanCreateTransfer, which the
    /// view can bind to.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateTransfer))]
    private int _selectedFromWarehouseId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateTransfer))]
    private int _selectedToWarehouseId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateTransfer))]
    private int _transferMatchedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateTransfer))]
    private int _transferUnmatchedCount;

    [ObservableProperty]
    private string? _transferDespatchNumber;

    [ObservableProperty]
    private string? _transferDespatchDate;

    [ObservableProperty]
    private string? _transferSenderAddress;

    [ObservableProperty]
    private string? _transferReceiverAddress;

    [ObservableProperty]
    private string? _transferStatusMessage;

    [ObservableProperty]
    private string? _transferStatusColor;

    [ObservableProperty]
    private bool _transferIsProcessing;

    [ObservableProperty]
    private string _transferProductSearchText = "";

    [ObservableProperty]
    private ObservableCollection<ProductSearchItem> _transferProductSearchResults = [];

    /// <summary>
    /// Requires two different chosen warehouses, at least one line, and every line matched; an id
    /// of 0 means no warehouse is chosen.
    /// </summary>
    public bool CanCreateTransfer =>
        SelectedFromWarehouseId > 0 && SelectedToWarehouseId > 0 &&
        SelectedFromWarehouseId != SelectedToWarehouseId &&
        TransferUnmatchedCount == 0 && TransferMatchedCount > 0;

    /// <summary>
    /// Kept between opening the modal and creating the transfer so that the row can be updated
    /// afterwards.
    /// </summary>
    private OutboxDespatchSyncItem? _transferTargetItem;
    /// <summary>
    /// The service's preview lines; they are passed back to the create call after being updated
    /// from TransferLines.
    /// </summary>
    private List<ProductMatchResult> _transferPreviewLines = [];

    [RelayCommand]
    private async Task OpenTransferImportAsync(OutboxDespatchSyncItem? item)
    {
        if (item?.Summary == null)
        {
            SetError("Belge özeti bulunamadı.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // The service decides whether the document already exists as a transfer and suggests
            // warehouses and product matches.
            var preview = await _outboxImportService.PreviewSelfTransferAsync(item.Summary);

            if (!preview.Success)
            {
                SetError(preview.Error ?? "Önizleme alınamadı.");
                return;
            }

            // When the transfer already exists, the row is marked as matched and the modal is not
            // opened.
            if (preview.AlreadyExists)
            {
                item.ExistsInLocal = true;
                item.IsSelfDespatchMatched = true;
                item.MatchType = "Depo Transferi";
                RefreshMatchCounts();
                SuccessMessage = $"Bu belge zaten depo transferi olarak kayıtlı (No: {preview.ExistingTransferNumber}).";
                StatusMessage = SuccessMessage;
                return;
            }

            // Hedef belge ve önizleme kalemlerini sakla
            _transferTargetItem = item;
            _transferPreviewLines = preview.MatchedLines;

            // Header bilgileri
            TransferDespatchNumber = preview.DespatchNumber;
            // Only the date is shown, in day.month.year form.
            TransferDespatchDate = preview.DespatchDate.ToString("dd.MM.yyyy");
            TransferSenderAddress = preview.SenderAddressText;
            TransferReceiverAddress = preview.ReceiverAddressText;
            TransferStatusMessage = null;
            TransferStatusColor = null;

            // Depo listesini yükle
            await using (var context = await _contextFactory.CreateDbContextAsync())
            {
                // Only active, non-deleted warehouses are offered, ordered by name.
                var warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
                    .Where(w => w.IsActive && !w.IsDeleted)
                    .OrderBy(w => w.WarehouseName)
                    .Select(w => new WarehouseSelectItem { Id = w.Id, Name = w.WarehouseName })
                    .AsNoTracking()
                    .ToListAsync();
                TransferWarehouses = new ObservableCollection<WarehouseSelectItem>(warehouses);
            }

            // Öneri sonuçları
            SelectedFromWarehouseId = preview.SuggestedFromWarehouseId ?? 0;
            SelectedToWarehouseId = preview.SuggestedToWarehouseId ?? 0;

            // Kalemleri yeni instance'larla oluştur (referans kopyalama yapma)
            TransferLines.Clear();
            foreach (var mr in preview.MatchedLines)
            {
                // A new line view model is built for each preview line. Lines without a product
                // start unmatched, and a missing unit becomes BaseUnitId 0.
                TransferLines.Add(new ProductMatchLineVM
                {
                    LineNumber = mr.LineNumber,
                    SupplierProductCode = mr.SourceLine.SellerProductCode ?? "",
                    ProductName = mr.SourceLine.ProductName,
                    LineNote = mr.SourceLine.LineNote,
                    Quantity = mr.SourceLine.Quantity,
                    UnitCode = mr.SourceLine.UnitCode,
                    MatchedProductId = mr.MatchedProductId,
                    MatchedProductCode = mr.MatchedProductCode,
                    MatchedProductName = mr.MatchedProductName,
                    BaseUnitId = mr.MatchedUnitId ?? 0,
                    MatchType = mr.MatchedProductId.HasValue ? "Otomatik" : "Eşleşmedi",
                    IsMatched = mr.MatchedProductId.HasValue
                });
            }

            // Must run after the lines are filled, since CanCreateTransfer depends on these
            // counts.
            UpdateTransferMatchCounts();

            // The modal opens only after the header, warehouses and lines have been loaded.
            IsTransferModalOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"Tarihsel transfer önizleme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelTransferImport()
    {
        // Closing leaves _transferTargetItem and the lines in place; the next open overwrites
        // them.
        IsTransferModalOpen = false;
        IsTransferProductSearchOpen = false;
    }

    [RelayCommand]
    private void OpenTransferProductSearch(ProductMatchLineVM? line)
    {
        if (line == null) return;
        SelectedTransferLine = line;
        TransferProductSearchText = "";
        // Each search starts empty for the chosen line.
        TransferProductSearchResults.Clear();
        IsTransferProductSearchOpen = true;
    }

    [RelayCommand]
    private async Task SearchTransferProductsAsync()
    {
        // Blank search text triggers no query.
        if (string.IsNullOrWhiteSpace(TransferProductSearchText))
            return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Returns at most 10 results, with the line's supplier code and name passed along with
            // the typed text.
            var results = await CYRIVIA.Desktop.Helpers.ProductMatchSearch.AraAsync(
                context, TransferProductSearchText,
                SelectedTransferLine?.SupplierProductCode,
                SelectedTransferLine?.ProductName, 10);

            TransferProductSearchResults = new ObservableCollection<ProductSearchItem>(results);
        }
        catch (Exception ex)
        {
            SetError($"Ürün araması başarısız: {ex.GetBaseException().Message}");
        }
    }

    [RelayCommand]
    private void AssignTransferProduct(ProductSearchItem? product)
    {
        if (product == null || SelectedTransferLine == null) return;

        // Overwrites any earlier match on the selected line and marks it as a manual match.
        SelectedTransferLine.MatchedProductId = product.Id;
        SelectedTransferLine.MatchedProductCode = product.ProductCode;
        SelectedTransferLine.MatchedProductName = product.ProductName;
        SelectedTransferLine.BaseUnitId = product.BaseUnitId;
        SelectedTransferLine.MatchType = "Manuel";
        SelectedTransferLine.IsMatched = true;

        UpdateTransferMatchCounts();
        IsTransferProductSearchOpen = false;
    }

    [RelayCommand]
    private async Task CreateHistoricalTransferAsync()
    {
        // Nothing happens unless a preview was opened for a row that has a summary.
        if (_transferTargetItem?.Summary == null) return;

        // These checks repeat the CanCreateTransfer rules and show the reason inside the modal
        // instead of failing silently.
        if (SelectedFromWarehouseId <= 0 || SelectedToWarehouseId <= 0)
        {
            TransferStatusMessage = "Kaynak ve hedef depo seçin.";
            TransferStatusColor = "#E53935";
            return;
        }

        if (SelectedFromWarehouseId == SelectedToWarehouseId)
        {
            TransferStatusMessage = "Kaynak ve hedef depo aynı olamaz.";
            TransferStatusColor = "#E53935";
            return;
        }

        if (TransferLines.Any(l => !l.IsMatched))
        {
            TransferStatusMessage = "Tüm kalemleri bir ürünle eşleştirin.";
            TransferStatusColor = "#E53935";
            return;
        }

        // TransferLines'taki HER kalemin son hâlini preview düz koleksiyonuna zorla senkronla.
        // Bu, ürün eşleştirme/arama işlemlerindeki değişikliklerin Create'e ulaşmasını garantiler.
        var vmMap = TransferLines.ToDictionary(l => l.LineNumber);
        // Lines are paired by LineNumber, and a preview line without a matching view model is left
        // unchanged.
        foreach (var preview in _transferPreviewLines)
        {
            if (vmMap.TryGetValue(preview.LineNumber, out var vm))
            {
                preview.MatchedProductId = vm.MatchedProductId;
                // The unit is copied only when positive, so a line whose BaseUnitId is 0 keeps the
                // unit from the preview.
                if (vm.BaseUnitId > 0)
                    preview.MatchedUnitId = vm.BaseUnitId;
            }
        }

        try
        {
            TransferIsProcessing = true;
            var userId = _authService?.CurrentUser?.Id ?? 0;

            var result = await _outboxImportService.ImportHistoricalSelfTransferAsync(
                _transferTargetItem.Summary,
                SelectedFromWarehouseId,
                SelectedToWarehouseId,
                _transferPreviewLines,
                userId);

            // Success requires both the Success flag and an empty Error.
            if (result.Success && string.IsNullOrEmpty(result.Error))
            {
                _transferTargetItem.ExistsInLocal = true;
                _transferTargetItem.IsSelfDespatch = true;
                _transferTargetItem.IsSelfDespatchMatched = true;
                _transferTargetItem.MatchType = "Depo Transferi";
                RefreshMatchCounts();
                IsTransferModalOpen = false;
                IsTransferProductSearchOpen = false;
                // The service's Info text is preferred; otherwise the new transfer number is
                // reported.
                SuccessMessage = result.Info ?? $"Tarihsel depo transferi oluşturuldu (No: {result.MatchedStockTransferNumber}).";
                StatusMessage = SuccessMessage;
            }
            else
            {
                // Failures are shown inside the modal, which stays open so the user can correct
                // the input and retry.
                TransferStatusMessage = result.Error ?? "Transfer oluşturulamadı.";
                TransferStatusColor = "#E53935";
            }
        }
        catch (Exception ex)
        {
            TransferStatusMessage = $"Hata: {ex.Message}";
            TransferStatusColor = "#E53935";
        }
        finally
        {
            TransferIsProcessing = false;
        }
    }

    private void UpdateTransferMatchCounts()
    {
        // Setting these refreshes CanCreateTransfer through the NotifyPropertyChangedFor
        // attributes.
        TransferMatchedCount = TransferLines.Count(l => l.IsMatched);
        TransferUnmatchedCount = TransferLines.Count(l => !l.IsMatched);
    }

    /// <summary>
    /// Listedeki eşleşen/eksik sayaçlarını ve seçili eksik sayısını yeniden hesaplar.
    /// </summary>
    private void RefreshMatchCounts()
    {
        // Counted over the full list so that rows hidden by the filter still count.
        MatchedCount = _hamKayitlar.Count(i => i.ExistsInLocal);
        MissingCount = _hamKayitlar.Count(i => !i.ExistsInLocal);
        UpdateSelectedCount();
    }
}
