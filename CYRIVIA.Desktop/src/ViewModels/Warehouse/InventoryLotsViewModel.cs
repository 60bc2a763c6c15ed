/*
 * Shows stock on hand as per-product summaries, with a lot detail list, an in-warehouse move panel
 * for single lots, and a floor map of the selected warehouse. Searching reads every lot with
 * positive quantity that passes the filters, then groups, totals and pages them in memory. The
 * detail list, the move panel and the map all depend on SelectedWarehouseFilter, and
 * property-change handlers re-run the search or rebuild the map when it changes. Suppression flags
 * keep those handlers from firing in the middle of a multi-step update. Version counters drop map
 * and rack-panel results that finish after a newer request has started.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    /// <summary>
    /// Stok Durumu grid kaydı — ürün bazlı stok özeti
    /// </summary>
    public partial class InventoryLotsViewModel : PageViewModel
    {
        /// <summary>
        /// Each operation creates its own context with CreateDbContextAsync and disposes it through
        /// using. Queries run with AsNoTracking, so no entity state is shared between calls.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
        /// <summary>
        /// Used only to navigate to the product and warehouse detail pages.
        /// </summary>
        private readonly MainViewModel _mainViewModel;

        // Özet grid — ürün bazlı stok
        [ObservableProperty]
        private ObservableCollection<ProductStockSummary> _productSummaries = new();

        // Seçili ürün — detay paneli için
        [ObservableProperty]
        private ProductStockSummary? _selectedProductSummary;

        // Success message
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Permission code for viewing the page. Moving a lot also requires the separate code
        /// checked by CanMoveStock.
        /// </summary>
        public override string? RequiredPermissionCode => "WH.LOTS.VIEW";

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private Domain.Entities.MDM.Warehouse? _selectedWarehouseFilter;

        /// <summary>
        /// When set, the search keeps only lots whose expiry date is on or before today plus
        /// ExpiringSoonDays. Lots that have already expired pass this filter too.
        /// </summary>
        [ObservableProperty]
        private bool _showExpiringSoonOnly = false;

        /// <summary>
        /// Width of the "expiring soon" window, in days. With today as day 0 and a value of 30, the
        /// cutoff is day 30. No change handler exists for it, so a new value takes effect on the
        /// next search.
        /// </summary>
        [ObservableProperty]
        private int _expiringSoonDays = 30;

        [ObservableProperty]
        private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();

        // Özet widget properties
        [ObservableProperty]
        private int _totalProductCount;

        [ObservableProperty]
        private decimal _totalQuantity;

        [ObservableProperty]
        private int _expiringSoonCount;

        [ObservableProperty]
        private int _expiredCount;

        // Pagination
        [ObservableProperty]
        private int _currentPage = 1;

        /// <summary>
        /// Rows per page. Paging is applied in memory after grouping, so every page still reads all
        /// matching lots.
        /// </summary>
        [ObservableProperty]
        private int _pageSize = 100;

        /// <summary>
        /// Never below 1, even when nothing matches, so CurrentPage stays at 1 or higher.
        /// </summary>
        [ObservableProperty]
        private int _totalPages = 1;

        // Ürün detay paneli
        [ObservableProperty]
        private bool _isProductDetailOpen = false;

        /// <summary>
        /// Lots of the selected product, filled by ViewProductDetailAsync and emptied by
        /// CloseProductDetail.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<InventoryLot> _productDetailLots = new();

        [ObservableProperty]
        private string _detailProductName = string.Empty;

        [ObservableProperty]
        private string _detailProductCode = string.Empty;

        [ObservableProperty]
        private decimal _detailTotalQuantity;

        // Raf Taşıma paneli
        private readonly ILocationTransferService _locationTransferService;
        /// <summary>
        /// Used only to read the current username that is passed to the move service.
        /// </summary>
        private readonly IAuthService _authService;
        private readonly IAuthorizationService _authorizationService;

        /// <summary>Raf taşıma yalnız WH.LOCATIONS.MANAGE yetkisiyle yapılır.</summary>
        public bool CanMoveStock => _authorizationService.HasPermission("WH.LOCATIONS.MANAGE");

        /// <summary>Depo listesi yeniden yüklenirken seçili deponun yeniden atanması
        /// filtre değişimi tepkisini tetiklemesin.</summary>
        private bool _filtreEsitlemeKapali;

        /// <summary>Taşıma paneli açılırken depo/kat/kroki ayarlanırken haritanın her adımda
        /// yeniden çizilmesini durdurur.</summary>
        private bool _haritaTazelemeKapali;

        /// <summary>
        /// Restricts the search to lots in warehouses of type Production. ClearFilters does not
        /// reset this flag or GroupByMasterProduct.
        /// </summary>
        [ObservableProperty]
        private bool _showProductionWarehousesOnly = false;

        // Aynı ana ürünün çeşitleri tek satırda toplanır
        [ObservableProperty]
        private bool _groupByMasterProduct;

        #region Raf Taşıma Paneli (H7)

        /// <summary>
        /// Its change handler refreshes KrokidenHedefSeciliyor and UrunDetayGorunur, so the product
        /// detail hides while this panel is open.
        /// </summary>
        [ObservableProperty]
        private bool _isMoveOpen;

        /// <summary>
        /// Lot being moved. Its Id, LocationId, WarehouseId and QualityStatus drive target checks
        /// in the list, the map cells and ConfirmMoveAsync.
        /// </summary>
        [ObservableProperty]
        private InventoryLot? _movingLot;

        [ObservableProperty]
        private ObservableCollection<WarehouseLocation> _moveTargets = new();

        [ObservableProperty]
        private WarehouseLocation? _selectedMoveTarget;

        /// <summary>
        /// Case-insensitive substring filter on LocationCode. Each change re-applies it to the
        /// loaded targets.
        /// </summary>
        [ObservableProperty]
        private string _moveTargetFilter = "";

        /// <summary>
        /// Loaded once by OpenMoveAsync. It also serves as the allow-list for targets picked on the
        /// map, both in KrokidenHedefSec and in the rack panel.
        /// </summary>
        private List<WarehouseLocation> _allMoveTargets = new();

        /// <summary>Seçili hedef gözün kodu (kroki başlığı)</summary>
        [ObservableProperty]
        private string? _krokiHedefKodu;

        #endregion

        // ===== KROKİ =====

        /// <summary>Kroki yalnız taşıma için açıldıysa işaretlenir — taşıma bitince ya da
        /// panel kapanınca kroki yeniden kapatılır.</summary>
        private bool _haritaTasimaIcinAcildi;

        /// <summary>
        /// Turning this on rebuilds the map unless _haritaTazelemeKapali is set. Turning it off
        /// keeps the last shapes.
        /// </summary>
        [ObservableProperty]
        private bool _isMapView;

        /// <summary>
        /// Replaced with a new list on every build instead of being changed in place, so bindings
        /// see a new reference.
        /// </summary>
        [ObservableProperty] private List<BulkPreviewShape> _mapShapes = new();
        /// <summary>
        /// Map size is derived in BuildMapAsync from averaged location WidthCm and DepthCm values,
        /// in the same units as the shape coordinates.
        /// </summary>
        [ObservableProperty] private double _mapWidth = 100;
        [ObservableProperty] private double _mapHeight = 100;
        [ObservableProperty] private string _mapCaption = "";
        /// <summary>Bu depoda lokasyon olan katlar.</summary>
        [ObservableProperty] private List<int> _mapFloors = new();

        /// <summary>Seçili kat. Geçerli değilse <see cref="BuildMapAsync"/> ilk katı seçer.</summary>
        [ObservableProperty] private int? _selectedMapFloor;

        /// <summary>Kat listesi yeniden kurulurken kat seçiminin haritayı tekrar çizmesini engeller.</summary>
        private bool _rebuildingMap;

        /// <summary>Seçili göz etiketi ("Koridor|Raf" ya da "LOC|Id") — yeniden çizimden sonra
        /// aynı raf paneli açılsın diye.</summary>
        private string? _selectedMapTag;
        /// <summary>Harita çizimi yarış önleme — yalnız en yeni çizim sonucu uygulanır.</summary>
        private int _haritaSurumu;
        /// <summary>Raf paneli yarış önleme — yalnız en yeni göz seçimi sonucu uygulanır.</summary>
        private int _gozSurumu;

        /// <summary>Seçili raf gözündeki lokasyonlar ve partileri.</summary>
        [ObservableProperty]
        private ObservableCollection<MapRackLocationItem> _mapRackLocations = new();
        /// <summary>
        /// Heading of the rack panel: either a location code or "Koridor X · Raf NN".
        /// </summary>
        [ObservableProperty] private string _mapRackTitle = "";

        /// <summary>
        /// Only stores dependencies. Nothing is loaded until LoadDataAsync runs through its
        /// generated command.
        /// </summary>
        public InventoryLotsViewModel(
            IDbContextFactory<CyriviaDbContext> dbContextFactory,
            MainViewModel mainViewModel,
            ILocationTransferService locationTransferService,
            IAuthService authService,
            IAuthorizationService authorizationService)
            : base("Stok Durumu", "Ürün bazlı stok durumu görüntüleme", "Package")
        {
            _dbContextFactory = dbContextFactory;
            _mainViewModel = mainViewModel;
            _locationTransferService = locationTransferService;
            _authService = authService;
            _authorizationService = authorizationService;
        }

        /// <summary>
        /// Reloads the warehouse list and then runs the search. IsDataInitialized is set even when
        /// loading fails.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;

                using var context = await _dbContextFactory.CreateDbContextAsync();

                // Only active warehouses, ordered by code, feed the filter list and the warehouse
                // lookup in OpenMoveAsync.
                var warehouses = await context.Set<Domain.Entities.MDM.Warehouse>()
                    .Where(w => w.IsActive)
                    .OrderBy(w => w.WarehouseCode)
                    .AsNoTracking()
                    .ToListAsync();

                // The new list holds new instances, so the previously selected object is no longer
                // in it. The selection is matched again by Id below.
                Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(warehouses);

                // Yenilemede seçili depo, yeni listedeki aynı Id'li kayıtla yeniden seçilir.
                var seciliDepoId = SelectedWarehouseFilter?.Id;
                // While the flag is set, OnSelectedWarehouseFilterChanged returns at once, so
                // reselecting does not reset the page, clear the map selection or start its own
                // search. If the warehouse is no longer active, FirstOrDefault returns null and
                // the filter is cleared without any reaction.
                try
                {
                    _filtreEsitlemeKapali = true;
                    if (seciliDepoId is not null)
                        SelectedWarehouseFilter = Warehouses.FirstOrDefault(w => w.Id == seciliDepoId.Value);
                }
                finally
                {
                    _filtreEsitlemeKapali = false;
                }

                // The search runs explicitly here because the reselection above was kept silent.
                await SearchAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Veri yuklenirken hata olustu: " + ex.Message;
            }
            finally
            {
                IsDataInitialized = true;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Eldeki lotları süzgeçlere göre ürün (ya da ana ürün) bazında özetler ve geçerli sayfayı
        /// doldurur; toplamlar tüm süzülmüş lotlardan hesaplanır.
        /// </summary>
        [RelayCommand]
        private async Task SearchAsync()
        {
            try
            {
                IsLoading = true;
                using var context = await _dbContextFactory.CreateDbContextAsync();
                // Lots with zero or negative quantity never take part in summaries or totals.
                var query = context.InventoryLots.AsNoTracking().Where(l => l.Quantity > 0);
                if (SelectedWarehouseFilter != null)
                    query = query.Where(l => l.WarehouseId == SelectedWarehouseFilter.Id);
                if (ShowProductionWarehousesOnly)
                    query = query.Where(l => l.Warehouse.WarehouseType == WarehouseType.Production);
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // The trimmed text is matched against product code, product name and lot
                    // number. Case sensitivity follows the database collation that the translated
                    // Contains runs under.
                    var s = SearchText.Trim();
                    query = query.Where(l => (l.Product.ProductCode ?? "").Contains(s) || (l.Product.ProductName ?? "").Contains(s)
                                             || (l.LotNumber ?? "").Contains(s));
                }
                // Both bounds are fixed once per search. For example, with 30 days the window runs
                // from day 0 to day 30 inclusive.
                var today = DateTime.Today;
                var soon = today.AddDays(ExpiringSoonDays);
                if (ShowExpiringSoonOnly)
                    query = query.Where(l => l.ExpiryDate != null && l.ExpiryDate <= soon);

                // When grouping by master product, a variant's lot is keyed by its
                // MasterProductId. For example, lots of products 12 and 13 that share master 10
                // both land under 10, and the code and name shown below come from product 10.
                var lots = await query.Select(l => new
                {
                    ProductId = GroupByMasterProduct && l.Product.MasterProductId != null ? l.Product.MasterProductId.Value : l.ProductId,
                    l.Quantity, l.AvailableQuantity, l.ReservedQuantity, l.QuarantineQuantity, l.QualityStatus,
                    l.ExpiryDate, l.ReceivedDate
                }).ToListAsync();
                // A second query loads code, name and base unit code only for the keys found. A
                // key with no product row gets empty strings in its summary.
                var productIds = lots.Select(l => l.ProductId).Distinct().ToList();
                var products = await context.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.ProductCode, p.ProductName, UnitCode = p.BaseUnit != null ? p.BaseUnit.UnitCode : null })
                    .ToDictionaryAsync(p => p.Id);

                // Grouping runs in memory on the projected rows.
                var summaries = lots.GroupBy(l => l.ProductId).Select(g =>
                {
                    products.TryGetValue(g.Key, out var p);
                    return new ProductStockSummary
                    {
                        ProductId = g.Key,
                        ProductCode = p?.ProductCode ?? "",
                        ProductName = p?.ProductName ?? "",
                        UnitCode = p?.UnitCode ?? "",
                        TotalQuantity = g.Sum(l => l.Quantity),
                        AvailableQuantity = g.Sum(l => l.AvailableQuantity),
                        PendingQuantity = g.Where(l => l.QualityStatus is QualityStatus.Pending or QualityStatus.InInspection).Sum(l => l.Quantity),
                        BlockedQuantity = g.Sum(l => l.QuarantineQuantity),
                        LotCount = g.Count(),
                        EarliestExpiry = g.Min(l => l.ExpiryDate),
                        ExpiringSoonLotCount = g.Count(l => l.ExpiryDate >= today && l.ExpiryDate <= soon),
                        ExpiredLotCount = g.Count(l => l.ExpiryDate < today),
                        OldestLotDate = g.Min(l => l.ReceivedDate)
                    };
                }).OrderBy(x => x.ProductName).ToList();

                // Totals cover every summary that passed the filters, not just the visible page.
                TotalProductCount = summaries.Count;
                TotalQuantity = summaries.Sum(x => x.TotalQuantity);
                ExpiringSoonCount = summaries.Sum(x => x.ExpiringSoonLotCount);
                ExpiredCount = summaries.Sum(x => x.ExpiredLotCount);
                // For example, 250 summaries with PageSize 100 give Ceiling(2.5) = 3 pages, and 0
                // summaries give 1 page.
                TotalPages = Math.Max(1, (int)Math.Ceiling(summaries.Count / (double)PageSize));
                // Pulls the page back when a narrower filter shrinks the result. For example, page
                // 3 of a result that now has 2 pages becomes page 2.
                if (CurrentPage > TotalPages) CurrentPage = TotalPages;
                // Page 2 with size 100 skips 100 summaries and takes the next 100.
                ProductSummaries = new ObservableCollection<ProductStockSummary>(
                    summaries.Skip((CurrentPage - 1) * PageSize).Take(PageSize));
            }
            catch (Exception ex)
            {
                ErrorMessage = "Stok aranırken hata oluştu: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// A summary passed as the parameter becomes the selection. With null, the current
        /// selection is reused, which is how ConfirmMoveAsync refreshes the open detail. The lots
        /// loaded are those whose own ProductId equals the summary key, filtered by RaftaDuruyor
        /// and the selected warehouse.
        /// </summary>
        [RelayCommand]
        private async Task ViewProductDetailAsync(object? parameter)
        {
            if (parameter is ProductStockSummary s)
                SelectedProductSummary = s;
            if (SelectedProductSummary is null) return;

            try
            {
                using var context = await _dbContextFactory.CreateDbContextAsync();

                var urunId = SelectedProductSummary.ProductId;
                var depoId = SelectedWarehouseFilter?.Id;

                // Warehouse, Unit and Location are included for display in the detail list.
                var q = context.Set<InventoryLot>()
                    .Include(l => l.Warehouse)
                    .Include(l => l.Unit)
                    .Include(l => l.Location)
                    .Where(l => l.ProductId == urunId)
                    .Where(InventoryLotPredicates.RaftaDuruyor);

                if (depoId is not null)
                    q = q.Where(l => l.WarehouseId == depoId.Value);

                // Earliest expiry first, with ties broken by received date.
                var lots = await q
                    .OrderBy(l => l.ExpiryDate)
                    .ThenBy(l => l.ReceivedDate)
                    .AsNoTracking()
                    .ToListAsync();

                ProductDetailLots = new ObservableCollection<InventoryLot>(lots);
                DetailProductCode = SelectedProductSummary.ProductCode;
                DetailProductName = SelectedProductSummary.ProductName;
                // The total comes from the summary, not from the lots loaded here, so the two can
                // differ when the search filters and the RaftaDuruyor predicate select different
                // lots.
                DetailTotalQuantity = SelectedProductSummary.TotalQuantity;
                IsProductDetailOpen = true;
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ürün detayı yüklenirken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// With the move panel open, the first call closes only that panel and a second call closes
        /// the detail.
        /// </summary>
        [RelayCommand]
        private void CloseProductDetail()
        {
            // Taşıma paneli açıksa önce o kapanır
            if (IsMoveOpen) { CloseMove(); return; }
            IsProductDetailOpen = false;
            ProductDetailLots.Clear();
        }

        /// <summary>
        /// Resets the panels, messages and page, then reloads through LoadDataAsync. The warehouse
        /// filter is kept, and LoadDataAsync selects it again by Id.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            CloseMove();        // yenilemede yarım taşıma kalmasın
            SelectedProductSummary = null;
            SuccessMessage = null;
            ErrorMessage = null;
            IsProductDetailOpen = false;
            CurrentPage = 1;
            await LoadDataAsync();
        }

        /// <summary>
        /// Resets search text, warehouse and the expiry-only flag. Changing the warehouse or the
        /// expiry flag also fires their change handlers, which start searches of their own.
        /// </summary>
        [RelayCommand]
        private void ClearFilters()
        {
            CloseMove();        // filtreler temizlenirken yarım taşıma kalmasın
            SearchText = string.Empty;
            SelectedWarehouseFilter = null;
            ShowExpiringSoonOnly = false;
            CurrentPage = 1;
            // The task is not awaited. SearchAsync catches its own exceptions into ErrorMessage.
            _ = SearchAsync();
        }

        // ==================== SAYFALAMA KOMUTLARI ====================

        [RelayCommand]
        private async Task FirstPageAsync()
        {
            // Each paging command changes CurrentPage and reruns the whole query. It does nothing
            // when the page would not change.
            if (CurrentPage != 1)
            {
                CurrentPage = 1;
                await SearchAsync();
            }
        }

        [RelayCommand]
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                await SearchAsync();
            }
        }

        [RelayCommand]
        private async Task NextPageAsync()
        {
            // Guarded by TotalPages from the last search, so the page never moves past the end.
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                await SearchAsync();
            }
        }

        [RelayCommand]
        private async Task LastPageAsync()
        {
            if (CurrentPage != TotalPages)
            {
                CurrentPage = TotalPages;
                await SearchAsync();
            }
        }

        // ==================== EXPORT & NAVIGATION ====================

        // Excel export için event — code-behind bu event'i dinleyecek
        public event Action? ExportToExcelRequested;

        /// <summary>
        /// Only raises the event, and the subscriber does the writing. The guard checks
        /// ProductSummaries, which holds only the current page.
        /// </summary>
        [RelayCommand]
        private void ExportToExcel()
        {
            if (ProductSummaries.Count == 0)
            {
                ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
                return;
            }
            ExportToExcelRequested?.Invoke();
        }

        /// <summary>
        /// The id is chosen in this order: an int argument, a summary argument, then the current
        /// selection. The value 0 means no id was found. With master grouping on, a summary's
        /// ProductId is the master product's id.
        /// </summary>
        [RelayCommand]
        private async Task OpenProductDetailAsync(object? parameter)
        {
            int urunId = 0;
            
            if (parameter is int intParam)
                urunId = intParam;
            else if (parameter is ProductStockSummary selectedSummary)
                urunId = selectedSummary.ProductId;
            else if (SelectedProductSummary is not null)
                urunId = SelectedProductSummary.ProductId;

            if (urunId == 0)
                return;

            try
            {
                await _mainViewModel.NavigateToProductDetail(urunId);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Ürün detayı açılırken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Takes an int argument first, otherwise the filtered warehouse. Without either, nothing
        /// happens.
        /// </summary>
        [RelayCommand]
        private async Task OpenWarehouseDetailAsync(object? parameter)
        {
            int depoId = 0;

            if (parameter is int intParam)
                depoId = intParam;
            else if (SelectedWarehouseFilter is not null)
                depoId = SelectedWarehouseFilter.Id;

            if (depoId == 0)
                return;

            try
            {
                await _mainViewModel.NavigateToWarehouseDetail(depoId);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Depo detayı açılırken hata: " + ex.Message;
            }
        }

        #region Raf Taşıma (H7)

        /// <summary>Taşıma panelinin başlığı: ürün · LOT · miktar — mevcut lokasyon</summary>
        public string MovingLotText => MovingLot is null ? ""
            : $"{MovingLot.Product?.ProductName ?? DetailProductName} · LOT {MovingLot.LotNumber} · {MovingLot.Quantity:N0}" +
              $" — şu an: {MovingLot.Location?.LocationCode ?? "lokasyonsuz"}";

        /// <summary>Kalite↔zon ihlali nedeni (kural <c>LocationTransferService</c>'tedir).</summary>
        private static string? ZoneKaliteIhlali(QualityStatus durum, string zone)
            => LocationTransferService.ZoneKaliteIhlali(durum, zone);

        /// <summary>
        /// Rebuilds MoveTargets from _allMoveTargets. If SelectedMoveTarget is null after the list
        /// is replaced, the earlier target is restored by Id when it still matches the filter.
        /// </summary>
        private void ApplyMoveTargetFilter()
        {
            var q = MoveTargetFilter?.Trim() ?? "";
            var oncekiHedefId = SelectedMoveTarget?.Id;
            // Filtre değişince önceki hedef yeni listede varsa yeniden seçilir.
            var kaynak = string.IsNullOrEmpty(q)
                ? _allMoveTargets
                : _allMoveTargets.Where(l => l.LocationCode.Contains(q, StringComparison.OrdinalIgnoreCase));
            MoveTargets = new ObservableCollection<WarehouseLocation>(kaynak);
            if (oncekiHedefId is not null && SelectedMoveTarget is null)
                SelectedMoveTarget = MoveTargets.FirstOrDefault(l => l.Id == oncekiHedefId.Value);
        }

        /// <summary>
        /// Requires the lot and the permission. It loads the target list, opens the panel, then
        /// moves the map to the lot's warehouse, floor and source rack and builds the map once.
        /// </summary>
        [RelayCommand]
        private async Task OpenMoveAsync(InventoryLot? lot)
        {
            if (lot is null) return;
            if (!CanMoveStock) { ErrorMessage = "Raf taşıma yetkiniz yok (WH.LOCATIONS.MANAGE)."; return; }
            try
            {
                using var context = await _dbContextFactory.CreateDbContextAsync();
                var whId = lot.WarehouseId;
                var currentLocId = lot.LocationId;

                // Lotun deposundaki aktif gözler — bulunduğu göz hariç, boş olanlar önce
                _allMoveTargets = await context.WarehouseLocations
                    .AsNoTracking()
                    .Where(l => l.WarehouseId == whId && l.IsActive && !l.IsDeleted && l.Id != currentLocId)
                    .OrderBy(l => l.IsOccupied)
                    .ThenBy(l => l.LocationCode)
                    .ToListAsync();

                // MovingLot is set before the map is built, so SelectMapCellAsync sees move mode.
                MovingLot = lot;
                MoveTargetFilter = "";
                SelectedMoveTarget = null;
                KrokiHedefKodu = null;
                ErrorMessage = null;   // önceki taşıma hatası takılı kalmasın
                SuccessMessage = null;
                // Called directly because assigning "" to MoveTargetFilter fires its handler only
                // when the value actually changes.
                ApplyMoveTargetFilter();
                IsMoveOpen = true;

                // Kaynak gözün katı ve etiketi — kroki o gözde açılsın
                int? hedefKat = null;
                string? tag = null;
                if (currentLocId is not null)
                {
                    var kaynakRaf = await context.WarehouseLocations
                        .AsNoTracking()
                        .Where(l => l.Id == currentLocId.Value)
                        .Select(l => new { l.Floor, l.Aisle, l.RackNumber })
                        .FirstOrDefaultAsync();
                    if (kaynakRaf is not null)
                    {
                        hedefKat = kaynakRaf.Floor;
                        // Builds the same tag formats that BuildMapAsync puts on shapes. A
                        // location with aisle, rack and floor maps to "aisle|rack", and any other
                        // location maps to "LOC|id", matching the loose-card rule.
                        tag = !string.IsNullOrEmpty(kaynakRaf.Aisle) && kaynakRaf.RackNumber is not null && kaynakRaf.Floor is not null
                            ? $"{kaynakRaf.Aisle}|{kaynakRaf.RackNumber.Value}" : $"LOC|{currentLocId.Value}";
                    }
                }
                // The flag stops the warehouse, floor and map-view handlers from each starting a
                // build, so only the single build below runs. The floor is set after the warehouse
                // because the warehouse handler resets SelectedMapFloor and _selectedMapTag.
                try
                {
                    // Kroki lotun deposunu ve katını göstersin
                    _haritaTazelemeKapali = true;
                    var lotDeposu = Warehouses.FirstOrDefault(w => w.Id == whId);
                    if (lotDeposu is not null && SelectedWarehouseFilter?.Id != whId)
                        SelectedWarehouseFilter = lotDeposu;
                    if (hedefKat is not null)
                        SelectedMapFloor = hedefKat.Value;
                    if (!IsMapView)
                    {
                        // Records that the map opened only for this move, so CloseMove and
                        // ConfirmMoveAsync can hide it again.
                        _haritaTasimaIcinAcildi = true;
                        IsMapView = true;
                    }
                }
                finally { _haritaTazelemeKapali = false; }
                // Set after the try block because changing the warehouse above clears
                // _selectedMapTag.
                if (tag is not null)
                    _selectedMapTag = tag;

                // keepSelection reopens the source rack panel, now with per-cell target info for
                // move mode.
                await BuildMapAsync(keepSelection: true);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Hedef raflar yüklenirken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Does nothing when no move is open, so Refresh and ClearFilters can always call it.
        /// </summary>
        [RelayCommand]
        private void CloseMove()
        {
            if (!IsMoveOpen) return;
            IsMoveOpen = false;
            MovingLot = null;
            KrokiHedefKodu = null;
            SelectedMoveTarget = null;
            ErrorMessage = null;
            // If the map was already open before the move, the current cell is loaded again.
            // IsMoveOpen is now false, so the rack panel loses its move-mode fields. The call is
            // not awaited.
            if (IsMapView && !_haritaTasimaIcinAcildi) _ = SelectMapCellAsync(_selectedMapTag);
            // Kroki yalnız taşıma için açıldıysa kapatılır
            HaritayiTasimaOncesineDondur();
        }

        /// <summary>Kroki yalnız taşıma için açıldıysa onu kapatır.</summary>
        private void HaritayiTasimaOncesineDondur()
        {
            if (!_haritaTasimaIcinAcildi) return;
            _haritaTasimaIcinAcildi = false;
            IsMapView = false;
        }

        /// <summary>Taşıma paneli açık ve bir lot seçiliyken krokiden hedef seçilir.</summary>
        public bool KrokidenHedefSeciliyor => IsMoveOpen && MovingLot is not null;

        /// <summary>Ürün detayı, taşıma paneli açık değilken görünür.</summary>
        public bool UrunDetayGorunur => IsProductDetailOpen && !IsMoveOpen;

        /// <summary>Krokide seçilen gözü taşıma hedefi yapar.</summary>
        [RelayCommand]
        private void KrokidenHedefSec(MapRackLocationItem? goz)
        {
            // Checks run in this order: permission, source cell, warehouse shown on the map,
            // presence in the target list, then quality and zone. The first failure sets
            // ErrorMessage and stops.
            if (goz is null || MovingLot is null) return;
            // Yetki önden açıklanır
            if (!CanMoveStock)
            {
                ErrorMessage = "Bu işlem için yetkiniz yok (WH.LOCATIONS.MANAGE) — depo sorumlusuna bildirin.";
                return;
            }
            if (goz.KaynakMi) { ErrorMessage = "Lot zaten bu gözde duruyor — farklı bir hedef seçin."; return; }
            // Raf taşıma yalnız lotun kendi deposu içinde
            if (SelectedWarehouseFilter?.Id is { } aktif && aktif != MovingLot.WarehouseId)
            {
                ErrorMessage = "Kroki başka bir depoyu gösteriyor — raf taşıma yalnız lotun kendi deposu içinde yapılır. Depolar arası sevk için Depo Transferi kullanın.";
                return;
            }
            // Hedef listesi panel açılırken bir kez yüklenir; sonradan değişen göz listede bulunmaz
            var hedef = _allMoveTargets.FirstOrDefault(l => l.Id == goz.LocationId);
            if (hedef is null)
            {
                ErrorMessage = $"'{goz.LocationCode}' hedef listesinde yok — lokasyon panel açıldıktan" +
                               " sonra pasife alınmış ya da silinmiş olabilir. Paneli kapatıp yeniden deneyin.";
                return;
            }
            // Kalite↔zon ihlali seçim anında uyarılır
            var zoneIhlal = ZoneKaliteIhlali(MovingLot.QualityStatus, hedef.Zone);
            if (zoneIhlal is not null) { ErrorMessage = zoneIhlal; return; }
            // Clearing the filter makes every loaded target visible in the list, so the chosen
            // entry is found there. The hedef object is used only if it is not.
            MoveTargetFilter = "";
            ApplyMoveTargetFilter();
            // Setting the target fires OnSelectedMoveTargetChanged, which sets KrokiHedefKodu and
            // re-checks the zone.
            SelectedMoveTarget = MoveTargets.FirstOrDefault(l => l.Id == hedef.Id) ?? hedef;
        }

        [RelayCommand]
        private async Task ConfirmMoveAsync()
        {
            // Permission and target are checked again here because the panel may have been opened
            // or changed after earlier checks.
            if (MovingLot is null) return;
            if (!CanMoveStock) { ErrorMessage = "Raf taşıma yetkiniz yok (WH.LOCATIONS.MANAGE)."; return; }
            if (SelectedMoveTarget is null)
            {
                ErrorMessage = "Hedef raf seçin — krokide bir gözdeki 'BURAYA TAŞI' düğmesine basın"
                             + " ya da aşağıdaki listeden arayıp seçin.";
                return;
            }
            try
            {
                IsLoading = true;
                ErrorMessage = null;

                // Passes the lot id, target id, current username (which may be null) and the fixed
                // source "DESKTOP". result.Data is placed into the success message.
                var result = await _locationTransferService.MoveLotAsync(
                    MovingLot.Id, SelectedMoveTarget.Id,
                    _authService.CurrentUser?.Username, "DESKTOP");
                if (!result.IsSuccess)
                {
                    ErrorMessage = result.ErrorMessage ?? "Taşıma başarısız.";
                    return;
                }

                // IsMoveOpen is set directly instead of calling CloseMove, so the current cell is
                // not loaded again here. The map is rebuilt below instead.
                IsMoveOpen = false;
                // Read before MovingLot is cleared.
                var lotNo = MovingLot.LotNumber;
                MovingLot = null;
                SelectedMoveTarget = null;
                KrokiHedefKodu = null;

                // Açık ürün detayını yenile
                if (IsProductDetailOpen) await ViewProductDetailAsync(null);
                // Kroki açıksa yeniden çiz
                if (IsMapView) await BuildMapAsync(keepSelection: true);
                // Kroki yalnız taşıma için açıldıysa kapat
                HaritayiTasimaOncesineDondur();

                SuccessMessage = $"LOT {lotNo} → {result.Data} rafına taşındı.";
            }
            catch (Exception ex)
            {
                ErrorMessage = "Taşıma sırasında hata: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        #endregion

        #region Depo Haritası

        [RelayCommand]
        private void ToggleMapView() => IsMapView = !IsMapView;

        /// <summary>
        /// Draws the selected floor of the filtered warehouse. Each rack is one colored block,
        /// aisles are paired around a corridor band, and locations without coordinates appear as
        /// cards below. With keepSelection, the rack panel for _selectedMapTag is loaded again
        /// afterwards.
        /// </summary>
        private async Task BuildMapAsync(bool keepSelection = false)
        {
            // The version is taken before any await and checked after the queries. If a newer
            // build starts meanwhile, this one applies nothing.
            var surum = ++_haritaSurumu;
            var wid = SelectedWarehouseFilter?.Id;
            if (wid is null)
            {
                MapShapes = new();
                MapCaption = "Depo haritası için önce DEPO filtresi seçin.";
                // Depo seçili değilken eski raf içeriği kalmasın
                MapRackLocations = new();
                MapRackTitle = "";
                return;
            }
            try
            {
                using var ctx = await _dbContextFactory.CreateDbContextAsync();
                var depoId = wid.Value;
                var locs = await ctx.WarehouseLocations.AsNoTracking()
                    .Where(l => l.WarehouseId == depoId && l.IsActive && !l.IsDeleted)
                    .ToListAsync();

                // Lokasyon başına raftaki parti sayısı
                var occupancy = (await ctx.Set<InventoryLot>().AsNoTracking()
                    .Where(InventoryLotPredicates.RaftaDuruyor)
                    .Where(l => l.WarehouseId == depoId && l.LocationId != null)
                    .GroupBy(l => l.LocationId!.Value)
                    .Select(g => new { Id = g.Key, Lots = g.Count() })
                    .ToListAsync())
                    .ToDictionary(x => x.Id, x => x.Lots);

                // Bu arada yeni bir çizim başladıysa bu sonuç uygulanmaz
                if (surum != _haritaSurumu) return;

                // Kat listesi kurulurken kat seçimi haritayı yeniden tetiklemesin
                _rebuildingMap = true;
                MapFloors = locs.Where(l => l.Floor is not null)
                                .Select(l => l.Floor!.Value).Distinct().OrderBy(f => f).ToList();
                // An invalid or missing floor falls back to the first one. With no floors at all,
                // FirstOrDefault on the empty list gives 0.
                if (SelectedMapFloor is null || !MapFloors.Contains(SelectedMapFloor.Value))
                    SelectedMapFloor = MapFloors.FirstOrDefault();
                _rebuildingMap = false;
                var floor = SelectedMapFloor;
                // Only locations on this floor that have both an aisle and a rack number are
                // placed on the grid.
                var coord = locs.Where(l => l.Floor == floor && !string.IsNullOrEmpty(l.Aisle)
                    && l.RackNumber is not null).ToList();
                // Koridorlar alfabetik, en fazla 12
                var aisles = coord.Select(l => l.Aisle!).Distinct().OrderBy(a => a)
                    .Take(12).ToList();
                // Racks 1 to maxCol are drawn for every aisle, capped at 99. Missing rack numbers
                // appear as empty placeholders.
                int maxCol = coord.Count == 0 ? 0 : Math.Min(coord.Max(l => l.RackNumber!.Value), 99);

                // Average width of locations with a positive width, 95 if none. For example,
                // widths of 90 and 100 give 95. Depth is handled the same way with a default of
                // 110.
                double cellW = (double)coord.Where(l => l.WidthCm > 0).Select(l => l.WidthCm!.Value)
                    .DefaultIfEmpty(95).Average();   // göz genişliği, varsayılan 95cm
                double rowDepth = (double)coord.Where(l => l.DepthCm > 0).Select(l => l.DepthCm!.Value)
                    .DefaultIfEmpty(110).Average();  // göz derinliği, varsayılan 110cm
                // The highest Position and DepthPosition set how many locations share one rack's
                // width and depth, clamped to 1–9 and 1–8.
                int maxRow = Math.Clamp(coord.Count == 0 ? 1 : coord.Max(l => l.Position ?? 1), 1, 9);
                int maxDepth = Math.Clamp(coord.Count == 0 ? 1 : coord.Max(l => l.DepthPosition ?? 1), 1, 8);

                // For example, 3 positions × 95 give a rack width of 285, and 2 depths × 110 give
                // a row depth of 220. With 20 racks, gridW is 5700.
                double cellWPx = maxRow * cellW;       // bir rafın genişliği
                double rowDepthPx = maxDepth * rowDepth; // bir raf sırasının derinliği
                double gridW = maxCol * cellWPx;
                // Leaves room left of the grid for the 120-wide aisle labels.
                double leftPad = 150;
                var shapes = new List<BulkPreviewShape>();
                double top = 30;

                // Bir rafı doluluk rengiyle çizer (boş / kısmen dolu / tam dolu)
                void AddRack(string aisle, int rack, double x, double y)
                {
                    var rackLocs = coord.Where(l => l.Aisle == aisle && l.RackNumber == rack).ToList();
                    if (rackLocs.Count == 0)
                    {
                        shapes.Add(new BulkPreviewShape { X = x, Y = y, W = cellWPx, H = rowDepthPx,
                            Fill = "#F8FAFC", Stroke = "#E2E8F0", StrokeThickness = new System.Windows.Thickness(1.5) });
                        return;
                    }
                    // Counts the rack's locations that hold lots. None gives the empty style, all
                    // gives the full style, and anything in between gives the partial style.
                    int dolu = rackLocs.Count(l => occupancy.ContainsKey(l.Id));
                    string fill, stroke, text;
                    if (dolu == 0)
                    {
                        fill = "#F1F5F9"; stroke = "#94A3B8"; text = "#64748B";
                    }
                    else if (dolu >= rackLocs.Count)
                    {
                        fill = "#86EFAC"; stroke = "#15803D"; text = "#166534";
                    }
                    else
                    {
                        fill = "#FDE68A"; stroke = "#B45309"; text = "#92400E";
                    }
                    shapes.Add(new BulkPreviewShape { X = x, Y = y, W = cellWPx, H = rowDepthPx,
                        Fill = fill, Stroke = stroke, StrokeThickness = new System.Windows.Thickness(2.5),
                        Tag = $"{aisle}|{rack}" });
                    // The label shape is drawn over the outline with the same Tag. For example,
                    // rack 7 with 2 of 4 locations occupied reads "07" over "2/4". The font is
                    // 0.24 of the smaller side clamped to 16–40, so min(220, 285) × 0.24 = 52.8
                    // becomes 40.
                    shapes.Add(new BulkPreviewShape { X = x, Y = y, W = cellWPx, H = rowDepthPx,
                        Label = $"{rack:00}\n{dolu}/{rackLocs.Count}",
                        FontSize = Math.Clamp(Math.Min(rowDepthPx, cellWPx) * 0.24, 16, 40),
                        TextColor = text, Weight = System.Windows.FontWeights.SemiBold, Tag = $"{aisle}|{rack}" });
                }

                // İki koridor bir taşıt koridorunu paylaşır: raf sırası, koridor şeridi, raf sırası
                for (int i = 0; i < aisles.Count; i += 2)
                {
                    shapes.Add(new BulkPreviewShape { X = 0, Y = top, W = 120, H = rowDepthPx,
                        Label = aisles[i], FontSize = Math.Min(rowDepthPx * 0.4, 64), TextColor = "#334155",
                        Weight = System.Windows.FontWeights.Bold });
                    for (int c = 1; c <= maxCol; c++)
                        AddRack(aisles[i], c, leftPad + (c - 1) * cellWPx, top);
                    top += rowDepthPx;

                    shapes.Add(new BulkPreviewShape { X = leftPad, Y = top, W = Math.Max(gridW, 400),
                        H = 300, Fill = "#E2E8F0", Label = "◄  KORİDOR  ►",
                        FontSize = 50, TextColor = "#64748B" });
                    top += 300;

                    if (i + 1 < aisles.Count)
                    {
                        shapes.Add(new BulkPreviewShape { X = 0, Y = top, W = 120, H = rowDepthPx,
                            Label = aisles[i + 1], FontSize = Math.Min(rowDepthPx * 0.4, 64),
                            TextColor = "#334155", Weight = System.Windows.FontWeights.Bold });
                        for (int c = 1; c <= maxCol; c++)
                            AddRack(aisles[i + 1], c, leftPad + (c - 1) * cellWPx, top);
                        top += rowDepthPx;
                    }
                    if (i + 2 < aisles.Count) top += 35;
                }

                // Koridor/raf koordinatı ya da katı olmayan lokasyonlar — ayrı kart ızgarası
                var legacy = locs.Where(l => l.Floor == floor || l.Floor is null)
                                 .Where(l => string.IsNullOrEmpty(l.Aisle) || l.RackNumber is null || l.Floor is null)
                                 .OrderBy(l => l.LocationCode).ToList();
                if (legacy.Count > 0)
                {
                    // The number of card columns fits 365-wide slots into the grid width, with a
                    // minimum of 1400. For example, gridW 5700 gives 5725 / 365 = 15 columns, and
                    // a small grid gives 1425 / 365 = 3.
                    int bandColumns = Math.Max(1, (int)((Math.Max(gridW, 1400) + 25) / 365));
                    int legacyCol = 0;
                    double legacyY = top + 60;
                    foreach (var l in legacy.Take(40))
                    {
                        int c = legacyCol % bandColumns, rr = legacyCol / bandColumns;
                        bool occ = occupancy.ContainsKey(l.Id);
                        shapes.Add(new BulkPreviewShape { X = leftPad + c * 365, Y = legacyY + rr * 245,
                            W = 340, H = 220, Fill = occ ? "#86EFAC" : "#F1F5F9",
                            Stroke = occ ? "#15803D" : "#94A3B8", StrokeThickness = new System.Windows.Thickness(2.5),
                            Label = l.LocationCode, FontSize = Math.Clamp(340 * 0.085, 18, 30),
                            TextColor = occ ? "#166534" : "#64748B", Weight = System.Windows.FontWeights.SemiBold, Tag = $"LOC|{l.Id}" });
                        legacyCol++;
                    }
                    // Rows are computed from legacy.Count. For example, 7 cards in 3 columns give
                    // 3 rows, or 735 units.
                    top = legacyY + (((legacy.Count - 1) / bandColumns) + 1) * 245;
                }
                MapShapes = shapes;
                // The width uses the same minimum of 1400 as the card band, plus the label padding
                // and a margin.
                MapWidth = leftPad + Math.Max(gridW, 1400) + 40;
                MapHeight = top + 40;
                int totalLoc = locs.Count;
                int occLoc = locs.Count(l => occupancy.ContainsKey(l.Id));
                // The floor is shown only when there is more than one. The percentage uses integer
                // division, so 45 of 120 occupied gives 37.
                MapCaption = $"{SelectedWarehouseFilter?.WarehouseName} — " +
                             (MapFloors.Count > 1 ? $"Kat {floor} · " : "") +
                             $"{totalLoc} lokasyon · {occLoc} dolu · doluluk %{(totalLoc == 0 ? 0 : occLoc * 100 / totalLoc)}";
                // Seçili göz paneli yeniden çizimden sonra da açık kalsın
                if (keepSelection && _selectedMapTag is not null) await SelectMapCellAsync(_selectedMapTag);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Depo haritası oluşturulurken hata: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads the locations and lots behind a map tag into the rack panel. In move mode, each
        /// cell is also marked with whether it can be a target and why not.
        /// </summary>
        [RelayCommand]
        private async Task SelectMapCellAsync(string? tag)
        {
            if (string.IsNullOrEmpty(tag) || SelectedWarehouseFilter is null) return;
            // Stored before any await, so later rebuilds restore this cell even if this load is
            // superseded.
            _selectedMapTag = tag;
            var surum = ++_gozSurumu;   // yalnız en yeni göz seçimi uygulanır
            try
            {
                using var ctx = await _dbContextFactory.CreateDbContextAsync();
                var wid = SelectedWarehouseFilter.Id;
                var floor = SelectedMapFloor;

                // Etiket: "LOC|<id>" (rafsız lokasyon) ya da "<koridor>|<raf>"
                var parts = tag.Split('|');
                List<WarehouseLocation> loc;
                // "LOC|id" tags look up one location by id alone, with no warehouse or floor
                // condition.
                if (parts[0] == "LOC" && int.TryParse(parts[1], out var locId))
                {
                    loc = await ctx.WarehouseLocations.AsNoTracking()
                        .Where(l => l.Id == locId)
                        .ToListAsync();
                    MapRackTitle = loc.FirstOrDefault()?.LocationCode ?? "";
                }
                else
                {
                    // Rack tags are looked up again on the currently selected floor, so after a
                    // floor change the same aisle and rack number is shown there if it exists.
                    // Results are ordered by level, position and depth.
                    var renderKoridor = parts[0];
                    var renderRaf = int.Parse(parts[1]);
                    loc = await ctx.WarehouseLocations.AsNoTracking()
                        .Where(l => l.WarehouseId == wid && l.Floor == floor
                            && l.Aisle == renderKoridor && l.RackNumber == renderRaf
                            && l.IsActive && !l.IsDeleted)
                        .OrderBy(l => l.Level).ThenBy(l => l.Position).ThenBy(l => l.DepthPosition)
                        .ToListAsync();
                    MapRackTitle = $"Koridor {renderKoridor} · Raf {renderRaf:00}";
                }

                var locIds = loc.Select(l => l.Id).ToList();
                // Product, Unit and Location are included for the panel's lot rows.
                var lots = await ctx.Set<InventoryLot>()
                    .AsNoTracking()
                    .Include(l => l.Product).Include(l => l.Unit).Include(l => l.Location)
                    .Where(InventoryLotPredicates.RaftaDuruyor)
                    .Where(l => l.LocationId != null && locIds.Contains(l.LocationId.Value))
                    .ToListAsync();

                // Bu arada başka bir göz seçildiyse eski sonuç basılmasın
                if (surum != _gozSurumu) return;
                // Move state is read only after the stale check, so it reflects the state when the
                // results arrive.
                var tasimaModu = IsMoveOpen && MovingLot is not null;
                var kaynakLocId = MovingLot?.LocationId;
                var lotKalite = MovingLot?.QualityStatus;
                // Outside move mode the set stays empty, and no cell is blocked because
                // GozEngelNedeni returns early.
                var secilebilirIdler = tasimaModu
                    ? _allMoveTargets.Select(l => l.Id).ToHashSet() : new HashSet<int>();
                var lotDepoId = MovingLot?.WarehouseId;

                // Taşıma kipinde gözün neden hedef olamayacağı (yoksa null)
                string? GozEngelNedeni(WarehouseLocation e)
                {
                    if (!tasimaModu) return null;
                    if (kaynakLocId.HasValue && kaynakLocId.Value == e.Id) return null;
                    if (lotDepoId.HasValue && lotDepoId.Value != wid)
                        return "Kroki başka bir depoyu gösteriyor — raf taşıma yalnız lotun kendi deposu içinde yapılır.";
                    if (!secilebilirIdler.Contains(e.Id))
                        return "Bu göz hedef listesinde değil (panel açıldıktan sonra pasife alınmış ya da başka depoya taşınmış olabilir).";
                    if (!lotKalite.HasValue) return null;
                    return ZoneKaliteIhlali(lotKalite.Value, e.Zone);
                }

                // HedefSecilebilir is true for every cell in move mode. Whether a cell is actually
                // allowed is carried by EngelNedeni.
                var fitItems = loc.Select(e => new MapRackLocationItem
                {
                    LocationId = e.Id, LocationCode = e.LocationCode, Zone = e.Zone,
                    Lots = new ObservableCollection<InventoryLot>(lots.Where(l => l.LocationId == e.Id)),
                    HedefSecilebilir = tasimaModu,
                    KaynakMi = kaynakLocId is not null && kaynakLocId.Value == e.Id,
                    EngelNedeni = GozEngelNedeni(e)
                }).ToList();
                MapRackLocations = new ObservableCollection<MapRackLocationItem>(fitItems);
            }
            catch (Exception ex) { ErrorMessage = "Raf detayı yüklenirken hata: " + ex.Message; }
        }

        #endregion

        #region Property change handlers

        /// <summary>
        /// Only resets the page. The search runs when the search command is executed, not on each
        /// keystroke.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            CurrentPage = 1;
        }

        /// <summary>
        /// Does nothing while LoadDataAsync reselects the warehouse. Otherwise it resets the page,
        /// starts a search, clears the rack panel and rebuilds the map when it is visible.
        /// </summary>
        partial void OnSelectedWarehouseFilterChanged(Domain.Entities.MDM.Warehouse? value)
        {
            if (_filtreEsitlemeKapali) return;
            CurrentPage = 1;
            _ = SearchAsync();
            // A null value also differs from the lot's warehouse, so clearing the filter during a
            // move also shows this warning.
            if (IsMoveOpen && MovingLot is not null && value?.Id != MovingLot.WarehouseId)
                ErrorMessage = "Kroki başka bir depoya geçti — hedef seçebilmek için depo filtresini lotun deposuna geri alın (raf taşıma yalnız depo içindedir).";
            _selectedMapTag = null;
            MapRackTitle = "";
            MapRackLocations = new ObservableCollection<MapRackLocationItem>();
            // The floor is cleared under _rebuildingMap so its handler does not build. The next
            // build then picks the first floor of the new warehouse.
            _rebuildingMap = true;
            SelectedMapFloor = null;
            _rebuildingMap = false;
            // During OpenMoveAsync the flag skips this build, and OpenMoveAsync builds once
            // itself.
            if (IsMapView && !_haritaTazelemeKapali)
                _ = BuildMapAsync();
        }

        /// <summary>
        /// Changes that affect which lots match return to page 1 and rerun the search without
        /// awaiting it.
        /// </summary>
        partial void OnShowExpiringSoonOnlyChanged(bool value)
        {
            CurrentPage = 1;
            _ = SearchAsync();
        }

        partial void OnIsProductDetailOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(UrunDetayGorunur));
        }

        partial void OnShowProductionWarehousesOnlyChanged(bool value)
        {
            CurrentPage = 1;
            _ = SearchAsync();
        }

        partial void OnGroupByMasterProductChanged(bool value)
        {
            CurrentPage = 1;
            _ = SearchAsync();
        }

        /// <summary>
        /// Keeps the two computed visibility properties in step with the move panel.
        /// </summary>
        partial void OnIsMoveOpenChanged(bool value)
        {
            OnPropertyChanged(nameof(KrokidenHedefSeciliyor));
            OnPropertyChanged(nameof(UrunDetayGorunur));
        }

        partial void OnMovingLotChanged(InventoryLot? value)
        {
            OnPropertyChanged(nameof(MovingLotText));
        }

        /// <summary>
        /// The zone result overwrites ErrorMessage, so a valid target also clears an earlier error.
        /// </summary>
        partial void OnSelectedMoveTargetChanged(WarehouseLocation? value)
        {
            KrokiHedefKodu = value?.LocationCode;
            if (value is null || MovingLot is null) return;
            ErrorMessage = ZoneKaliteIhlali(MovingLot.QualityStatus, value.Zone);
        }

        partial void OnMoveTargetFilterChanged(string value)
        {
            ApplyMoveTargetFilter();
        }

        /// <summary>
        /// Builds only when the map is shown. Hiding it leaves the shapes in place.
        /// </summary>
        partial void OnIsMapViewChanged(bool value)
        {
            if (value && !_haritaTazelemeKapali)
                _ = BuildMapAsync();
        }

        /// <summary>
        /// Skipped while floors are being rebuilt, while OpenMoveAsync holds the flag, or when the
        /// map is hidden. keepSelection reloads the selected rack on the new floor.
        /// </summary>
        partial void OnSelectedMapFloorChanged(int? value)
        {
            if (!_rebuildingMap && !_haritaTazelemeKapali && IsMapView)
                _ = BuildMapAsync(keepSelection: true);
        }

        #endregion
    }
}
