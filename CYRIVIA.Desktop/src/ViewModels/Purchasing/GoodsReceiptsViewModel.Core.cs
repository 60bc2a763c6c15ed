/*
 * Drives the goods receipt list and the incoming transfers tab. LoadDataAsync builds one query
 * from the status, supplier and search fields, counts it to size the pages, clamps CurrentPage and
 * reads the current page newest first; the filter and paging commands only adjust these fields and
 * call it again. Commands that open another page record the row's id in _sonAcilanId, and the
 * reload run by OnNavigatedBack reselects that row and raises SatiriGorunurYapIstendi. Undoing a
 * receipt takes two steps: RollbackPreviewAsync fills the preview and sets RollbackGeriAlinabilir,
 * and RollbackConfirmAsync acts only when that flag is true. The transfers list loads separately
 * whenever its tab comes into view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Mal kabul listesi: receipts filtered by status, supplier and free text with paging; new, edit,
/// detail and quality pages, the detail modal, the web-import rollback (preview, then undo) and
/// the incoming stock transfers tab (received from here).
/// </summary>
public partial class GoodsReceiptsViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// These services are optional and stay null when they are not registered in the container.
    /// </summary>
    private readonly IStockTransferService? _stockTransferService;
    private readonly IAuthorizationService? _authorizationService;
    private readonly IAuthService? _authService;
    /// <summary>
    /// True only while the supplier list is first filled and while ClearFiltersAsync resets the
    /// filters in bulk.
    /// </summary>
    private bool _isInitializingFilters;
    private int? _activeTemplateObservedUnitId;
    /// <summary>
    /// Id of the row last opened for edit, detail, quality or put-away. It is kept so the list can
    /// select that row again after a reload.
    /// </summary>
    private int? _sonAcilanId;

    public event Action? ExportToExcelRequested;
    /// <summary>
    /// Raised after a reload has reselected the last opened row, so the view can bring that row
    /// into sight.
    /// </summary>
    public event Action? SatiriGorunurYapIstendi;

    [ObservableProperty] private ObservableCollection<GoodsReceipt> _items = new();
    [ObservableProperty] private GoodsReceipt? _selectedItem;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private string? _selectedStatusFilter;
    [ObservableProperty] private BusinessPartner? _selectedSupplierFilter;
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 50;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _totalPages = 1;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private ObservableCollection<IncomingTransferRow> _incomingTransfers = new();

    /// <summary>Status filter choices: the stored status codes with their labels.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> StatusFilterOptions { get; } = new List<KeyValuePair<string, string>>
    {
        new("", "Tümü"), new("PENDING", "Bekliyor"), new("CONFIRMED", "Onaylandı"), new("CANCELLED", "İptal")
    };

    public override string RequiredPermissionCode => "PURCH.RECEIPTS.VIEW";

    /// <summary>
    /// Undo is offered for any status except CANCELLED; the preview still decides whether the undo
    /// is actually allowed.
    /// </summary>
    public bool CanRollbackSelected => SelectedItem != null && SelectedItem.Status != "CANCELLED";
    /// <summary>Yerleştirme yalnız KK onaylı (QC_APPROVED) mal kabulde açılır.</summary>
    public bool CanPutAwaySelected => SelectedItem?.Status == "QC_APPROVED";
    /// <summary>
    /// Mirrors IsLoading for the view's loading overlay.
    /// </summary>
    public bool YuklemeKaplamasiGorunur => IsLoading;
    public bool CreateFromTemplateNameReadonly => CreateFromTemplateBusy;

    public string ActiveFilterSummary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(SelectedStatusFilter))
                parts.Add("Durum: " + StatusFilterOptions.FirstOrDefault(o => o.Key == SelectedStatusFilter).Value);
            if (SelectedSupplierFilter != null) parts.Add("Tedarikçi: " + SelectedSupplierFilter.CompanyName);
            // For example, with status PENDING and a supplier both set, this yields "Durum:
            // Bekliyor · Tedarikçi: " followed by the company name.
            return parts.Count == 0 ? "Filtre yok" : string.Join(" · ", parts);
        }
    }

    public GoodsReceiptsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Mal Kabul", "Giriş kayıtları (mal kabul irsaliyeleri) ve gelen transferler", "TruckDelivery")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _stockTransferService = serviceProvider.GetService<IStockTransferService>();
        _authorizationService = serviceProvider.GetService<IAuthorizationService>();
        _authService = serviceProvider.GetService<IAuthService>();
    }

    /// <summary>
    /// Resolved from the container on each use rather than once in the constructor.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Suppliers are read only on a load that finds the list empty; later loads reuse the
            // same list.
            if (Suppliers.Count == 0)
            {
                _isInitializingFilters = true;
                // Only active partners typed Supplier or Both are included, sorted by company
                // name.
                Suppliers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync());
                _isInitializingFilters = false;
            }
            var query = context.GoodsReceipts.AsNoTracking().Include(r => r.Supplier).Include(r => r.Warehouse).Include(r => r.PurchaseOrder)
                .Where(r => !r.IsDeleted);
            if (!string.IsNullOrEmpty(SelectedStatusFilter)) query = query.Where(r => r.Status == SelectedStatusFilter);
            if (SelectedSupplierFilter != null)
            {
                // Copied to a local so the query captures a plain id instead of the selected
                // entity.
                var supplierId = SelectedSupplierFilter.Id;
                query = query.Where(r => r.SupplierId == supplierId);
            }
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The term and the columns are both lower-cased, so matching ignores case. The
                // search covers receipt number, despatch number (when set) and supplier name.
                var s = SearchText.Trim().ToLower();
                query = query.Where(r => r.ReceiptNumber.ToLower().Contains(s)
                    || (r.DespatchNumber != null && r.DespatchNumber.ToLower().Contains(s))
                    || r.Supplier.CompanyName.ToLower().Contains(s));
            }
            TotalCount = await query.CountAsync();
            // There is always at least one page. For example, 101 matches at 50 per page give
            // ceil(2.02) = 3 pages, and 0 matches give 1 page.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalCount / (double)PageSize));
            // Filters can shrink the set below the current page. For example, on page 3 a new
            // count of 40 makes TotalPages 1, so CurrentPage drops to 1 before Skip is computed.
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            Items = new ObservableCollection<GoodsReceipt>(await query
                .OrderByDescending(r => r.ReceiptDate).ThenByDescending(r => r.Id)
                .Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync());
            IsDataInitialized = true;
            // The last opened row is reselected only if it is on the page just loaded.
            if (_sonAcilanId is int id && Items.FirstOrDefault(r => r.Id == id) is { } row)
            {
                SelectedItem = row;
                SatiriGorunurYapIstendi?.Invoke();
            }
        }
        catch (Exception ex)
        {
            SetError($"Mal kabul kayıtları yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task SearchAsync() => LoadDataAsync();

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // The flag is raised around the four assignments and lowered before the single reload
        // below.
        _isInitializingFilters = true;
        SearchText = null;
        SelectedStatusFilter = null;
        SelectedSupplierFilter = null;
        CurrentPage = 1;
        _isInitializingFilters = false;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // At the last page this does nothing and no load runs.
        if (CurrentPage >= TotalPages) return;
        CurrentPage++;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        // On page 1 this does nothing and no load runs.
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await LoadDataAsync();
    }

    /// <summary>The incoming-transfers tab (index 1) loads its list when it comes into view.</summary>
    [RelayCommand]
    private async Task AktifSekmeGorunurOlduAsync(int index)
    {
        // Only the transfers tab triggers a load here, and its list is read again each time the
        // tab is shown; other indexes do nothing.
        if (index == 1) await LoadIncomingTransfersAsync();
    }

    [RelayCommand]
    private async Task NewReceiptAsync()
    {
        var vm = _serviceProvider.GetRequiredService<CreateGoodsReceiptViewModel>();
        // The create page is initialized before it is shown as a sub-page.
        await vm.InitializeAsync();
        await Main.ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task EditReceiptAsync()
    {
        if (SelectedItem == null) return;
        // The id is recorded before navigating, so the reload on return can find and reselect this
        // row.
        _sonAcilanId = SelectedItem.Id;
        await Main.NavigateToEditGoodsReceipt(SelectedItem.Id);
    }

    [RelayCommand]
    private async Task ViewDetailAsync()
    {
        if (SelectedItem == null) return;
        _sonAcilanId = SelectedItem.Id;
        await Main.NavigateToGoodsReceiptDetail(SelectedItem.Id, GoodsReceiptDetailTab.Details);
    }

    [RelayCommand]
    private async Task ViewQualityAsync()
    {
        if (SelectedItem == null) return;
        _sonAcilanId = SelectedItem.Id;
        await Main.NavigateToGoodsReceiptDetail(SelectedItem.Id, GoodsReceiptDetailTab.Quality);
    }

    /// <summary>KK onaylı mal kabulün lotlarını raflara yerleştirme sayfası (Yerleştir).</summary>
    [RelayCommand]
    private async Task PutAwayAsync()
    {
        // Repeats the put-away guard, so the command does nothing unless the selected receipt's
        // status is QC_APPROVED.
        if (SelectedItem == null || !CanPutAwaySelected) return;
        _sonAcilanId = SelectedItem.Id;
        await Main.NavigateToCompleteGoodsReceipt(SelectedItem.Id);
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();

    /// <summary>Opens the modal with the selected receipt and its lines.</summary>
    [RelayCommand]
    private async Task OpenDetayModalAsync()
    {
        if (SelectedItem == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The receipt is read again from the database rather than taken from the list row, so the
        // modal shows its current state.
        var receipt = await context.GoodsReceipts.AsNoTracking().Include(r => r.Supplier).Include(r => r.Warehouse)
            .FirstOrDefaultAsync(r => r.Id == SelectedItem.Id);
        // If the receipt is no longer found, the modal stays closed and no message is shown.
        if (receipt == null) return;
        DetayModel = new ReceiptDetailModel
        {
            Receipt = receipt,
            Lines = await context.GoodsReceiptDetails.AsNoTracking().Include(d => d.Product).Include(d => d.Unit)
                .Where(d => d.ReceiptId == receipt.Id).OrderBy(d => d.LineNumber).ToListAsync()
        };
        IsDetayModalAcik = true;
    }

    [RelayCommand]
    private void CloseDetayModal()
    {
        IsDetayModalAcik = false;
        // The rollback preview lives inside this modal, so it is closed along with it.
        IsRollbackPreviewOpen = false;
    }

    /// <summary>Shows what undoing the selected receipt would touch and whether anything blocks it.</summary>
    [RelayCommand]
    private async Task RollbackPreviewAsync()
    {
        if (SelectedItem == null) return;
        // The rollback service is resolved on each call. Without it, the preview reports an error
        // and stops.
        var service = _serviceProvider.GetService<IGoodsReceiptRollbackService>();
        if (service == null) { SetError("Geri alma servisi kullanılamıyor."); return; }
        var result = await service.PreviewAsync(SelectedItem.Id);
        // A failed result, or one without data, shows the service's message or a default one.
        if (!result.IsSuccess || result.Data == null) { SetError(result.ErrorMessage ?? "Önizleme alınamadı."); return; }
        var p = result.Data;
        RollbackBaslik = $"Geri Alma Önizleme — {p.ReceiptNumber}";
        RollbackOzet = $"{p.StokHareketiSayisi} stok hareketi, {p.MuayeneSayisi} muayene, {p.RafHareketiSayisi} raf hareketi silinecek.";
        RollbackLotlar = new ObservableCollection<string>(p.Lotlar);
        RollbackSiparisler = new ObservableCollection<string>(p.SiparisEtkileri);
        RollbackOtomatikSiparisler = new ObservableCollection<string>(p.SilinecekOtomatikSiparisler);
        RollbackIrsaliyeler = new ObservableCollection<string>(p.SerbestKalacakIrsaliyeler);
        // Each blocking item is shown as its Kaynak and Aciklama joined by a colon and a space.
        RollbackBloklar = new ObservableCollection<string>(p.Bloklar.Select(b => $"{b.Kaynak}: {b.Aciklama}"));
        // This flag is the gate that RollbackConfirmAsync checks before undoing anything.
        RollbackGeriAlinabilir = p.GeriAlinabilir;
        RollbackModalMesaji = p.GeriAlinabilir ? "Geri alma yapılabilir." : "Geri alma engellendi; engelleri kaldırın.";
        IsRollbackPreviewOpen = true;
    }

    [RelayCommand]
    private async Task RollbackConfirmAsync()
    {
        // Nothing happens unless a preview has marked the receipt as reversible.
        if (SelectedItem == null || !RollbackGeriAlinabilir) return;
        var service = _serviceProvider.GetService<IGoodsReceiptRollbackService>();
        if (service == null) return;
        try
        {
            IsLoading = true;
            // The user id falls back to 0 when there is no auth service or no signed-in user.
            var result = await service.RollbackAsync(SelectedItem.Id, _authService?.CurrentUser?.Id ?? 0);
            // On failure the message is shown in the still-open preview. Returning here skips the
            // reload, while the finally block still clears IsLoading.
            if (!result.IsSuccess) { RollbackModalMesaji = result.ErrorMessage ?? "Geri alma başarısız."; return; }
            IsRollbackPreviewOpen = false;
            IsDetayModalAcik = false;
            SuccessMessage = result.Data ?? "Giriş kaydı geri alındı.";
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after the finally block, so LoadDataAsync sets and clears IsLoading on its own.
        await LoadDataAsync();
    }

    [RelayCommand]
    private void CloseRollbackPreview() => IsRollbackPreviewOpen = false;

    /// <summary>Confirmed or shipped transfers not yet received, newest first.</summary>
    private async Task LoadIncomingTransfersAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Lists confirmed or shipped transfers that are not deleted, newest date first with id
            // as the tie-break. Each transfer's line count is a subquery in the same projection,
            // so the database counts the lines instead of loading them.
            var rows = await context.Set<StockTransfer>().AsNoTracking()
                .Where(t => !t.IsDeleted && (t.Status == TransferStatus.Confirmed || t.Status == TransferStatus.Shipped))
                .OrderByDescending(t => t.TransferDate).ThenByDescending(t => t.Id)
                .Select(t => new
                {
                    t.Id, t.TransferNumber, t.TransferDate, t.Status, t.ShippedDate, t.RequiresEDispatch,
                    From = t.FromWarehouse.WarehouseName, To = t.ToWarehouse.WarehouseName,
                    Lines = context.Set<StockTransferDetail>().Count(d => d.StockTransferId == t.Id)
                })
                .ToListAsync();
            // The rows are mapped to IncomingTransferRow in memory, where the status description
            // is computed and a null RequiresEDispatch becomes false.
            IncomingTransfers = new ObservableCollection<IncomingTransferRow>(rows.Select(t => new IncomingTransferRow
            {
                Id = t.Id, TransferNumber = t.TransferNumber, TransferDate = t.TransferDate, FromWarehouse = t.From, ToWarehouse = t.To,
                StatusDisplay = t.Status.GetDescription(), ShippedDate = t.ShippedDate,
                RequiresEDispatch = t.RequiresEDispatch == true, LineCount = t.Lines
            }));
        }
        catch (Exception ex)
        {
            // Errors are reported, but this load never touches IsLoading.
            SetError($"Gelen transferler yüklenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts a reload on return without awaiting it. LoadDataAsync catches its own errors and
    /// reselects the last opened row.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
