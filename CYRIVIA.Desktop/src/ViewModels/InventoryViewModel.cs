/*
 * Loads active, in-stock inventory lots and a separate list of lots nearing expiry, projecting
 * both straight into DTOs with EF Core queries. The constructor starts both loads, and each load
 * is also a relay command that can be run again later. Each load swaps in a new collection when it
 * succeeds. Failures in either load go to SetError, and only the inventory load toggles IsLoading
 * or clears an earlier error.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels;

public partial class InventoryViewModel : BaseViewModel
{
    /// <summary>
    /// All queries of this view model share one context instance, so the two loads started from the
    /// constructor run one after the other on it.
    /// </summary>
    private readonly CyriviaDbContext _context;

    [ObservableProperty]
    private ObservableCollection<InventoryLotDto> _inventoryLots = new();

    [ObservableProperty]
    private ObservableCollection<ExpiryAlertDto> _expiryAlerts = new();

    [ObservableProperty]
    private InventoryLotDto? _selectedLot;

    /// <summary>
    /// How many days ahead LoadExpiryAlerts looks; the value is read each time that command runs,
    /// so with the default 90 a lot expiring 90 days from today is still listed.
    /// </summary>
    [ObservableProperty]
    private int _expiryAlertDays = 90;

    public InventoryViewModel(CyriviaDbContext context)
    {
        _context = context;
        Title = "Stok Yönetimi";

        // This call is not awaited, so the constructor returns before either load finishes, and
        // any error is only reported through SetError.
        _ = LoadInitialAsync();
    }

    /// <summary>
    /// The awaits keep the second query from starting while the first is still running, since an EF
    /// Core context does not allow concurrent operations.
    /// </summary>
    private async Task LoadInitialAsync()
    {
        await LoadInventory();
        await LoadExpiryAlerts();
    }

    [RelayCommand]
    private async Task LoadInventory()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // The filter, sort and cap are applied in this order, so only the 100 active in-stock
            // lots with the earliest expiry are shown. Already expired lots are not filtered out
            // here, so RemainingShelfLifeDays can be negative. The cast truncates toward zero, so
            // an expiry 10.6 days ahead gives 10.
            var lots = await _context.InventoryLots
                .Include(il => il.Warehouse)
                .Include(il => il.Location)
                .Include(il => il.Product)
                .Include(il => il.Unit)
                .Where(il => il.IsActive && il.AvailableQuantity > 0)
                .OrderBy(il => il.ExpiryDate)
                .Take(100)
                .Select(il => new InventoryLotDto
                {
                    Id = il.Id,
                    WarehouseName = il.Warehouse.WarehouseName,
                    LocationCode = il.Location != null ? il.Location.LocationCode : null,
                    ProductCode = il.Product.ProductCode,
                    ProductName = il.Product.ProductName,
                    LotNumber = il.LotNumber,
                    ManufacturingDate = il.ManufacturingDate,
                    ExpiryDate = il.ExpiryDate,
                    RemainingShelfLifeDays = il.ExpiryDate.HasValue
                        ? (int)(il.ExpiryDate.Value - DateTime.Today).TotalDays : null,
                    Quantity = il.Quantity,
                    AvailableQuantity = il.AvailableQuantity,
                    ReservedQuantity = il.ReservedQuantity,
                    UnitCode = il.Unit.UnitCode,
                    QualityStatus = il.QualityStatus.ToString(),
                    UnitCost = il.UnitCost
                })
                .ToListAsync();

            // Assigning a new collection raises one property change for the whole list instead of
            // one notification per added row.
            InventoryLots = new ObservableCollection<InventoryLotDto>(lots);
        }
        catch (Exception ex)
        {
            SetError($"Stok yüklenirken hata: {ex.Message}");
        }
        finally
        {
            // Runs on success and on failure, so the busy flag is always reset.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadExpiryAlerts()
    {
        // Unlike LoadInventory, this method leaves IsLoading and any earlier error message
        // unchanged.
        try
        {
            var today = DateTime.Today;
            // The window excludes lots expiring today or earlier and includes the threshold day
            // itself.
            var thresholdDate = today.AddDays(ExpiryAlertDays);

            // AlertLevel reuses the truncated day count: 30 or fewer days gives URGENT, 31 to 60
            // gives WARNING, and anything later up to the threshold gives ATTENTION. For example,
            // 45 days gives WARNING.
            var lots = await _context.InventoryLots
                .Include(il => il.Warehouse)
                .Include(il => il.Product)
                .Include(il => il.Unit)
                .Where(il => il.IsActive && il.AvailableQuantity > 0
                    && il.ExpiryDate.HasValue && il.ExpiryDate.Value <= thresholdDate
                    && il.ExpiryDate.Value > today)
                .OrderBy(il => il.ExpiryDate)
                .Select(il => new ExpiryAlertDto
                {
                    WarehouseName = il.Warehouse.WarehouseName,
                    ProductCode = il.Product.ProductCode,
                    ProductName = il.Product.ProductName,
                    LotNumber = il.LotNumber,
                    ExpiryDate = il.ExpiryDate!.Value,
                    RemainingDays = (int)(il.ExpiryDate!.Value - today).TotalDays,
                    AvailableQuantity = il.AvailableQuantity,
                    UnitCode = il.Unit.UnitCode,
                    AlertLevel = (int)(il.ExpiryDate!.Value - today).TotalDays <= 30 ? "URGENT" :
                                 (int)(il.ExpiryDate!.Value - today).TotalDays <= 60 ? "WARNING" : "ATTENTION"
                })
                .ToListAsync();

            ExpiryAlerts = new ObservableCollection<ExpiryAlertDto>(lots);
        }
        catch (Exception ex)
        {
            SetError($"SKT uyarıları yüklenirken hata: {ex.Message}");
        }
    }
}

/// <summary>SKT yaklaşan lot satırı (stok ekranı uyarı listesi).</summary>
public class ExpiryAlertDto
{
    public string? WarehouseName { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? LotNumber { get; set; }
    public DateTime ExpiryDate { get; set; }
    public int RemainingDays { get; set; }
    public decimal AvailableQuantity { get; set; }
    public string? UnitCode { get; set; }
    /// <summary>URGENT (≤30 gün), WARNING (≤60), ATTENTION.</summary>
    public string AlertLevel { get; set; } = string.Empty;
}
