/*
 * Receives an incoming stock transfer into its destination warehouse from the goods-receipts page.
 * It first reads the transfer's status, e-dispatch flag and destination warehouse. Received or
 * cancelled transfers end with a list refresh. A confirmed transfer that needs no e-dispatch is
 * shipped here first, in full. Any other transfer that is not already shipped is refused. It then
 * builds receive lines from the shipped quantities, tries to find the destination's receiving zone
 * and calls the transfer service's receive method. Each database step opens and disposes its own
 * context from the factory, and the page reads IsLoading, the error text and SuccessMessage as
 * shared state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

public partial class GoodsReceiptsViewModel : PageViewModel
{
    /// <summary>
    /// The RelayCommand attribute makes the toolkit generate a bindable command for this method,
    /// with the list row passed as the command parameter.
    /// </summary>
    [RelayCommand]
    public async Task ReceiveTransferAsync(IncomingTransferRow? row)
    {
        if (row is null) return;
        // Without the transfer service nothing can be shipped or received, so the command stops
        // with an error before touching the database.
        if (_stockTransferService is null)
        {
            SetError("Transfer servisi kullanılamıyor.");
            return;
        }

        // write-action RBAC
        if (_authorizationService is { IsAdmin: false } && !_authorizationService.CanCreate("WH.TRANSFERS.RECEIVE"))
        {
            SetError("Bu işlem için yetkiniz yok — depo sorumlusuna bildirin.");
            return;
        }

        // The permission check above blocks only a non-admin who lacks create rights on the
        // receive permission; when the authorization service is null the property pattern fails
        // and the command goes on.
        try
        {
            // IsLoading is reset in the finally block, so every exit path clears it, including the
            // early returns.
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // The display name prefers FullName and falls back to Username, so it can still end up
            // null.
            var receivedById = _authService?.CurrentUser?.Id ?? 1;
            var receivedByName = _authService?.CurrentUser?.FullName ?? _authService?.CurrentUser?.Username;

            // 1) Transferi yükle — e-İrsaliye tespiti + iş kuralları için
            TransferStatus status;
            bool requiresEDispatch;
            int toWarehouseId;
            // Only three columns are projected, and this context is disposed before any service
            // call is made.
            await using (var db = await _contextFactory.CreateDbContextAsync())
            {
                var t = await db.Set<StockTransfer>()
                    .Where(x => x.Id == row.Id)
                    .Select(x => new
                    {
                        x.Status,
                        x.RequiresEDispatch,
                        x.ToWarehouseId
                    })
                    .FirstOrDefaultAsync();

                if (t is null)
                {
                    SetError("Transfer bulunamadı.");
                    return;
                }

                status = t.Status;
                // A null RequiresEDispatch counts as false, so such a transfer is eligible for the
                // automatic ship step below.
                requiresEDispatch = t.RequiresEDispatch.GetValueOrDefault();
                toWarehouseId = t.ToWarehouseId;
            }

            // Zaten teslim alınmış
            if (status == TransferStatus.Received)
            {
                // An already received transfer is reported as success rather than as an error, and
                // the list is reloaded so the row shows its current state.
                SuccessMessage = $"Transfer {row.TransferNumber} zaten teslim alınmış — hedef stok mevcut.";
                await LoadIncomingTransfersAsync();
                return;
            }

            // İptal edilmiş — teslim alınamaz
            if (status == TransferStatus.Cancelled)
            {
                SetError($"Transfer {row.TransferNumber} iptal edilmiş — teslim alınamaz.");
                await LoadIncomingTransfersAsync();
                return;
            }

            // Onaylanmış ve e-İrsaliye gerektirmeyen transfer burada otomatik sevk edilir.
            if (status == TransferStatus.Confirmed && !requiresEDispatch)
            {
                // Ship için ShipDetails'ı doldur — ShippedQuantity = RequestedQuantity
                List<ShipDetailDto> shipDetails;
                await using (var shipDb = await _contextFactory.CreateDbContextAsync())
                {
                    // Each line is shipped in full, for example a line requested at 12 ships 12.
                    shipDetails = await shipDb.Set<StockTransferDetail>()
                        .Where(d => d.StockTransferId == row.Id)
                        .Select(d => new ShipDetailDto
                        {
                            DetailId = d.Id,
                            ShippedQuantity = d.RequestedQuantity
                        })
                        .ToListAsync();
                }

                var shipResult = await _stockTransferService.ShipAsync(row.Id, new ShipTransferDto
                {
                    ShippedById = receivedById,
                    Notes = "Mal Kabul > Gelen Transferler ekranından teslim (otomatik sevk).",
                    Details = shipDetails
                });

                // When shipping fails, the receive step is never attempted.
                if (!shipResult.IsSuccess)
                {
                    SetError(shipResult.ErrorMessage ?? "Transfer sevk edilemedi.");
                    return;
                }
            }
            else if (status != TransferStatus.Shipped)
            {
                // Henüz yolda değil: e-İrsaliyeli transfer önce kendi ekranından sevk edilmeli
                SetError($"Transfer {row.TransferNumber} henüz yolda değil (durum: {row.StatusDisplay}). " +
                         $"e-İrsaliyeli transferi önce Stok Transferleri ekranından gönderip sevk edin, sonra teslim alın.");
                // Every status not handled above ends here without a reload, including a confirmed
                // transfer that needs e-dispatch.
                return;
            }

            // --- Shipped veya (yukarda) ship edilmiş transfer — ReceiveAsync ile teslim al ---

            // 2) Kalemleri al: her biri gönderilen (ShippedQuantity) kadar teslim alınacak.
            List<ReceiveDetailDto> receiveDetails;
            await using (var db2 = await _contextFactory.CreateDbContextAsync())
            {
                // Lines are re-read from a fresh context after the possible ship step, so they
                // carry the just-written shipped quantities; each line is received in full, for
                // example shipped 12, received 12.
                receiveDetails = await db2.Set<StockTransferDetail>()
                    .Where(d => d.StockTransferId == row.Id)
                    .Select(d => new ReceiveDetailDto
                    {
                        DetailId = d.Id,
                        ReceivedQuantity = d.ShippedQuantity
                    })
                    .ToListAsync();
            }

            // 3) Hedef deponun kabul bölgesini bul (varsa), yoksa null kalır.
            int? toLocationId = null;
            // Any exception while resolving the zone is swallowed, and receiving proceeds with
            // toLocationId left null.
            try
            {
                await using var zoneDb = await _contextFactory.CreateDbContextAsync();
                toLocationId = await WarehouseZoneResolver.ResolveAsync(
                    zoneDb,
                    toWarehouseId,
                    "RECEIVING");
            }
            catch
            {
                // Kabul bölgesi bulunamazsa konumsuz devam edilir
            }

            // 4) Teslim alma
            var result = await _stockTransferService.ReceiveAsync(row.Id, new ReceiveTransferDto
            {
                ReceivedById = receivedById,
                ReceivedByName = receivedByName,
                ReceivedDate = DateTime.Now,
                ToLocationId = toLocationId,
                Notes = "Mal Kabul > Gelen Transferler ekranından teslim alındı.",
                Details = receiveDetails
            });

            // The list is reloaded only on success; on failure the row keeps its old state and
            // only the error is shown.
            if (result.IsSuccess)
            {
                SuccessMessage = $"Transfer {row.TransferNumber} hedef depoya teslim alındı — stok girişi " +
                                 $"yapıldı (üretim/son kullanma tarihi hedef lota işlendi).";
                await LoadIncomingTransfersAsync();
            }
            else
            {
                SetError(result.ErrorMessage ?? "Transfer teslim alınamadı.");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including the ship and receive service calls, become an
            // error message instead of propagating out of the command.
            SetError($"Transfer teslim alma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
