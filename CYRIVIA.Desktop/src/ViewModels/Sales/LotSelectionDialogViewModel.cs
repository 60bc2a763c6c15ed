/*
 * A dialog view model that loads a product's lots in one warehouse from the lot selection service,
 * optionally lets the service pick lot quantities by FEFO or FIFO, and lets the user adjust and
 * confirm them. OpenDialogAsync resets state, loads lots and opens the dialog. Lot quantities live
 * on the DTOs in the private master list, and AvailableLots is a search-filtered view over those
 * same objects. Every change to quantities ends in RecalculateQuantities, which refreshes totals
 * and the derived percentage and completeness flags. Confirm succeeds only when the allocated
 * total equals the required quantity exactly, and then copies the lots with a positive quantity
 * into SelectedLots.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// FEFO lot seçim dialog ViewModel'i
/// </summary>
public partial class LotSelectionDialogViewModel : BaseViewModel
{
    /// <summary>
    /// Source of both the lot list and the automatic allocation; the strategy is passed to each
    /// call.
    /// </summary>
    private readonly IFefoLotSelectionService _fefoLotService;

    [ObservableProperty]
    private ObservableCollection<LotAllocationDto> _availableLots = new();

    /// <summary>
    /// Filled only by Confirm, with the same DTO instances held in the master list, so later edits
    /// to those lots show through.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LotAllocationDto> _selectedLots = new();

    [ObservableProperty]
    private int _productId;

    [ObservableProperty]
    private string _productCode = string.Empty;

    [ObservableProperty]
    private string _productName = string.Empty;

    [ObservableProperty]
    private int _warehouseId;

    [ObservableProperty]
    private string _warehouseName = string.Empty;

    [ObservableProperty]
    private decimal _requiredQuantity;

    [ObservableProperty]
    private decimal _allocatedQuantity;

    /// <summary>
    /// RequiredQuantity minus AllocatedQuantity, so it turns negative when the lots hold more than
    /// required.
    /// </summary>
    [ObservableProperty]
    private decimal _remainingQuantity;

    [ObservableProperty]
    private bool _autoAllocate = true;

    [ObservableProperty]
    private LotSelectionStrategy _selectedStrategy = LotSelectionStrategy.FEFO;

    [ObservableProperty]
    private bool _isDialogOpen = false;

    [ObservableProperty]
    private bool _wasSuccessful = false;
    
    [ObservableProperty]
    private string _lotSearchText = string.Empty;

    /// <summary>
    /// Not observable itself; the ProductCode and ProductName change hooks raise its notification.
    /// </summary>
    public string ProductInfo => $"{ProductCode} - {ProductName}";

    /// <summary>
    /// Tahsis yüzdesi (%)
    /// </summary>
    public double AllocationPercentage
    {
        get
        {
            // Guards division by zero; a zero or negative requirement reports 0 percent.
            if (RequiredQuantity <= 0)
                return 0;
            // Example: 3 allocated of 12 required gives 0.25 × 100 = 25; over-allocation yields
            // values above 100.
            return (double)(AllocatedQuantity / RequiredQuantity) * 100;
        }
    }

    /// <summary>
    /// Tam tahsis edildi mi?
    /// </summary>
    public bool IsFullyAllocated => AllocatedQuantity == RequiredQuantity;
    
    /// <summary>
    /// Tüm lotlar (filtrelenmemiş)
    /// </summary>
    private List<LotAllocationDto> _allLots = new();

    public LotSelectionDialogViewModel(IFefoLotSelectionService fefoLotService)
    {
        _fefoLotService = fefoLotService;
        Title = "FEFO Lot Seçimi";
    }

    /// <summary>
    /// Dialog'u aç ve lotları yükle
    /// </summary>
    public async Task OpenDialogAsync(
        int productId,
        string productCode,
        string productName,
        int warehouseId,
        string warehouseName,
        decimal requiredQuantity)
    {
        // Setting RequiredQuantity can trigger a recalculation over the previous lots, so
        // AllocatedQuantity is reset to 0 right after it.
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        WarehouseId = warehouseId;
        WarehouseName = warehouseName;
        RequiredQuantity = requiredQuantity;
        AllocatedQuantity = 0;
        RemainingQuantity = requiredQuantity;

        AvailableLots.Clear();
        SelectedLots.Clear();
        LotSearchText = string.Empty;
        _allLots.Clear();

        await LoadAvailableLotsAsync();

        // Opened only after loading, so strategy changes before this point do not trigger a
        // reload.
        IsDialogOpen = true;
    }
    
    [RelayCommand]
    private void SetStrategy(string strategy)
    {
        // Any value other than "FIFO" in any letter case, including null, selects FEFO.
        SelectedStrategy = string.Equals(strategy, "FIFO", StringComparison.OrdinalIgnoreCase)
            ? LotSelectionStrategy.FIFO
            : LotSelectionStrategy.FEFO;
    }

    private async Task LoadAvailableLotsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Use the selected strategy (FEFO or FIFO)
            var result = await _fefoLotService.GetAvailableLotsAsync(ProductId, WarehouseId, strategy: SelectedStrategy);

            if (result.IsSuccess && result.Data != null)
            {
                // Replaces the master list, so manual quantities entered on the previous lots are
                // discarded.
                _allLots = result.Data.ToList();
                // Tüm lotlar gösteriliyor (QuantityToAllocate=0 olanlar dahil)
                AvailableLots = new ObservableCollection<LotAllocationDto>(_allLots);
                
                // With automatic allocation off or no requirement, every lot keeps the quantity
                // the service returned.
                if (AutoAllocate && RequiredQuantity > 0)
                {
                    await AutoAllocateLotsAsync();
                }
            }
            else
            {
                SetError(result.ErrorMessage ?? "Lotlar yüklenirken hata oluştu!");
            }
        }
        catch (Exception ex)
        {
            SetError($"Lot listesi yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Otomatik FEFO lot seçimi yap
    /// </summary>
    [RelayCommand]
    private async Task AutoAllocateLotsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Önce tüm allocations'ları sıfırla
            foreach (var lot in _allLots)
            {
                // Zeroing first ensures lots the service does not return end with no allocation.
                lot.QuantityToAllocate = 0;
            }

            var filter = new LotSelectionFilterDto
            {
                ProductId = ProductId,
                WarehouseId = WarehouseId,
                RequiredQuantity = RequiredQuantity,
                ExcludeExpired = true,
                ExcludeQuarantined = true,
                Strategy = SelectedStrategy
            };

            var result = await _fefoLotService.SelectLotsAsync(filter);

            if (result.IsSuccess && result.Data != null)
            {
                // Seçilen lotların allocation'larını güncelle
                foreach (var alloc in result.Data)
                {
                    // Matches service results to the master list by InventoryLotId; results whose
                    // ID is not in the list are dropped.
                    var lot = _allLots.FirstOrDefault(l => l.InventoryLotId == alloc.InventoryLotId);
                    if (lot != null)
                    {
                        lot.QuantityToAllocate = alloc.QuantityToAllocate;
                    }
                }
            }
            else
            {
                // On failure every lot stays at zero, and the view is still re-filtered and totals
                // recalculated below.
                SetError(result.ErrorMessage ?? "Otomatik lot seçimi başarısız!");
            }
            
            // Filtreyi uygula ve hesapla
            FilterAvailableLots();
            // Runs after the filter so totals come from the master list, including lots hidden by
            // the search.
            RecalculateQuantities();
        }
        catch (Exception ex)
        {
            SetError($"Otomatik lot seçimi sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Tüm dağıtımları temizle
    /// </summary>
    [RelayCommand]
    private void ClearAllAllocations()
    {
        foreach (var lot in _allLots)
        {
            lot.QuantityToAllocate = 0;
        }
        
        FilterAvailableLots();
        RecalculateQuantities();
    }

    /// <summary>
    /// Seçimi onayla
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        RecalculateQuantities();

        // Uses totals just recomputed from the master list, so hidden lots count toward the check.
        if (AllocatedQuantity < RequiredQuantity)
        {
            SetError($"Yetersiz miktar tahsis edildi! Gerekli: {RequiredQuantity:N0}, Tahsis edilen: {AllocatedQuantity:N0}");
            return;
        }

        // Together with the check above, only an exact match between allocated and required
        // passes.
        if (AllocatedQuantity > RequiredQuantity)
        {
            SetError($"Fazla miktar tahsis edildi! Gerekli: {RequiredQuantity:N0}, Tahsis edilen: {AllocatedQuantity:N0}");
            return;
        }

        // Selected lots'u güncelle (tüm allocatedQty > 0 olanlar)
        SelectedLots.Clear();
        // Reads the master list, not the filtered view, so lots hidden by the search are still
        // selected.
        foreach (var lot in _allLots.Where(l => l.QuantityToAllocate > 0))
        {
            SelectedLots.Add(lot);
        }

        WasSuccessful = true;
        IsDialogOpen = false;
    }

    /// <summary>
    /// İptal et
    /// </summary>
    [RelayCommand]
    private void CancelDialog()
    {
        // Closes without touching lot quantities or SelectedLots.
        WasSuccessful = false;
        IsDialogOpen = false;
    }

    /// <summary>
    /// Bir lot için maksimum izin verilen allocation değerini hesaplar.
    /// Girilen miktarı, geri kalan ihtiyaç ve mevcut miktarı aşmayacak şekilde sınırlar.
    /// </summary>
    public decimal GetCappedAllocation(LotAllocationDto changedLot)
    {
        // Diğer lotlardan allocate edilen toplam miktar
        var otherAllocated = _allLots
            .Where(l => l != changedLot)
            .Sum(l => l.QuantityToAllocate);

        // Karşılanması gereken kalan ihtiyaç
        var neededByOthers = Math.Max(0, RequiredQuantity - otherAllocated);

        // Sınırlayıcı: girilen miktar, lot'un mevcut miktarı ve geri kalan ihtiyaç
        return Math.Min(changedLot.QuantityToAllocate,
               Math.Min(changedLot.ActualAvailable, neededByOthers));
    }

    /// <summary>
    /// UI'da yapılan manuel değişiklikten sonra toplamı yeniden hesapla
    /// </summary>
    [RelayCommand]
    private void RecalculateFromUi()
    {
        RecalculateQuantities();
    }

    /// <summary>
    /// Toplam tahsis edilen miktarı yeniden hesapla
    /// </summary>
    private void RecalculateQuantities()
    {
        // Sums the master list, so the totals do not depend on the current search filter.
        AllocatedQuantity = _allLots.Sum(l => l.QuantityToAllocate);
        RemainingQuantity = RequiredQuantity - AllocatedQuantity;
        // These two properties are computed, so their change notifications are raised by hand.
        OnPropertyChanged(nameof(AllocationPercentage));
        OnPropertyChanged(nameof(IsFullyAllocated));
    }

    partial void OnProductCodeChanged(string value)
    {
        OnPropertyChanged(nameof(ProductInfo));
    }

    partial void OnProductNameChanged(string value)
    {
        OnPropertyChanged(nameof(ProductInfo));
    }

    /// <summary>
    /// Lot arama metnine göre filtrele
    /// </summary>
    partial void OnLotSearchTextChanged(string value)
    {
        FilterAvailableLots();
    }

    partial void OnSelectedStrategyChanged(CYRIVIA.Domain.Enums.LotSelectionStrategy value)
    {
        if (IsDialogOpen)
        {
            // Reload runs without being awaited; LoadAvailableLotsAsync catches its own exceptions
            // and reports them through SetError.
            _ = LoadAvailableLotsAsync();
        }
    }

    /// <summary>
    /// Gerekli miktar değiştiğinde toplamları yeniden hesapla
    /// </summary>
    partial void OnRequiredQuantityChanged(decimal value)
    {
        RecalculateQuantities();
    }
    
    /// <summary>
    /// Lotları arama metnine göre filtrele
    /// </summary>
    private void FilterAvailableLots()
    {
        if (string.IsNullOrWhiteSpace(LotSearchText))
        {
            // Builds a new collection over the same DTO objects, so quantities edited in the view
            // change the master list too.
            AvailableLots = new ObservableCollection<LotAllocationDto>(_allLots);
        }
        else
        {
            var filtered = _allLots
                .Where(l => TurkishSearch.Contains(l.LotNumber, LotSearchText))
                .ToList();
            AvailableLots = new ObservableCollection<LotAllocationDto>(filtered);
        }
    }
}
