/*
 * Drives the incoming e-invoice page, from fetching the inbox list to importing one invoice into
 * the books. LoadDataAsync pulls summaries page by page into `_tumu`, flags those already imported
 * and hands the list to RefreshDisplayed, which fills the filtered `Invoices` and the header
 * counts. Invoice types are resolved one at a time for the selection or in bulk with at most four
 * calls in flight, and every result is cached by UUID. ImportInvoiceAsync loads the full detail,
 * matches the counterparty by tax number, rematches products and builds the voucher preview,
 * keeping the detail and match results in fields. ConfirmInvoiceImportAsync reads those fields, so
 * it acts only after a modal has been opened.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Infrastructure.Services.Warehouse;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RelayCommand      = CommunityToolkit.Mvvm.Input.RelayCommand;
using AsyncRelayCommand = CommunityToolkit.Mvvm.Input.AsyncRelayCommand;
using System.Collections.ObjectModel;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// e-Fatura gelen kutusu. Gartevia'tan çekilen faturalar burada listelenir.
/// </summary>
public partial class InboxEInvoicesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEInvoiceService _eInvoiceService;
    private readonly IEDocumentImportService _importService;
    private readonly IReturnReceiptService _returnReceiptService;

    /// <summary>
    /// The invoice the import modal and type resolution work on; a type result that arrives late is
    /// applied only if this still refers to the same summary object.
    /// </summary>
    [ObservableProperty] private EInvoiceSummary? _selectedInvoice;

    /// <summary>
    /// Resolved type label and return flag of the selected invoice, filled in once type resolution
    /// for it completes.
    /// </summary>
    [ObservableProperty] private string? _selectedResolvedTypeLabel;
    [ObservableProperty] private bool _selectedIsReturn;

    /// <summary>
    /// True while the selected invoice's real type is being resolved, so the type label and return
    /// flag are still pending.
    /// </summary>
    [ObservableProperty] private bool _selectedTypeResolving;

    /// <summary>
    /// Set by DetectReturnsAsync and cleared only by the scan that still owns `_autoDetectCts`, so
    /// a cancelled older scan cannot switch the flag off while a newer one runs.
    /// </summary>
    [ObservableProperty] private bool _isDetectingReturns;

    /// <summary>Toplam tarama ilerlemesi (<see cref="DetectTotal"/>).</summary>
    [ObservableProperty] private int _detectProgress;
    /// <summary>
    /// Upper bound for DetectProgress; the pair reads as "DetectProgress of DetectTotal" while
    /// returns are being scanned.
    /// </summary>
    [ObservableProperty] private int _detectTotal;

    /// <summary>Gartevia'tan çekilen fatura aralığının görülebilir özeti.</summary>
    [ObservableProperty] private string? _fetchedRangeText;

    [ObservableProperty] private string? _searchText;

    // Özet alanları (üst bilgi)
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// All of these figures are recomputed in RefreshDisplayed from the filtered list, so they
    /// follow the active filters rather than the whole fetched set.
    /// </summary>
    [ObservableProperty] private int _waitingCount;
    [ObservableProperty] private int _acceptedCount;
    [ObservableProperty] private int _rejectedCount;
    [ObservableProperty] private decimal _totalAmount;
    [ObservableProperty] private int _importedCount;
    [ObservableProperty] private int _pendingImportCount;

    // Bağlantı
    [ObservableProperty] private bool _isConnected;
    /// <summary>
    /// LoadDataAsync overwrites this with "Bağlı" after a full successful fetch, or with an error
    /// text when any page fails.
    /// </summary>
    [ObservableProperty] private string _connectionStatus = "Bağlantı bekleniyor";
    [ObservableProperty] private IntegratorSettings? _activeIntegrator;
    /// <summary>
    /// Set after a successful import or undo; nothing in this class clears it.
    /// </summary>
    [ObservableProperty] private string? _successMessage;

    /// <summary>
    /// Used to create services for modal work instead of injecting all of them up front.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // İlk yüklemede çekilecek toplam fatura üst sınırı.
    private const int MaxFetch = 3000;
    /// <summary>
    /// Page size for each request while fetching; with MaxFetch at 3000 the first load makes at
    /// most 30 pages of 100.
    /// </summary>
    private const int FetchPageSize = 100;

    /// <summary>
    /// Fetch generation counter: a fetch that finishes after a newer one has started can compare
    /// its captured value against this and drop its results.
    /// </summary>
    private int _fetchNesli;
    /// <summary>
    /// Set while several filter properties are changed together, so the per-property change
    /// handlers can skip refreshing until the batch is done.
    /// </summary>
    private bool _topluFiltreGuncelleme;

    /// <summary>
    /// CancelImport closes this together with the product search, account search and template
    /// dialogs.
    /// </summary>
    [ObservableProperty] private bool _isImportModalOpen;
    [ObservableProperty] private bool _isProductSearchOpen;
    [ObservableProperty] private bool _isAccountSearchOpen;
    /// <summary>
    /// SearchAccountsAsync compares the trimmed text again after its query, so results for outdated
    /// text are dropped.
    /// </summary>
    [ObservableProperty] private string? _accountSearchText;

    /// <summary>
    /// True when the invoice detail maps to the internal code "IADE". It makes the counterparty
    /// lookup prefer customers, enables return-receipt matching and sends confirmation to the
    /// sales-return import.
    /// </summary>
    [ObservableProperty] private bool _isReturnImportPreview;

    /// <summary>
    /// Shows the manually chosen receipt's text when one is picked, otherwise the number of
    /// candidates, e.g. "3 aday iade mal kabulü".
    /// </summary>
    [ObservableProperty] private string? _returnReceiptSummary;

    [ObservableProperty] private string? _returnReceiptInfo;
    /// <summary>
    /// True when no customer is matched or when the customer has no candidate return receipts.
    /// </summary>
    [ObservableProperty] private bool _hasReturnReceiptWarning;

    [ObservableProperty] private ReturnReceiptCandidate? _selectedReturnReceiptCandidate;

    /// <summary>
    /// Order reference read from the open invoice, kept for matching it against return receipts.
    /// </summary>
    private string? _currentOrderReference;

    /// <summary>
    /// Generation counter for return-receipt matching, so a lookup started for an earlier invoice
    /// can discard its result once a newer one has begun.
    /// </summary>
    private int _returnMatchGeneration;

    /// <summary>
    /// Marks that the chosen branch should be remembered for this supplier once the import is
    /// confirmed.
    /// </summary>
    private bool _branchLearnPending;

    // Otomatik tür çözümü sırasında aynı anda devam eden istek sayısı
    private const int BulkConcurrency = 4;

    /// <summary>
    /// Plain int field behind DetectProgress so worker tasks can count with Interlocked and push
    /// the value to the UI property separately.
    /// </summary>
    private int _detectProgressBacking;

    // Arka plan otomatik-tespit döngüsünün iptal sinyali
    private CancellationTokenSource? _autoDetectCts;

    /// <summary>
    /// Type code, profile and full detail of the invoice open in the import modal, kept so later
    /// steps don't fetch it again.
    /// </summary>
    private string? _currentInvoiceTypeCode;
    private string? _currentProfileId;
    private InvoiceDto? _currentInvoiceDetail;

    /// <summary>
    /// When set, the account picked in the account search goes to the debit side instead of the
    /// default side.
    /// </summary>
    private bool _accountSearchDebitOverride;

    public override string RequiredPermissionCode => "INT.EINVOICE.VIEW";

    /// <summary>
    /// Full fetched list, newest invoice first. `Invoices` is always a filtered copy of it, and
    /// type and import flags are written onto these same objects.
    /// </summary>
    private List<EInvoiceSummary> _tumu = new();
    /// <summary>
    /// ImportInvoiceAsync refuses to open an invoice whose UUID is in this set.
    /// </summary>
    private HashSet<string> _importedUuids = new();
    /// <summary>
    /// Maps an invoice UUID to the id and number of the document it was imported as.
    /// ApplyImportState reads it to set the import flags.
    /// </summary>
    private Dictionary<string, (int Id, string Number)> _importedInfo = new();
    /// <summary>
    /// Cache of resolved types per UUID. It outlives reloads, so ApplyImportState can put known
    /// types back on freshly fetched summaries.
    /// </summary>
    private readonly Dictionary<string, (string Code, bool IsReturn)> _resolvedTypeByUuid = new();
    /// <summary>
    /// Result objects are changed in place by MatchesFromScreen and then passed to the preview and
    /// import services.
    /// </summary>
    private List<ProductMatchResult> _currentMatchResults = new();
    /// <summary>
    /// Line numbers whose quantity and price were already scaled to the base unit.
    /// RematchProductsForSupplierAsync empties it because it creates new, unscaled results.
    /// </summary>
    private readonly HashSet<int> _convertedLines = new();
    /// <summary>
    /// Reset each time the modal opens, and passed as a list to the sales-return import.
    /// </summary>
    private int[] _manualReturnReceiptIds = [];
    /// <summary>Satır numarasına göre hesap arama ile seçilen borç hesabı.</summary>
    private readonly Dictionary<int, string> _debitOverrides = new();

    [ObservableProperty] private ObservableCollection<EInvoiceSummary> _invoices = new();
    /// <summary>
    /// Default range covers the last 30 days up to today. LoadDataAsync extends the end date to the
    /// end of that day.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    /// <summary>
    /// For these three filters the value "all" turns the filter off in RefreshDisplayed.
    /// </summary>
    [ObservableProperty] private string _selectedStatus = "all";
    [ObservableProperty] private string _selectedInvoiceType = "all";
    [ObservableProperty] private string _selectedImportState = "all";
    [ObservableProperty] private ObservableCollection<ProductMatchLineVM> _importLines = new();
    [ObservableProperty] private ObservableCollection<AccountSearchItem> _accountSearchResults = new();
    [ObservableProperty] private ObservableCollection<ReturnReceiptCandidate> _returnReceiptCandidates = new();

    /// <summary>
    /// The search panel appears while the user is editing the counterparty, or whenever no record
    /// matched by tax number.
    /// </summary>
    public bool ShowSupplierSearchPanel => IsEditingSupplier || !ImportSupplierMatchedByVkn;
    public bool HasImportSupplierBranch => ImportSupplierBranchId.HasValue;

    public InboxEInvoicesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IEInvoiceService eInvoiceService,
        IEDocumentImportService importService,
        IReturnReceiptService returnReceiptService,
        IServiceProvider serviceProvider)
        : base("Gelen E-Faturalar", "Gartevia gelen e-fatura kutusu ve içeri aktarım", "InboxArrowDown")
    {
        _contextFactory = contextFactory;
        _eInvoiceService = eInvoiceService;
        _importService = importService;
        _returnReceiptService = returnReceiptService;
        _serviceProvider = serviceProvider;
        // Starts with the supplier account label, matching PostingAccount, which falls back to 320
        // when no target is set.
        _importCariAccountLabel = "320 Satıcılar";
    }

    // ==================== LİSTE ====================

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // Captures this call's generation; a later call bumps the counter, and this one then
        // discards its list after fetching.
        var nesil = ++_fetchNesli;
        try
        {
            IsLoading = true;
            ClearError();
            var liste = new List<EInvoiceSummary>();
            // The cap is checked before each page, so with pages of 100 the loop stops once 3000
            // summaries are gathered.
            for (var sayfa = 0; liste.Count < MaxFetch; sayfa++)
            {
                // The end bound is the last tick of EndDate's day. For example, an end date of
                // 15.03 queries up to 15.03 23:59:59.9999999, so that day is included.
                var r = await _eInvoiceService.GetInboxInvoicesPagedAsync(StartDate.Date, EndDate.Date.AddDays(1).AddTicks(-1), sayfa, FetchPageSize);
                // A failure on any page abandons the pages already gathered; `_tumu` and the shown
                // list keep their previous contents.
                if (!r.IsSuccess || r.Data == null)
                {
                    IsConnected = false;
                    ConnectionStatus = "Bağlantı hatası";
                    SetError($"Gartevia bağlantı hatası: {r.Message}");
                    return;
                }
                liste.AddRange(r.Data.Items);
                // Stops on a short page, or once the count reaches the total the service reports;
                // e.g. a total of 250 ends after the third page of 50.
                if (r.Data.Items.Count < FetchPageSize || liste.Count >= r.Data.TotalCount) break;
            }
            // A newer fetch has started meanwhile: its result wins.
            if (nesil != _fetchNesli) return;
            IsConnected = true;
            ConnectionStatus = "Bağlı";
            // Partner matching and linked UUIDs are loaded before ApplyImportState runs, so the
            // import flags reflect the current data.
            await MatchPartnersAsync(liste);
            await LoadLinkedUuidsAsync();
            foreach (var i in liste) ApplyImportState(i);
            // Sorted newest first; invoices without a date sort to the end.
            _tumu = liste.OrderByDescending(i => i.InvoiceDate).ToList();
            FetchedRangeText = $"{StartDate:dd.MM.yyyy} – {EndDate:dd.MM.yyyy} · {liste.Count} fatura";
            RefreshDisplayed();
        }
        catch (Exception ex)
        {
            SetError($"Gelen faturalar alınamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyImportState(EInvoiceSummary i)
    {
        (int Id, string Number)? info = i.Uuid != null && _importedInfo.TryGetValue(i.Uuid, out var v) ? v : null;
        i.IsImported = info.HasValue;
        i.PurchaseInvoiceId = info?.Id;
        i.PurchaseInvoiceNumber = info?.Number;
        // Restores a previously resolved type, so the type filters still work after a reload
        // without new detail calls.
        if (i.Uuid != null && _resolvedTypeByUuid.TryGetValue(i.Uuid, out var t)) { i.ResolvedTypeCode = t.Code; i.IsReturn = t.IsReturn; }
    }

    /// <summary>Arama, durum, tür ve aktarım filtrelerini uygular; özet sayıları yeniler.</summary>
    private void RefreshDisplayed()
    {
        var q = _tumu.AsEnumerable();
        // Invoice number and title match case-insensitively; the tax id is matched as a plain
        // substring.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(i => (i.InvoiceNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetTitle?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetVknTckn?.Contains(SearchText) ?? false));
        if (SelectedStatus != "all")
            q = q.Where(i => string.Equals(i.Status, SelectedStatus, StringComparison.OrdinalIgnoreCase));
        // "return" and "nonreturn" only count resolved types. Any other value is compared with the
        // resolved code, falling back to the raw InvoiceType when unresolved.
        q = SelectedInvoiceType switch
        {
            "return" => q.Where(i => i.IsReturn),
            "nonreturn" => q.Where(i => i.IsResolvedNonReturn),
            "earchive" => q.Where(i => i.IsEArchive),
            "all" => q,
            _ => q.Where(i => string.Equals(i.ResolvedTypeCode ?? i.InvoiceType, SelectedInvoiceType, StringComparison.OrdinalIgnoreCase))
        };
        q = SelectedImportState switch
        {
            "imported" => q.Where(i => i.IsImported),
            "pending" => q.Where(i => !i.IsImported),
            _ => q
        };
        Invoices = new(q);
        TotalCount = Invoices.Count;
        // Each invoice contributes its payable amount, else its total, else zero.
        TotalAmount = Invoices.Sum(i => i.PayableAmount ?? i.TotalAmount ?? 0m);
        ImportedCount = Invoices.Count(i => i.IsImported);
        PendingImportCount = TotalCount - ImportedCount;
        // Status counts accept either the English or the Turkish fragment, so "WAITING" and
        // "BEKLEMEDE" both count as waiting.
        WaitingCount = Invoices.Count(i => StatusIs(i, "WAIT", "BEKLE"));
        AcceptedCount = Invoices.Count(i => StatusIs(i, "ACCEPT", "KABUL"));
        RejectedCount = Invoices.Count(i => StatusIs(i, "REJECT", "RED"));
    }

    private static bool StatusIs(EInvoiceSummary i, string en, string tr) =>
        (i.Status?.Contains(en, StringComparison.OrdinalIgnoreCase) ?? false) || (i.Status?.Contains(tr, StringComparison.OrdinalIgnoreCase) ?? false);

    [RelayCommand]
    private void ClearFilters()
    {
        // The flag tells the per-property change handlers to skip refreshing during the four
        // assignments. `finally` clears it even if a handler throws, and one refresh follows.
        _topluFiltreGuncelleme = true;
        try { SearchText = null; SelectedStatus = "all"; SelectedInvoiceType = "all"; SelectedImportState = "all"; }
        finally { _topluFiltreGuncelleme = false; }
        RefreshDisplayed();
    }

    // ==================== TÜR ÇÖZÜMÜ ====================

    private async Task<(string Code, bool IsReturn)?> ResolveTypeAsync(string uuid)
    {
        // A cache hit returns without any service call.
        if (_resolvedTypeByUuid.TryGetValue(uuid, out var c)) return c;
        var r = await _eInvoiceService.GetInboxInvoiceDetailAsync(uuid);
        // Failed lookups return null and are not cached, so the next call tries again.
        if (!r.IsSuccess || r.Data == null) return null;
        var code = InvoiceTypeMapper.ToInternalCode(r.Data.InvoiceTypeCode);
        // The return flag is true only for the internal code "IADE".
        var res = (code, code == "IADE");
        _resolvedTypeByUuid[uuid] = res;
        return res;
    }

    private async Task ResolveSelectedTypeAsync(EInvoiceSummary invoice, string uuid)
    {
        // Tells the view the type label and return flag are pending until this resolution ends.
        SelectedTypeResolving = true;
        try
        {
            var t = await ResolveTypeAsync(uuid);
            // The result is applied only if the user has not moved to another invoice meanwhile;
            // the cache is filled either way.
            if (t.HasValue && ReferenceEquals(SelectedInvoice, invoice)) ApplyResolvedType(invoice, t.Value);
        }
        catch (Exception ex) { SetError("Fatura türü çözülemedi: " + ex.Message); }
        finally { if (ReferenceEquals(SelectedInvoice, invoice)) SelectedTypeResolving = false; }
    }

    private void ApplyResolvedType(EInvoiceSummary invoice, (string Code, bool IsReturn) t)
    {
        // Writes onto the summary item, so list filters see the type, and onto the selection
        // properties shown in the detail pane.
        invoice.ResolvedTypeCode = t.Code;
        invoice.IsReturn = t.IsReturn;
        SelectedResolvedTypeLabel = InvoiceTypeMapper.TurkishName(t.Code);
        SelectedIsReturn = t.IsReturn;
        SelectedTypeResolving = false;
    }

    /// <summary>Listede türü çözülmemiş faturaların türünü (iade mi) arka planda tarar.</summary>
    [RelayCommand]
    private async Task DetectReturnsAsync()
    {
        // Starting a scan cancels any scan still running.
        _autoDetectCts?.Cancel();
        // The source is stored in the field and captured locally, so each run's finally can tell
        // whether it is still the latest.
        var cts = _autoDetectCts = new CancellationTokenSource();
        // Only summaries with a UUID and no resolved type are scanned.
        var bekleyen = _tumu.Where(i => !string.IsNullOrEmpty(i.Uuid) && !i.IsTypeResolved).ToList();
        // The backing counter and the UI property are both reset, because worker tasks count on
        // the backing field.
        _detectProgressBacking = 0;
        DetectProgress = 0;
        DetectTotal = bekleyen.Count;
        IsDetectingReturns = true;
        // All tasks are created at once; this semaphore lets at most four into ResolveTypeAsync at
        // a time.
        using var kapi = new SemaphoreSlim(BulkConcurrency);
        try
        {
            await Task.WhenAll(bekleyen.Select(async i =>
            {
                // Waiting happens before `try`, so a wait cancelled by a newer scan neither
                // releases the semaphore nor counts as progress.
                await kapi.WaitAsync(cts.Token);
                // While the scan is not cancelled, a failure for one invoice is swallowed and the
                // others go on. After cancellation, errors propagate and end up in the
                // OperationCanceledException catch only if they are that type.
                try
                {
                    var t = await ResolveTypeAsync(i.Uuid!);
                    if (t.HasValue) { i.ResolvedTypeCode = t.Value.Code; i.IsReturn = t.Value.IsReturn; }
                }
                catch (Exception) when (!cts.IsCancellationRequested) { }
                finally
                {
                    kapi.Release();
                    // Interlocked gives each finishing task its own count, e.g. with 10 pending
                    // the property reaches 10 when all are done.
                    DetectProgress = Interlocked.Increment(ref _detectProgressBacking);
                }
            }));
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the latest scan clears the busy flag; the list is refreshed in every case so
            // newly resolved types appear.
            if (ReferenceEquals(_autoDetectCts, cts)) IsDetectingReturns = false;
            RefreshDisplayed();
        }
    }

    [RelayCommand]
    private async Task OpenPdfAsync(EInvoiceSummary? invoice)
    {
        // With no argument the command works on the selected invoice.
        invoice ??= SelectedInvoice;
        if (string.IsNullOrEmpty(invoice?.Uuid)) return;
        var r = await _eInvoiceService.GetInvoicePdfAsync(invoice.Uuid, isInbox: true);
        if (!r.IsSuccess || r.Data == null) { SetError($"PDF alınamadı: {r.Message}"); return; }
        // The file name is derived from the UUID, so opening the same invoice again overwrites the
        // earlier temp file.
        var yol = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"EFatura_{invoice.Uuid}.pdf");
        await System.IO.File.WriteAllBytesAsync(yol, r.Data);
        // Shell execution opens the PDF with whatever application the system associates with it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = yol, UseShellExecute = true });
    }

    // ==================== İÇERİ AKTARMA ====================

    [RelayCommand]
    private async Task ImportInvoiceAsync(EInvoiceSummary? invoice)
    {
        invoice ??= SelectedInvoice;
        if (string.IsNullOrEmpty(invoice?.Uuid)) { SetError("Lütfen bir fatura seçiniz!"); return; }
        // Already imported invoices are refused before any detail call.
        if (_importedUuids.Contains(invoice.Uuid)) { SetError("Bu fatura daha önce sisteme aktarılmış!"); return; }
        SelectedInvoice = invoice;
        try
        {
            IsLoading = true;
            ClearError();
            var r = await _eInvoiceService.GetInboxInvoiceDetailAsync(invoice.Uuid);
            if (!r.IsSuccess || r.Data == null) { SetError($"Fatura detayı alınamadı: {r.Message}"); return; }
            // The detail is kept for rematching, the preview and the final import, so those steps
            // do not fetch it again.
            var d = _currentInvoiceDetail = r.Data;
            _currentInvoiceTypeCode = InvoiceTypeMapper.ToInternalCode(d.InvoiceTypeCode);
            _currentProfileId = d.ProfileId;
            _currentOrderReference = d.OrderReference?.Id;
            // Per-invoice choices from a previously opened invoice are dropped here.
            _debitOverrides.Clear();
            _manualReturnReceiptIds = [];
            IsReturnImportPreview = _currentInvoiceTypeCode == "IADE";
            ImportInvoiceNumber = invoice.InvoiceNumber;
            ImportInvoiceDate = invoice.InvoiceDate?.ToString("dd.MM.yyyy");
            // Shows the payable amount, else the total, with two decimals and the currency code.
            ImportTotalAmount = $"{invoice.PayableAmount ?? invoice.TotalAmount:N2} {invoice.CurrencyCode}";
            ImportInvoiceTypeLabel = InvoiceTypeMapper.TurkishName(_currentInvoiceTypeCode);
            ImportScenarioLabel = invoice.TypeSubDisplay;
            ImportTypeNeedsAttention = IsReturnImportPreview;
            ImportTypeAttentionNote = IsReturnImportPreview ? "İade faturası: satıcı yerine müşteri (120) carisi aranır." : null;
            ImportSupplierName = invoice.TargetTitle;
            ImportSupplierVkn = invoice.TargetVknTckn;
            // Blank notes are skipped; a null notes list yields an empty string.
            ImportDocumentNotes = string.Join(Environment.NewLine, d.Notes?.Where(n => !string.IsNullOrWhiteSpace(n)) ?? []);
            // Returns come from customers, so the customer type is preferred there; otherwise
            // suppliers are.
            await ResolveImportSupplierAsync(IsReturnImportPreview ? BusinessPartnerType.Customer : BusinessPartnerType.Supplier);
            // Products are rematched after the counterparty is set, because matching takes the
            // partner id into account.
            await RematchProductsForSupplierAsync();
            // Name-based suggestions are only built when the tax number found no record.
            if (!ImportSupplierMatchedByVkn)
                await BuildImportSupplierSuggestionsAsync(invoice.TargetTitle, IsReturnImportPreview ? BusinessPartnerType.Customer : BusinessPartnerType.Supplier);
            if (IsReturnImportPreview) await RefreshReturnReceiptMatchAsync();
            // The preview is built last because it depends on the lines, the counterparty and the
            // posting account.
            await RebuildAccountingPreviewAsync();
            ImportStatusMessage = ImportSupplierId is > 0 ? $"Cari eşleşti: {ImportSupplierName}" : "Cari VKN ile eşleştirilemedi!";
            ImportStatusColor = ImportSupplierId is > 0 ? "#43A047" : "#E53935";
            IsImportModalOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"İçeri aktarma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Faturadaki VKN ile cariyi bulur; öncelikli tür (satıcı / iade için müşteri) önce gelir.</summary>
    private async Task ResolveImportSupplierAsync(BusinessPartnerType priorityType)
    {
        // Clears all counterparty state from any previous invoice. The name is left alone, so it
        // keeps the invoice title when nothing matches.
        ImportSupplierId = null; ImportSupplierCode = null; ImportSupplierPartnerType = null;
        ImportSupplierMatchedByVkn = false; HasCounterpartCari = false; IsEditingSupplier = false;
        ImportSupplierBranchId = null; ImportSupplierBranchName = null; ImportBranchMethod = null;
        var vkn = ImportSupplierVkn?.Trim();
        if (string.IsNullOrEmpty(vkn)) { UpdateCariLabel(); return; }
        await using var db = await _contextFactory.CreateDbContextAsync();
        var partners = await db.BusinessPartners
            .Where(bp => bp.TaxNumber == vkn && bp.IsActive && !bp.IsDeleted)
            .Select(bp => new { bp.Id, bp.CompanyName, bp.PartnerCode, bp.PartnerType, bp.ParentCustomerId })
            .AsNoTracking().ToListAsync();
        // Ranks the priority type first, then "Both", then records without a parent (false sorts
        // before true), then the lowest id. For a return with a Supplier and a Customer record on
        // the same tax number, the Customer wins.
        var best = partners
            .OrderByDescending(p => p.PartnerType == priorityType)
            .ThenByDescending(p => p.PartnerType == BusinessPartnerType.Both)
            .ThenBy(p => p.ParentCustomerId.HasValue)
            .ThenBy(p => p.Id)
            .FirstOrDefault();
        if (best != null)
        {
            ImportSupplierId = best.Id;
            ImportSupplierName = best.CompanyName;
            ImportSupplierCode = best.PartnerCode;
            ImportSupplierPartnerType = best.PartnerType;
            ImportSupplierMatchedByVkn = true;
            // Only a pure customer record posts to 120; supplier and "Both" records post to 320.
            ImportPostingTarget = best.PartnerType == BusinessPartnerType.Customer ? "120" : "320";
            // Any other active record on the same tax number counts as a counterpart that the
            // switch command could move to.
            HasCounterpartCari = partners.Any(p => p.Id != best.Id);
            // Şubeler: ana carinin alt kayıtları.
            var subeler = await db.BusinessPartners
                .Where(bp => bp.ParentCustomerId == best.Id && bp.IsActive && !bp.IsDeleted)
                .Select(bp => new BranchCandidate { Id = bp.Id, Name = bp.CompanyName, PartnerCode = bp.PartnerCode })
                .AsNoTracking().ToListAsync();
            // Branch candidates are the active child records of the chosen partner; the picker
            // shows only when there is at least one.
            ImportBranchCandidates = new(subeler);
            ShowBranchPicker = subeler.Count > 0;
        }
        // Runs on every path, so the label falls back to the bare account when no partner matched.
        UpdateCariLabel();
    }

    /// <summary>Carinin alacak hesabı: 120'ye geçilmediyse 320.</summary>
    private string PostingAccount => ImportPostingTarget == "120" ? "120" : "320";

    private void UpdateCariLabel()
    {
        var hesap = PostingAccount == "120" ? "120 Alıcılar" : "320 Satıcılar";
        // With partner code "S01" and target 320 the label reads "320 Satıcılar · S01".
        ImportCariAccountLabel = string.IsNullOrEmpty(ImportSupplierCode) ? hesap : $"{hesap} · {ImportSupplierCode}";
    }

    /// <summary>Fatura kalemlerini seçili cariye göre yeniden eşleştirir.</summary>
    private async Task RematchProductsForSupplierAsync()
    {
        // Without a loaded invoice detail there is nothing to match.
        if (_currentInvoiceDetail == null) return;
        // A missing or non-positive partner id is passed as null.
        _currentMatchResults = await _importService.MatchProductsAsync(ToIncomingLines(_currentInvoiceDetail), ImportSupplierId is > 0 ? ImportSupplierId : null);
        // New results carry unscaled quantities, so earlier unit conversions must be allowed
        // again.
        _convertedLines.Clear();
        ImportLines = new(_currentMatchResults.Select(m => new ProductMatchLineVM
        {
            LineNumber = m.LineNumber,
            SupplierProductCode = m.SourceLine.SellerProductCode ?? "",
            ProductName = m.SourceLine.ProductName,
            LineNote = m.SourceLine.LineNote,
            Quantity = m.SourceLine.Quantity,
            UnitCode = m.SourceLine.UnitCode,
            UnitPrice = m.SourceLine.UnitPrice,
            LineTotal = m.SourceLine.LineTotal,
            MatchedProductId = m.MatchedProductId,
            MatchedProductCode = m.MatchedProductCode,
            MatchedProductName = m.MatchedProductName,
            BaseUnitId = m.MatchedUnitId ?? 0,
            MatchType = m.MatchType == ProductMatchType.Auto ? "Otomatik" : m.MatchType == ProductMatchType.Manual ? "Manuel" : "Eşleşmedi",
            IsMatched = m.MatchedProductId.HasValue,
            Candidates = new(m.Candidates.Select(c => new ProductSearchItem
            {
                Id = c.ProductId, ProductCode = c.ProductCode, ProductName = c.ProductName, GTIN = c.GTIN,
                BaseUnitId = c.BaseUnitId ?? 0, ListPrice = c.ListPrice, Score = c.Score, IsCandidate = true, MasterProductName = c.MasterProductName
            })),
            HasCandidates = m.Candidates.Count > 0
        }));
        UpdateImportMatchCounts();
        // Unit options are built only for lines with a matched product, which
        // BuildUnitOptionsAsync requires.
        await BuildUnitOptionsAsync(ImportLines.Where(l => l.MatchedProductId.HasValue).ToList());
    }

    private static List<IncomingLineItem> ToIncomingLines(InvoiceDto invoice)
    {
        // Line numbers start at 1 in document order. `no - 1` inside the projection is the current
        // line's number, because `no++` has already run for it.
        var no = 1;
        return invoice.InvoiceLines.Select(l => new IncomingLineItem
        {
            LineNumber = no++,
            SellerProductCode = l.Item?.SellersItemIdentification?.Id?.Trim(),
            BuyerProductCode = l.Item?.BuyersItemIdentification?.Id?.Trim(),
            ProductName = string.IsNullOrWhiteSpace(l.Item?.Name) ? (l.Item?.Description ?? $"Kalem {no - 1}") : l.Item.Name.Trim(),
            Description = l.Item?.Description,
            LineNote = l.Notes is { Count: > 0 } ? string.Join(" ", l.Notes) : null,
            Quantity = l.InvoicedQuantity?.Value ?? 0m,
            UnitCode = l.InvoicedQuantity?.UnitCode ?? "C62",
            UnitPrice = l.Price?.PriceAmount ?? 0m,
            LineTotal = l.LineExtensionAmount,
            TaxAmount = l.TaxTotal?.TaxAmount ?? 0m,
            TaxPercent = l.TaxTotal?.TaxSubtotals.FirstOrDefault()?.Percent ?? 0m
        }).ToList();
    }

    private void UpdateImportMatchCounts()
    {
        MatchedCount = ImportLines.Count(l => l.IsMatched);
        UnmatchedCount = ImportLines.Count(l => !l.IsMatched);
    }

    /// <summary>Ekrandaki eşleşmelerle (ürün, birim, borç hesabı) muhasebe fişi önizlemesini yeniden kurar.</summary>
    private async Task RebuildAccountingPreviewAsync()
    {
        // MatchesFromScreen runs first as an argument, copying on-screen choices into the results
        // before the lookup.
        var p = await _importService.LookupAccountingPreviewAsync(MatchesFromScreen(), ImportSupplierId, IsReturnImportPreview, PostingAccount);
        AccountingVoucherRows = new(p.VoucherRows);
        AccountingTotalDebit = p.TotalDebit;
        AccountingTotalCredit = p.TotalCredit;
        // Balance is exact decimal equality of the two totals.
        AccountingBalanced = p.TotalDebit == p.TotalCredit;
        HasAccountingPreview = p.VoucherRows.Count > 0;
    }

    /// <summary>
    /// Ekranda seçilen ürün ve borç hesabını eşleşme sonuçlarına yazar. Temel birimden farklı bir
    /// birim seçilen satırın miktarı ve fiyatı bir kez temel birime çevrilir.
    /// </summary>
    private List<ProductMatchResult> MatchesFromScreen()
    {
        // Each stored result is updated from the line with the same number; results without such a
        // line are left as they are.
        foreach (var m in _currentMatchResults)
        {
            var line = ImportLines.FirstOrDefault(l => l.LineNumber == m.LineNumber);
            if (line == null) continue;
            // Excluded lines are sent without a product.
            m.MatchedProductId = line.IsExcluded ? null : line.MatchedProductId;
            // The unit is only overwritten when the line knows its base unit.
            if (line.BaseUnitId > 0) m.MatchedUnitId = line.BaseUnitId;
            // Lines without a chosen debit account get null.
            m.DebitAccountOverride = _debitOverrides.GetValueOrDefault(m.LineNumber);
            var kat = line.SelectedUnitOption?.Multiplier ?? 1m;
            // Scaling happens once per line per result set, because Add returns false on later
            // calls. With multiplier 12, quantity 2 and price 120 become 24 and 10.
            if (kat != 1m && kat > 0 && _convertedLines.Add(m.LineNumber))
            {
                m.SourceLine.Quantity *= kat;
                m.SourceLine.UnitPrice /= kat;
            }
        }
        return _currentMatchResults;
    }

    private async Task RefreshReturnReceiptMatchAsync()
    {
        // Captures this lookup's generation, so a lookup started for an earlier invoice can drop
        // its result.
        var gen = ++_returnMatchGeneration;
        // Without a positive partner id there is no customer to search under, so candidates are
        // cleared and a warning is shown.
        if (ImportSupplierId is not > 0)
        {
            ReturnReceiptCandidates = new();
            HasReturnReceiptCandidates = false;
            HasReturnReceiptWarning = true;
            ReturnReceiptInfo = "Müşteri eşleşmeden iade mal kabulü aranamaz.";
            return;
        }
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Uses the selected invoice's date, or today when it has none.
        var list = await _returnReceiptService.GetPotentialReturnsAsync(ImportSupplierId.Value, SelectedInvoice?.InvoiceDate ?? DateTime.Today, db);
        if (gen != _returnMatchGeneration) return;
        // The list is replaced only when its receipts change, so a manual pick stays selected.
        if (!ReturnReceiptCandidates.Select(c => c.Id).SequenceEqual(list.Select(c => c.Id)))
            ReturnReceiptCandidates = new(list);
        HasReturnReceiptCandidates = list.Count > 0;
        // A manual pick is kept only if it is still among the candidates.
        var secili = list.FirstOrDefault(c => _manualReturnReceiptIds.Contains(c.Id));
        ReturnReceiptSummary = secili?.DisplayText ?? $"{list.Count} aday iade mal kabulü";
        HasReturnReceiptWarning = list.Count == 0;
        ReturnReceiptInfo = list.Count == 0 ? "Bu müşteri için eşleşecek iade mal kabulü bulunamadı." : null;
    }

    [RelayCommand]
    private Task SwitchCounterpartCariAsync() => DetectAndApplySupplierCariAsync();

    [RelayCommand]
    private void CancelImport()
    {
        IsImportModalOpen = false;
        IsProductSearchOpen = false;
        IsAccountSearchOpen = false;
        IsCreateFromTemplateOpen = false;
    }

    /// <summary>
    /// Eşleşmeleri kaydeder ve faturayı içeri alır: iade faturası müşterinin satış iadesi, diğerleri
    /// tedarikçinin alış faturası olur.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmInvoiceImportAsync()
    {
        // A positive partner id is required; otherwise only the status line reports the problem.
        if (ImportSupplierId is not > 0)
        {
            ImportStatusMessage = "Lütfen bir cari seçiniz!";
            ImportStatusColor = "#E53935";
            return;
        }
        // Needs a UUID and the detail loaded by ImportInvoiceAsync; without them the command does
        // nothing.
        if (SelectedInvoice?.Uuid is not { Length: > 0 } uuid || _currentInvoiceDetail is not { } d) return;
        try
        {
            ImportIsProcessing = true;
            // Only matched lines marked to remember, or with a chosen debit account, are saved as
            // partner-specific mappings, together with that account.
            foreach (var line in ImportLines.Where(l => l.IsMatched && l.MatchedProductId.HasValue && (l.RememberMatch || _debitOverrides.ContainsKey(l.LineNumber))))
                await _importService.SaveProductMatchAsync(ImportSupplierId.Value, line.SupplierProductCode, line.ProductName, line.MatchedProductId!.Value,
                    _debitOverrides.GetValueOrDefault(line.LineNumber));
            int currencyId;
            // FirstOrDefaultAsync gives 0 when the document currency is unknown, which the next
            // line rejects.
            await using (var db = await _contextFactory.CreateDbContextAsync())
                currencyId = await db.Currencies.Where(c => c.CurrencyCode == d.DocumentCurrencyCode).Select(c => c.Id).FirstOrDefaultAsync();
            if (currencyId == 0) { ImportStatusMessage = $"Para birimi tanımlı değil: {d.DocumentCurrencyCode}"; ImportStatusColor = "#E53935"; return; }
            var date = SelectedInvoice.InvoiceDate?.Date ?? DateTime.Today;
            // Amounts come from the document itself, not the summary: payable total, and tax as
            // the sum of all tax totals.
            var total = d.LegalMonetaryTotal.PayableAmount;
            var tax = d.TaxTotals.Sum(t => t.TaxAmount);
            // Returns become sales returns, carrying despatch and billing references and the
            // manually picked receipts. Others become purchase invoices posted to PostingAccount.
            var r = IsReturnImportPreview
                ? await _importService.ImportSalesReturnFromEDocumentAsync(d.Id, date, ImportSupplierId.Value, currencyId, uuid, total, tax, MatchesFromScreen(),
                    d.DespatchDocumentReferences?.Select(x => x.Id).ToList(), d.BillingReferences?.Select(x => x.InvoiceDocumentReference.Id).ToList(), _manualReturnReceiptIds.ToList())
                : await _importService.ImportPurchaseInvoiceFromEDocumentAsync(d.Id, date, ImportSupplierId.Value, currencyId, uuid, total, tax, MatchesFromScreen(), PostingAccount);
            // On failure the modal stays open with the service's message.
            if (!r.IsSuccess)
            {
                ImportStatusMessage = r.ErrorMessage;
                ImportStatusColor = "#E53935";
                return;
            }
            IsImportModalOpen = false;
            SuccessMessage = IsReturnImportPreview ? $"{d.Id} satış iadesi olarak içeri alındı." : $"{d.Id} alış faturası olarak içeri alındı.";
            // Reloads the import links so the list shows the new state without a full refetch.
            await RefreshImportStatesAsync();
        }
        catch (Exception ex)
        {
            ImportStatusMessage = "Hata: " + ex.Message;
            ImportStatusColor = "#E53935";
        }
        finally
        {
            ImportIsProcessing = false;
        }
    }

    /// <summary>Seçili faturanın içeri aktarımını geri alır (oluşan alış faturası / satış iadesi silinir).</summary>
    [RelayCommand]
    private async Task UndoImportAsync(EInvoiceSummary? invoice)
    {
        invoice ??= SelectedInvoice;
        // Only an invoice shown as imported can be undone.
        if (string.IsNullOrEmpty(invoice?.Uuid) || !invoice.IsImported) { SetError("Lütfen içeri aktarılmış bir fatura seçiniz!"); return; }
        // Anything but an explicit Yes aborts without a service call.
        if (MessageBox.Show($"{invoice.InvoiceNumber} faturasının içeri aktarımı geri alınsın mı?", "Aktarımı Geri Al",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var r = await _importService.UndoImportAsync(invoice.Uuid);
        if (!r.IsSuccess) { SetError(r.ErrorMessage ?? "Geri alınamadı."); return; }
        ClearError();
        SuccessMessage = $"{invoice.InvoiceNumber} aktarımı geri alındı.";
        await RefreshImportStatesAsync();
    }

    /// <summary>
    /// Refreshes import links and reapplies flags to the existing list, without contacting the
    /// inbox service.
    /// </summary>
    private async Task RefreshImportStatesAsync()
    {
        await LoadLinkedUuidsAsync();
        foreach (var i in _tumu) ApplyImportState(i);
        RefreshDisplayed();
    }

    // ==================== CARİ ARAMA ====================

    [RelayCommand]
    private async Task SearchImportSupplierAsync()
    {
        // Blank search text leaves the previous results untouched.
        if (string.IsNullOrWhiteSpace(ImportSupplierSearchText)) return;
        var t = ImportSupplierSearchText.Trim();
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Matches the name, tax number or partner code as a substring, sorted by name, at most 30
        // results.
        var list = await db.BusinessPartners
            .Where(bp => bp.IsActive && !bp.IsDeleted && (bp.CompanyName.Contains(t) || (bp.TaxNumber != null && bp.TaxNumber.Contains(t)) || (bp.PartnerCode != null && bp.PartnerCode.Contains(t))))
            .OrderBy(bp => bp.CompanyName).Take(30)
            .Select(bp => new SupplierSearchItem { Id = bp.Id, CompanyName = bp.CompanyName, TaxNumber = bp.TaxNumber, PartnerCode = bp.PartnerCode, PartnerType = bp.PartnerType })
            .AsNoTracking().ToListAsync();
        ImportSupplierResults = new(list);
        IsImportSupplierResultsOpen = list.Count > 0;
    }

    [RelayCommand]
    private async Task SelectImportSupplierAsync(SupplierSearchItem? item)
    {
        if (item == null) return;
        // A hand-picked partner replaces the current one and sets the posting account from its
        // type, just as the tax-number lookup does.
        ImportSupplierId = item.Id;
        ImportSupplierName = item.CompanyName;
        ImportSupplierCode = item.PartnerCode;
        ImportSupplierPartnerType = item.PartnerType;
        ImportPostingTarget = item.PartnerType == BusinessPartnerType.Customer ? "120" : "320";
        // Marks the posting account as chosen by the user.
        ImportPostingExplicit = true;
        IsEditingSupplier = false;
        IsImportSupplierResultsOpen = false;
        UpdateCariLabel();
        // Same order as opening the modal: products first, then return receipts, then the preview
        // built from both.
        await RematchProductsForSupplierAsync();
        if (IsReturnImportPreview) await RefreshReturnReceiptMatchAsync();
        await RebuildAccountingPreviewAsync();
    }

    // ==================== ÜRÜN / HESAP ARAMA ====================

    [RelayCommand]
    private async Task OpenProductSearchAsync(ProductMatchLineVM? line)
    {
        if (line is null) return;
        SelectedImportLine = line;
        ProductSearchResults.Clear();
        // The search box starts with the matched product name, else the invoice's product name.
        ProductSearchText = (line.MatchedProductName ?? line.ProductName ?? "").Trim();
        IsProductSearchOpen = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The initial result list comes from the line's own candidates and codes, before any
            // typed search.
            foreach (var r in await Helpers.ProductMatchSearch.AcilisDolgusuAsync(context, line.Candidates, line.SupplierProductCode, line.ProductName)) ProductSearchResults.Add(r);
        }
        catch (Exception ex) { SetError("Ürün önerileri yüklenemedi: " + ex.GetBaseException().Message); }
    }

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        if (string.IsNullOrWhiteSpace(ProductSearchText)) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Results are replaced as a whole, using the selected line's codes as extra hints.
            ProductSearchResults = new(await Helpers.ProductMatchSearch.AraAsync(context, ProductSearchText, SelectedImportLine?.SupplierProductCode, SelectedImportLine?.ProductName));
        }
        catch (Exception ex) { SetError($"Ürün araması başarısız: {ex.GetBaseException().Message}"); }
    }

    [RelayCommand]
    private async Task AssignProductAsync(ProductSearchItem? product)
    {
        // A product can only be assigned while a line is selected.
        if (product == null || SelectedImportLine == null) return;
        SetLineProduct(SelectedImportLine, product.Id, product.ProductCode, product.ProductName);
        IsProductSearchOpen = false;
        // Only the changed line gets new unit options; the preview is rebuilt afterwards.
        await BuildUnitOptionsAsync([SelectedImportLine]);
        await RebuildAccountingPreviewAsync();
    }

    private void SetLineProduct(ProductMatchLineVM line, int id, string? code, string? name)
    {
        line.MatchedProductId = id;
        line.MatchedProductCode = code;
        line.MatchedProductName = name;
        line.MatchType = "Manuel";
        line.IsMatched = true;
        // RememberMatch makes ConfirmInvoiceImportAsync save this mapping for the partner.
        line.RememberMatch = true;
        UpdateImportMatchCounts();
    }

    [RelayCommand]
    private void OpenAccountSearch(ProductMatchLineVM? line)
    {
        if (line == null) return;
        SelectedImportLine = line;
        // Arms the debit override for the next SelectAccount; it is cleared again after one
        // selection.
        _accountSearchDebitOverride = true;
        AccountSearchResults.Clear();
        IsAccountSearchOpen = true;
    }

    /// <summary>
    /// Only postable accounts are offered, found by code prefix or name substring, sorted by code,
    /// at most 50.
    /// </summary>
    private async Task SearchAccountsAsync()
    {
        var t = AccountSearchText?.Trim();
        // Empty text clears the results instead of querying.
        if (string.IsNullOrEmpty(t)) { AccountSearchResults = new(); return; }
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var list = await db.Accounts
                .Where(a => a.AllowPosting && (a.Code.StartsWith(t) || a.Name.Contains(t)))
                .OrderBy(a => a.Code).Take(50)
                .Select(a => new AccountSearchItem { AccountCode = a.Code, AccountName = a.Name })
                .AsNoTracking().ToListAsync();
            // Results are applied only if the search text has not changed during the query.
            if (t == AccountSearchText?.Trim()) AccountSearchResults = new(list);
        }
        catch (Exception ex) { SetError("Hesap araması başarısız: " + ex.GetBaseException().Message); }
    }

    [RelayCommand]
    private void SelectAccount(AccountSearchItem? account)
    {
        if (account == null || SelectedImportLine == null) return;
        // The chosen code becomes the debit account of that line number and is also saved with the
        // product mapping on confirmation.
        if (_accountSearchDebitOverride) _debitOverrides[SelectedImportLine.LineNumber] = account.AccountCode;
        _accountSearchDebitOverride = false;
        IsAccountSearchOpen = false;
        ImportStatusMessage = $"Satır {SelectedImportLine.LineNumber}: borç hesabı {account.Display}";
        ImportStatusColor = "#1E88E5";
    }

    // ==================== ŞABLONDAN ÜRÜN ====================

    private bool CanOpenCreateFromTemplate() => SelectedProductSearchResult != null;
    /// <summary>
    /// Creating is also blocked while a creation is in progress, which stops double submission.
    /// </summary>
    private bool CanCreateFromTemplate() => SelectedProductSearchResult != null && !CreateFromTemplateBusy;

    [RelayCommand(CanExecute = nameof(CanOpenCreateFromTemplate))]
    private async Task OpenCreateFromTemplateAsync()
    {
        // The CanExecute guard ensures a search result is selected here.
        var sablon = SelectedProductSearchResult!;
        CreateFromTemplateError = string.Empty;
        // The proposed name is the invoice line's product name, else the template's name.
        CreateFromTemplateName = SelectedImportLine?.ProductName ?? sablon.ProductName;
        CreateFromTemplateCopyPackaging = true;
        CreateFromTemplateCopyConversions = true;
        try
        {
            // The service proposes the next free alternative code for the template product.
            CreateFromTemplateCode = await _importService.NextAlternativeCodeAsync(sablon.Id);
            await using var db = await _contextFactory.CreateDbContextAsync();
            CreateFromTemplateUnits = new(await db.Set<Unit>().Where(u => !u.IsDeleted).OrderBy(u => u.UnitName).AsNoTracking().ToListAsync());
            // Preselects the template's base unit; the override is only sent when the user picks a
            // different unit.
            CreateFromTemplateSelectedUnit = CreateFromTemplateUnits.FirstOrDefault(u => u.Id == sablon.BaseUnitId);
            IsCreateFromTemplateOpen = true;
        }
        catch (Exception ex) { SetError("Şablon açılamadı: " + ex.GetBaseException().Message); }
    }

    [RelayCommand(CanExecute = nameof(CanCreateFromTemplate))]
    private async Task CreateFromTemplateAsync()
    {
        // Alternative products are only offered by the concrete import service class, so other
        // implementations get an error message instead.
        if (_importService is not EDocumentImportService servis) { CreateFromTemplateError = "İçeri aktarma servisi alternatif ürün oluşturmayı desteklemiyor."; return; }
        var sablon = SelectedProductSearchResult!;
        CreateFromTemplateBusy = true;
        try
        {
            var r = await servis.CreateAlternativeRetailProductAsync(new AlternativeProductRequest
            {
                TemplateProductId = sablon.Id,
                SupplierId = ImportSupplierId,
                SellerProductCode = SelectedImportLine?.SupplierProductCode,
                SellerProductName = SelectedImportLine?.ProductName ?? CreateFromTemplateName,
                NewProductName = CreateFromTemplateName,
                NewProductCode = CreateFromTemplateCode,
                CostHint = SelectedImportLine?.UnitPrice,
                CopyPackaging = CreateFromTemplateCopyPackaging,
                CopyUnitConversions = CreateFromTemplateCopyConversions,
                BaseUnitIdOverride = CreateFromTemplateUnitDiffers ? CreateFromTemplateSelectedUnit?.Id : null
            });
            // A failed or empty result keeps the dialog open and shows the error.
            if (!r.IsSuccess || r.Data == null) { CreateFromTemplateError = r.ErrorMessage ?? "Ürün oluşturulamadı."; return; }
            if (SelectedImportLine != null)
            {
                // The new product is assigned to the selected line, marked as a manual match to
                // remember, and gets fresh unit options.
                SetLineProduct(SelectedImportLine, r.Data.ProductId, r.Data.ProductCode, r.Data.ProductName);
                await BuildUnitOptionsAsync([SelectedImportLine]);
            }
            IsCreateFromTemplateOpen = false;
            IsProductSearchOpen = false;
        }
        catch (Exception ex) { CreateFromTemplateError = ex.GetBaseException().Message; }
        finally { CreateFromTemplateBusy = false; }
    }
}
