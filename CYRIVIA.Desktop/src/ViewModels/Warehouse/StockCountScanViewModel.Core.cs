/*
 * Core of the barcode stock-count screen. An id of zero or less offers warehouse selection to
 * create a new count; otherwise the existing count is loaded with its lines. Scans resolve to a
 * product or, failing that, to a location. The user then enters pallet, case and unit counts with
 * lot and expiry and posts each quantity to the count service. Lifecycle commands (start,
 * complete, reopen, sync) call the count service and then reload the count from a fresh context,
 * so the screen shows stored state. The partial change hooks raise notifications for the derived
 * properties that depend on each field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class StockCountScanViewModel : PageViewModel
    {
        private readonly ICurrentUserProvider _currentUser;
        /// <summary>
        /// Units per package used when the selected package option reports zero or less; it starts
        /// at 1.
        /// </summary>
        private decimal _fallbackPackQuantity = 1;
        private List<PltDefInfo> _currentPltDefs = new();

        private sealed record PltDefInfo(int? ParentId, decimal ContentQuantity, bool IsDefault);

        [ObservableProperty] private string _scanInput = string.Empty;
        [ObservableProperty] private string _feedbackMessage = string.Empty;
        [ObservableProperty] private bool _isPlcMismatch;
        [ObservableProperty] private string _activeLocationCode = string.Empty;
        [ObservableProperty] private string _currentProductName = string.Empty;
        [ObservableProperty] private string _currentProductCode = string.Empty;
        [ObservableProperty] private decimal _currentPackQuantity = 1;
        [ObservableProperty] private string _existingLotsInfo = string.Empty;
        [ObservableProperty] private string _lotNumberInput = string.Empty;
        [ObservableProperty] private string _expiryDateText = string.Empty;
        /// <summary>
        /// The pallet, case and unit counts are held as text bound to input boxes, each starting at
        /// "0".
        /// </summary>
        [ObservableProperty] private string _paletCountText = "0";
        [ObservableProperty] private string _koliCountText = "0";
        [ObservableProperty] private string _adetCountText = "0";
        [ObservableProperty] private ObservableCollection<PackageOptionItem> _packageOptions = new();
        [ObservableProperty] private ObservableCollection<StockCountDetail> _details = new();
        [ObservableProperty] private ObservableCollection<Domain.Entities.MDM.Warehouse> _warehouses = new();
        [ObservableProperty] private ObservableCollection<WarehouseLocation> _warehouseLocations = new();
        [ObservableProperty] private ObservableCollection<RecentScanItem> _recentScans = new();
        [ObservableProperty] private ObservableCollection<SyncSummaryItem> _syncSummaryItems = new();

        public StockCountScanViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider,
            IStockCountService stockCountService, ICurrentUserProvider currentUser)
            : base("Sayım Tarama", "Barkod ile stok sayımı", "Barcode")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
            _stockCountService = stockCountService;
            _currentUser = currentUser;
        }

        /// <summary>
        /// Every change to a count field re-raises CalculatedTotal so the shown total follows the
        /// typing.
        /// </summary>
        partial void OnPaletCountTextChanged(string value) => OnPropertyChanged(nameof(CalculatedTotal));
        partial void OnKoliCountTextChanged(string value) => OnPropertyChanged(nameof(CalculatedTotal));
        partial void OnAdetCountTextChanged(string value) => OnPropertyChanged(nameof(CalculatedTotal));
        /// <summary>
        /// Pack quantity and pallet cases feed both the entered total and the pallet unit total, so
        /// both are refreshed.
        /// </summary>
        partial void OnCurrentPackQuantityChanged(decimal value) { OnPropertyChanged(nameof(CalculatedTotal)); OnPropertyChanged(nameof(PalletUnitTotal)); }
        partial void OnCurrentPalletCasesChanged(decimal value) { OnPropertyChanged(nameof(CalculatedTotal)); OnPropertyChanged(nameof(PalletUnitTotal)); OnPropertyChanged(nameof(HasPallet)); }
        partial void OnPackageOptionsChanged(ObservableCollection<PackageOptionItem> value) => OnPropertyChanged(nameof(HasMultiplePackageOptions));
        partial void OnActiveLocationIdChanged(int? value) => OnPropertyChanged(nameof(HasActiveLocation));
        /// <summary>
        /// Changing the warehouse starts a location reload without awaiting it.
        /// </summary>
        partial void OnSelectedWarehouseChanged(Domain.Entities.MDM.Warehouse? value) => _ = LoadLocationsAsync(value?.Id);

        partial void OnSelectedPackageOptionChanged(PackageOptionItem? value)
        {
            if (value == null) return;
            // An option with zero or fewer units per package falls back. For example, a zero-unit
            // option with the fallback at 1 gives a pack quantity of 1. A null selection keeps the
            // current values.
            CurrentPackQuantity = value.UnitsPerPackage > 0 ? value.UnitsPerPackage : _fallbackPackQuantity;
            CurrentPalletCases = ResolvePalletCases(value);
        }

        partial void OnStockCountChanged(StockCount? value)
        {
            // All status, stage and permission flags derive from StockCount. LoadCountAsync
            // replaces StockCount on every reload, so one hook refreshes them all.
            foreach (var name in new[] { nameof(CanStart), nameof(CanSync), nameof(IsSynced), nameof(CanComplete), nameof(CanReopen), nameof(CanEdit),
                         nameof(IsReadOnly), nameof(StatusText), nameof(StatusColor), nameof(ScopeText), nameof(HasScope), nameof(Stage0Color),
                         nameof(Stage1Color), nameof(Stage2Color), nameof(Stage3Color), nameof(Stage4Color), nameof(IsFlowBroken) })
                OnPropertyChanged(name);
        }

        partial void OnDetailsChanged(ObservableCollection<StockCountDetail> value)
        {
            // This hook fires only when the whole collection is replaced, which LoadCountAsync
            // always does. Single inserts would not refresh these totals.
            foreach (var name in new[] { nameof(TotalItems), nameof(CountedItems), nameof(TotalVariance), nameof(PositiveVarianceCount),
                         nameof(NegativeVarianceCount), nameof(ZeroVarianceCount), nameof(ProgressPercent), nameof(CanSync), nameof(CanComplete) })
                OnPropertyChanged(name);
        }

        /// <summary>
        /// Showing feedback clears any error, so only one message is visible at a time.
        /// </summary>
        private void ShowFeedback(string message) { FeedbackMessage = message; ClearError(); }
        private void SetPlcMismatch(bool mismatch) => IsPlcMismatch = mismatch;

        /// <summary>stockCountId 0 opens the warehouse selection for a new count.</summary>
        public async Task InitializeAsync(int stockCountId)
        {
            StockCountId = stockCountId;
            // Any id of zero or less means a new count.
            IsNewCount = stockCountId <= 0;
            ShowWarehouseSelection = IsNewCount;
            if (IsNewCount)
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // Only active, non-deleted warehouses are offered. Preselecting the first by name
                // triggers the location load through OnSelectedWarehouseChanged.
                Warehouses = new ObservableCollection<Domain.Entities.MDM.Warehouse>(await ctx.Set<Domain.Entities.MDM.Warehouse>().AsNoTracking()
                    .Where(w => w.IsActive && !w.IsDeleted).OrderBy(w => w.WarehouseName).ToListAsync());
                SelectedWarehouse = Warehouses.FirstOrDefault();
            }
            else await LoadCountAsync();
            // This is set even when the count was not found or failed to load; in that case the
            // error is shown instead.
            IsDataInitialized = true;
        }

        private async Task LoadLocationsAsync(int? warehouseId)
        {
            // A null warehouse clears the location list without querying.
            if (warehouseId == null) { WarehouseLocations = new(); return; }
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            WarehouseLocations = new ObservableCollection<WarehouseLocation>(await ctx.Set<WarehouseLocation>().AsNoTracking()
                .Where(l => l.WarehouseId == warehouseId).OrderBy(l => l.LocationCode).ToListAsync());
        }

        private async Task LoadCountAsync()
        {
            try
            {
                IsLoading = true;
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // The split query loads lines, products and units in separate queries instead of
                // one wide join. The entities are untracked, so StockCount is a detached snapshot.
                var count = await ctx.StockCounts.AsNoTracking()
                    .Include(s => s.Warehouse).Include(s => s.WarehouseLocation)
                    .Include(s => s.Details).ThenInclude(d => d.Product)
                    .Include(s => s.Details).ThenInclude(d => d.Unit)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(s => s.Id == StockCountId);
                // When the count is not found, the previously loaded StockCount and Details
                // remain.
                if (count == null) { SetError($"Sayım bulunamadı (#{StockCountId})."); return; }
                StockCount = count;
                Details = new ObservableCollection<StockCountDetail>(count.Details.OrderBy(d => d.LineNumber));
                // A count bound to a location makes it the active location for scans. A count
                // without one leaves the current active location unchanged.
                if (count.WarehouseLocationId != null)
                {
                    ActiveLocationId = count.WarehouseLocationId;
                    ActiveLocationCode = count.WarehouseLocation?.LocationCode ?? "";
                }
            }
            catch (Exception ex) { SetError($"Sayım yüklenemedi: {ex.Message}"); }
            finally { IsLoading = false; }
        }

        [RelayCommand]
        private async Task CreateCountAsync()
        {
            if (SelectedWarehouse == null) { SetError("Depo seçiniz."); return; }
            // The description is passed as null. Count type, mode, scope and optional location
            // come from the selection screen.
            var result = await _stockCountService.CreateCountAsync(SelectedWarehouse.Id, null, SelectedCountType, SelectedCountMode,
                createdByUserId: _currentUser.UserId, countScope: SelectedCountScope, warehouseLocationId: SelectedWarehouseLocation?.Id);
            if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Sayım oluşturulamadı."); return; }
            // Data is the new count's id. The selection mode is left before loading so the screen
            // switches to counting.
            StockCountId = result.Data;
            IsNewCount = false;
            ShowWarehouseSelection = false;
            await LoadCountAsync();
        }

        [RelayCommand]
        private Task StartCountAsync() => RunCountActionAsync(async () => await _stockCountService.ActivateCountAsync(StockCountId), "Sayım başlatıldı");

        [RelayCommand]
        private Task CompleteCountAsync() => RunCountActionAsync(() => _stockCountService.MarkCompletedAsync(StockCountId), "Sayım tamamlandı");

        [RelayCommand]
        private Task ReopenCountAsync() => RunCountActionAsync(() => _stockCountService.ReopenCountAsync(StockCountId), "Sayım yeniden açıldı");

        /// <summary>
        /// Shared path for lifecycle actions. It shows the service error or a generic text; on
        /// success it shows feedback and reloads so the status-dependent flags refresh.
        /// </summary>
        private async Task RunCountActionAsync(Func<Task<Application.Common.Result>> action, string message)
        {
            var result = await action();
            if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "İşlem başarısız."); return; }
            ShowFeedback(message);
            await LoadCountAsync();
        }

        [RelayCommand]
        private async Task SyncAsync()
        {
            // The guard is checked again because the command can run even when the button state is
            // stale.
            if (!CanSync) return;
            var result = await _stockCountService.ApplyStockCountAdjustmentAsync(StockCountId, _currentUser.UserId);
            if (!result.IsSuccess || result.Data == null) { SetError(result.ErrorMessage ?? "Eşitleme başarısız."); return; }
            // The summary is built from the Details loaded before the sync and lists only lines
            // with a nonzero variance. The reload comes afterwards.
            SyncSummaryItems = new ObservableCollection<SyncSummaryItem>(Details.Where(d => d.Variance != 0).Select(d => new SyncSummaryItem
            {
                ProductCode = d.Product?.ProductCode ?? "", ProductName = d.Product?.ProductName ?? "", LotNumber = d.LotNumber ?? "",
                SystemQuantity = d.SystemQuantity, CountedQuantity = d.CountedQuantity, Variance = d.Variance, ExpiryDate = d.ExpiryDate,
                UnitCode = d.Unit?.UnitCode ?? ""
            }));
            SyncTotalItems = Details.Count;
            // Line counts and totals come from the service result, while the zero-variance count
            // comes from the local lines.
            SyncPositiveCount = result.Data.PositiveLines;
            SyncNegativeCount = result.Data.NegativeLines;
            SyncZeroCount = ZeroVarianceCount;
            SyncTotalPositive = result.Data.TotalPositive;
            SyncTotalNegative = result.Data.TotalNegative;
            ShowSyncSummary = true;
            await LoadCountAsync();
            // Listeners are notified only after the reload has finished.
            SyncCompleted?.Invoke();
        }

        /// <summary>Barkod → ürün (ProductBarcodes, sonra GTIN/koli GTIN/stok kodu); ürün değilse lokasyon kodu olarak denenir.</summary>
        [RelayCommand]
        private async Task ProcessScanAsync()
        {
            var input = (ScanInput ?? "").Trim();
            // Empty input, or no loaded count, is ignored without a message.
            if (input.Length == 0 || StockCount == null) return;
            if (!CanEdit) { SetError("Bu sayım düzenlenemez."); return; }
            try
            {
                ClearError();
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                var pb = await ctx.Set<ProductBarcode>().AsNoTracking().Include(b => b.Product)
                    .FirstOrDefaultAsync(b => b.Barcode == input && !b.IsDeleted);
                var product = pb?.Product ?? await ctx.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.GTIN == input || p.CaseGTIN == input || p.ProductCode == input);
                if (product == null)
                {
                    // A code that matches no product is passed on as a location code. Only this
                    // path clears ScanInput; a product scan leaves the input text in place.
                    await ActivateLocationAsync(input);
                    ScanInput = string.Empty;
                    return;
                }
                // A registered barcode counts as a case when its packaging level is anything but
                // Piece. A product matched directly counts as a case only when the input equals
                // its CaseGTIN.
                IsCaseBarcode = pb != null ? pb.PackagingLevel != PackagingLevel.Piece : product.CaseGTIN == input;
                // The barcode's own quantity is passed only for a registered case barcode; every
                // other path passes 0.
                await ResolvePackLotsAsync(product, pb != null && IsCaseBarcode ? pb.Quantity : 0);
                ShowFeedback($"{product.ProductCode} - {product.ProductName}");
            }
            catch (Exception ex) { SetError($"Tarama hatası: {ex.Message}"); }
        }

        [RelayCommand]
        private async Task AddCountAsync()
        {
            if (CurrentProduct == null || StockCount == null) return;
            // CalculatedTotal combines the pallet, case and unit counts; a total of zero or less
            // is refused.
            var total = CalculatedTotal;
            if (total <= 0) { SetError("Miktar giriniz."); return; }
            // Expiry parses only in the exact dd.MM.yyyy form, so a day without a leading zero
            // fails. Text that does not parse is sent as no expiry rather than rejected.
            DateTime? expiry = DateTime.TryParseExact(ExpiryDateText, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e) ? e : null;
            var lot = (LotNumberInput ?? "").Trim();
            // An empty lot is sent to the service as an empty string, while the system lookup
            // below uses null for it.
            var result = await _stockCountService.AddCountedQuantityAsync(StockCount.Id, null, CurrentProduct.Id, lot, total, expiry,
                _currentUser.Username, BuildScanLabel(total), ActiveLocationId);
            if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Sayım eklenemedi."); return; }
            // result.Data is the line's running counted total after this addition. Variance is
            // that total minus the active lot quantity, so a total of 12 against a system quantity
            // of 10 gives +2.
            var system = await LookupPredictedQtyAsync(CurrentProduct.Id, lot.Length == 0 ? null : lot);
            var variance = result.Data - system;
            // Inserting at index 0 keeps the newest scan at the top.
            RecentScans.Insert(0, new RecentScanItem
            {
                ProductCode = CurrentProduct.ProductCode, ProductName = CurrentProduct.ProductName, AddedQuantity = total,
                TotalQuantity = result.Data, SystemQuantity = system, Variance = variance, ScannedAt = DateTime.Now,
                VarianceColor = variance > 0 ? "#66BB6A" : variance < 0 ? "#EF5350" : "#9E9E9E"
            });
            ShowLastAdded = true;
            ShowFeedback($"{CurrentProduct.ProductCode}: +{total:#,0.##} → {result.Data:#,0.##}");
            // Clearing the product forces a new scan before the next add.
            CurrentProduct = null;
            HasCurrentProduct = false;
            // The reload refreshes Details, so the summary totals follow the new line.
            await LoadCountAsync();
        }

        /// <summary>
        /// Returns zero when no active lot matches; a null lot number matches only lots recorded
        /// without one.
        /// </summary>
        private async Task<decimal> LookupPredictedQtyAsync(int productId, string? lotNumber)
        {
            // A fresh context per scan reads current quantities.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Lot matching is exact equality. The quantities are summed across the whole warehouse
            // of the count, not only the active location.
            return await ctx.InventoryLots
                .Where(il => il.ProductId == productId
                          && il.WarehouseId == StockCount!.WarehouseId
                          && il.LotNumber == lotNumber
                          && il.IsActive)
                .SumAsync(il => il.Quantity);
        }
    }
}
