/*
 * Permanently deletes the warehouse locations in the current scope, which is the selected
 * warehouse or every warehouse, while keeping any location that other records still point to. The
 * command counts the scope and its deletable subset in the database and stops with an error if
 * either count is zero. Otherwise it asks for confirmation, removes the subset with one bulk
 * delete and reloads the list from page one. Any exception becomes the error message, and the
 * finally block clears the loading flag.
 */
#nullable disable warnings
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Depo > Lokasyonlar - Warehouse Location Management
/// </summary>
public partial class WarehouseLocationsViewModel : PageViewModel
{
    #region Command Implementations

    /// <summary>
    /// Kapsamdaki tüm lokasyonları KALICI siler.
    ///
    /// Lokasyona referans veren herhangi bir kayıt (stok lot'u, transfer, sayım,
    /// sevkiyat, üretim, teslim, hareket, numune) varsa o lokasyon silinmez;
    /// korunanlar sayılıp GÖSTERİLİR ("X kullanımda olduğu için korundu").
    ///
    /// Silmeden önce kullanıcıdan onay alınır.
    /// </summary>
    [RelayCommand]
    private async Task ClearAllLocations()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();

            int? warehouseId = SelectedWarehouseFilter?.Id;
            // The query stays unexecuted; with no warehouse selected, the filter is skipped and
            // every location is in scope.
            IQueryable<Domain.Entities.MDM.WarehouseLocation> scoped = context.WarehouseLocations.AsQueryable();
            if (warehouseId.HasValue)
                scoped = scoped.Where(l => l.WarehouseId == warehouseId.Value);

            int total = await scoped.CountAsync();

            // A location qualifies only if none of the ten referencing tables has a matching row.
            // Transfers, handoffs and movements are checked on both of their location columns, and
            // the whole predicate runs as SQL.
            IQueryable<Domain.Entities.MDM.WarehouseLocation> deletable = scoped.Where(l =>
                !context.InventoryLots.Any(x => x.LocationId == l.Id) &&
                !context.StockTransfers.Any(x => x.FromLocationId == l.Id || x.ToLocationId == l.Id) &&
                !context.StockCounts.Any(x => x.WarehouseLocationId == l.Id) &&
                !context.StockCountDetails.Any(x => x.WarehouseLocationId == l.Id) &&
                !context.DeliveryNoteDetails.Any(x => x.WarehouseLocationId == l.Id) &&
                !context.DispatchListItems.Any(x => x.WarehouseLocationId == l.Id) &&
                !context.ProductionBatches.Any(x => x.WarehouseLocationId == l.Id) &&
                !context.ProductionWarehouseHandoffs.Any(x => x.TargetLocationId == l.Id || x.SuggestedLocationId == l.Id) &&
                !context.LocationMovements.Any(x => x.FromLocationId == l.Id || x.ToLocationId == l.Id) &&
                !context.RetentionSamples.Any(x => x.StorageLocationId == l.Id));

            int deletableCount = await deletable.CountAsync();
            // For example, 12 locations in scope with 9 deletable gives 3 protected, which are
            // reported in the dialog and in the success message.
            int protectedCount = total - deletableCount;

            // Checking the total first separates an empty scope from one where every location is
            // protected.
            if (total == 0)
            {
                SetError("Kapsamda silinecek lokasyon yok.");
                return;
            }
            if (deletableCount == 0)
            {
                SetError($"Kapsamdaki {total} lokasyonun tamamı stok/belge kaydı taşıyor — hiçbiri silinemez.");
                return;
            }

            // The busy state is cleared before the modal dialog opens, and cancelling still passes
            // through finally.
            IsLoading = false;

            string scope = SelectedWarehouseFilter != null
                ? $"'{SelectedWarehouseFilter.WarehouseName}' deposundaki"
                : "TÜM DEPOLARDAKİ";
            string protectedNote = protectedCount > 0
                ? $"\n{protectedCount} lokasyon stok/belge kaydı taşıdığı için KORUNACAK."
                : "";

            MessageBoxResult confirmation = MessageBox.Show(
                $"{scope} {deletableCount} lokasyon KALICI olarak silinecek.{protectedNote}\n\n" +
                $"Bu işlem GERİ ALINAMAZ. Emin misiniz?",
                "Tüm Lokasyonları Temizle",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No);

            if (confirmation != System.Windows.MessageBoxResult.Yes)
                return;

            IsLoading = true;
            // Sends a single DELETE with the same predicate and bypasses the change tracker; the
            // affected-row count is what gets reported.
            int deleted = await deletable.ExecuteDeleteAsync();

            // The page number is reset because the current page may no longer exist after rows are
            // removed.
            CurrentPage = 1;
            await LoadDataAsync();
            SuccessMessage = protectedCount > 0
                ? $"{deleted} lokasyon silindi, {protectedCount} kullanımda olduğu için korundu."
                : $"{deleted} lokasyon silindi.";
        }
        catch (Exception ex)
        {
            SetError($"Temizleme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion
}
