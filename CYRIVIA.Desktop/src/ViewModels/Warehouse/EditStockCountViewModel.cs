/*
 * Drives a page that edits one stock count, loading its header, lines and the active warehouses,
 * units, locations and products into bindable collections, each through a short-lived context from
 * the factory. Line edits stay in memory in Details until SaveAsync rewrites the stored lines from
 * that collection. The status moves from Draft to InProgress through the service, and from
 * InProgress to Completed and from Completed to Approved by direct writes after a save. Approved
 * lines are then applied to inventory by the service. After writing, the status commands reload
 * the page, and the computed flags, read from the loaded Status, gate which commands act.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;
using CYRIVIA.Shared.Helpers;
using System.Collections.ObjectModel;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

public partial class EditStockCountViewModel : PageViewModel
{
    /// <summary>
    /// Each operation opens and disposes its own context, so the entities held in StockCount and
    /// Details belong to no context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Auth, authorization and MainViewModel are resolved from here at call time, not injected.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IStockCountService _stockCountService;

    [ObservableProperty] private int _stockCountId;
    [ObservableProperty] private StockCount? _stockCount;
    /// <summary>
    /// Working set of lines; SaveAsync treats this collection as the complete list of lines to
    /// store.
    /// </summary>
    [ObservableProperty] private ObservableCollection<StockCountDetail> _details = new();
    [ObservableProperty] private StockCountDetail? _selectedDetail;
    /// <summary>
    /// SaveAsync reports failures through SetError instead of throwing, so this flag is how
    /// CompleteCountAsync and ApproveOnlyAsync learn whether to continue after awaiting it.
    /// </summary>
    private bool _lastSaveFailed;

    // Product search
    [ObservableProperty] private string _productSearchText = string.Empty;
    /// <summary>
    /// Holds at most 100 products when the search is blank and at most 50 when it is filtered.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Product> _filteredProducts = new();
    [ObservableProperty] private Product? _selectedProduct;

    // Reference data
    [ObservableProperty] private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Warehouse> _warehouses = new();
    [ObservableProperty] private ObservableCollection<WarehouseLocation> _warehouseLocations = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    /// <summary>
    /// Unbound source list for FilterProducts; it is empty until a load succeeds, so filtering
    /// before then yields nothing.
    /// </summary>
    private List<Product> _allProducts = new();

    public EditStockCountViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider,
        IStockCountService stockCountService)
        : base("Sayim Detayi", "Stok sayim islemleri", "ClipboardTextOutline")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _stockCountService = stockCountService;
    }

    /// <summary>
    /// Commands read StockCountId, which is set only here, so this must run before any of them.
    /// </summary>
    public async Task InitializeAsync(int stockCountId)
    {
        StockCountId = stockCountId;
        await LoadStockCountAsync();
    }

    /// <summary>
    /// Generated change hook, so the product list is refiltered on every edit of the search text.
    /// </summary>
    partial void OnProductSearchTextChanged(string value) => FilterProducts();

    #region Load

    /// <summary>
    /// Reloads everything and replaces each collection with a new instance rather than mutating it.
    /// When the count is missing, it returns early and leaves the previous StockCount and Details
    /// in place; the finally block still clears IsLoading.
    /// </summary>
    [RelayCommand]
    private async Task LoadStockCountAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();
            // Include(Details) is repeated so that both Product and Unit load under the same
            // collection.
            var stockCount = await context.StockCounts
                .AsNoTracking()
                .Include(s => s.Warehouse)
                .Include(s => s.WarehouseLocation)
                .Include(s => s.Details)
                    .ThenInclude(d => d.Product)
                .Include(s => s.Details)
                    .ThenInclude(d => d.Unit)
                .FirstOrDefaultAsync(s => s.Id == StockCountId);

            if (stockCount == null)
            {
                SetError("Sayim bulunamadi!");
                return;
            }

            StockCount = stockCount;
            // Lines are shown in LineNumber order; adding and removing lines both depend on that
            // numbering.
            Details = new ObservableCollection<StockCountDetail>(stockCount.Details.OrderBy(d => d.LineNumber));
            PageTitle = $"Sayim — {stockCount.CountNumber}";
            Title = PageTitle;

            // Load reference data
            var warehouses = await context.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseName).ToListAsync();
            Warehouses = new ObservableCollection<CYRIVIA.Domain.Entities.MDM.Warehouse>(warehouses);

            var units = await context.Units.AsNoTracking().Where(u => u.IsActive).ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            // A count without a warehouse skips this step, so WarehouseLocations keeps whatever it
            // held before.
            if (stockCount.WarehouseId > 0)
            {
                var locations = await WarehouseLocationQueries.GetActiveLocationsAsync(context, stockCount.WarehouseId, stockCount.WarehouseLocationId);
                WarehouseLocations = new ObservableCollection<WarehouseLocation>(locations);
            }

            var products = await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductCode).ToListAsync();
            _allProducts = products;
            // Uses the current ProductSearchText, so an active filter survives a reload.
            FilterProducts();

            // The computed properties read StockCount and Details but are not notified by their
            // setters, so they are raised here by hand.
            NotifyAllChanged();
        }
        catch (Exception ex)
        {
            SetError($"Sayim yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A blank or whitespace search shows the first 100 products in code order. Otherwise the
    /// trimmed text is normalized once and matched against code, name or GTIN, skipping a null
    /// GTIN, and the result is capped at 50. For example, a search of " ab " is matched as "ab".
    /// </summary>
    private void FilterProducts()
    {
        if (string.IsNullOrWhiteSpace(ProductSearchText))
        {
            FilteredProducts = new ObservableCollection<Product>(_allProducts.Take(100));
            return;
        }

        var search = TurkishSearch.Normalize(ProductSearchText.Trim());
        var filtered = _allProducts.Where(p =>
            TurkishSearch.NormalizedContains(p.ProductCode, search) ||
            TurkishSearch.NormalizedContains(p.ProductName, search) ||
            (p.GTIN != null && TurkishSearch.NormalizedContains(p.GTIN, search))).Take(50).ToList();
        FilteredProducts = new ObservableCollection<Product>(filtered);
    }

    #endregion

    #region Detail Commands

    /// <summary>
    /// The command parameter wins; if it is null, SelectedProduct is used. Adding is refused for a
    /// product already listed, so each ProductId appears at most once.
    /// </summary>
    [RelayCommand]
    private async Task AddProductAsync(Product? product)
    {
        if (product == null) product = SelectedProduct;
        if (product == null || StockCount == null || !CanEdit) return;

        // Check if product already exists in details
        if (Details.Any(d => d.ProductId == product.Id))
        {
            SetError($"'{product.ProductName}' zaten sayim listesinde!");
            return;
        }

        ClearError();

        // Get system quantity from inventory lots
        decimal systemQty = 0;
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Sums the product's active lots in the count's warehouse, whatever their sign; with
            // no matching lots the sum is 0.
            systemQty = await context.InventoryLots
                .Where(il => il.ProductId == product.Id && il.WarehouseId == StockCount.WarehouseId && il.IsActive)
                .SumAsync(il => il.Quantity);
        }
        catch (Exception ex)
        {
            SetError($"Sistem miktari alinirken hata: {ex.Message}");
            return;
        }

        var nextLine = Details.Count > 0 ? Details.Max(d => d.LineNumber) + 1 : 1;
        // A count with an unset date falls back to the current time for the lot number's date
        // part.
        var countDate = StockCount.CountDate != default ? StockCount.CountDate : DateTime.Now;
        var lotNumber = $"LOT-{countDate:yyyyMMdd}-{product.ProductCode}";

        var detail = new StockCountDetail
        {
            StockCountId = this.StockCountId,
            LineNumber = nextLine,
            ProductId = product.Id,
            Product = product,
            UnitId = product.BaseUnitId,
            Unit = Units.FirstOrDefault(u => u.Id == product.BaseUnitId) ?? new Unit { UnitCode = "AD" },
            SystemQuantity = systemQty,
            CountedQuantity = 0,
            Variance = -systemQty,
            LotNumber = lotNumber
        };

        Details.Add(detail);
        SelectedDetail = detail;
        NotifyStatsChanged();
    }

    [RelayCommand]
    private void RemoveDetail()
    {
        if (SelectedDetail == null || !CanEdit) return;
        Details.Remove(SelectedDetail);
        // Re-number
        int num = 1;
        foreach (var d in Details.OrderBy(d => d.LineNumber))
            d.LineNumber = num++;
        NotifyStatsChanged();
    }

    /// <summary>
    /// Adds one line per product that has active lots with positive quantity in the count's
    /// warehouse. Products already listed are skipped, so repeating the command adds only new
    /// products. These lines get no lot number.
    /// </summary>
    [RelayCommand]
    private async Task LoadWarehouseProductsAsync()
    {
        if (StockCount == null || !CanEdit) return;

        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();
            // The unit for each product comes from the first lot in its group, and the system
            // quantity is the sum over the group. Unlike AddProductAsync, this sum excludes lots
            // with zero or negative quantity.
            var activeInventory = await context.InventoryLots
                .Include(il => il.Product)
                .Include(il => il.Unit)
                .Where(il => il.WarehouseId == StockCount.WarehouseId && il.IsActive && il.Quantity > 0)
                .GroupBy(il => il.ProductId)
                .Select(g => new
                {
                    ProductId = g.Key,
                    Product = g.First().Product,
                    UnitId = g.First().UnitId,
                    Unit = g.First().Unit,
                    SystemQuantity = g.Sum(il => il.Quantity)
                })
                .ToListAsync();

            var nextLine = Details.Count > 0 ? Details.Max(d => d.LineNumber) + 1 : 1;
            int added = 0;

            foreach (var row in activeInventory)
            {
                if (Details.Any(d => d.ProductId == row.ProductId))
                    continue;

                Details.Add(new StockCountDetail
                {
                    StockCountId = StockCountId,
                    LineNumber = nextLine++,
                    ProductId = row.ProductId,
                    Product = row.Product,
                    UnitId = row.UnitId,
                    Unit = row.Unit,
                    SystemQuantity = row.SystemQuantity,
                    CountedQuantity = 0,
                    Variance = -row.SystemQuantity
                });
                added++;
            }

            // The message appears only when the warehouse returned no lots at all. If every
            // product was already listed, no message is shown.
            if (added == 0 && activeInventory.Count == 0)
            {
                SetError("Bu depoda envanter kaydı bulunamadı. Ürünleri sol panelden ekleyebilirsiniz.");
            }

            NotifyStatsChanged();
        }
        catch (Exception ex)
        {
            SetError($"Ürünler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads a tracked copy of the count with its lines and copies over the header fields. It then
    /// swaps every stored line for a new entity built from Details, and reloads so that Details
    /// reflects the stored rows. New entities are built because the objects in Details are
    /// detached.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (StockCount == null) return;
        _lastSaveFailed = false;
        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();
            var sc = await context.StockCounts
                .Include(s => s.Details)
                .FirstOrDefaultAsync(s => s.Id == StockCountId);
            if (sc == null) { _lastSaveFailed = true; SetError("Sayim bulunamadi!"); return; }

            // Update main fields
            sc.Description = StockCount.Description;
            sc.Notes = StockCount.Notes;
            sc.CountDate = StockCount.CountDate;

            // Replace details
            sc.Details.Clear();
            foreach (var d in Details)
            {
                sc.Details.Add(new StockCountDetail
                {
                    LineNumber = d.LineNumber,
                    ProductId = d.ProductId,
                    InventoryLotId = d.InventoryLotId,
                    LotNumber = d.LotNumber,
                    UnitId = d.UnitId,
                    SystemQuantity = d.SystemQuantity,
                    CountedQuantity = d.CountedQuantity,
                    Variance = d.CountedQuantity - d.SystemQuantity,
                    CountedBy = d.CountedBy,
                    CountedDate = d.CountedDate,
                    IsAdjusted = d.IsAdjusted,
                    ExpiryDate = d.ExpiryDate,
                    Notes = d.Notes
                });
            }

            await context.SaveChangesAsync();
            await LoadStockCountAsync();
        }
        catch (Exception ex)
        {
            _lastSaveFailed = true;
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region Status Commands

    /// <summary>
    /// The service decides whether the count may start. A failed result is shown as an error, and
    /// the page reloads only on success.
    /// </summary>
    [RelayCommand]
    private async Task StartCountAsync()
    {
        if (StockCount == null || !CanStart) return;
        try
        {
            IsLoading = true;
            var activateResult = await _stockCountService.ActivateCountAsync(StockCountId);
            if (!activateResult.IsSuccess)
            {
                SetError(activateResult.ErrorMessage ?? "Sayım başlatılamadı.");
                return;
            }
            await LoadStockCountAsync();
        }
        catch (Exception ex) { SetError($"Sayim baslatilirken hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// After confirmation, the current lines are saved first, and the status changes only if that
    /// save succeeded. A count missing at this point is skipped, and the reload then reports it as
    /// not found.
    /// </summary>
    [RelayCommand]
    private async Task CompleteCountAsync()
    {
        if (StockCount == null || !CanComplete) return;
        // Owning the dialog by the main window keeps it modal over the application.
        var dialog = new ConfirmDialog("Sayimi tamamlamak istediginize emin misiniz?\nTamamlandiktan sonra kalem eklenemez.", "Sayim Tamamla") { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        try
        {
            IsLoading = true;
            await SaveAsync(); // Save current state first
            if (_lastSaveFailed) return;

            using var context = await _contextFactory.CreateDbContextAsync();
            var sc = await context.StockCounts.FindAsync(StockCountId);
            if (sc != null)
            {
                sc.Status = StockCountStatus.Completed;
                sc.CompletedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }
            await LoadStockCountAsync();
        }
        catch (Exception ex) { SetError($"Sayim tamamlanirken hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Works like completing, but sets Approved and ApprovedDate. Inventory is not touched here;
    /// that is the job of SyncInventoryAsync.
    /// </summary>
    [RelayCommand]
    private async Task ApproveOnlyAsync()
    {
        if (StockCount == null || !CanApprove) return;
        var dialog = new ConfirmDialog("Sayimi onaylamak istediginize emin misiniz?\nOnay sonrasi envanter eslestirmesi ayri yapilacaktir.", "Sayimi Onayla") { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        try
        {
            IsLoading = true;
            ClearError();

            await SaveAsync(); // Save current state
            if (_lastSaveFailed) return;

            using var context = await _contextFactory.CreateDbContextAsync();
            var sc = await context.StockCounts.FindAsync(StockCountId);
            if (sc != null)
            {
                sc.Status = StockCountStatus.Approved;
                sc.ApprovedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadStockCountAsync();
            System.Windows.MessageBox.Show("Sayim onaylandi.\nEnvanter eslestirmesi icin 'Isle / Esitle' butonunu kullanin.",
                "Basarili", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex) { SetError($"Onay sirasinda hata: {ex.Message}"); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// The confirmation shows how many lines are not yet adjusted. The service is called with the
    /// current user id, which is null when there is no auth service or no signed-in user.
    /// </summary>
    [RelayCommand]
    private async Task SyncInventoryAsync()
    {
        if (StockCount == null || !CanSync) return;

        var unsyncedCount = Details.Count(d => !d.IsAdjusted);
        var dialog = new ConfirmDialog(
            $"Envanter esitleme islemi {unsyncedCount} urun icin gerceklestirilecek.\n" +
            $"Bu islem depo stogunu guncelleyecektir. Devam etmek istiyor musunuz?",
            "Envanter Isle / Esitle") { Owner = System.Windows.Application.Current.MainWindow };
        if (dialog.ShowDialog() != true) return;

        try
        {
            IsLoading = true;
            ClearError();

            var authService = _serviceProvider.GetService<IAuthService>();
            var currentUserId = authService?.CurrentUser?.Id;
            var syncResult = await _stockCountService.ApplyStockCountAdjustmentAsync(StockCountId, currentUserId);

            // An override is offered only when the failure message contains "tolerans" and the
            // user holds the approve permission. After a second confirmation, the same call is
            // repeated with the override flag set.
            if (!syncResult.IsSuccess &&
                syncResult.ErrorMessage?.Contains("tolerans") == true &&
                _serviceProvider.GetService<IAuthorizationService>()?.HasPermission("WH.COUNTS.APPROVE") == true)
            {
                var overrideDialog = new ConfirmDialog(
                    $"{syncResult.ErrorMessage}\n\nSupervizor onayiyla esitlemeye devam edilsin mi?",
                    "Tolerans Asimi — Supervizor Onayi")
                { Owner = System.Windows.Application.Current.MainWindow };

                if (overrideDialog.ShowDialog() == true)
                {
                    syncResult = await _stockCountService.ApplyStockCountAdjustmentAsync(StockCountId, currentUserId, true);
                }
            }

            // The page reloads on both failure and success, because the service may have changed
            // IsAdjusted on lines.
            if (!syncResult.IsSuccess)
            {
                SetError(syncResult.ErrorMessage ?? "Envanter eslestirme basarisiz.");
                await LoadStockCountAsync();
                return;
            }

            await LoadStockCountAsync();
            // On success, Data is taken to be non-null. AlreadySynced selects the message for a
            // count whose lines were all processed earlier; otherwise AdjustedLines is reported.
            System.Windows.MessageBox.Show(
                syncResult.Data!.AlreadySynced
                    ? "Bu sayim zaten esitlenmis (tum kalemler daha once islendi)."
                    : $"Envanter basariyla guncellendi.\n{syncResult.Data.AdjustedLines} urunun envanteri duzeltildi.",
                "Basarili", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetError($"Envanter eslestirme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region Navigation Commands

    /// <summary>
    /// Steps back through MainViewModel's history, whichever page was previous.
    /// </summary>
    [RelayCommand]
    private void GoBack()
    {
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainVm.GoBack();
    }

    /// <summary>
    /// Returns to the stock counts list, whether or not it was the previous page.
    /// </summary>
    [RelayCommand]
    private void NavigateBack()
    {
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainVm.GoBackToOrNavigate(typeof(StockCountsViewModel));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The statistic properties read Details, but changes to the collection raise nothing for them,
    /// so every command that adds or removes lines calls this.
    /// </summary>
    private void NotifyStatsChanged()
    {
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(CountedItems));
        OnPropertyChanged(nameof(TotalVariance));
        OnPropertyChanged(nameof(PositiveVarianceCount));
        OnPropertyChanged(nameof(NegativeVarianceCount));
        OnPropertyChanged(nameof(ZeroVarianceCount));
        OnPropertyChanged(nameof(ProgressPercent));
    }

    /// <summary>
    /// Adds the status-based flags to the statistics; it is called only after a full load, since
    /// only a load replaces StockCount.
    /// </summary>
    private void NotifyAllChanged()
    {
        NotifyStatsChanged();
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(IsInProgress));
        OnPropertyChanged(nameof(IsCompleted));
        OnPropertyChanged(nameof(IsApproved));
        OnPropertyChanged(nameof(IsCancelled));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanComplete));
        OnPropertyChanged(nameof(CanApprove));
        OnPropertyChanged(nameof(CanSync));
        OnPropertyChanged(nameof(IsSynced));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusColor));
    }
    #endregion

    #region Computed Properties

    public int TotalItems => Details.Count;
    /// <summary>
    /// A line counts as counted only when its quantity is above 0, so a line counted as exactly 0
    /// stays uncounted.
    /// </summary>
    public int CountedItems => Details.Count(d => d.CountedQuantity > 0);
    /// <summary>
    /// The variance statistics read the stored Variance, which is set when a line is added and
    /// recomputed on save.
    /// </summary>
    public decimal TotalVariance => Details.Sum(d => d.Variance);
    public int PositiveVarianceCount => Details.Count(d => d.Variance > 0);
    public int NegativeVarianceCount => Details.Count(d => d.Variance < 0);
    /// <summary>
    /// Requiring a counted quantity above 0 excludes untouched lines whose system quantity is also
    /// 0.
    /// </summary>
    public int ZeroVarianceCount => Details.Count(d => d.Variance == 0 && d.CountedQuantity > 0);
    /// <summary>
    /// Three counted lines out of four give 75; with no lines the result is 0 rather than a
    /// division by zero.
    /// </summary>
    public double ProgressPercent => TotalItems > 0 ? (double)CountedItems / TotalItems * 100 : 0;

    public bool IsDraft => StockCount?.Status == StockCountStatus.Draft;
    public bool IsInProgress => StockCount?.Status == StockCountStatus.InProgress;
    public bool IsCompleted => StockCount?.Status == StockCountStatus.Completed;
    public bool IsApproved => StockCount?.Status == StockCountStatus.Approved;
    public bool IsCancelled => StockCount?.Status == StockCountStatus.Cancelled;
    /// <summary>
    /// Gates the line-editing commands; SaveAsync has no such check.
    /// </summary>
    public bool CanEdit => IsDraft || IsInProgress;
    public bool CanStart => IsDraft;
    public bool CanComplete => IsInProgress;
    public bool CanApprove => IsCompleted;
    /// <summary>
    /// On an approved count with no lines, CanSync is false and IsSynced is true, since All over an
    /// empty set is true.
    /// </summary>
    public bool CanSync => IsApproved && Details.Any(d => !d.IsAdjusted);
    public bool IsSynced => IsApproved && Details.All(d => d.IsAdjusted);

    /// <summary>
    /// A null or unlisted status gives empty text.
    /// </summary>
    public string StatusText => StockCount?.Status switch
    {
        StockCountStatus.Draft => "Taslak",
        StockCountStatus.InProgress => "Devam Ediyor",
        StockCountStatus.Completed => "Tamamlandi",
        StockCountStatus.Approved => "Onaylandi",
        StockCountStatus.Cancelled => "Iptal",
        _ => ""
    };

    /// <summary>
    /// A null or unlisted status falls to the default color.
    /// </summary>
    public string StatusColor => StockCount?.Status switch
    {
        StockCountStatus.Draft => "#607D8B",
        StockCountStatus.InProgress => "#2196F3",
        StockCountStatus.Completed => "#FF9800",
        StockCountStatus.Approved => "#4CAF50",
        StockCountStatus.Cancelled => "#F44336",
        _ => "#9E9E9E"
    };

    #endregion
}
