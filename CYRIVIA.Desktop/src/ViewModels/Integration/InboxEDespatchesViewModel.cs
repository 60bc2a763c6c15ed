/*
 * Fetches the integrator's inbox despatches, marks which ones are already imported, filters them
 * for display, and drives the detail, vehicle, PDF, branch, order, unit-conversion, return-link
 * and product-search steps of an import. LoadDataAsync pages the inbox into _tumu, then
 * LoadImportedInfoAsync fills _importedInfo, and ApplyImportState copies that onto each summary
 * before RefreshDisplayed builds the visible Despatches. Filter property changes only re-run
 * RefreshDisplayed over _tumu and never call the service. The import helpers share
 * _importSupplierId, ImportLines and _convertedLines, so product assignment, unit scanning and
 * conversion confirmation all act on the same line numbers.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Desktop.ViewModels.Purchasing;
using System.IO;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>e-İrsaliye panoya düşen irsaliyelerin import ekranı.</summary>
public partial class InboxEDespatchesViewModel : PageViewModel
{
    /// <summary>
    /// CommunityToolkit.Mvvm generates a public property from each field, such as ConnectionStatus,
    /// which raises change notifications. Bind to that property, and assign through it rather than
    /// the field so the view updates.
    /// </summary>
    [ObservableProperty]
    private string _connectionStatus = "Kontrol ediliyor…";

    /// <summary>
    /// Set by LoadDataAsync to the first active settings row, with a default row ahead of others;
    /// its CompanyVkn goes to the sender-kind resolver.
    /// </summary>
    [ObservableProperty]
    private IntegratorSettings? _activeIntegrator;

    /// <summary>
    /// The status filter starts at "PENDING", while the import-state and sender-kind filters below
    /// start at "all".
    /// </summary>
    [ObservableProperty]
    private string _selectedStatus = "PENDING";

    /// <summary>
    /// "imported" and "pending" narrow the list and any other value leaves it unfiltered; with the
    /// default status "PENDING", choosing "imported" here leaves no rows because both filters
    /// apply.
    /// </summary>
    [ObservableProperty]
    private string _selectedImportState = "all";

    /// <summary>
    /// Compared with each summary's SenderKind ignoring case; "all" turns the filter off.
    /// </summary>
    [ObservableProperty]
    private string _selectedSenderKind = "all";

    /// <summary>
    /// OpenDetailAsync opens it, while CloseDetail and ImportFromDetailAsync close it.
    /// </summary>
    [ObservableProperty]
    private bool _isDetailModalOpen;

    [ObservableProperty]
    private bool _isDetailLoading;

    /// <summary>
    /// Holds the same summary object as the list row, so plate and driver written during the detail
    /// load also show in the list.
    /// </summary>
    [ObservableProperty]
    private EDespatchSummary? _detailHeader;

    /// <summary>
    /// Cleared on each open; set to the service message or the exception's base message, while the
    /// modal stays open.
    /// </summary>
    [ObservableProperty]
    private string? _detailError;

    /// <summary>
    /// Vehicle plate, trailer plate, driver and carrier joined with " · ", with blank parts left
    /// out.
    /// </summary>
    [ObservableProperty]
    private string? _detailVehicleText;

    /// <summary>
    /// Plain sum of the line quantities as sent, before any unit conversion.
    /// </summary>
    [ObservableProperty]
    private decimal _detailTotalQuantity;

    [ObservableProperty]
    private string? _detailImportInfo;

    /// <summary>
    /// Set only after a successful detail fetch, to true when the despatch is not yet imported.
    /// </summary>
    [ObservableProperty]
    private bool _canImportFromDetail;

    [ObservableProperty]
    private bool _isLoadingVehicles;

    /// <summary>
    /// This is read with VehicleTotal as a progress count. Both start at zero.
    /// </summary>
    [ObservableProperty]
    private int _vehicleProgress;

    /// <summary>
    /// VehicleProgress counts failed fetches too, so it reaches this total when the loop ends.
    /// </summary>
    [ObservableProperty]
    private int _vehicleTotal;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// This stays null until an import assigns it, so "nothing imported yet" can't be mistaken for
    /// a real receipt id.
    /// </summary>
    [ObservableProperty]
    private int? _lastImportedGoodsReceiptId;

    /// <summary>
    /// Closed by CancelImport and after a return despatch is linked.
    /// </summary>
    [ObservableProperty]
    private bool _isImportModalOpen;

    [ObservableProperty]
    private bool _isProductSearchOpen;

    /// <summary>Mal kabul import adayları — eşleşme durumuyla.</summary>
    [ObservableProperty]
    private ObservableCollection<ProductMatchLineVM> _importLines;

    /// <summary>
    /// The line that AssignProductAsync writes the chosen product into and whose codes guide the
    /// product search.
    /// </summary>
    [ObservableProperty]
    private ProductMatchLineVM? _selectedImportLine;

    /// <summary>
    /// Recomputed with UnmatchedCount by UpdateImportMatchCounts; the two always add up to the
    /// ImportLines count at that moment.
    /// </summary>
    [ObservableProperty]
    private int _matchedCount;

    [ObservableProperty]
    private int _unmatchedCount;

    /// <summary>
    /// Copied into each PurchaseOrderOptionVM as its supplier name, empty when null.
    /// </summary>
    [ObservableProperty]
    private string? _importSupplierName;

    [ObservableProperty]
    private string? _importNoteNumber;

    [ObservableProperty]
    private string? _importNoteDate;

    /// <summary>
    /// Paired with ImportStatusColor, which holds "#E53935" on failures and "#43A047" on a
    /// successful return link.
    /// </summary>
    [ObservableProperty]
    private string? _importStatusMessage;

    [ObservableProperty]
    private string? _importStatusColor;

    [ObservableProperty]
    private bool _importIsProcessing;

    /// <summary>
    /// This is zero, the int default, until a warehouse is assigned.
    /// </summary>
    [ObservableProperty]
    private int _selectedWarehouseId;

    [ObservableProperty]
    private ObservableCollection<WarehouseSelectItem> _warehouses;

    /// <summary>
    /// Prefilled with the matched product name, or else the line's own name, trimmed.
    /// </summary>
    [ObservableProperty]
    private string? _productSearchText;

    /// <summary>
    /// OpenProductSearchAsync clears and refills this collection, while SearchProductsAsync
    /// replaces it with a new one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ProductSearchItem> _productSearchResults;

    /// <summary>Satır popup'ı — satırın kodu/adıyla eşleşen sipariş fıkraları (Beklenen).</summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseOrderOptionVM> _importOrderOptions;

    /// <summary>
    /// Read through SelectedImportOrderIds, which turns it into a list of at most one id.
    /// </summary>
    [ObservableProperty]
    private PurchaseOrderOptionVM? _selectedImportOrder;

    public override string RequiredPermissionCode => "INT.EDELIVERY.VIEW";

    /// <summary>
    /// Mirror the resolver's sender-kind values so comparisons here use the same text.
    /// </summary>
    private const string SenderKindReturn = SenderKindResolver.Return;
    private const string SenderKindSelfTransfer = SenderKindResolver.SelfTransfer;

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEDespatchService _despatchService;
    private readonly IEDocumentImportService _importService;
    private readonly IReturnReceiptService _returnReceiptService;
    /// <summary>
    /// Read with null checks; when there is no current user the id passed to LinkDespatchAsync is
    /// 0.
    /// </summary>
    private readonly IAuthService? _authService;

    /// <summary>
    /// Full fetched list sorted newest first; Despatches is only the filtered view of it.
    /// </summary>
    private List<EDespatchSummary> _tumu = new();
    /// <summary>
    /// Replaced wholesale by LoadImportedInfoAsync on each reload.
    /// </summary>
    private HashSet<string> _importedUuids = new();
    /// <summary>
    /// UUID to (document id, label), where the id may belong to a goods receipt, return receipt or
    /// transfer depending on which source claimed it.
    /// </summary>
    private Dictionary<string, (int Id, string Label)> _importedInfo = new();
    /// <summary>
    /// Line numbers whose quantity is already in the base unit; ApplyConvertedQty adds them,
    /// AssignProductAsync removes them, and the conversion scan skips them.
    /// </summary>
    private readonly HashSet<int> _convertedLines = new();
    private EDespatchDetail? _importDespatchDetail;
    /// <summary>Zero: no supplier matched.</summary>
    private int _importSupplierId;
    /// <summary>
    /// Set when the user picks a branch by hand and cleared at the start of each branch resolution.
    /// </summary>
    private bool _branchLearnPending;
    /// <summary>
    /// Normalised sender name used as the learned-branch lookup key, at most 50 characters.
    /// </summary>
    private string? _pendingBranchLearnKey;

    [ObservableProperty] private ObservableCollection<EDespatchSummary> _despatches = new();
    [ObservableProperty] private EDespatchSummary? _selectedDespatch;
    /// <summary>
    /// The list covers the last 30 days by default; LoadDataAsync widens EndDate to its last tick
    /// so that whole day is included.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _importedCount;
    [ObservableProperty] private ObservableCollection<IncomingLineItem> _detailLines = new();
    /// <summary>
    /// When true, assigning a product does not reload purchase order options.
    /// </summary>
    [ObservableProperty] private bool _isReturnImportMode;
    [ObservableProperty] private ObservableCollection<GoodsReceiptOptionVM> _importReceiptOptions = new();
    [ObservableProperty] private GoodsReceiptOptionVM? _selectedImportReceipt;
    [ObservableProperty] private int? _importSupplierBranchId;
    [ObservableProperty] private string? _importSupplierBranchName;
    /// <summary>
    /// Takes "VKN", "Öğrenilmiş" or "Elle" depending on how the branch was found.
    /// </summary>
    [ObservableProperty] private string? _importBranchMethod;
    [ObservableProperty] private ObservableCollection<BranchCandidate> _importBranchCandidates = new();
    [ObservableProperty] private BranchCandidate? _selectedBranchCandidate;
    [ObservableProperty] private bool _isUnitConversionModalOpen;
    [ObservableProperty] private ObservableCollection<UnitConversionItemVM> _unitConversionItems = new();
    [ObservableProperty] private string? _unitConversionError;

    /// <summary>
    /// Yields a one-element list only when an order is selected and its Id is positive; otherwise
    /// an empty list.
    /// </summary>
    private List<int> SelectedImportOrderIds => SelectedImportOrder is { Id: > 0 } o ? [o.Id] : [];

    public InboxEDespatchesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IEDespatchService despatchService,
        IEDocumentImportService importService,
        IReturnReceiptService returnReceiptService,
        IAuthService authService)
        : base("Gelen E-İrsaliyeler", "Gartevia gelen e-irsaliye kutusu ve mal kabule aktarım", "TruckDelivery")
    {
        // Collections are set through their fields, so no change notifications fire during
        // construction.
        _contextFactory = contextFactory;
        _despatchService = despatchService;
        _importService = importService;
        _returnReceiptService = returnReceiptService;
        _authService = authService;
        _importLines = new();
        _warehouses = new();
        _productSearchResults = new();
        _importOrderOptions = new();
    }

    /// <summary>
    /// Result of the unit scan: Known lines can be converted at once, Unknown lines need a factor
    /// from the user.
    /// </summary>
    private sealed class UnitConvScan
    {
        /// <summary>
        /// The scan adds line number, converted quantity and base unit id here, in that order.
        /// </summary>
        public List<(int productId, decimal factor, int unitId)> Known { get; } = new();
        public List<UnitConversionItemVM> Unknown { get; } = new();
    }

    /// <summary>
    /// Each filter change rebuilds the view from _tumu without another service call.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshDisplayed();
    partial void OnSelectedStatusChanged(string value) => RefreshDisplayed();
    partial void OnSelectedImportStateChanged(string value) => RefreshDisplayed();
    partial void OnSelectedSenderKindChanged(string value) => RefreshDisplayed();

    /// <summary>
    /// A null selection is ignored, so clearing the picker keeps the branch already chosen.
    /// </summary>
    partial void OnSelectedBranchCandidateChanged(BranchCandidate? value)
    {
        if (value == null) return;
        ImportSupplierBranchId = value.Id;
        ImportSupplierBranchName = value.Name;
        ImportBranchMethod = "Elle";
        // A hand-picked branch is flagged so it can be remembered for this sender name.
        _branchLearnPending = true;
    }

    // ==================== LİSTE ====================

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var liste = new List<EDespatchSummary>();
            // Pages of 100 are read until a short page, the reported total, or 3000 items; for a
            // total of 250 pages 0, 1 and 2 return 100, 100 and 50, and the short third page ends
            // the loop.
            for (var sayfa = 0; liste.Count < 3000; sayfa++)
            {
                // The end bound is the last tick of EndDate, so despatches from any time that day
                // are included.
                var r = await _despatchService.GetInboxDespatchesPagedAsync(StartDate.Date, EndDate.Date.AddDays(1).AddTicks(-1), sayfa, 100);
                // On a failed page the method returns before _tumu changes, so the previous list
                // stays shown and finally still clears IsLoading.
                if (!r.IsSuccess || r.Data == null)
                {
                    ConnectionStatus = "Bağlantı hatası";
                    SetError($"Gartevia bağlantı hatası: {r.Message}");
                    return;
                }
                liste.AddRange(r.Data.Items);
                if (r.Data.Items.Count < 100 || liste.Count >= r.Data.TotalCount) break;
            }
            ConnectionStatus = "Bağlı";
            await using (var db = await _contextFactory.CreateDbContextAsync())
            {
                ActiveIntegrator = await db.IntegratorSettings.AsNoTracking().Where(s => s.IsActive).OrderByDescending(s => s.IsDefault).FirstOrDefaultAsync();
                // Receives the fetched summaries and the active integrator's company VKN, or null
                // when no integrator is active.
                await SenderKindResolver.ResolveAsync(db, liste, ActiveIntegrator?.CompanyVkn);
            }
            // Imported info must be loaded before ApplyImportState runs, or every row would read
            // as not imported.
            await LoadImportedInfoAsync();
            foreach (var d in liste) ApplyImportState(d);
            // Descending order puts despatches with no date last.
            _tumu = liste.OrderByDescending(d => d.DespatchDate).ToList();
            RefreshDisplayed();
        }
        catch (Exception ex)
        {
            SetError($"Gelen irsaliyeler alınamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Non-imported rows are reset too, so a reload clears imported marks whose documents have
    /// since been deleted or cancelled.
    /// </summary>
    private void ApplyImportState(EDespatchSummary d)
    {
        (int Id, string Label)? info = d.Uuid != null && _importedInfo.TryGetValue(d.Uuid, out var v) ? v : null;
        d.IsImported = info.HasValue;
        d.GoodsReceiptId = info?.Id;
        d.ImportedReceiptNumber = info?.Label;
    }

    private void RefreshDisplayed()
    {
        var q = _tumu.AsEnumerable();
        // Search matches number, title and plate ignoring case, but the VKN/TCKN field only by
        // exact substring.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(d => (d.DespatchNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (d.TargetTitle?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (d.TargetVknTckn?.Contains(SearchText) ?? false)
                || (d.VehiclePlate?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false));
        // PENDING: not yet brought in; other values compare with the integrator status text.
        if (SelectedStatus == "PENDING") q = q.Where(d => !d.IsImported);
        else if (SelectedStatus != "all") q = q.Where(d => string.Equals(d.Status, SelectedStatus, StringComparison.OrdinalIgnoreCase));
        q = SelectedImportState switch
        {
            "imported" => q.Where(d => d.IsImported),
            "pending" => q.Where(d => !d.IsImported),
            _ => q
        };
        if (SelectedSenderKind != "all") q = q.Where(d => string.Equals(d.SenderKind, SelectedSenderKind, StringComparison.OrdinalIgnoreCase));
        // A new collection is assigned each time, so the view rebinds instead of receiving item
        // changes.
        Despatches = new(q);
        TotalCount = Despatches.Count;
        ImportedCount = Despatches.Count(d => d.IsImported);
        PendingCount = TotalCount - ImportedCount;
    }

    /// <summary>
    /// Refreshes imported marks after an import without fetching the inbox again.
    /// </summary>
    private async Task LoadImportedUuidsAsync()
    {
        await LoadImportedInfoAsync();
        foreach (var d in _tumu) ApplyImportState(d);
        RefreshDisplayed();
    }

    // ==================== DETAY ====================

    [RelayCommand]
    private async Task OpenDetailAsync(EDespatchSummary? despatch)
    {
        despatch ??= SelectedDespatch;
        // Without a UUID there is nothing to fetch, so the modal does not open.
        if (string.IsNullOrEmpty(despatch?.Uuid)) return;
        SelectedDespatch = despatch;
        DetailHeader = despatch;
        DetailError = null;
        // Lines from a previous despatch are cleared before the modal shows the new one.
        DetailLines = new();
        IsDetailModalOpen = true;
        IsDetailLoading = true;
        try
        {
            var r = await _despatchService.GetInboxDespatchDetailAsync(despatch.Uuid);
            if (!r.IsSuccess || r.Data == null) { DetailError = $"Detay alınamadı: {r.Message}"; return; }
            var d = r.Data;
            DetailLines = new(d.Lines);
            DetailTotalQuantity = d.Lines.Sum(l => l.Quantity);
            DetailVehicleText = string.Join(" · ", new[] { d.VehiclePlate, d.TrailerPlate, d.EffectiveDriver, d.CarrierName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // Only non-empty values are written back, so a blank detail never erases a plate
            // already on the row.
            if (!string.IsNullOrWhiteSpace(d.VehiclePlate)) despatch.VehiclePlate = d.VehiclePlate;
            if (!string.IsNullOrWhiteSpace(d.EffectiveDriver)) despatch.DriverName = d.EffectiveDriver;
            // Marked loaded so LoadVehiclesAsync skips this row.
            despatch.DetailLoaded = true;
            DetailImportInfo = despatch.IsImported ? $"Aktarıldı: {despatch.ImportedReceiptNumber}" : null;
            CanImportFromDetail = !despatch.IsImported;
        }
        catch (Exception ex) { DetailError = ex.GetBaseException().Message; }
        finally { IsDetailLoading = false; }
    }

    [RelayCommand]
    private void CloseDetail() => IsDetailModalOpen = false;

    [RelayCommand]
    private async Task ImportFromDetailAsync()
    {
        // The detail modal closes before the import flow starts so the two modals do not overlap.
        IsDetailModalOpen = false;
        await ImportDespatchAsync();
    }

    [RelayCommand]
    private Task ImportSelectedAsync(EDespatchSummary? despatch)
    {
        // With a null argument the current selection is imported.
        if (despatch != null) SelectedDespatch = despatch;
        return ImportDespatchAsync();
    }

    /// <summary>Listede plakası/şoförü boş irsaliyelerin detayını çekip araç bilgisini doldurur.</summary>
    [RelayCommand]
    private async Task LoadVehiclesAsync()
    {
        // Works on the displayed rows only, skipping rows already loaded, rows with no UUID and
        // rows that already have a plate.
        var eksik = Despatches.Where(d => !d.DetailLoaded && !string.IsNullOrEmpty(d.Uuid) && string.IsNullOrWhiteSpace(d.VehiclePlate)).ToList();
        VehicleTotal = eksik.Count;
        VehicleProgress = 0;
        IsLoadingVehicles = true;
        try
        {
            foreach (var d in eksik)
            {
                // Calls run one at a time, without SOAP logging.
                var r = await _despatchService.GetInboxDespatchDetailAsync(d.Uuid!, writeSoapLog: false);
                if (r.IsSuccess && r.Data != null)
                {
                    // Values are copied as returned, blank or not; the row is still marked loaded
                    // so it is not fetched again.
                    d.VehiclePlate = r.Data.VehiclePlate;
                    d.TrailerPlate = r.Data.TrailerPlate;
                    d.DriverName = r.Data.EffectiveDriver;
                    d.DriverTcNo = r.Data.DriverTcNo;
                    d.DetailLoaded = true;
                }
                // Failed rows stay unloaded, so a later run tries them again.
                VehicleProgress++;
            }
        }
        finally { IsLoadingVehicles = false; }
    }

    [RelayCommand]
    private async Task OpenPdfAsync(EDespatchSummary? despatch)
    {
        despatch ??= SelectedDespatch;
        if (string.IsNullOrEmpty(despatch?.Uuid)) return;
        var r = await _despatchService.GetDespatchPdfAsync(despatch.Uuid, isInbox: true);
        if (!r.IsSuccess || r.Data == null) { SetError($"PDF alınamadı: {r.Message}"); return; }
        // The file is named by UUID in the temp folder, so opening the same despatch again
        // overwrites it.
        var yol = Path.Combine(Path.GetTempPath(), $"GelenIrsaliye_{despatch.Uuid}.pdf");
        await File.WriteAllBytesAsync(yol, r.Data);
        // Shell execute opens the file in the system's default PDF handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = yol, UseShellExecute = true });
    }

    // ==================== AKTARIM YARDIMCILARI ====================

    /// <summary>
    /// Şube: VKN ile bir şube cari eşleştiyse o; yoksa bu gönderici adı için öğrenilmiş eşleşme;
    /// o da yoksa ana carinin şubeleri aday olarak sunulur.
    /// </summary>
    private async Task ResolveBranchForImportAsync(int? supplierId, string? senderName, int? branchPartnerId = null, string? branchName = null)
    {
        // Previous branch results and the learn flag are cleared so nothing carries over from
        // another despatch.
        ImportSupplierBranchId = null; ImportSupplierBranchName = null; ImportBranchMethod = null;
        ImportBranchCandidates = new();
        _branchLearnPending = false;
        var key = (senderName ?? "").Trim().ToUpperInvariant();
        // A name like " north depot " becomes "NORTH DEPOT"; longer keys are cut to their first 50
        // characters.
        _pendingBranchLearnKey = key.Length > 50 ? key[..50] : key;
        // A branch matched by VKN wins and no database lookup is made.
        if (branchPartnerId.HasValue)
        {
            ImportSupplierBranchId = branchPartnerId; ImportSupplierBranchName = branchName; ImportBranchMethod = "VKN";
            return;
        }
        // Null, zero and negative supplier ids all stop here with no candidates.
        if (supplierId is not > 0) return;
        await using var db = await _contextFactory.CreateDbContextAsync();
        var ogrenilmis = await db.CustomerBranchCodeMatches.AsNoTracking()
            .FirstOrDefaultAsync(m => m.CustomerId == supplierId && m.ExternalBranchCode == _pendingBranchLearnKey);
        var subeler = await db.BusinessPartners
            .Where(bp => bp.ParentCustomerId == supplierId && bp.IsActive && !bp.IsDeleted)
            .Select(bp => new BranchCandidate { Id = bp.Id, Name = bp.CompanyName, PartnerCode = bp.PartnerCode })
            .AsNoTracking().ToListAsync();
        ImportBranchCandidates = new(subeler);
        // A learned match is used only if that branch is still an active, non-deleted child of the
        // supplier; with no learned row nothing is preselected.
        var hit = subeler.FirstOrDefault(s => s.Id == ogrenilmis?.BranchPartnerId);
        if (hit != null) { ImportSupplierBranchId = hit.Id; ImportSupplierBranchName = hit.Name; ImportBranchMethod = "Öğrenilmiş"; }
    }

    private async Task LoadOrderOptionsAsync()
    {
        ImportOrderOptions.Clear();
        SelectedImportOrder = null;
        // Options stay empty without a supplier or when the service is not the concrete import
        // service.
        if (_importSupplierId == 0 || _importService is not EDocumentImportService servis) return;
        // Every line with a product id counts here, whether or not IsMatched is set.
        var ids = ImportLines.Where(l => l.MatchedProductId.HasValue).Select(l => l.MatchedProductId!.Value).Distinct().ToList();
        foreach (var o in await servis.OpenOrdersForProductsAsync(_importSupplierId, ids, CancellationToken.None))
            ImportOrderOptions.Add(new PurchaseOrderOptionVM { Id = o.Id, OrderNumber = o.OrderNumber, OrderDate = o.OrderDate, SupplierName = ImportSupplierName ?? "" });
    }

    /// <summary>Satıcının irsaliye tarihi çevresindeki (±7 gün) bekleyen mal kabulleri, bağlamak için.</summary>
    private async Task LoadReceiptOptionsAsync(DateTime noteDate)
    {
        ImportReceiptOptions.Clear();
        SelectedImportReceipt = null;
        if (_importSupplierId == 0) return;
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Only PENDING receipts of this supplier within seven days either side count; a note dated
        // the 10th finds receipts from the 3rd to the 17th.
        var list = await db.Set<CYRIVIA.Domain.Entities.Purchasing.GoodsReceipt>()
            .Where(g => g.SupplierId == _importSupplierId && !g.IsDeleted && g.Status == "PENDING"
                && g.ReceiptDate >= noteDate.AddDays(-7) && g.ReceiptDate <= noteDate.AddDays(7))
            .OrderByDescending(g => g.ReceiptDate)
            .Select(g => new GoodsReceiptOptionVM { Id = g.Id, ReceiptNumber = g.ReceiptNumber, ReceiptDate = g.ReceiptDate, DespatchNumber = g.DespatchNumber })
            .AsNoTracking().ToListAsync();
        foreach (var g in list) ImportReceiptOptions.Add(g);
    }

    private void UpdateImportMatchCounts()
    {
        MatchedCount = ImportLines.Count(l => l.IsMatched);
        UnmatchedCount = ImportLines.Count(l => !l.IsMatched);
    }

    /// <summary>Satır miktarını temel birime çevrilmiş değerle değiştirir; satır bir daha çevrilmez.</summary>
    private void ApplyConvertedQty(int lineNumber, decimal qty, int baseUnitId)
    {
        // An unknown line number is ignored.
        var line = ImportLines.FirstOrDefault(l => l.LineNumber == lineNumber);
        if (line == null) return;
        line.Quantity = qty;
        line.BaseUnitId = baseUnitId;
        // Recording the line keeps a later scan from multiplying its quantity again.
        _convertedLines.Add(lineNumber);
    }

    [RelayCommand]
    private async Task ConfirmUnitConversionsAsync()
    {
        // All factors are checked before any is applied, so one bad value leaves every line
        // unchanged and the modal open.
        if (UnitConversionItems.Any(i => i.Factor <= 0)) { UnitConversionError = "Çarpan sıfırdan büyük olmalı."; return; }
        // Quantity times factor gives the base quantity; 12 boxes with factor 6 become 72.
        foreach (var i in UnitConversionItems) ApplyConvertedQty(i.LineNumber, i.Quantity * i.Factor, i.BaseUnitId);
        IsUnitConversionModalOpen = false;
        // After conversion the warehouse import continues directly.
        await ImportToWarehouseAsync();
    }

    [RelayCommand]
    private void CancelImport()
    {
        // Only closes the modals; lines and match state stay as they were.
        IsImportModalOpen = false;
        IsProductSearchOpen = false;
        IsUnitConversionModalOpen = false;
    }

    /// <summary>Kendi şubemizden gelen transfer irsaliyesi mal kabule değil, depo transferine karşılık gelir.</summary>
    private async Task SelfTransferImportFlowAsync()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        var uuid = SelectedDespatch!.Uuid;
        var no = SelectedDespatch.DespatchNumber;
        // Finds the transfer by UUID or by a transfer number equal to the despatch number.
        var t = await db.Set<CYRIVIA.Domain.Entities.Warehouse.StockTransfer>().AsNoTracking()
            .Where(x => !x.IsDeleted && (x.EDispatchUUID == uuid || (no != null && x.TransferNumber == no)))
            .Select(x => new { x.TransferNumber, x.Status }).FirstOrDefaultAsync();
        // Always reports through SetError; this flow never imports anything.
        SetError(t == null
            ? "Kendi şubemizden gelen bu irsaliyeye ait depo transferi bulunamadı."
            : $"Bu irsaliye depo transferi {t.TransferNumber} ({t.Status}) içindir; kabul Depo Transferleri ekranından yapılır.");
    }

    /// <summary>Müşteri iade irsaliyesini, o müşterinin bağlanabilir iade mal kabulüne bağlar.</summary>
    private async Task ConfirmReturnDespatchImportAsync(string uuid)
    {
        // Without a customer matched by VKN there is nothing to look up links for.
        if (_importSupplierId == 0) { ImportStatusMessage = "Müşteri VKN ile eşleştirilemedi!"; ImportStatusColor = "#E53935"; return; }
        var d = SelectedDespatch!;
        var ids = ImportLines.Where(l => l.MatchedProductId.HasValue).Select(l => l.MatchedProductId!.Value).Distinct().ToList();
        // A despatch with no date is matched against today.
        var adaylar = await _returnReceiptService.FindLinkableForDespatchAsync(_importSupplierId, ids, d.DespatchDate ?? DateTime.Today);
        if (adaylar.Count == 0)
        {
            ImportStatusMessage = "Bu müşteri için bağlanacak iade mal kabulü bulunamadı.";
            ImportStatusColor = "#E53935";
            return;
        }
        // Links the first candidate the service returns, with user id 0 when no user is signed in.
        var r = await _returnReceiptService.LinkDespatchAsync(adaylar[0].Id, uuid, d.DespatchNumber, d.DespatchDate, d.VehiclePlate, d.DriverName, _authService?.CurrentUser?.Id ?? 0);
        if (!r.IsSuccess) { ImportStatusMessage = r.ErrorMessage ?? "Bağlama hatası!"; ImportStatusColor = "#E53935"; return; }
        ImportStatusMessage = $"İade irsaliyesi iade mal kabulüne bağlandı: {adaylar[0].ReceiptNumber}";
        ImportStatusColor = "#43A047";
        IsImportModalOpen = false;
        // Reloading marks lets the row show the return receipt label from LoadImportedInfoAsync.
        await LoadImportedUuidsAsync();
    }

    // ==================== ÜRÜN ARAMA ====================

    [RelayCommand]
    private async Task OpenProductSearchAsync(ProductMatchLineVM? line)
    {
        if (line is null) return;
        SelectedImportLine = line;
        ProductSearchResults.Clear();
        ProductSearchText = (line.MatchedProductName ?? line.ProductName ?? "").Trim();
        IsProductSearchOpen = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Suggestions come from the line's stored candidates and its supplier code and name.
            foreach (var r in await Helpers.ProductMatchSearch.AcilisDolgusuAsync(context, line.Candidates, line.SupplierProductCode, line.ProductName)) ProductSearchResults.Add(r);
        }
        catch (Exception ex) { SetError("Ürün önerileri yüklenemedi: " + ex.GetBaseException().Message); }
    }

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        // Blank text leaves the earlier results in place.
        if (string.IsNullOrWhiteSpace(ProductSearchText)) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            ProductSearchResults = new(await Helpers.ProductMatchSearch.AraAsync(context, ProductSearchText, SelectedImportLine?.SupplierProductCode, SelectedImportLine?.ProductName));
        }
        catch (Exception ex) { SetError($"Ürün araması başarısız: {ex.GetBaseException().Message}"); }
    }

    [RelayCommand]
    private async Task AssignProductAsync(ProductSearchItem? product)
    {
        // Both a product and a line are needed; otherwise nothing changes.
        if (product == null || SelectedImportLine == null) return;
        SelectedImportLine.MatchedProductId = product.Id;
        SelectedImportLine.MatchedProductCode = product.ProductCode;
        SelectedImportLine.MatchedProductName = product.ProductName;
        SelectedImportLine.BaseUnitId = product.BaseUnitId;
        // Marked as a manual match and set to be remembered for later imports.
        SelectedImportLine.MatchType = "Manuel";
        SelectedImportLine.IsMatched = true;
        SelectedImportLine.RememberMatch = true;
        // Clearing the converted mark lets the new product's base unit be scanned again.
        _convertedLines.Remove(SelectedImportLine.LineNumber);
        UpdateImportMatchCounts();
        IsProductSearchOpen = false;
        // Order options depend on matched product ids, so they reload after a change.
        if (!IsReturnImportMode) await LoadOrderOptionsAsync();
    }
}
