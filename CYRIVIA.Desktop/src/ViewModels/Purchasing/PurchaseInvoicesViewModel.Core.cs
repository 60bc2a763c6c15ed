/*
 * Drives the purchase invoice list and its e-invoice modal. LoadDataAsync applies every filter to
 * one query, reads the current page newest first, and computes the totals over the whole filtered
 * set. Search and clear-filters return to page 1 before loading, while the paging commands only
 * move within the known page count. Opening a row records its id so the reload on return can
 * reselect it. The e-invoice modal works on the selected invoice or on the ticked rows of the
 * current page, and FindAndLinkUUIDAsync matches an invoice against the integrator's inbox and
 * outbox to store its UUID and kind.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Alış faturaları listesi: filters (text, dates, status, type, supplier, amount) with paging and
/// totals; new, edit and detail pages, scanned attachments and the e-invoice status check that
/// links an invoice to its UUID at the integrator and records its e-Fatura/e-Arşiv kind.
/// </summary>
public partial class PurchaseInvoicesViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly IAuthService? _authService;
    private readonly IEInvoiceService? _eInvoiceService;
    /// <summary>
    /// Id of the row last opened for edit or detail; the next load reselects it if it is on the
    /// page.
    /// </summary>
    private int? _sonAcilanId;

    public event Action? ExportToExcelRequested;
    public event Action? SatiriGorunurYapIstendi;

    [ObservableProperty] private bool _eInvoiceIsProcessing;
    [ObservableProperty] private string? _eInvoiceStatusMessage;
    [ObservableProperty] private string _eInvoiceStatusColor = "#1E88E5";
    [ObservableProperty] private bool _eInvoiceIsSent;
    [ObservableProperty] private ObservableCollection<EDocumentLog> _eInvoiceLogs = new();

    /// <summary>
    /// Every value of the enum, in declaration order, for the status filter.
    /// </summary>
    public PurchaseInvoiceStatus[] StatusOptions { get; } = Enum.GetValues<PurchaseInvoiceStatus>();

    public override string RequiredPermissionCode => "PURCH.INVOICES.VIEW";

    public PurchaseInvoicesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Alış Faturaları", "Tedarikçi faturaları, ödemeler ve e-Fatura durumu", "FileDocumentOutline")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _authService = serviceProvider.GetService<IAuthService>();
        _eInvoiceService = serviceProvider.GetService<IEInvoiceService>();
        // The backing fields are set directly, so no change notifications fire during
        // construction.
        _invoices = new();
        _filterSuppliers = new();
    }

    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    public async Task InitializeAsync()
    {
        // The supplier list uses its own short-lived context, which is closed before LoadDataAsync
        // opens another.
        await using (var context = await _contextFactory.CreateDbContextAsync())
        {
            FilterSuppliers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                .OrderBy(b => b.CompanyName).ToListAsync());
        }
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Soft-deleted invoices are excluded from the list and from all the totals below.
            var query = context.PurchaseInvoices.AsNoTracking().Include(i => i.Supplier).Where(i => !i.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Matching ignores case and covers our invoice number, the supplier's number when
                // set, and the supplier name.
                var s = SearchText.Trim().ToLower();
                query = query.Where(i => i.InvoiceNumber.ToLower().Contains(s)
                    || (i.SupplierInvoiceNumber != null && i.SupplierInvoiceNumber.ToLower().Contains(s))
                    || i.Supplier.CompanyName.ToLower().Contains(s));
            }
            if (StartDate is { } start) query = query.Where(i => i.InvoiceDate >= start.Date);
            // The end date is inclusive. Midnight of the following day is the exclusive bound, so
            // any time on the chosen day passes.
            if (EndDate is { } end) { var until = end.Date.AddDays(1); query = query.Where(i => i.InvoiceDate < until); }
            if (FilterStatus is { } status) query = query.Where(i => i.Status == status);
            if (!string.IsNullOrEmpty(FilterInvoiceType)) query = query.Where(i => i.InvoiceTypeCode == FilterInvoiceType);
            // The supplier id is copied to a local so the query compares a plain value.
            if (SelectedFilterSupplier != null) { var sid = SelectedFilterSupplier.Id; query = query.Where(i => i.SupplierId == sid); }
            if (MinAmount is { } min) query = query.Where(i => i.TotalAmount >= min);
            if (MaxAmount is { } max) query = query.Where(i => i.TotalAmount <= max);

            TotalCount = await query.CountAsync();
            // There is always at least one page; for example, 120 invoices at a page size of 50
            // give 3 pages.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
            // Clamps the page before Skip when the filters leave fewer pages than the current one.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            Invoices = new ObservableCollection<PurchaseInvoice>(await query
                .OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id)
                .Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync());

            // Totals are over the filtered set, not only the page shown.
            TotalInvoices = TotalCount;
            // Summing as decimal? turns an empty set into null, which then becomes 0.
            TotalAmount = await query.SumAsync(i => (decimal?)i.TotalAmount) ?? 0;
            PaidAmount = await query.SumAsync(i => (decimal?)i.PaidAmount) ?? 0;
            PendingAmount = TotalAmount - PaidAmount;
            var today = DateTime.Today;
            // Overdue means due before today and not fully paid. This counts the whole filtered
            // set, not just the page shown.
            OverdueCount = await query.CountAsync(i => i.DueDate < today && i.TotalAmount > i.PaidAmount);
            IsDataInitialized = true;
            // The last opened row is reselected only if it is on the page just loaded.
            if (_sonAcilanId is int id && Invoices.FirstOrDefault(i => i.Id == id) is { } row)
            {
                SelectedInvoice = row;
                SatiriGorunurYapIstendi?.Invoke();
            }
        }
        catch (Exception ex)
        {
            SetError($"Faturalar yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new search always starts on page 1.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // The search text becomes empty rather than null; either way, the text filter is skipped.
        SearchText = "";
        StartDate = EndDate = null;
        FilterStatus = null;
        FilterInvoiceType = null;
        SelectedFilterSupplier = null;
        MinAmount = MaxAmount = null;
        await SearchAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await LoadDataAsync();
    }

    partial void OnIsAllSelectedChanged(bool value)
    {
        // Only rows on the current page are ticked or unticked.
        foreach (var inv in Invoices) inv.IsSelectedForEInvoice = value;
        // A new collection holding the same rows replaces the old one, raising a change for
        // Invoices so bound views refresh the check marks.
        Invoices = new ObservableCollection<PurchaseInvoice>(Invoices);
    }

    [RelayCommand]
    private async Task NewInvoiceAsync()
    {
        var vm = _serviceProvider.GetRequiredService<CreatePurchaseInvoiceViewModel>();
        await vm.InitializeAsync(null);
        await Main.ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task EditInvoiceAsync()
    {
        if (SelectedInvoice == null) return;
        _sonAcilanId = SelectedInvoice.Id;
        await Main.NavigateToEditPurchaseInvoice(SelectedInvoice.Id);
    }

    [RelayCommand]
    private async Task ViewDetailAsync()
    {
        if (SelectedInvoice == null) return;
        _sonAcilanId = SelectedInvoice.Id;
        await Main.NavigateToPurchaseInvoiceDetail(SelectedInvoice.Id);
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();

    [RelayCommand]
    private Task OpenEInvoiceModalAsync() => EInvoiceModaliAcAsync(false);

    [RelayCommand]
    private Task OpenMultiEInvoiceModalAsync() => EInvoiceModaliAcAsync(true);

    /// <summary>Opens the e-invoice modal for the selected invoice, or for the ticked ones.</summary>
    private async Task EInvoiceModaliAcAsync(bool multi)
    {
        IsMultiEInvoiceModal = multi;
        if (!multi && SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        // Multi mode takes the ticked rows of the current page; single mode takes the selected
        // invoice.
        var secili = multi ? Invoices.Where(i => i.IsSelectedForEInvoice).ToList() : new List<PurchaseInvoice> { SelectedInvoice! };
        if (secili.Count == 0) { SetError("Lütfen en az bir fatura işaretleyiniz!"); return; }
        // The supplier's own number is shown when it has one; otherwise our number is used.
        EInvoiceInvoiceNumber = string.Join(", ", secili.Select(i => i.SupplierInvoiceNumber ?? i.InvoiceNumber));
        // Each supplier name appears once, even when several ticked invoices share the same
        // supplier.
        EInvoiceSupplierName = string.Join(", ", secili.Select(i => i.Supplier?.CompanyName).Distinct());
        // UUID and status are shown only in single mode.
        EInvoiceUUID = multi ? null : SelectedInvoice!.EInvoiceUUID;
        EInvoiceModalStatus = multi ? null : SelectedInvoice!.EInvoiceStatus;
        // An invoice counts as sent once it has a UUID.
        EInvoiceIsSent = !multi && !string.IsNullOrEmpty(EInvoiceUUID);
        EInvoiceStatusMessage = null;
        EInvoiceLogs.Clear();
        // Logs are read only when a single invoice is open.
        if (!multi) await LoadEInvoiceLogsAsync(SelectedInvoice!.Id);
        IsEInvoiceModalOpen = true;
    }

    [RelayCommand]
    private void CloseEInvoiceModal() => IsEInvoiceModalOpen = false;

    [RelayCommand]
    private Task CheckEInvoiceStatus() => CheckEInvoiceStatusAsync();

    /// <summary>
    /// Looks the invoice up in the integrator's inbox and outbox (±7 days around its date) by the
    /// supplier's, then our, invoice number; a hit stores its UUID and e-Fatura/e-Arşiv kind.
    /// </summary>
    private async Task FindAndLinkUUIDAsync(PurchaseInvoice invoice)
    {
        if (_eInvoiceService == null) return;
        // The search window is seven days either side of the invoice date, so an invoice dated day
        // D is looked for from D−7 to D+7.
        var from = invoice.InvoiceDate.AddDays(-7);
        var to = invoice.InvoiceDate.AddDays(7);
        var found = new List<EInvoiceSummary>();
        var inbox = await _eInvoiceService.GetInboxInvoicesAsync(from, to, 0, 500);
        // If the inbox or outbox call fails, it simply adds nothing, and the lookup goes on with
        // whatever was returned.
        if (inbox.IsSuccess && inbox.Data != null) found.AddRange(inbox.Data);
        var outbox = await _eInvoiceService.GetOutboxInvoicesAsync(from, to, 0, 500);
        if (outbox.IsSuccess && outbox.Data != null) found.AddRange(outbox.Data);
        // The supplier's number is tried first, then ours. The first summary whose number matches
        // ignoring case and that has a UUID wins.
        var match = new[] { invoice.SupplierInvoiceNumber, invoice.InvoiceNumber }
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => found.FirstOrDefault(f => string.Equals(f.InvoiceNumber, n, StringComparison.OrdinalIgnoreCase) && f.Uuid != null))
            .FirstOrDefault(f => f != null);
        if (match == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // FindAsync returns a tracked entity, so the changes below are written by
        // SaveChangesAsync.
        var dbInv = await context.PurchaseInvoices.FindAsync(invoice.Id);
        if (dbInv == null) return;
        // The list row is updated too, so the grid shows the link without a reload.
        dbInv.EInvoiceUUID = invoice.EInvoiceUUID = match.Uuid;
        dbInv.EInvoiceStatus = invoice.EInvoiceStatus = match.IsEArchive ? "e-Arşiv" : "e-Fatura";
        await context.SaveChangesAsync();
    }

    /// <summary>The integrator log lines of the invoice's e-document, found by its UUID.</summary>
    private async Task LoadEInvoiceLogsAsync(int invoiceId)
    {
        // The UUID is taken from the row on the current page; if there is none, the log list is
        // emptied.
        var uuid = Invoices.FirstOrDefault(i => i.Id == invoiceId)?.EInvoiceUUID;
        if (string.IsNullOrEmpty(uuid)) { EInvoiceLogs = new(); return; }
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Shows at most the 50 newest log entries for that UUID.
        EInvoiceLogs = new ObservableCollection<EDocumentLog>(await context.EDocumentLogs.AsNoTracking()
            .Where(l => l.UUID == uuid).OrderByDescending(l => l.CreatedDate).Take(50).ToListAsync());
    }

    /// <summary>
    /// Starts a reload on return without awaiting it. The current filters and page are kept, and
    /// the last opened row is reselected.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
