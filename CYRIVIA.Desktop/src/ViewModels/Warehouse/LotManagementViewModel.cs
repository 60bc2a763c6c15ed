/*
 * Loads active warehouses and lot-tracked products as filter choices, then queries inventory lots
 * with stock above zero. The lots are narrowed by warehouse, product and text in the database and
 * mapped to display items ordered by expiry date. Expiry-band counts come from that list before
 * the expiry-status filter trims it, and the trimmed list is paged in memory into Lots. Changing
 * the warehouse, product or status filter goes back to page one and searches again. The
 * quarantine, block and release commands confirm with the user, change the lot through a fresh
 * context, call Denetle, save, and search again so the grid shows the new state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

public partial class LotManagementViewModel : PageViewModel
{
    /// <summary>
    /// Permission code this page exposes through the base class.
    /// </summary>
    public override string RequiredPermissionCode => "WH.LOTS.VIEW";

    /// <summary>
    /// Every operation creates and disposes its own context from this factory, so no tracked
    /// entities live between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<LotDisplayItem> _lots = new();

    [ObservableProperty]
    private LotDisplayItem? _selectedLot;

    #region Filtreleme Özellikleri

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _criticalCount;

    [ObservableProperty]
    private int _warningCount;

    [ObservableProperty]
    private int _normalCount;

    [ObservableProperty]
    private int _expiredCount;

    [ObservableProperty]
    private int _totalLotCount;

    [ObservableProperty]
    private decimal _totalQuantity;

    /// <summary>
    /// These strings must match the cases of the status switch in SearchAsync exactly; any other
    /// value, including "Tumu", applies no expiry filter.
    /// </summary>
    public string[] SktStatusOptions { get; } = { "Tumu", "Kritik", "Uyari", "Normal", "Suresi Gecmis" };

    [ObservableProperty]
    private string _selectedSktStatus = "Tumu";

    /// <summary>
    /// Days after today that close the critical band; SearchAsync also copies this value and
    /// WarningDays into every display item.
    /// </summary>
    [ObservableProperty]
    private int _criticalDays = 7;

    /// <summary>
    /// Days after today that close the warning band; if this is not greater than CriticalDays, the
    /// warning band matches no lot.
    /// </summary>
    [ObservableProperty]
    private int _warningDays = 30;

    #endregion

    [ObservableProperty]
    private int _currentPage = 1;

    /// <summary>
    /// Rows per page; ApplyPaging divides by it, so it is expected to be positive.
    /// </summary>
    [ObservableProperty]
    private int _pageSize = 100;

    [ObservableProperty]
    private int _totalPages = 1;

    /// <summary>
    /// Result of the last search after the expiry-status filter and before paging; ApplyPaging
    /// slices it, and TotalLotCount is taken from it.
    /// </summary>
    private List<LotDisplayItem> _allLots = new();

    #region Detay Panel

    [ObservableProperty]
    private bool _isDetailViewOpen;

    #endregion

    #region Filtreleme Koleksiyonları

    [ObservableProperty]
    private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();

    [ObservableProperty]
    private ObservableCollection<Domain.Entities.MDM.Product> _products = new();

    [ObservableProperty]
    private Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private Domain.Entities.MDM.Product? _selectedProduct;

    #endregion

    /// <summary>
    /// Set while ClearFiltersAsync resets the filters, so the change handlers do not each start a
    /// search and only one search runs after the reset.
    /// </summary>
    private bool _isResettingFilters = false;

    /// <summary>Kalite ekranlarına dönüş için MainViewModel (isteğe bağlı — test veya tasarım zamanı null olabilir).</summary>
    private readonly MainViewModel? _mainViewModel;

    public LotManagementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, MainViewModel? mainViewModel = null)
        : base("Lot Yonetimi", "Parti ve SKT takibi", "Package")
    {
        _contextFactory = contextFactory;
        _mainViewModel = mainViewModel;
    }

    /// <summary>
    /// Lotun kaynak mal giriş belgesini kalite sekmesiyle açar.
    /// </summary>
    [RelayCommand]
    private async Task OpenQualityEvidenceAsync()
    {
        var lot = SelectedLot;
        // Navigation needs a selected lot with a receipt source and a main view model; otherwise
        // the command does nothing.
        if (lot == null || !lot.HasReceiptSource || _mainViewModel == null)
            return;
        // SourceReferenceId is read with .Value, so it must be set whenever HasReceiptSource is
        // true.
        await _mainViewModel.NavigateToGoodsReceiptDetail(lot.SourceReferenceId!.Value, GoodsReceiptDetailTab.Quality);
    }

    #region Veri Yükleme

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Depolari yukle
            var warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .AsNoTracking()
                .ToListAsync();
            // The collections are replaced, not cleared, so a selected warehouse or product keeps
            // pointing at the old object; the search filters by its Id, so the filter still
            // applies.
            Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);

            // Urun lot takibi acik olanlari yukle
            var products = await context.Products
                .Where(p => p.IsActive && p.RequiresLotTracking)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            Products = new ObservableCollection<Domain.Entities.MDM.Product>(products);

            // The lot search runs inside this try block, so its failures are reported through
            // SetError here, and finally resets IsLoading either way.
            await SearchAsync();
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // DateTime.Today is midnight of the current date, so an expiry with a time later today
        // falls after today and lands in the critical band rather than expired.
        var today = DateTime.Today;
        var criticalDate = today.AddDays(CriticalDays);
        var warningDate = today.AddDays(WarningDays);

        // Lots with zero or negative quantity are left out; the included product, warehouse,
        // location and unit supply the codes and names the mapping below reads.
        var query = context.Set<InventoryLot>()
            .Include(l => l.Product)
            .Include(l => l.Warehouse)
            .Include(l => l.Location)
            .Include(l => l.Unit)
            .Where(l => l.Quantity > 0)
            .AsQueryable();

        // Depo filtresi
        var warehouseId = SelectedWarehouse?.Id;
        if (warehouseId.HasValue)
        {
            query = query.Where(l => l.WarehouseId == warehouseId.Value);
        }

        // Urun filtresi
        var productId = SelectedProduct?.Id;
        if (productId.HasValue)
        {
            query = query.Where(l => l.ProductId == productId.Value);
        }

        // Metin arama
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The text is lowered with the invariant culture and compared with lowered lot numbers
            // and product names, so matching ignores case, and a lot matches if either one
            // contains the text.
            var search = SearchText.ToLowerInvariant();
            query = query.Where(l =>
                l.LotNumber.ToLower().Contains(search) ||
                l.Product!.ProductName.ToLower().Contains(search));
        }

        // Ordering by expiry puts the nearest expiries first on every page. In the mapping below,
        // a missing unit code becomes "AD" and a missing unit cost becomes zero, so 12 units at
        // 2.5 give TotalValue 30. RemainingDays is the day difference truncated to int, so an
        // expiry 5.5 days ahead shows 5, and it stays null without an expiry date.
        var items = await query.OrderBy(l => l.ExpiryDate).AsNoTracking().ToListAsync();

        // DTO'ya dönüştür
        _allLots = items.Select(l => new LotDisplayItem
        {
            Id = l.Id,
            LotNumber = l.LotNumber,
            ProductCode = l.Product?.ProductCode ?? "",
            ProductName = l.Product?.ProductName ?? "",
            WarehouseName = l.Warehouse?.WarehouseName ?? "",
            LocationCode = l.Location?.LocationCode,
            ManufacturingDate = l.ManufacturingDate,
            ExpiryDate = l.ExpiryDate,
            Quantity = l.Quantity,
            AvailableQuantity = l.AvailableQuantity,
            ReservedQuantity = l.ReservedQuantity,
            QuarantineQuantity = l.QuarantineQuantity,
            UnitCode = l.Unit?.UnitCode ?? "AD",
            QualityStatus = l.QualityStatus,
            UnitCost = l.UnitCost ?? 0,
            TotalValue = l.Quantity * (l.UnitCost ?? 0),
            RemainingDays = l.ExpiryDate.HasValue ? (int)(l.ExpiryDate.Value - today).TotalDays : null,
            ShelfLifeDays = l.Product?.ShelfLifeDays ?? 0,
            CriticalDays = CriticalDays,
            WarningDays = WarningDays,
            SourceType = l.SourceType,
            SourceReferenceId = l.SourceReferenceId
        }).ToList();

        // Temel istatistikleri hesapla
        CalculateStatistics(items, today);

        // SKT filtresini uygula
        _allLots = SelectedSktStatus switch
        {
            "Kritik" => _allLots.Where(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value <= criticalDate && l.ExpiryDate.Value > today).ToList(),
            "Uyari" => _allLots.Where(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value > criticalDate && l.ExpiryDate.Value <= warningDate).ToList(),
            "Normal" => _allLots.Where(l => !l.ExpiryDate.HasValue || l.ExpiryDate.Value > warningDate).ToList(),
            "Suresi Gecmis" => _allLots.Where(l => l.ExpiryDate.HasValue && l.ExpiryDate.Value <= today).ToList(),
            _ => _allLots
        };

        // Paging runs on the status-filtered list, while the band counts were computed from the
        // unfiltered result, so those counts do not change with the selected status.
        ApplyPaging();

        // Overrides the TotalLotCount set in CalculateStatistics, so the count shown matches the
        // status-filtered list while TotalQuantity still covers every lot before that filter.
        TotalLotCount = _allLots.Count;
    }

    private void ApplyPaging()
    {
        // Example: 250 lots with PageSize 100 give ceil(2.5) = 3 pages, and page 3 takes
        // Skip(200).Take(100), which yields 50 rows; an empty list still reports one page.
        TotalPages = Math.Max(1, (int)Math.Ceiling(_allLots.Count / (double)PageSize));
        
        // Clamps the page when a search shrinks the list; staying on page 3 when only 80 lots
        // remain moves back to page 1.
        if (CurrentPage > TotalPages)
            CurrentPage = TotalPages;
        if (CurrentPage < 1)
            CurrentPage = 1;

        Lots = new ObservableCollection<LotDisplayItem>(
            _allLots
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
        );
    }

    /// <summary>
    /// Each paging command changes CurrentPage only when it would move, then rebuilds Lots from
    /// _allLots without querying the database.
    /// </summary>
    [RelayCommand]
    private void FirstPage()
    {
        if (CurrentPage != 1)
        {
            CurrentPage = 1;
            ApplyPaging();
        }
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            ApplyPaging();
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            ApplyPaging();
        }
    }

    [RelayCommand]
    private void LastPage()
    {
        if (CurrentPage != TotalPages)
        {
            CurrentPage = TotalPages;
            ApplyPaging();
        }
    }

    /// <summary>
    /// Expired means expiry on or before today; critical is after today up to today plus
    /// CriticalDays; warning is after that up to today plus WarningDays; normal is later or has no
    /// expiry. With 7 and 30, expiry in 5 days is critical, in 20 days warning and in 45 days
    /// normal. When 0 &lt;= CriticalDays &lt;= WarningDays the four counts split the list without
    /// overlap. The status switch in SearchAsync repeats these conditions, so the two must change
    /// together.
    /// </summary>
    private void CalculateStatistics(List<InventoryLot> items, DateTime today)
    {
        // SKT istatistikleri
        var criticalDate = today.AddDays(CriticalDays);
        var warningDate = today.AddDays(WarningDays);

        CriticalCount = items.Count(l =>
            l.ExpiryDate.HasValue &&
            l.ExpiryDate.Value <= criticalDate &&
            l.ExpiryDate.Value > today);

        WarningCount = items.Count(l =>
            l.ExpiryDate.HasValue &&
            l.ExpiryDate.Value > criticalDate &&
            l.ExpiryDate.Value <= warningDate);

        NormalCount = items.Count(l =>
            !l.ExpiryDate.HasValue || l.ExpiryDate.Value > warningDate);

        ExpiredCount = items.Count(l =>
            l.ExpiryDate.HasValue && l.ExpiryDate.Value <= today);

        // Toplam istatistikleri
        TotalLotCount = items.Count;
        TotalQuantity = items.Sum(l => l.Quantity);
    }

    #endregion

    #region Komutlar

    [RelayCommand]
    private async Task QuarantineLotAsync()
    {
        if (SelectedLot == null) return;

        var result = MessageBox.Show(
            $"'{SelectedLot.LotNumber}' numarali partiyi karantinaya almak istediginizden emin misiniz?",
            "Karantina Onay", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The lot is reloaded by Id so the change is made against current database values, not
            // the display snapshot from the last search.
            var lot = await context.Set<InventoryLot>().FindAsync(SelectedLot.Id);
            if (lot != null)
            {
                // Quarantine needs some available quantity; returning here still runs finally,
                // which clears IsLoading.
                if (lot.AvailableQuantity <= 0)
                {
                    SetError("Bu partide karantinaya alınacak kullanılabilir miktar yok.");
                    return;
                }

                lot.QualityStatus = QualityStatus.Quarantine;
                // All available stock moves into quarantine: available 40 and quarantine 10 become
                // 0 and 50, and reserved quantity is untouched.
                lot.QuarantineQuantity += lot.AvailableQuantity;
                lot.AvailableQuantity = 0;
                // Denetle is called on the same context before SaveChangesAsync, and its
                // description quotes the quarantine total after the move.
                context.Denetle(
                    "Depo",
                    "Update",
                    "InventoryLots",
                    lot.Id,
                    $"Parti karantinaya alındı: {lot.LotNumber} — {SelectedLot.ProductName}, {lot.QuarantineQuantity:N2} {SelectedLot.UnitCode} karantinada",
                    lot.LotNumber);
                await context.SaveChangesAsync();

                // Searching again rebuilds the list and the counts from the database so the grid
                // shows the new status; the current page is kept if it is still in range.
                await SearchAsync();
                MessageBox.Show("Parti karantinaya alindi.", "Basarili", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetError("Parti bulunamadi!");
            }
        }
        catch (Exception ex)
        {
            SetError($"Karantina isleminde hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task BlockLotAsync()
    {
        if (SelectedLot == null) return;

        var result = MessageBox.Show(
            $"'{SelectedLot.LotNumber}' numarali partiyi bloklamak istediginizden emin misiniz?\n" +
            $"Bloke edilen partiler satis ve sevkiyatta kullanilamaz.",
            "Bloklama Onay", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var lot = await context.Set<InventoryLot>().FindAsync(SelectedLot.Id);
            if (lot != null)
            {
                // Blocking changes only the status to Rejected; available, reserved and quarantine
                // quantities stay as they are.
                lot.QualityStatus = QualityStatus.Rejected;
                context.Denetle(
                    "Depo",
                    "Reject",
                    "InventoryLots",
                    lot.Id,
                    $"Parti bloklandı (satış/sevkiyata kapatıldı): {lot.LotNumber} — {SelectedLot.ProductName}, {lot.Quantity:N2} {SelectedLot.UnitCode}",
                    lot.LotNumber);
                await context.SaveChangesAsync();

                await SearchAsync();
                MessageBox.Show("Parti bloklandi.", "Basarili", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetError("Parti bulunamadi!");
            }
        }
        catch (Exception ex)
        {
            SetError($"Bloklama isleminde hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ReleaseLotAsync()
    {
        if (SelectedLot == null) return;

        // This check uses the status on the display item from the last search, not a fresh read of
        // the lot.
        if (SelectedLot.QualityStatus != QualityStatus.Quarantine &&
            SelectedLot.QualityStatus != QualityStatus.Rejected)
        {
            MessageBox.Show("Bu parti zaten serbest durumda.", "Uyari",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"'{SelectedLot.LotNumber}' numarali partiyi serbest birakmak istediginizden emin misiniz?",
            "Serbest Birakma Onay", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var lot = await context.Set<InventoryLot>().FindAsync(SelectedLot.Id);
            if (lot != null)
            {
                // SKT dolmuş partiler serbest bırakılamaz — hurda/fire işlemi kullanılmalı.
                if (lot.ExpiryDate.HasValue && lot.ExpiryDate.Value.Date <= DateTime.Today)
                {
                    // The date part of the expiry is compared, so a lot expiring later today is
                    // refused here even though the search counts it as critical.
                    SetError($"Süresi geçmiş parti serbest bırakılamaz (SKT: {lot.ExpiryDate:dd.MM.yyyy}). " +
                             "Bu parti için hurda/fire işlemi uygulanmalıdır.");
                    return;
                }

                // Release moves quarantine back to available: available 0 and quarantine 50 become
                // 50 and 0, and a blocked lot with nothing in quarantine only changes its status
                // to Approved.
                lot.QualityStatus = QualityStatus.Approved;
                lot.AvailableQuantity += lot.QuarantineQuantity;
                lot.QuarantineQuantity = 0;
                context.Denetle(
                    "Depo",
                    "Approve",
                    "InventoryLots",
                    lot.Id,
                    $"Parti serbest bırakıldı: {lot.LotNumber} — {SelectedLot.ProductName}, " +
                    $"kullanılabilir {lot.AvailableQuantity:N2} {SelectedLot.UnitCode}",
                    lot.LotNumber);
                await context.SaveChangesAsync();

                await SearchAsync();
                MessageBox.Show("Parti serbest birakildi.", "Basarili", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetError("Parti bulunamadi!");
            }
        }
        catch (Exception ex)
        {
            SetError($"Serbest birakma isleminde hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ShowLotHistory()
    {
        if (SelectedLot == null)
        {
            MessageBox.Show("Lutfen bir parti secin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Null dates and a null RemainingDays format as empty text in this summary.
        MessageBox.Show(
            $"Parti: {SelectedLot.LotNumber}\n" +
            $"Ürün: {SelectedLot.ProductName}\n" +
            $"Uretim: {SelectedLot.ManufacturingDate:dd.MM.yyyy}\n" +
            $"SKT: {SelectedLot.ExpiryDate:dd.MM.yyyy}\n" +
            $"Kalan Gun: {SelectedLot.RemainingDays}\n" +
            $"Stok: {SelectedLot.Quantity:N0} {SelectedLot.UnitCode}\n" +
            $"Deger: {SelectedLot.TotalValue:N2} TL",
            "Parti Detaylari",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh clears the selection and the page, then reloads the warehouse and product lists
        // as well as the lots.
        SelectedLot = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    #endregion

    #region Detay Panel Metodları

    [RelayCommand]
    private void ViewDetails(LotDisplayItem? item)
    {
        // A row passed as parameter becomes the selection; without one the existing selection is
        // shown, and nothing opens when neither exists.
        if (item != null)
            SelectedLot = item;
        if (SelectedLot != null)
            IsDetailViewOpen = true;
    }

    [RelayCommand]
    private void CloseDetail()
    {
        IsDetailViewOpen = false;
    }

    #endregion

    #region Filtreleme Metodları

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        _isResettingFilters = true;
        SearchText = string.Empty;
        SelectedWarehouse = null;
        SelectedProduct = null;
        SelectedSktStatus = "Tumu";
        _isResettingFilters = false;

        CurrentPage = 1; // Reset to first page
        await SearchAsync();
    }

    partial void OnSelectedWarehouseChanged(Domain.Entities.MDM.Warehouse? value)
    {
        if (_isResettingFilters) return;
        CurrentPage = 1;
        // The search is started without awaiting, so this handler returns before the new results
        // arrive.
        SearchAsync();
    }

    partial void OnSelectedProductChanged(Domain.Entities.MDM.Product? value)
    {
        if (_isResettingFilters) return;
        CurrentPage = 1;
        SearchAsync();
    }

    partial void OnSelectedSktStatusChanged(string value)
    {
        if (_isResettingFilters) return;
        CurrentPage = 1;
        SearchAsync();
    }

    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // Only the current page is checked; the export itself is left to whatever handles
        // ExportToExcelRequested, and nothing happens if no handler is attached.
        if (Lots.Count == 0)
        {
            ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
            return;
        }

        ExportToExcelRequested?.Invoke();
    }

    #endregion
}
