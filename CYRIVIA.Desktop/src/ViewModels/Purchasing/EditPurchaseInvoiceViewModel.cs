/*
 * Backs the purchase-invoice edit screen. InitializeForEditAsync loads the lookup lists, then the
 * invoice with its lines and payments, then a read-only panel of order, goods-receipt, lot stock
 * and quality data. After that it stores a snapshot of a few fields. Line commands edit
 * EditingDetails in memory and raise the total properties by hand, and SaveAsync rewrites the
 * header, replaces the stored lines, reloads and re-snapshots. Approval goes through
 * PurchaseInvoiceApprovalFlow and deletion removes the invoice; each database step opens its own
 * short-lived context, and leaving with snapshot changes waits on RequestLeave until
 * LeaveWithoutSave or CancelLeave is chosen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Alış faturası düzenleme ekranı ViewModel'i.
/// Draft: tam düzenleme (satır ekleme/silme, fiyat, miktar değiştirme).
/// Draft/Pending: kaydetme ve onay işlemleri.
/// </summary>
public partial class EditPurchaseInvoiceViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Every load, save and delete creates and disposes its own context from this factory, so no
    /// entity is tracked between calls and the loaded lines are detached copies.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Used to resolve the optional accounting posting service on approval and the MainViewModel
    /// when navigating back.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // ==================== OBSERVABLE PROPERTIES ====================

    [ObservableProperty]
    private int _editingInvoiceId;

    [ObservableProperty]
    private string _invoiceNumber = string.Empty;

    /// <summary>
    /// Each status change re-raises the derived flags listed here, so anything bound to CanSave,
    /// CanApprove or CanDelete updates when LoadInvoiceAsync or ApproveInvoiceAsync sets the
    /// status.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDraft))]
    [NotifyPropertyChangedFor(nameof(IsPending))]
    [NotifyPropertyChangedFor(nameof(IsApproved))]
    [NotifyPropertyChangedFor(nameof(IsPaid))]
    [NotifyPropertyChangedFor(nameof(IsPartiallyPaid))]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyPropertyChangedFor(nameof(CanApprove))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    private PurchaseInvoiceStatus _invoiceStatus;

    /// <summary>
    /// Null or empty turns HasSuccess off; save and approve clear it again about three seconds
    /// after setting it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuccess))]
    private string? _successMessage;

    // Fatura Bilgileri
    [ObservableProperty]
    private string? _supplierInvoiceNumber;

    [ObservableProperty]
    private DateTime _invoiceDate = DateTime.Today;

    [ObservableProperty]
    private DateTime? _dueDate;

    [ObservableProperty]
    private int _selectedSupplierId;

    [ObservableProperty]
    private int _selectedCurrencyId;

    [ObservableProperty]
    private int? _selectedPaymentTermId;

    [ObservableProperty]
    private int? _selectedPurchaseOrderId;

    [ObservableProperty]
    private int? _selectedGoodsReceiptId;

    /// <summary>
    /// Defaults to 1 and is written back on save; the Denetle summaries multiply the total by it,
    /// using 1 when it is zero or negative.
    /// </summary>
    [ObservableProperty]
    private decimal _exchangeRate = 1;

    [ObservableProperty]
    private string? _notes;

    [ObservableProperty]
    private DateTime? _approvalDate;

    [ObservableProperty]
    private decimal _paidAmount;

    [ObservableProperty]
    private bool _isAccounted;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CariAccountDisplay))]
    private string? _cariAccountCode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDiscrepancy))]
    private InvoiceMatchingStatus _matchingStatus;

    // Dropdown Listeleri
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = [];

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = [];

    [ObservableProperty]
    private ObservableCollection<PaymentTerm> _paymentTerms = [];

    // Ürün ve Kalemler
    [ObservableProperty]
    private ObservableCollection<Product> _products = [];

    [ObservableProperty]
    private ObservableCollection<Unit> _units = [];

    [ObservableProperty]
    private ObservableCollection<Tax> _taxes = [];

    /// <summary>
    /// Lines are edited in memory as detached copies and only become stored rows when SaveAsync
    /// rebuilds them from this collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseInvoiceDetail> _editingDetails = [];

    /// <summary>
    /// Payments are only displayed here, ordered newest first by LoadInvoiceAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PurchaseInvoicePayment> _invoicePayments = [];

    // ==================== SIPARIS / TESLIM ALMA / STOK-KALITE PANELI ====================

    [ObservableProperty]
    private string? _relatedPurchaseOrderNumber;

    [ObservableProperty]
    private bool _hasGoodsReceipt;

    [ObservableProperty]
    private string? _relatedReceiptNumber;

    [ObservableProperty]
    private DateTime? _relatedReceiptDate;

    [ObservableProperty]
    private string? _relatedWarehouseName;

    [ObservableProperty]
    private bool _hasEDespatch;

    [ObservableProperty]
    private string? _relatedEDespatchUUID;

    [ObservableProperty]
    private string? _relatedDespatchNumber;

    [ObservableProperty]
    private DateTime? _relatedDespatchDate;

    [ObservableProperty]
    private string? _relatedVehicleNumber;

    [ObservableProperty]
    private string? _relatedDriverName;

    [ObservableProperty]
    private string? _relatedCarrierName;

    [ObservableProperty]
    private DateTime? _relatedShippedDate;

    /// <summary>
    /// One row per invoice line that could be matched to a goods-receipt line, built by
    /// LoadRelatedDataAsync.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LineStockVM> _lineStockRows = [];

    [ObservableProperty]
    private string _stockSummary = "";

    /// <summary>
    /// The three quality tallies are set together at the end of LoadRelatedDataAsync; a row with
    /// neither an inspection order nor a lot is counted in none of them.
    /// </summary>
    [ObservableProperty]
    private int _qcPassCount;

    [ObservableProperty]
    private int _qcFailCount;

    [ObservableProperty]
    private int _qcPendingCount;

    // ==================== COMPUTED PROPERTIES ====================

    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    /// <summary>
    /// The five status flags exclude each other because each compares the same InvoiceStatus with
    /// one value.
    /// </summary>
    public bool IsDraft => InvoiceStatus == PurchaseInvoiceStatus.Draft;
    public bool IsPending => InvoiceStatus == PurchaseInvoiceStatus.Pending;
    public bool IsApproved => InvoiceStatus == PurchaseInvoiceStatus.Approved;
    public bool IsPaid => InvoiceStatus == PurchaseInvoiceStatus.Paid;
    public bool IsPartiallyPaid => InvoiceStatus == PurchaseInvoiceStatus.PartiallyPaid;

    /// <summary>
    /// Draft and Pending invoices can be saved and approved, only Draft can be deleted, and in
    /// SaveAsync only Draft also writes date, supplier and currency.
    /// </summary>
    public bool CanSave => IsDraft || IsPending;
    public bool CanApprove => IsDraft || IsPending;
    public bool CanDelete => IsDraft;

    public decimal SubTotal => EditingDetails.Sum(d => d.Quantity * d.UnitPrice);
    public decimal TotalDiscount => EditingDetails.Sum(d => d.DiscountAmount);
    public decimal TotalTax => EditingDetails.Sum(d => d.TaxAmount);
    public decimal GrandTotal => SubTotal - TotalDiscount + TotalTax;
    public decimal RemainingAmount => GrandTotal - PaidAmount;

    /// <summary>
    /// An empty code and the bare code "320" both show the fixed "320 (Satıcılar)" label; any other
    /// code is shown as stored.
    /// </summary>
    public string CariAccountDisplay => !string.IsNullOrWhiteSpace(CariAccountCode) && CariAccountCode != "320"
        ? CariAccountCode
        : "320 (Satıcılar)";
    public bool IsDiscrepancy => MatchingStatus == InvoiceMatchingStatus.Discrepancy;

    // ==================== UYGULAMA GENELI CIKTA ONAYI ====================

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;
    /// <summary>
    /// Holds the caller's leave callback between RequestLeave and the user's choice; either choice
    /// clears it, so it runs at most once.
    /// </summary>
    private Action? _pendingLeaveAction;

    /// <summary>Kaydedilmemiş değişiklik var mı?</summary>
    public bool HasUnsavedWork => HasUnsavedChanges();

    /// <summary>MainViewModel bu metodu çağırarak "Kaydetmeden Çık / Kal" sorar.</summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        // Only stores the callback and opens the dialog; nothing runs until LeaveWithoutSave or
        // CancelLeave. A second request before then replaces the earlier callback.
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // The callback is taken and cleared before it runs, so a navigation that raises another
        // leave request starts from an empty slot.
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }

    /// <summary>Mevcut veri ile orijinal snapshot'u karşılaştırır.</summary>
    private bool HasUnsavedChanges()
    {
        // Before a successful load the snapshot is null, so a failed initialization never holds
        // the user on the page.
        if (_originalSnapshot is null) return false;

        // Values are compared by their string forms with null read as empty. Only the six snapshot
        // keys count, so an edit that leaves all six unchanged, such as a changed line
        // description, is not reported as unsaved.
        var current = CreateSnapshot();
        foreach (var key in _originalSnapshot.Keys)
        {
            if ((_originalSnapshot[key]?.ToString() ?? "") != (current.ContainsKey(key) ? current[key]?.ToString() ?? "" : ""))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lines are captured only through their count and GrandTotal: adding or removing a line, or
    /// any edit that moves the grand total, makes the snapshot differ.
    /// </summary>
    private Dictionary<string, object?> CreateSnapshot() => new()
    {
        ["SupplierInvoiceNumber"] = SupplierInvoiceNumber,
        ["DueDate"] = DueDate,
        ["PaymentTermId"] = SelectedPaymentTermId,
        ["Notes"] = Notes,
        ["DetailCount"] = EditingDetails.Count,
        ["GrandTotal"] = GrandTotal,
    };

    /// <summary>
    /// Retaken after each successful load, save and approval; null until the first load finishes.
    /// </summary>
    private Dictionary<string, object?>? _originalSnapshot;

    // ==================== CONSTRUCTOR ====================

    public EditPurchaseInvoiceViewModel(
        IDbContextFactory<CyriviaDbContext> dbContextFactory,
        IServiceProvider serviceProvider)
        : base("Fatura Düzenle", "Alış faturası bilgilerini düzenleyin", "Receipt")
    {
        _dbContextFactory = dbContextFactory;
        _serviceProvider = serviceProvider;
    }

    // ==================== INITIALIZATION ====================

    /// <summary>
    /// Belirtilen fatura ID'sine göre düzenleme ekranını yükler.
    /// </summary>
    public async Task InitializeForEditAsync(int invoiceId)
    {
        // Clearing the error and success text first keeps messages from an earlier invoice off the
        // reloaded screen.
        IsLoading = true;
        ClearError();
        SuccessMessage = null;

        try
        {
            EditingInvoiceId = invoiceId;

            // Order matters: LoadInvoiceAsync fills the order and receipt ids and EditingDetails
            // that LoadRelatedDataAsync reads, and the snapshot below must follow both so it holds
            // the loaded values.
            await LoadLookupsAsync();
            await LoadInvoiceAsync(invoiceId);
            await LoadRelatedDataAsync(invoiceId);

            // The title carries the stored invoice number, which stays empty if the invoice was
            // not found.
            PageTitle = $"Fatura Düzenle — {InvoiceNumber}";
            Title = PageTitle;

            // Orijinal değerleri snapshot'a kaydet
            _originalSnapshot = CreateSnapshot();
        }
        catch (Exception ex)
        {
            // LoadRelatedDataAsync catches its own exceptions, so only lookup and invoice-load
            // failures land here, and then the snapshot line is skipped.
            SetError($"Fatura yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadLookupsAsync()
    {
        // Six lists come from one context, each limited to active records and sorted for display;
        // suppliers include partners typed Supplier or Both. Each collection is replaced, not
        // filled, so bindings see one change per list.
        await using var context = await _dbContextFactory.CreateDbContextAsync();
        var suppliers = await context.Set<BusinessPartner>()
            .Where(bp => bp.IsActive && (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both))
            .OrderBy(bp => bp.CompanyName)
            .AsNoTracking()
            .ToListAsync();
        Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

        var currencies = await context.Set<Currency>()
            .Where(c => c.IsActive)
            .OrderBy(c => c.CurrencyCode)
            .AsNoTracking()
            .ToListAsync();
        Currencies = new ObservableCollection<Currency>(currencies);

        var paymentTerms = await context.Set<PaymentTerm>()
            .Where(pt => pt.IsActive)
            .OrderBy(pt => pt.TermName)
            .AsNoTracking()
            .ToListAsync();
        PaymentTerms = new ObservableCollection<PaymentTerm>(paymentTerms);

        var products = await context.Set<Product>()
            .Where(p => p.IsActive)
            .OrderBy(p => p.ProductCode)
            .AsNoTracking()
            .ToListAsync();
        Products = new ObservableCollection<Product>(products);

        var units = await context.Set<Unit>()
            .Where(u => u.IsActive)
            .OrderBy(u => u.UnitCode)
            .AsNoTracking()
            .ToListAsync();
        Units = new ObservableCollection<Unit>(units);

        var taxes = await context.Set<Tax>()
            .Where(t => t.IsActive)
            .OrderBy(t => t.TaxName)
            .AsNoTracking()
            .ToListAsync();
        Taxes = new ObservableCollection<Tax>(taxes);
    }

    private async Task LoadInvoiceAsync(int invoiceId)
    {
        // AsNoTracking returns detached entities, so edits to EditingDetails reach the database
        // only when SaveAsync copies them into new rows.
        await using var context = await _dbContextFactory.CreateDbContextAsync();
        var invoice = await context.Set<PurchaseInvoice>()
            .Include(i => i.Details)
                .ThenInclude(d => d.Product)
            .Include(i => i.Details)
                .ThenInclude(d => d.Unit)
            .Include(i => i.Payments)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == invoiceId);

        // A missing invoice sets the error and returns normally, leaving fields at their previous
        // or default values; InitializeForEditAsync still goes on to the related panel and the
        // snapshot.
        if (invoice is null)
        {
            SetError("Fatura bulunamadı!");
            return;
        }

        InvoiceNumber = invoice.InvoiceNumber;
        InvoiceStatus = invoice.Status;
        SupplierInvoiceNumber = invoice.SupplierInvoiceNumber;
        InvoiceDate = invoice.InvoiceDate;
        DueDate = invoice.DueDate;
        SelectedSupplierId = invoice.SupplierId;
        SelectedCurrencyId = invoice.CurrencyId;
        SelectedPaymentTermId = invoice.PaymentTermId;
        SelectedPurchaseOrderId = invoice.PurchaseOrderId;
        SelectedGoodsReceiptId = invoice.GoodsReceiptId;
        ExchangeRate = invoice.ExchangeRate;
        Notes = invoice.Notes;
        ApprovalDate = invoice.ApprovalDate;
        PaidAmount = invoice.PaidAmount;
        IsAccounted = invoice.IsAccounted;
        CariAccountCode = invoice.CariAccountCode;
        MatchingStatus = invoice.MatchingStatus;

        // Lines are shown in LineNumber order and payments newest first.
        EditingDetails = new ObservableCollection<PurchaseInvoiceDetail>(
            invoice.Details.OrderBy(d => d.LineNumber));

        InvoicePayments = new ObservableCollection<PurchaseInvoicePayment>(
            invoice.Payments.OrderByDescending(p => p.PaymentDate));

        // The totals have no dependency attributes, so they are raised here after the lines
        // collection is replaced.
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(RemainingAmount));
    }

    /// <summary>
    /// Faturaya bağlı sipariş, mal kabul, lot/stok ve kalite bilgilerini okuma için yükler.
    /// </summary>
    private async Task LoadRelatedDataAsync(int invoiceId)
    {
        // This method only fills the read-only panel; the outer catch keeps any failure here from
        // failing the screen load, leaving whatever fields were already set.
        try
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // 1) Sipariş no (PO yoksa no=null kalır)
            if (SelectedPurchaseOrderId is int poId && poId > 0)
            {
                // Runs only for a positive order id; with no order the previously shown number is
                // left as it was.
                var po = await context.Set<PurchaseOrder>()
                    .Where(p => p.Id == poId)
                    .Select(p => p.OrderNumber)
                    .AsNoTracking()
                    .FirstOrDefaultAsync();
                RelatedPurchaseOrderNumber = po;
            }

            // 2) Mal Kabul ve detayları
            var grId = SelectedGoodsReceiptId;
            // Set from the stored id first and turned off again below if the receipt row no longer
            // exists.
            HasGoodsReceipt = grId.HasValue;
            if (!grId.HasValue)
            {
                StockSummary = "Bu faturaya bağlı mal kabul kaydı yok.";
                return;
            }

            var gr = await context.Set<GoodsReceipt>()
                .Include(g => g.Warehouse)
                .Include(g => g.Details)
                    .ThenInclude(d => d.Product)
                .AsNoTracking()
                .FirstOrDefaultAsync(g => g.Id == grId.Value);
            if (gr is null)
            {
                HasGoodsReceipt = false;
                StockSummary = "Mal kabul kaydı bulunamadı.";
                return;
            }

            RelatedReceiptNumber = gr.ReceiptNumber;
            RelatedReceiptDate = gr.ReceiptDate;
            // Falls back to a label built from the warehouse id when no warehouse was loaded.
            RelatedWarehouseName = gr.Warehouse?.WarehouseName ?? $"Depo #{gr.WarehouseId}";

            // Sevk / e-Dispatch meta
            RelatedEDespatchUUID = gr.EDespatchUUID;
            // The e-despatch block shows only when the receipt carries a non-blank UUID; the other
            // shipment fields are copied as stored.
            HasEDespatch = !string.IsNullOrWhiteSpace(gr.EDespatchUUID);
            RelatedDespatchNumber = gr.DespatchNumber;
            RelatedDespatchDate = gr.DespatchDate;
            RelatedVehicleNumber = gr.VehicleNumber;
            RelatedDriverName = gr.DriverName;
            RelatedCarrierName = gr.CarrierName;
            RelatedShippedDate = gr.ShippedDate;

            // Lot ids are deduplicated so each lot is loaded once even when several receipt lines
            // share it.
            var grDetails = gr.Details.ToList();
            var lotIds = grDetails
                .Where(d => d.InventoryLotId.HasValue)
                .Select(d => d.InventoryLotId!.Value)
                .Distinct()
                .ToList();

            // 3) Lotları toplu yükle
            var lotsById = new Dictionary<int, InventoryLot>();
            // With no lot ids the query is skipped and the dictionary stays empty, so every line
            // falls back to its internal lot number or "—".
            if (lotIds.Count > 0)
            {
                lotsById = await context.Set<InventoryLot>()
                    .Include(l => l.Warehouse)
                    .Where(l => lotIds.Contains(l.Id))
                    .AsNoTracking()
                    .ToDictionaryAsync(l => l.Id);
            }

            // 4) Inspection emirlerini toplu yükle (0 veya 1 / lot)
            var inspections = await context.Set<InspectionOrder>()
                .Include(io => io.Details)
                .Where(io => io.GoodsReceiptId == grId.Value)
                .AsNoTracking()
                .ToListAsync();

            // 5) stok linki: lotNumber listesi
            var lotNumbers = grDetails
                .Select(d => d.InternalLotNumber)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToList();
            // Both the receipt lines' internal numbers and the loaded lots' own numbers are
            // collected, because ComputeStockBeforeAfter looks transactions up by whichever number
            // names each line's lot.
            foreach (var l in lotsById.Values)
            {
                if (!string.IsNullOrWhiteSpace(l.LotNumber)) lotNumbers.Add(l.LotNumber!);
            }
            // Duplicates are dropped before the list is sent to the database as a Contains filter.
            lotNumbers = lotNumbers.Distinct().ToList();

            // Tüm ilgili transactionları önceden bir kez yükle ve lotNumber bazlı grupla
            var grouped = new Dictionary<string, List<(decimal Quantity, InventoryTransactionType TransactionType, string ReferenceType, int? ReferenceId, int Id)>>();
            // One query loads every transaction for these lots ordered by date, then id; that
            // order is kept inside each group and is what the running balance in
            // ComputeStockBeforeAfter relies on.
            if (lotNumbers.Count > 0)
            {
                var txs = await context.Set<InventoryTransaction>()
                    .Where(t => lotNumbers.Contains(t.LotNumber))
                    .OrderBy(t => t.TransactionDate)
                    .ThenBy(t => t.Id)
                    .Select(t => new
                    {
                        t.LotNumber,
                        t.Quantity,
                        t.TransactionType,
                        t.ReferenceType,
                        t.ReferenceId,
                        t.Id
                    })
                    .AsNoTracking()
                    .ToListAsync();

                foreach (var t in txs)
                {
                    // Groups by lot number, appending in query order.
                    if (!grouped.TryGetValue(t.LotNumber!, out var list))
                    {
                        list = new List<(decimal, InventoryTransactionType, string, int?, int)>();
                        grouped[t.LotNumber!] = list;
                    }
                    list.Add((t.Quantity, t.TransactionType, t.ReferenceType, t.ReferenceId, t.Id));
                }
            }

            // 6) Satırları oluştur
            var rows = new List<LineStockVM>();
            var qcPass = 0; var qcFail = 0; var qcPend = 0;
            // Receipt lines are indexed by id for the direct ReceiptDetailId match below.
            var detailByLookup = grDetails.ToDictionary(d => d.Id);

            foreach (var inv in EditingDetails)
            {
                // Mal Kabul detayı bul (ReceiptDetailId öncelikli, yoksa ProductId)
                GoodsReceiptDetail? grd = null;
                // A line's own ReceiptDetailId wins; otherwise the first receipt line with the
                // same product is used, so two invoice lines of one product without
                // ReceiptDetailId both map to that same receipt line.
                if (inv.ReceiptDetailId is int rid && detailByLookup.TryGetValue(rid, out var d1))
                {
                    grd = d1;
                }
                else if (inv.ProductId.HasValue)
                {
                    grd = grDetails.FirstOrDefault(d => d.ProductId == inv.ProductId.Value);
                }
                // Invoice lines matching no receipt line, product-less lines included, get no row,
                // so the row count can be below the line count.
                if (grd is null) continue;

                InventoryLot? logicalLot = null;
                if (grd.InventoryLotId is int lid) lotsById.TryGetValue(lid, out logicalLot);
                // The lot number shown and used for stock is the receipt line's internal number
                // when set, else the linked lot's number, else "—", which matches no transaction
                // group.
                var sysLot = string.IsNullOrWhiteSpace(grd.InternalLotNumber)
                    ? (logicalLot?.LotNumber ?? "—")
                    : grd.InternalLotNumber;

                // The receipt id lets the movement this receipt caused be picked out of the lot's
                // history.
                var sb = EditPurchaseInvoiceViewModel.ComputeStockBeforeAfter(grouped, sysLot, grId.Value, grd.AcceptedQuantity);

                var row = new LineStockVM
                {
                    ProductName = inv.Product?.ProductName ?? grd.Product?.ProductName ?? $"Ürün #{grd.ProductId}",
                    WarehouseName = logicalLot?.Warehouse?.WarehouseName ?? RelatedWarehouseName ?? "—",
                    LotNumber = sysLot,
                    SupplierLotNumber = grd.SupplierLotNumber,
                    AcceptedQuantity = grd.AcceptedQuantity,
                    StockBefore = sb.Before,
                    StockAfter = sb.After,
                    QualityStatusText = logicalLot != null
                        ? EditPurchaseInvoiceViewModel.EnumDesc(logicalLot.QualityStatus) : "—"
                };

                // Inspection emri (mal kabul detayı üzerinden)
                var io = inspections.FirstOrDefault(x => x.GoodsReceiptDetailId == grd.Id)
                      ?? inspections.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.LotNumber)
                                                       && x.LotNumber == grd.InternalLotNumber);
                // The inspection order is found by receipt-line id first, then by a non-blank lot
                // number equal to the internal one; a found order decides the QC tally, otherwise
                // the lot's quality status does.
                if (io is not null)
                {
                    row.InspectionResultText = EditPurchaseInvoiceViewModel.EnumDesc(io.Result);
                    // Score: share of the order's measured parameters that passed (0-100).
                    var olculen = io.Details.Where(x => x.Result != InspectionResult.Pending).ToList();
                    // Pending parameters are left out of both counts, and with none measured the
                    // score stays null. Example: 5 measured, 4 passed gives 100 × 4 / 5 = 80.0.
                    row.QualityScore = olculen.Count == 0 ? null
                        : Math.Round(100m * olculen.Count(x => x.Result == InspectionResult.Pass) / olculen.Count, 1);
                    row.InspectionDate = io.ActualEndDate;
                    // Any inspection result other than Pass or Fail counts as pending.
                    if (io.Result == InspectionResult.Pass) qcPass++;
                    else if (io.Result == InspectionResult.Fail) qcFail++;
                    else qcPend++;
                }
                else if (logicalLot != null)
                {
                    // Without an inspection order, Approved and Rejected lot statuses map to pass
                    // and fail, and every other status to pending.
                    if (logicalLot.QualityStatus == QualityStatus.Approved) qcPass++;
                    else if (logicalLot.QualityStatus == QualityStatus.Rejected) qcFail++;
                    else qcPend++;
                }

                rows.Add(row);
            }

            // Results are published together after the loop, so the panel never shows a half-built
            // list.
            LineStockRows = new ObservableCollection<LineStockVM>(rows);
            QcPassCount = qcPass;
            QcFailCount = qcFail;
            QcPendingCount = qcPend;
            // Example: 3 rows from a receipt with 4 lines, 2 passed and 1 pending, read "Kalem 3 ·
            // Mal Kabul 4 lot · QC: Geçti 2 / Kaldı 0 / Bekliyor 1".
            StockSummary = rows.Count == 0
                ? "Bu faturaya bağlı stok/kalite satırı bulunamadı."
                : $"Kalem {rows.Count} · Mal Kabul {grDetails.Count} lot · QC: Geçti {qcPass} / Kaldı {qcFail} / Bekliyor {qcPend}";
        }
        catch
        {
            // Sipariş/GR/Stok/QC panelinde bir hata olursa, mevcut sekmeler çökmesin.
        }
    }

    // ==================== HELPERS ====================

    /// <summary>
    /// Önceden indirgenmiş transaction verisi ile fatura-satıra eşlenmiş lot için stok önce/sonra hesabı.
    /// </summary>
    private static (decimal Before, decimal After) ComputeStockBeforeAfter(
        Dictionary<string, List<(decimal Quantity, InventoryTransactionType TransactionType, string ReferenceType, int? ReferenceId, int Id)>> grouped,
        string lotNumber, int goodsReceiptId, decimal accepted)
    {
        // A lot with no transactions reports 0 before and the accepted quantity after, as if this
        // receipt were its first movement.
        if (!grouped.TryGetValue(lotNumber, out var list) || list.Count == 0)
        {
            return (0, accepted);
        }

        // Bakiye akışını hareket sırasıyla ilerlet
        decimal running = 0;

        // Two candidates are tracked in one pass: the first transaction referencing this goods
        // receipt, and as fallback the first positive Receipt-type transaction; each keeps the
        // balance just before and just after it.
        decimal? before = null, after = null;
        decimal? beforeAlt = null, afterAlt = null;

        foreach (var t in list)
        {
            // The balance is the running sum of signed quantities in the pre-sorted order.
            // Example: +50 from another receipt, −20, then +30 referencing this receipt give
            // balances 50, 30, 60, so the result is (30, 60); without that reference the fallback
            // gives (0, 50).
            var del = running;
            running += t.Quantity;

            // The after-is-null checks keep only the first match of each kind.
            if (after is null
                && string.Equals(t.ReferenceType, "GoodsReceipt", StringComparison.Ordinal)
                && t.ReferenceId == goodsReceiptId)
            {
                before = del;
                after = running;
            }
            if (afterAlt is null && t.TransactionType == InventoryTransactionType.Receipt && t.Quantity > 0)
            {
                beforeAlt = del;
                afterAlt = running;
            }
        }

        // The direct reference to this receipt beats the fallback; with neither found the result
        // is (0, accepted).
        if (after is not null)
        {
            return (before!.Value, after.Value);
        }
        if (afterAlt is not null)
        {
            return (beforeAlt!.Value, afterAlt!.Value);
        }
        return (0, accepted);
    }

    /// <summary>
    /// Returns the enum field's Description text when present, and the plain ToString value
    /// otherwise or when the value names no single field.
    /// </summary>
    private static string EnumDesc(Enum value) => value
        .GetType().GetField(value.ToString())?
        .GetCustomAttributes(typeof(DescriptionAttribute), false)
        .Cast<DescriptionAttribute>().FirstOrDefault()?.Description
        ?? value.ToString();

    // ==================== COMMANDS ====================

    [RelayCommand]
    private void AddDetail()
    {
        // Ignored on invoices that are neither Draft nor Pending.
        if (!CanSave) return;

        var nextLineNumber = EditingDetails.Count > 0
            ? EditingDetails.Max(d => d.LineNumber) + 1
            : 1;

        // A blank line starts at quantity 1 with no product, price or tax, so it adds nothing to
        // the totals until edited.
        var detail = new PurchaseInvoiceDetail
        {
            InvoiceId = EditingInvoiceId,
            LineNumber = nextLineNumber,
            Quantity = 1,
            IsActive = true
        };

        EditingDetails.Add(detail);
        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(RemainingAmount));
    }

    [RelayCommand]
    private async Task OpenProductPickerAsync()
    {
        if (!CanSave) return;

        try
        {
            // A fresh picker is built and initialized before the modal dialog opens; a cancelled
            // dialog, an unsuccessful pick or an empty selection adds no lines.
            var dialogVm = new ProductPickerDialogViewModel(_dbContextFactory, null);
            await dialogVm.InitializeAsync(null, false);

            var dialog = new ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow
            };

            var result = dialog.ShowDialog();
            if (result != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            // Seçilen ürünleri faturaya ekle
            foreach (var row in dialogVm.PickedProducts)
            {
                // The unit is the product's base unit if it is among the active units in Units;
                // otherwise UnitId is 0 and Unit is null.
                var unit = Units.FirstOrDefault(u => u.Id == row.Product.BaseUnitId);

                var nextLineNumber = EditingDetails.Count > 0
                    ? EditingDetails.Max(d => d.LineNumber) + 1
                    : 1;

                EditingDetails.Add(new PurchaseInvoiceDetail
                {
                    InvoiceId = EditingInvoiceId,
                    LineNumber = nextLineNumber,
                    Quantity = 1,
                    IsActive = true,
                    ProductId = row.ProductId,
                    Product = row.Product,
                    UnitId = unit?.Id ?? 0,
                    Unit = unit
                });
            }

            OnPropertyChanged(nameof(SubTotal));
            OnPropertyChanged(nameof(TotalDiscount));
            OnPropertyChanged(nameof(TotalTax));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(RemainingAmount));
        }
        catch (Exception ex)
        {
            SetError($"Ürün seçim penceresi açılırken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void RemoveDetail(PurchaseInvoiceDetail? detail)
    {
        // A null argument or a status that cannot be saved does nothing.
        if (detail is null || !CanSave) return;

        EditingDetails.Remove(detail);

        var lineNumber = 1;
        foreach (var d in EditingDetails.OrderBy(x => x.LineNumber))
        {
            d.LineNumber = lineNumber++;
        }

        OnPropertyChanged(nameof(SubTotal));
        OnPropertyChanged(nameof(TotalDiscount));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(RemainingAmount));
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!CanSave) return;

        ClearError();
        SuccessMessage = null;

        // An invoice with no lines is rejected before any database work.
        if (EditingDetails.Count == 0)
        {
            SetError("En az bir fatura kalemi eklemelisiniz!");
            return;
        }

        try
        {
            IsLoading = true;

            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // Tracked, unlike LoadInvoiceAsync, because the header and the removed lines are
            // changed through this context.
            var entity = await context.Set<PurchaseInvoice>()
                .Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.Id == EditingInvoiceId);

            if (entity is null)
            {
                SetError("Fatura bulunamadı!");
                return;
            }

            // Header alanları
            entity.SupplierInvoiceNumber = SupplierInvoiceNumber;
            entity.DueDate = DueDate;
            entity.ExchangeRate = ExchangeRate;
            // A payment term id of 0 or none is stored as null.
            entity.PaymentTermId = SelectedPaymentTermId > 0 ? SelectedPaymentTermId : null;
            entity.Notes = Notes;

            // Date, supplier and currency change only on Draft invoices, supplier and currency
            // only for a positive id; Pending invoices keep their stored values.
            if (IsDraft)
            {
                entity.InvoiceDate = InvoiceDate;
                if (SelectedSupplierId > 0) entity.SupplierId = SelectedSupplierId;
                if (SelectedCurrencyId > 0) entity.CurrencyId = SelectedCurrencyId;
            }

            // Kalemleri yeniden oluştur
            context.Set<PurchaseInvoiceDetail>().RemoveRange(entity.Details);

            // Every stored line was marked for removal just above and new rows are added below, so
            // lines are replaced, renumbered from 1 in collection order, and get new ids on save.
            var lineNumber = 1;
            decimal totalSubTotal = 0;
            decimal totalDiscount = 0;
            decimal totalTax = 0;

            foreach (var detail in EditingDetails)
            {
                // Tutarları ortak matematikle hesapla (Alış Faturası Formülü Sözleşmesi §2.2)
                var kdvOrani = Taxes.FirstOrDefault(t => t.Id == detail.TaxId)?.Rate;
                // The rate comes from the line's TaxId among the active taxes in Taxes; with no
                // match, rate 0 is passed and the line's typed TaxAmount is kept.
                var matSonuc = AlisFaturaMatematigi.Satir(
                    detail.Quantity, detail.UnitPrice, detail.DiscountPercent, kdvOrani ?? 0m);
                // Gross, discount, net and VAT come from the shared line math, so a changed rate or
                // price gives its VAT; a line without a chosen rate keeps the VAT typed on it.
                var lineSubTotal = matSonuc.Brut;
                var lineDiscountAmount = matSonuc.Iskonto;
                if (kdvOrani.HasValue) detail.TaxAmount = matSonuc.Kdv;

                // Each editable field is copied into a new entity, but discount and line total
                // come from the shared line math instead of the line's own fields.
                var newDetail = new PurchaseInvoiceDetail
                {
                    InvoiceId = entity.Id,
                    LineNumber = lineNumber++,
                    ProductId = detail.ProductId,
                    Description = detail.Description,
                    Quantity = detail.Quantity,
                    UnitId = detail.UnitId,
                    UnitPrice = detail.UnitPrice,
                    DiscountPercent = detail.DiscountPercent,
                    DiscountAmount = lineDiscountAmount,
                    TaxId = detail.TaxId,
                    TaxAmount = detail.TaxAmount,
                    LineTotal = matSonuc.Net,
                    OrderDetailId = detail.OrderDetailId,
                    ReceiptDetailId = detail.ReceiptDetailId,
                    LineType = detail.LineType,
                    AccountCode = detail.AccountCode,
                    CaseQuantity = detail.CaseQuantity,
                    UnitsPerCase = detail.UnitsPerCase,
                    PackageDefinitionId = detail.PackageDefinitionId,
                    MatchedQuantity = detail.MatchedQuantity,
                    IsActive = true
                };

                context.Set<PurchaseInvoiceDetail>().Add(newDetail);

                // Header totals add gross, discount and line tax, and TotalAmount is gross minus
                // discount plus tax, the same shape as GrandTotal.
                totalSubTotal += lineSubTotal;
                totalDiscount += lineDiscountAmount;
                totalTax += detail.TaxAmount;
            }

            entity.SubTotal = totalSubTotal;
            entity.DiscountAmount = totalDiscount;
            entity.TaxAmount = totalTax;
            entity.TotalAmount = totalSubTotal - totalDiscount + totalTax;

            // Denetle is called on the same context before SaveChangesAsync, with a summary that
            // converts the total by ExchangeRate, using 1 for a zero or negative rate, rounded to
            // two places.
            context.Denetle(
                modul: "Depo",
                islem: "Update",
                hedefTablo: "PurchaseInvoice",
                hedefId: entity.Id,
                ozet: $"Alış faturası güncellendi: {entity.InvoiceNumber} — {Suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.CompanyName} " +
                       $"({Math.Round(entity.TotalAmount * (entity.ExchangeRate > 0 ? entity.ExchangeRate : 1), 2):N2} TL)",
                belgeNo: entity.InvoiceNumber,
                onem: "INFO");
            await context.SaveChangesAsync();

            // Reloading replaces EditingDetails with the saved rows and raises the totals, so the
            // snapshot taken next matches what was stored.
            await LoadInvoiceAsync(EditingInvoiceId);

            // Kaydet sonrası snapshot'u güncelle
            _originalSnapshot = CreateSnapshot();

            SuccessMessage = "Fatura başarıyla güncellendi!";
            // The delay continuation runs off the UI thread, so the message is cleared through the
            // application dispatcher after three seconds.
            _ = Task.Delay(3000).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ApproveInvoiceAsync()
    {
        if (!CanApprove) return;

        try
        {
            IsLoading = true;
            ClearError();

            // The approval, including any accounting posting, is done by
            // PurchaseInvoiceApprovalFlow; the posting service is resolved optionally and is null
            // when not registered.
            var sonuc = await PurchaseInvoiceApprovalFlow.ApproveAsync(
                _dbContextFactory,
                EditingInvoiceId,
                userId: 0,
                posting: _serviceProvider.GetService(typeof(CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService)) as CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService);

            // A failed result shows its error text or a default message and leaves the status
            // unchanged.
            if (!sonuc.Basarili)
            {
                SetError(sonuc.Hata ?? "Fatura onaylanamadı.");
                return;
            }

            // Status and date are set on the screen instead of reloaded, and the date comes from
            // the local clock.
            InvoiceStatus = PurchaseInvoiceStatus.Approved;
            ApprovalDate = DateTime.Now;
            _originalSnapshot = CreateSnapshot();

            // When Hata is set on a successful result, Mesaj is shown in the error area even
            // though the status is already Approved.
            if (sonuc.Hata is not null)
            {
                // Mali muhasebe kaydı atlandı ama fatura onayı başarılı
                SetError(sonuc.Mesaj);
            }
            else
            {
                SuccessMessage = sonuc.Mesaj;
            }

            _ = Task.Delay(3000).ContinueWith(_ => System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
        }
        catch (Exception ex)
        {
            SetError($"Onaylama sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteInvoiceAsync()
    {
        // Only Draft invoices can be deleted.
        if (!CanDelete) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var entity = await context.Set<PurchaseInvoice>()
                .Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.Id == EditingInvoiceId);

            if (entity is null)
            {
                SetError("Fatura bulunamadı!");
                return;
            }

            // Lines are removed explicitly along with the header, and the Denetle call marked
            // CRITICAL is queued before the single SaveChangesAsync.
            context.Set<PurchaseInvoiceDetail>().RemoveRange(entity.Details);
            context.Set<PurchaseInvoice>().Remove(entity);
            context.Denetle(
                modul: "Depo",
                islem: "HardDelete",
                hedefTablo: "PurchaseInvoice",
                hedefId: entity.Id,
                ozet: $"Alış faturası kalıcı silindi: {entity.InvoiceNumber} — {Suppliers.FirstOrDefault(s => s.Id == entity.SupplierId)?.CompanyName} " +
                       $"({Math.Round(entity.TotalAmount * (entity.ExchangeRate > 0 ? entity.ExchangeRate : 1), 2):N2} TL)",
                belgeNo: entity.InvoiceNumber,
                onem: "CRITICAL");
            await context.SaveChangesAsync();

            // Navigation happens only after a successful save; on failure the screen stays open
            // with the error.
            NavigateBackToList();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // With snapshot changes, navigation is deferred to the leave dialog; otherwise it happens
        // at once.
        if (HasUnsavedChanges())
        {
            RequestLeave(() => NavigateBackToList());
            return;
        }

        NavigateBackToList();
    }

    private void NavigateBackToList()
    {
        // Resolves the main view model at call time and asks it to return to the invoice list or
        // open it.
        var mainViewModel = _serviceProvider.GetRequiredService<MainViewModel>();
        mainViewModel.GoBackToOrNavigate(typeof(PurchaseInvoicesViewModel));
    }
}
