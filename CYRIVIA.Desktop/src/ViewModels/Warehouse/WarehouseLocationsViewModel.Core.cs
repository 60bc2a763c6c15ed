/*
 * Serves the warehouse-location list page, which filters locations by warehouse, search text and
 * active state, pages them, and edits or deactivates one at a time. LoadDataAsync fills the
 * warehouse picker on first use, then recomputes the counts and the current page from one filtered
 * query. The edit commands share EditingEntity, SelectedWarehouse and IsNewRecord, which NewRecord
 * or EditRecord must set before SaveAsync runs. Every save or deactivation opens its own context
 * and ends by reloading the current page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Depo lokasyonları: seçilen depoya göre sayfalı liste, yeni/düzenle/kaydet/sil.
/// </summary>
public partial class WarehouseLocationsViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public WarehouseLocationsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Depo Lokasyonları", "Raf, göz ve özel alanlar", "Warehouse")
    {
        _contextFactory = contextFactory;
        _items = new();
        _warehouses = new();
    }

    public override string RequiredPermissionCode => "WH.LOCATIONS.VIEW";

    /// <summary>Loads the warehouses once and the given page (the current one when null) of locations.</summary>
    [RelayCommand]
    private async Task LoadDataAsync(int? page = null)
    {
        try
        {
            IsLoading = true;
            // A page argument moves CurrentPage, while null reloads the page that is already
            // current.
            if (page is int p) CurrentPage = p;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Active warehouses are read only while the list is empty, so later reloads reuse the
            // first result.
            if (Warehouses.Count == 0)
                Warehouses = new(await context.Warehouses.AsNoTracking().Where(w => w.IsActive).OrderBy(w => w.WarehouseCode).ToListAsync());

            var query = context.WarehouseLocations.AsNoTracking().AsQueryable();
            if (SelectedWarehouseFilter != null) query = query.Where(l => l.WarehouseId == SelectedWarehouseFilter.Id);
            if (!ShowInactiveLocations) query = query.Where(l => l.IsActive);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var s = SearchText.Trim();
                // Null codes and names are compared as empty text, so they never match a non-empty
                // search.
                query = query.Where(l => (l.LocationCode ?? "").Contains(s) || (l.LocationName ?? "").Contains(s));
            }
            // All three counts use the same filters, so with inactive locations hidden,
            // ActiveCount equals TotalCount.
            TotalCount = await query.CountAsync();
            ActiveCount = await query.CountAsync(l => l.IsActive);
            EmptyLocationCount = await query.CountAsync(l => !l.IsOccupied);
            // Page numbers below 1 are treated as 1. With PageSize 50 and CurrentPage 3, rows 101
            // to 150 in code order are taken.
            Items = new(await query.OrderBy(l => l.LocationCode)
                .Skip((Math.Max(CurrentPage, 1) - 1) * PageSize).Take(PageSize).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lokasyonlar yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewRecord()
    {
        // Defaults the warehouse to the current filter, or 0 when there is none, and SaveAsync
        // replaces it with SelectedWarehouse anyway.
        EditingEntity = new WarehouseLocation { WarehouseId = SelectedWarehouseFilter?.Id ?? 0, IsActive = true };
        SelectedWarehouse = SelectedWarehouseFilter;
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditRecord()
    {
        if (SelectedItem == null) return;
        // The list row object itself is edited, so typed changes appear in the row before any
        // save.
        EditingEntity = SelectedItem;
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == SelectedItem.WarehouseId);
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingEntity = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (EditingEntity == null) return;
        if (SelectedWarehouse == null || string.IsNullOrWhiteSpace(EditingEntity.LocationCode))
        {
            ErrorMessage = "Depo ve lokasyon kodu zorunludur.";
            return;
        }
        // The picked warehouse overrides any WarehouseId already on the entity.
        EditingEntity.WarehouseId = SelectedWarehouse.Id;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // New records are inserted. Existing ones are attached to this fresh context and updated
        // as whole rows.
        if (IsNewRecord) context.WarehouseLocations.Add(EditingEntity);
        else context.WarehouseLocations.Update(EditingEntity);
        await context.SaveChangesAsync();
        IsEditing = false;
        SuccessMessage = "Lokasyon kaydedildi: " + EditingEntity.LocationCode;
        // The reload keeps the current page and filters.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The entity is loaded with tracking so that only the IsActive change is written.
        var entity = await context.WarehouseLocations.FirstOrDefaultAsync(l => l.Id == SelectedItem.Id);
        if (entity == null) return;
        // Deactivated rather than removed: lots and movements may still point at the location.
        entity.IsActive = false;
        await context.SaveChangesAsync();
        SuccessMessage = "Lokasyon pasife alındı: " + entity.LocationCode;
        await LoadDataAsync();
    }
}
