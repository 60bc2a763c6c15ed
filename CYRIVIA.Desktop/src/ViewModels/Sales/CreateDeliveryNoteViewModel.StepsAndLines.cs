/*
 * Drives the delivery-note wizard: it loads the customer's shipping addresses, moves between the
 * three steps, adds, removes and renumbers lines, assigns lots to lines, and starts saving. Every
 * command that changes steps or lines ends by calling ValidateCurrentStep, which recomputes
 * CanGoNext, CanGoPrevious and CanSave for the current step and mode. Address loading checks a
 * customer-change version before writing any property, so results from an earlier customer change
 * are dropped. Lot assignment can be automatic (FEFO service, every eligible line) or manual (a
 * modal dialog, one line). In both cases the first lot is copied into the line's single-lot
 * fields.
 */
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, Helpers.IKalemIzgarasiSahibi
{
    /// <summary>Bir müşteri için aktif sevk adreslerini yükler ve combobox'a bağlar;
    /// varsayılan adres (ya da tek adres) önseçili gelir.
    /// Liste boşsa kullanıcı bilgilendirilir.</summary>
    private async System.Threading.Tasks.Task LoadCustomerAddressesAsync(int customerId, int? version = null)
    {
        // Any exception from the queries or property updates is caught and shown through SetError;
        // in that case ShippingAddresses and SelectedShippingAddress are left unchanged.
        try
        {
            List<Address> list;
            await using var context = await _contextFactory.CreateDbContextAsync();
            list = await context.Set<Address>()
                .Include(a => a.City)
                .Include(a => a.District)
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && a.IsActive && !a.IsDeleted)
                .AsNoTracking()
                .ToListAsync();

            // Sevk adresi seçimi filtreli (yalnız <c>IsShippingAddress</c>).
                            var shippable = list.Where(a => a.IsShippingAddress).ToList();
                            // Falling back to the full list means that when active addresses exist
                            // but none is flagged for shipping, they are still offered.
                            if (shippable.Count == 0)
                                shippable = list; // sevk bayraklı adres yoksa tüm aktif adresler

                            // Seçili alt müşterinin kendi sevk adresi yoksa ANA müşterinin
                            // adreslerine düş; kullanıcı yine seçebilir.
                            var branchFellBack = false;
                            // The parent fallback runs only when the requested id differs from
                            // SelectedCustomer.Id. When the selected customer itself has no
                            // addresses, no second query runs.
                            if (shippable.Count == 0 && SelectedCustomer != null && customerId != SelectedCustomer.Id)
                            {
                                var parentId = SelectedCustomer.Id;
                                list = await context.Set<Address>()
                                    .Include(a => a.City)
                                    .Include(a => a.District)
                                    .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == parentId && a.IsActive && !a.IsDeleted)
                                    .AsNoTracking()
                                    .ToListAsync();
                                shippable = list.Where(a => a.IsShippingAddress).ToList();
                                if (shippable.Count == 0) shippable = list;
                                // If the parent also has no addresses, the flag stays false and
                                // the "no address" message below is shown instead of the fallback
                                // notice.
                                branchFellBack = shippable.Count > 0;
                            }

            // Eski müşteri değişiminin geri dönüşü: en son seçilen müşteri değilse yazma
            if (version.HasValue && _customerCascade.IsStale(version.Value)) return;
            // The stale check comes after the awaits: another customer change may have started
            // while the queries were running.
            ShippingAddresses = new System.Collections.ObjectModel.ObservableCollection<Address>(shippable);
            // Selection order: the address marked IsDefault, otherwise the only address, otherwise
            // none. Example: two addresses and no default leaves the selection empty.
            SelectedShippingAddress = shippable.FirstOrDefault(a => a.IsDefault) ?? (shippable.Count == 1 ? shippable[0] : null);

            // Düzenlemede sevk adresi ataması (_pendingShippingAddressId) varsa ve adres listede
                            // yoksa getirip ekle + seç.
                            if (_pendingShippingAddressId is int savedId)
                            {
                                // The full list is searched too, because a saved address may have
                                // been dropped by the shipping-flag filter. After a parent
                                // fallback, the list holds the parent's addresses.
                                var saved = ShippingAddresses.FirstOrDefault(a => a.Id == savedId)
                                         ?? list.FirstOrDefault(a => a.Id == savedId);
                                // This lookup filters by id only, with no entity, active or
                                // deleted condition, so the saved address can still be shown.
                                if (saved == null)
                                {
                                    // Liste dışı kayıt — getir + ekle
                                    saved = await context.Set<Address>()
                                        .Include(a => a.City)
                                        .Include(a => a.District)
                                        .AsNoTracking()
                                        .FirstOrDefaultAsync(a => a.Id == savedId);
                                }
                                if (saved != null)
                                {
                                    // The Any check prevents a duplicate entry when the saved
                                    // address was already in the list.
                                    if (!ShippingAddresses.Any(a => a.Id == saved.Id)) ShippingAddresses.Add(saved);
                                    SelectedShippingAddress = ShippingAddresses.First(a => a.Id == saved.Id);
                                }
                            }

            // Şube fallback'ı bildirilir; hiç adres yoksa kullanıcı yönlendirilir.
                            if (branchFellBack)
                                SetError("Seçilen şubenin kayıtlı sevk adresi yok — ana müşterinin adresleri listelendi. Şubeye sevk adresi tanımlamak için müşteri kartındaki Adresler bölümünü kullanın.");
                            else if (shippable.Count == 0 && ShippingAddresses.Count == 0)
                                SetError("Bu müşteri/şube için kayıtlı adres yok. İrsaliye kaydetmek için önce müşteri kartına sevk adresi ekleyin.");
        }
        catch (Exception ex)
        {
            SetError($"Adres bilgileri yüklenirken hata: {ex.Message}");
        }
    }

    #region Step Navigation

    /// <summary>
    /// Step numbers run from 1 to 3, and the method does nothing unless validation has set
    /// CanGoNext.
    /// </summary>
    [RelayCommand]
    private void NextStep()
    {
        if (!CanGoNext) return;

        if (CurrentStep < 3)
        {
            // In dispatch-list mode step 2 has no content. BuildPreviewAsync is started here and
            // not awaited.
            if (IsDispatchListMode && CurrentStep == 1)
            {
                // liste: Adım 2 atlanır → doğrudan ön izleme
                CurrentStep = 3;
                BuildPreviewAsync();
            }
            else
            {
                CurrentStep++;
            }
            ValidateCurrentStep();
        }
    }

    /// <summary>
    /// Going back never goes below step 1. In dispatch-list mode it mirrors NextStep by skipping
    /// step 2.
    /// </summary>
    [RelayCommand]
    private void PreviousStep()
    {
        if (CurrentStep > 1)
        {
            if (IsDispatchListMode && CurrentStep == 3) CurrentStep = 1; // ön izlemeden liste seçimine
            else CurrentStep--;
            ValidateCurrentStep();
        }
    }

    /// <summary>
    /// Sets the three navigation flags from the current step, the mode and the loaded data. It has
    /// no other side effects.
    /// </summary>
    private void ValidateCurrentStep()
    {
        switch (CurrentStep)
        {
            case 1:
                // Seçim kontrolü
                if (IsDispatchListMode)
                    CanGoNext = SelectedDispatchList != null;
                else if (IsOrderMode)
                    CanGoNext = CheckedOrderCount > 0 || SelectedOrder != null;
                else
                    CanGoNext = SelectedCustomer != null;
                // Step 1 is the first step and nothing can be saved there.
                CanGoPrevious = false;
                CanSave = false;
                break;

            case 2:
                // Lines with ProductId 0 are ignored, but every line with a product must ship a
                // positive quantity. Example: products on two lines with quantities 5 and 0 gives
                // false.
                if (IsManualMode)
                {
                    // Manuel: En az 1 geçerli satır olmalı
                    var validLines = DeliveryLines.Where(l => l.ProductId > 0).ToList();
                    CanGoNext = validLines.Count > 0 && validLines.All(l => l.QuantityShipped > 0);
                }
                else
                {
                    // Non-manual modes only need at least one line; quantities are not checked
                    // here.
                    CanGoNext = DeliveryLines.Count > 0;
                }
                CanGoPrevious = true;
                CanSave = false;
                break;

            case 3:
                if (IsDispatchListMode)
                {
                    // liste: ön izleme hazırsa Kaydet/Taslak
                    CanSave = IsPreviewReady && PreviewNotes.Count > 0;
                    CanGoNext = false;
                    CanGoPrevious = true;
                }
                else
                {
                    CanGoNext = false;
                    CanGoPrevious = true;

                    // Sevkiyat detayları tam mı?
                    var shipmentOk = SelectedShippingAddress != null
                                     && !string.IsNullOrEmpty(ShippingMethod);
                    // Each shipping method has its own extra requirement: cargo needs a carrier,
                    // vehicle needs both a vehicle and a driver. Other methods need only the
                    // address and method.
                    if (shipmentOk && IsCargoMode)
                        shipmentOk = !string.IsNullOrEmpty(Carrier);
                    else if (shipmentOk && IsVehicleMode)
                        shipmentOk = SelectedVehicle != null && SelectedDriver != null;

                    // Saving stays blocked while customer data is still loading.
                    CanSave = shipmentOk && !IsCustomerLoading;
                }
                break;
        }
    }

    #endregion

    #region Line Management

    [RelayCommand]
    private void AddLine()
    {
        // Order-based notes get their lines from the order, so manual lines are refused.
        if (IsOrderMode)
        {
            SetError("Sipariş bazlı irsaliyelere manuel satır eklenemez!");
            return;
        }

        // The next number is the maximum plus one, not the count. Example: numbers 1, 2 and 5 give
        // 6.
        var nextLineNumber = DeliveryLines.Count > 0
            ? DeliveryLines.Max(l => l.LineNumber) + 1
            : 1;

        // Each line gets its own new collections built from the current Products and Units. Later
        // changes to those lists do not reach lines that already exist.
        var newLine = new DeliveryLineItem
        {
            LineNumber = nextLineNumber,
            AvailableProducts = new System.Collections.ObjectModel.ObservableCollection<Domain.Entities.MDM.Product>(Products),
            AvailableUnits = new System.Collections.ObjectModel.ObservableCollection<Domain.Entities.MDM.Unit>(Units)
        };

        DeliveryLines.Add(newLine);
        SelectedLine = newLine;
        ValidateCurrentStep();
    }

    [RelayCommand]
    private void RemoveLine(DeliveryLineItem? line)
    {
        if (line == null) return;

        // The lock check runs before the mode check, so a locked note shows the lock message even
        // in order mode.
        if (MiktarKilitli)
        {
            SetError(MiktarKilitAciklamasi); // mutabakat kilidi
            return;
        }
        if (IsOrderMode)
        {
            SetError("Sipariş bazlı irsaliyelerde satır silinemez, miktarı 0 yapınız!");
            return;
        }

        DeliveryLines.Remove(line);

        // Satır numaralarını yeniden düzenle
        int lineNumber = 1;
        foreach (var item in DeliveryLines)
        {
            item.LineNumber = lineNumber++;
        }

        ValidateCurrentStep();
    }

    /// <summary>
    /// Tüm satırlara FEFO ile otomatik lot atar
    /// </summary>
    [RelayCommand]
    private async Task AutoAllocateAllLotsAsync()
    {
        if (SelectedWarehouse == null)
        {
            SetError("Önce sevk deposu seçiniz!");
            return;
        }

        // Only lines with a product and a positive quantity are sent to the service. Other lines
        // keep their current lot data.
        var linesToProcess = DeliveryLines.Where(l => l.ProductId > 0 && l.QuantityShipped > 0).ToList();
        if (linesToProcess.Count == 0)
        {
            SetError("Otomatik lot atanacak satır yok. Önce ürün seçin ve miktar girin.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            int successCount = 0;
            int failCount = 0;

            // Lines are processed one by one, each awaiting the service. SalesOrderId is passed
            // through with each request.
            foreach (var line in linesToProcess)
            {
                var result = await _fefoLotService.SelectLotsAsync(
                    line.ProductId,
                    SelectedWarehouse.Id,
                    line.QuantityShipped, default(System.Threading.CancellationToken), SalesOrderId);

                // A result counts as success only with a success flag and at least one allocation.
                // A failed line keeps whatever allocations it had before.
                if (result.IsSuccess && result.Data != null && result.Data.Count > 0)
                {
                    // Tüm lot tahsisatlarını güncelle (UI binding için)
                    line.LotAllocations = new System.Collections.ObjectModel.ObservableCollection<Application.DTOs.Sales.LotAllocationDto>(result.Data);

                    // İlk lot'u hızlı erişim alanlarına ata
                    var firstLot = result.Data[0];
                    // The first allocation is mirrored into InventoryLotId, LotNumber and
                    // ExpiryDate; the full set remains in LotAllocations.
                    line.InventoryLotId = firstLot.InventoryLotId;
                    line.LotNumber = firstLot.LotNumber;
                    line.ExpiryDate = firstLot.ExpiryDate;
                    successCount++;
                }
                else
                {
                    // Yeterli stok yoksa say ama devam et
                    failCount++;
                }
            }

            // If an exception stops the loop part way, the lines already processed keep their new
            // lots, and no summary message is shown.
            if (failCount > 0)
            {
                SetError($"{successCount} satır lotlandı, {failCount} satır için yeterli stok bulunamadı.");
            }
            else
            {
                SuccessMessage = $"{successCount} satıra otomatik lot atandı.";
            }
        }
        catch (Exception ex)
        {
            SetError($"Otomatik lot atama hatası: {ex.Message}");
        }
        finally
        {
            // Revalidating in finally refreshes the flags on success, partial failure or
            // exception.
            IsLoading = false;
            ValidateCurrentStep();
        }
    }

    [RelayCommand]
    private async Task SelectLotsAsync(DeliveryLineItem? line)
    {
        if (line == null)
        {
            SetError("Lütfen bir satır seçiniz!");
            return;
        }

        if (SelectedWarehouse == null)
        {
            SetError("Lütfen önce depo seçiniz!");
            return;
        }

        // Quantity must be set first because it is passed to the dialog as the amount to cover.
        if (line.QuantityShipped <= 0)
        {
            SetError("Sevk miktarı sıfırdan büyük olmalıdır!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // Lot seçim dialog'unu aç
            var dialogViewModel = _serviceProvider.GetRequiredService<LotSelectionDialogViewModel>();
            // The dialog's view model is loaded before the window is shown.
            await dialogViewModel.OpenDialogAsync(
                line.ProductId,
                line.ProductCode,
                line.ProductName,
                SelectedWarehouse.Id,
                SelectedWarehouse.WarehouseName,
                line.QuantityShipped);

            // The busy flag is cleared before the modal window opens, so the loading state is not
            // shown while the user is choosing lots.
            IsLoading = false;

            var dialog = new Views.Sales.LotSelectionDialog
            {
                DataContext = dialogViewModel,
                Owner = System.Windows.Application.Current.MainWindow
            };

            // ShowDialog returns a nullable bool. Only an explicit true, together with the view
            // model's success flag and a non-empty selection, changes the line. Cancelling leaves
            // the line as it was.
            var result = dialog.ShowDialog();

            if (result == true && dialogViewModel.WasSuccessful && dialogViewModel.SelectedLots.Count > 0)
            {
                // FEFO tahsisatlarını satıra ata
                line.LotAllocations = new System.Collections.ObjectModel.ObservableCollection<Application.DTOs.Sales.LotAllocationDto>(dialogViewModel.SelectedLots);

                // İlk lot'u hızlı erişim alanlarına da ata
                var firstLot = dialogViewModel.SelectedLots.First();
                line.InventoryLotId = firstLot.InventoryLotId;
                line.LotNumber = firstLot.LotNumber;
                line.ExpiryDate = firstLot.ExpiryDate;

                ValidateCurrentStep(); // CanGoNext belirlenir
            }
        }
        catch (Exception ex)
        {
            SetError($"Lot seçiminde hata: {ex.Message}");
        }
        finally
        {
            // Clears the flag again for exceptions thrown before the earlier reset.
            IsLoading = false;
        }
    }

    #endregion

    #region Save

    /// <summary>
    /// Final save and draft save both go through SaveInternalAsync and differ only in the asDraft
    /// flag.
    /// </summary>
    [RelayCommand]
    private Task SaveDeliveryNoteAsync() => SaveInternalAsync(asDraft: false);

    [RelayCommand]
    private Task SaveDraft() => SaveInternalAsync(asDraft: true);

    #endregion
}
