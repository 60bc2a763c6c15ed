/*
 * Collects a quantity for one product, a source warehouse and a split of that quantity over lots,
 * and publishes results only when the split exactly matches the quantity. OpenDialogAsync resets
 * all state and loads the warehouses that can be chosen. Changing the warehouse throws away any
 * split. TryAutoAllocateAsync asks IFefoLotSelectionService for a split, and GetCappedAllocation
 * bounds manual edits. Confirm copies the non-zero lots and the warehouse Id into the result
 * properties and closes the dialog. Cancel closes it with the results as OpenDialogAsync reset
 * them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using MdmWarehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Fatura kalemi girişi: the quantity of one product in cases (koli) and units (adet), the
/// warehouse it leaves from and the lots it is taken from (FEFO). The caller reads TotalQuantity,
/// ResultWarehouseId and SelectedLots after a confirmed dialog.
/// </summary>
public partial class InvoiceLineEntryDialogViewModel : BaseViewModel
{
    private readonly IFefoLotSelectionService _fefoLotService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>Asks the view to move focus to the confirm button (the lots cover the quantity).</summary>
    public event Action? RequestFocusConfirm;

    [ObservableProperty] private int _productId;
    [ObservableProperty] private string _productCode = string.Empty;
    [ObservableProperty] private string _productName = string.Empty;
    /// <summary>
    /// Values below 1 are treated as 1 in TotalQuantity, so cases never multiply by zero.
    /// </summary>
    [ObservableProperty] private int _packQuantity = 1;
    [ObservableProperty] private int _unitId;
    [ObservableProperty] private string _unitCode = "AD";
    /// <summary>
    /// Entered as doubles and converted to decimal in TotalQuantity. Null counts as zero.
    /// </summary>
    [ObservableProperty] private double? _koli;
    [ObservableProperty] private double? _adet;
    [ObservableProperty] private ObservableCollection<MdmWarehouse> _warehouses = [];
    [ObservableProperty] private MdmWarehouse? _selectedWarehouse;
    [ObservableProperty] private ObservableCollection<LotAllocationDto> _allocations = [];
    /// <summary>
    /// Sum of QuantityToAllocate over Allocations. It is refreshed only by RecalculateFromUi, not
    /// when a lot changes.
    /// </summary>
    [ObservableProperty] private decimal _allocatedQuantity;
    [ObservableProperty] private bool _isDialogOpen;
    /// <summary>
    /// The caller should read the result properties only when this is true after the dialog closes.
    /// </summary>
    [ObservableProperty] private bool _wasSuccessful;

    /// <summary>Cases times the pack quantity plus the loose units.</summary>
    public decimal TotalQuantity => (decimal)(Koli ?? 0) * Math.Max(PackQuantity, 1) + (decimal)(Adet ?? 0);

    /// <summary>
    /// Set only by Confirm and reset to null on every open.
    /// </summary>
    public int? ResultWarehouseId { get; private set; }

    /// <summary>
    /// Always the same list instance, cleared and refilled, so a caller holding a reference sees
    /// later changes.
    /// </summary>
    public List<LotAllocationDto> SelectedLots { get; } = [];

    public InvoiceLineEntryDialogViewModel(IFefoLotSelectionService fefoLotService, IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _fefoLotService = fefoLotService;
        _contextFactory = contextFactory;
        Title = "Kalem Girişi";
    }

    public async Task OpenDialogAsync(int productId, string productCode, string productName, int packQuantity, int unitId, string unitCode)
    {
        ProductId = productId;
        ProductCode = productCode;
        ProductName = productName;
        PackQuantity = packQuantity;
        UnitId = unitId;
        UnitCode = unitCode;
        Koli = null;
        Adet = null;
        // Reset before the warehouse load, so nothing from the previous product survives even if
        // the load fails.
        Allocations = [];
        SelectedLots.Clear();
        ResultWarehouseId = null;
        WasSuccessful = false;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active, non-deleted, non-virtual warehouses, with the main warehouse first and
            // then by name.
            var warehouses = await context.Warehouses.AsNoTracking()
                .Where(w => w.IsActive && !w.IsDeleted && !w.IsVirtual)
                .OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.WarehouseName)
                .ToListAsync();
            Warehouses = new ObservableCollection<MdmWarehouse>(warehouses);
            // Null when there are no warehouses. Setting it also clears Allocations through the
            // change hook.
            SelectedWarehouse = warehouses.FirstOrDefault();
        }
        catch (Exception ex)
        {
            SetError("Depolar yüklenemedi: " + ex.Message);
        }
        // The dialog opens even after a failed load. With no warehouse selected, Confirm refuses.
        IsDialogOpen = true;
    }

    /// <summary>
    /// TotalQuantity is computed, so changes to either input raise it by hand. For example, 2 cases
    /// with a pack of 12 plus 3 units gives 27.
    /// </summary>
    partial void OnKoliChanged(double? value) => OnPropertyChanged(nameof(TotalQuantity));
    partial void OnAdetChanged(double? value) => OnPropertyChanged(nameof(TotalQuantity));
    /// <summary>
    /// A split belongs to one warehouse, so it is emptied. AllocatedQuantity stays stale until
    /// RecalculateFromUi runs.
    /// </summary>
    partial void OnSelectedWarehouseChanged(MdmWarehouse? value) => Allocations = [];

    /// <summary>Spreads the quantity over the warehouse's lots in FEFO order, when both are given.</summary>
    public async Task TryAutoAllocateAsync()
    {
        // Returns without a message when there is no warehouse or no quantity.
        if (SelectedWarehouse == null || TotalQuantity <= 0) return;
        try
        {
            IsLoading = true;
            ClearError();
            // Whatever split the service returns is shown as is. Whether it covers the quantity is
            // checked below and again in Confirm.
            var result = await _fefoLotService.SelectLotsAsync(ProductId, SelectedWarehouse.Id, TotalQuantity);
            if (result.IsFailure || result.Data == null)
            {
                SetError(result.ErrorMessage ?? "Lot seçimi yapılamadı.");
                return;
            }
            Allocations = new ObservableCollection<LotAllocationDto>(result.Data);
            RecalculateFromUi();
            // Focus moves to confirm only when the split covers the total exactly. A partial split
            // is left for the user to edit.
            if (AllocatedQuantity == TotalQuantity) RequestFocusConfirm?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Lot seçimi yapılamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>A lot's quantity is held to its stock and to what the other lots leave of the total.</summary>
    public decimal GetCappedAllocation(LotAllocationDto changedLot)
    {
        // Example: total 27, other lots hold 20, and this lot asks for 10 with 9 available, so the
        // result is min(10, min(9, 7)) = 7.
        var otherAllocated = Allocations.Where(l => l != changedLot).Sum(l => l.QuantityToAllocate);
        var neededByOthers = Math.Max(0, TotalQuantity - otherAllocated);
        // The result can only lower the entered value, never raise it. It is returned, not written
        // back, so the caller must apply it.
        return Math.Min(changedLot.QuantityToAllocate, Math.Min(changedLot.ActualAvailable, neededByOthers));
    }

    [RelayCommand]
    private void RecalculateFromUi() => AllocatedQuantity = Allocations.Sum(l => l.QuantityToAllocate);

    [RelayCommand]
    private void Confirm()
    {
        // Recalculates first, so a stale sum left by manual edits or a warehouse change cannot
        // decide the check.
        RecalculateFromUi();
        if (TotalQuantity <= 0) { SetError("Miktar giriniz."); return; }
        if (SelectedWarehouse == null) { SetError("Depo seçiniz."); return; }
        // Requires exact equality, so both over- and under-allocation are refused.
        if (AllocatedQuantity != TotalQuantity)
        {
            SetError($"Lotlara dağıtılan miktar ({AllocatedQuantity:N0}) girilen miktara ({TotalQuantity:N0}) eşit değil.");
            return;
        }
        SelectedLots.Clear();
        // Lots left at zero are dropped from the result.
        SelectedLots.AddRange(Allocations.Where(l => l.QuantityToAllocate > 0));
        ResultWarehouseId = SelectedWarehouse.Id;
        WasSuccessful = true;
        IsDialogOpen = false;
    }

    [RelayCommand]
    private void Cancel()
    {
        // The result properties are left untouched.
        WasSuccessful = false;
        IsDialogOpen = false;
    }
}
