/*
 * Lets the user enter actual and waste counts, output lot, dates, target warehouse and notes for
 * the lines of one packaging order, then writes them back. Lines are loaded untracked and bound
 * straight to the grid, so edits land in those detached objects. SaveLinesAsync copies them onto
 * freshly tracked rows in a new context, skipping lines already posted to inventory, and then
 * reloads. The planned, actual and waste totals are recomputed only on load, not while the user
 * types. The active warehouse list is fetched once and reused on later reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

/// <summary>
/// Paketleme emri satırları: ürün varyantı (ambalaj) satırları; gerçekleşen ve fire adetleri,
/// çıktı lotu, SKT ve hedef depo girilir ve kaydedilir. Stoğa işlenmiş satır değiştirilmez.
/// </summary>
public partial class PackagingOrderLinesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.PACKAGING.VIEW";

    [ObservableProperty] private PackagingOrder? _packagingOrder;
    [ObservableProperty] private ObservableCollection<PackagingOrderLine> _lines = new();
    [ObservableProperty] private PackagingOrderLine? _selectedLine;
    [ObservableProperty] private ObservableCollection<Warehouse> _warehouses = new();
    [ObservableProperty] private int _totalPlanned;
    [ObservableProperty] private int _totalActual;
    [ObservableProperty] private int _totalWaste;

    public PackagingOrderLinesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Paketleme Emri Satırları", "Ürün varyantı (ambalaj) satırları", "PackageVariant")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Same load path as LoadForOrderAsync under a second name.
    /// </summary>
    public Task InitializeAsync(int packagingOrderId) => LoadForOrderAsync(packagingOrderId);

    public async Task LoadForOrderAsync(int packagingOrderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The warehouse query runs only while the collection is empty, so reloads after a save
            // skip it; with no active warehouse at all it runs again on every load.
            if (Warehouses.Count == 0)
                Warehouses = new ObservableCollection<Warehouse>(await ctx.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseCode).ToListAsync());
            PackagingOrder = await ctx.PackagingOrders.AsNoTracking()
                .Include(o => o.SourceProduct).Include(o => o.SourceUnit)
                .Include(o => o.Lines).ThenInclude(l => l.TargetProduct)
                .Include(o => o.Lines).ThenInclude(l => l.Unit)
                .FirstOrDefaultAsync(o => o.Id == packagingOrderId);
            if (PackagingOrder == null) { SetError("Paketleme emri bulunamadı."); return; }
            PageTitle = $"Paketleme Emri Satırları — {PackagingOrder.OrderNumber}";
            // Soft-deleted lines are hidden and the rest are sorted by LineNumber; these objects
            // are the ones the grid edits and SaveLinesAsync reads back.
            Lines = new ObservableCollection<PackagingOrderLine>(PackagingOrder.Lines.Where(l => !l.IsDeleted).OrderBy(l => l.LineNumber));
            UpdateTotals();
        }
        catch (Exception ex)
        {
            SetError($"Satırlar yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sums the shown lines. For example, lines with actual counts 40 and 60 give TotalActual 100.
    /// Because this runs only from LoadForOrderAsync, the totals show stored values until a save
    /// and reload.
    /// </summary>
    private void UpdateTotals()
    {
        TotalPlanned = Lines.Sum(l => l.PlannedQuantity);
        TotalActual = Lines.Sum(l => l.ActualQuantity);
        TotalWaste = Lines.Sum(l => l.WasteQuantity);
    }

    /// <summary>Stoğa işlenmemiş satırların gerçekleşen/fire adetlerini, lot, SKT ve hedef depoyu yazar.</summary>
    [RelayCommand]
    private async Task SaveLinesAsync()
    {
        if (PackagingOrder == null) return;
        // Checked before any database work, and one negative row rejects the whole save.
        if (Lines.Any(l => l.ActualQuantity < 0 || l.WasteQuantity < 0)) { SetError("Adetler negatif olamaz."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var ids = Lines.Select(l => l.Id).ToList();
            // Lines already posted to inventory are filtered out in the query, so grid edits to
            // them are dropped without a message; lines removed from the database since the load
            // drop out the same way.
            var tracked = await ctx.PackagingOrderLines.Where(l => ids.Contains(l.Id) && !l.IsInventoryProcessed).ToListAsync();
            foreach (var t in tracked)
            {
                // Cannot fail, because every tracked id was taken from Lines.
                var row = Lines.First(l => l.Id == t.Id);
                t.ActualQuantity = row.ActualQuantity;
                t.WasteQuantity = row.WasteQuantity;
                t.OutputLotNumber = row.OutputLotNumber;
                t.ExpiryDate = row.ExpiryDate;
                t.ProductionDate = row.ProductionDate;
                t.TargetWarehouseId = row.TargetWarehouseId;
                t.Notes = row.Notes;
                t.ModifiedDate = DateTime.Now;
            }
            await ctx.SaveChangesAsync();
            // Counts every unposted line, edited or not. For example, 5 lines with 2 posted gives
            // "3 satır kaydedildi."
            SetSuccess($"{tracked.Count} satır kaydedildi.");
            // The reload replaces Lines with database values, which discards the ignored edits to
            // posted lines and recomputes the totals.
            await LoadForOrderAsync(PackagingOrder.Id);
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
    private Task RefreshAsync() => PackagingOrder == null ? Task.CompletedTask : LoadForOrderAsync(PackagingOrder.Id);

    [RelayCommand]
    private void GoBack() => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBack();
}
