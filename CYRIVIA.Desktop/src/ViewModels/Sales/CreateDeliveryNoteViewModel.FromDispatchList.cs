/*
 * Turns a dispatch list into delivery notes for the wizard. LoadDispatchListDetailsAsync reads the
 * list's prepared items into editable DeliveryLines and copies vehicle, driver and warehouse onto
 * the form. BuildPreviewAsync hands off to GeneratePreviewAsync, which fills PreviewNotes.
 * SaveFromDispatchListAsync refuses to run until that preview exists and is ready. It then creates
 * one draft note per preview entry, links the dispatch items back to the notes and marks the list
 * Shipped. Load and save each open their own database context and always reset IsLoading in
 * finally.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Irsaliye Oluşturma ViewModel - 5 Adımlı Wizard
/// </summary>
public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    /// <summary>
    /// Çıkış listesinden irsaliye oluştur
    /// </summary>
    private async Task LoadDispatchListDetailsAsync(int dispatchListId)
    {
        // Any exception is shown through SetError with its message, and the finally block clears
        // IsLoading whether loading succeeded, failed or returned early.
        try
        {
            IsLoading = true;
            // The context lives only for this call, so the entities read here are no longer
            // tracked once the method ends.
            using var context = await _contextFactory.CreateDbContextAsync();

            // Product, unit and lot are included because the lines read product code and name,
            // unit code and the cases-per-pallet value from them.
            var dispatch = await context.DispatchLists
                .Include(d => d.Items)
                    .ThenInclude(i => i.Product)
                .Include(d => d.Items)
                    .ThenInclude(i => i.Unit)
                .Include(d => d.Items)
                    .ThenInclude(i => i.InventoryLot)
                .Where(d => d.Id == dispatchListId)
                .FirstOrDefaultAsync();

            // An unknown id returns quietly with no error, and the existing DeliveryLines are left
            // untouched.
            if (dispatch == null) return;

            // Only active, undeleted items in Prepared status become lines, ordered by
            // CustomerRouteOrder so line numbers follow the delivery route.
            var hazirKalemler = dispatch.Items
                .Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus == DispatchItemStatus.Prepared)
                .OrderBy(i => i.CustomerRouteOrder)
                .ToList();

            // The package lookup is keyed by SalesOrderDetailId and read for every line below.
            var koliTanimSozlugu = await KoliTanimSozluguAsync(context, hazirKalemler);

            DeliveryLines.Clear();
            int lineNo = 1;
            foreach (var kalem in hazirKalemler)
            {
                // A missing entry is not treated as an error here.
                koliTanimSozlugu.TryGetValue(kalem.SalesOrderDetailId, out var koliTanim);
                int koliIci = CikisKalemiKoliIci(kalem, koliTanim.BirimKoliIci);
                // Each line gets its own new collections built from Products and Units rather than
                // sharing one instance.
                var line = new DeliveryLineItem
                {
                    LineNumber = lineNo++,
                    SalesOrderDetailId = kalem.SalesOrderDetailId,
                    ProductId = kalem.ProductId,
                    ProductCode = kalem.Product?.ProductCode ?? "",
                    ProductName = kalem.Product?.ProductName ?? "",
                    QuantityOrdered = kalem.OrderedQuantity,
                    UnitId = kalem.UnitId,
                    UnitCode = kalem.Unit?.UnitCode ?? "AD",
                    InventoryLotId = kalem.InventoryLotId,
                    LotNumber = kalem.LotNumber,
                    ExpiryDate = kalem.ExpiryDate,
                    AvailableProducts = new ObservableCollection<Product>(Products),
                    AvailableUnits = new ObservableCollection<Unit>(Units),
                    PackQuantity = koliIci,
                    CasesPerPallet = kalem.Product?.CasesPerPallet
                };

                // Package options are applied before the count, and the count comes from the
                // prepared quantity rather than the ordered one.
                ApplyPackageOptionsToLine(line, koliTanim.KoliTanimId, koliIci);
                line.AdetCount = kalem.PreparedQuantity;

                // A lot-bound item gets one allocation covering its whole prepared quantity. A
                // missing lot number becomes an empty string and a missing expiry becomes
                // DateTime.MinValue.
                if (kalem.InventoryLotId.HasValue)
                {
                    line.LotAllocations.Add(new LotAllocationDto
                    {
                        InventoryLotId = kalem.InventoryLotId.Value,
                        LotNumber = kalem.LotNumber ?? "",
                        QuantityToAllocate = kalem.PreparedQuantity,
                        ExpiryDate = kalem.ExpiryDate ?? DateTime.MinValue
                    });
                }

                DeliveryLines.Add(line);
            }

            // Vehicle data is copied only when the list has a vehicle, otherwise the earlier
            // selection stays. SelectedVehicle becomes null if that id is not in Vehicles, while
            // the plates still come from the list itself.
            if (dispatch.VehicleId.HasValue)
            {
                SelectedVehicle = Vehicles.FirstOrDefault(v => v.Id == dispatch.VehicleId);
                VehiclePlate = dispatch.VehiclePlate;
                TrailerPlate = dispatch.TrailerPlate;
            }

            // Driver data follows the same rule as the vehicle: it is copied only when the list
            // names a driver, and the name, ID number and phone are taken from the list.
            if (dispatch.DriverId.HasValue)
            {
                SelectedDriver = Drivers.FirstOrDefault(d => d.Id == dispatch.DriverId);
                DriverName = dispatch.DriverName;
                DriverTcNo = dispatch.DriverTcNo;
                DriverPhone = dispatch.DriverPhone;
            }

            // This is the same fixed shipping method that the saved notes receive.
            ShippingMethod = "Karayolu";

            // The warehouse is matched first in the cache and then among WarehouseItems; if either
            // lookup misses, the current selection is kept.
            var wh = _cachedWarehouses.FirstOrDefault(w => w.Id == dispatch.WarehouseId);
            if (wh != null)
            {
                var warehouseItem = WarehouseItems.FirstOrDefault(w => w.Warehouse.Id == wh.Id);
                if (warehouseItem != null)
                    SelectedWarehouseItem = warehouseItem;
            }

            // Totals and step validation are refreshed only after all lines have been replaced.
            NotifyTotals();
            ValidateCurrentStep();
        }
        catch (Exception ex)
        {
            SetError($"Çıkış listesi detayları yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #region Commands - Wizard Navigation

    /// <summary>
    /// Önizleme oluştur (çıkış listesi modunda müşteri başına irsaliye önizlemesi)
    /// </summary>
    [RelayCommand]
    private Task BuildPreviewAsync() => GeneratePreviewAsync();

    /// <summary>
    /// Kod sequence'dan gerçek numarayı formatla
    /// </summary>
    private string FormatCodeSequenceNumber(CodeSequence seq, int number)
    {
        // For example, NumberLength 6 and number 42 give "000042". PadLeft never shortens a longer
        // number.
        string paddedNumber = number.ToString().PadLeft(seq.NumberLength, '0');

        var parts = new List<string>();

        if (!string.IsNullOrEmpty(seq.Prefix))
            parts.Add(seq.Prefix);

        // Year and month come from the current local clock, not from DeliveryDate.
        if (seq.IncludeYear)
            parts.Add(DateTime.Now.Year.ToString());

        if (seq.IncludeMonth)
            parts.Add(DateTime.Now.Month.ToString("D2"));

        parts.Add(paddedNumber);

        if (!string.IsNullOrEmpty(seq.Suffix))
            parts.Add(seq.Suffix);

        // The parts are joined with no separator. For example, prefix "IRS", year on, month off,
        // NumberLength 5 and number 7 give "IRS" plus the current year plus "00007".
        return string.Join("", parts);
    }

    /// <summary>
    /// Çıkış listesinden irsaliye oluştur - her müşteri için ayrı irsaliye
    /// </summary>
    private async Task SaveFromDispatchListAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Saving depends on a preview built beforehand; without one nothing is written.
            if (SelectedDispatchList == null || PreviewNotes.Count == 0)
            {
                SetError("Önizleme oluşturulmamış!");
                return;
            }

            if (!IsPreviewReady)
            {
                SetError("Bazı irsaliye numaraları kullanılamaz durumda!");
                return;
            }

            // The list is read again in this context so that the status changes below are tracked
            // and saved.
            using var context = await _contextFactory.CreateDbContextAsync();

            // Çıkış listesini tekrar al (dispose edilmiş olabilir)
            var dispatch = await context.DispatchLists
                .Include(d => d.Items)
                .ThenInclude(i => i.Product)
                .Where(d => d.Id == SelectedDispatchList.Id)
                .FirstOrDefaultAsync();

            if (dispatch == null)
            {
                SetError("Çıkış listesi bulunamadı!");
                return;
            }

            // Sadece hazırlanmış kalemleri al
            var kesilecekKalemler = dispatch.Items
                .Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus == DispatchItemStatus.Prepared)
                .ToList();

            // Koli bilgilerini SalesOrderDetail'den al
            var koliTanimSozlugu = await KoliTanimSozluguAsync(context, kesilecekKalemler);

            // createdCount feeds both the fallback number and the final message.
            int createdCount = 0;

            // Her müşteri için ayrı irsaliye oluştur
            foreach (var preview in PreviewNotes)
            {
                // Gerçek numarayı al (rezerve ederek)
                var numberResult = await _codeSequenceService.GetNextNumberAsync("EDispatch");
                string deliveryNoteNumber = numberResult.IsSuccess ? numberResult.Data! : preview.AssignedNumber;

                // Double-check: Bu numara DB'de var mı? (Race condition koruması)
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    var exists = await context.DeliveryNotes
                        .AnyAsync(d => d.DeliveryNoteNumber == deliveryNoteNumber);

                    if (!exists) break;

                    // Bu numara başkası tarafından alınmış, yeni al
                    numberResult = await _codeSequenceService.GetNextNumberAsync("EDispatch");
                    deliveryNoteNumber = numberResult.IsSuccess
                        ? numberResult.Data!
                        : $"IRS-{DateTime.Now:yyyyMMddHHmmss}-{createdCount + 1}";

                    if (!numberResult.IsSuccess) break;
                }

                var items = kesilecekKalemler.Where(i => i.CustomerId == preview.CustomerId).ToList();
                // SalesOrderId takes the first order. SalesOrderIds is filled only when there are
                // several, for example orders 12 and 15 give "12,15".
                var salesOrderIds = items.Select(i => i.SalesOrderId).Distinct().ToList();

                var deliveryNote = new DeliveryNote
                {
                    DeliveryNoteNumber = deliveryNoteNumber,
                    DeliveryDate = DeliveryDate,
                    CustomerId = preview.CustomerId,
                    WarehouseId = dispatch.WarehouseId,
                    ShippingAddressId = preview.ShippingAddressId,
                    DispatchListId = dispatch.Id,
                    SalesOrderId = salesOrderIds.FirstOrDefault(),
                    SalesOrderIds = salesOrderIds.Count > 1 ? string.Join(",", salesOrderIds) : null,

                    VehicleId = dispatch.VehicleId,
                    DriverId = dispatch.DriverId,
                    VehiclePlate = dispatch.VehiclePlate,
                    TrailerPlate = dispatch.TrailerPlate,
                    DriverName = dispatch.DriverName,
                    DriverTcNo = dispatch.DriverTcNo,
                    DriverPhone = dispatch.DriverPhone,
                    ShippingMethod = "Karayolu",
                    Status = DeliveryNoteStatus.Draft,
                    Notes = $"Çıkış listesi {dispatch.DispatchNumber} üzerinden oluşturuldu."
                };

                int lineNo = 1;
                foreach (var item in items)
                {
                    koliTanimSozlugu.TryGetValue(item.SalesOrderDetailId, out var koliTanim);
                    int koliIci = CikisKalemiKoliIci(item, koliTanim.BirimKoliIci);
                    // The prepared quantity is split by the per-case count. CaseQuantity takes the
                    // net case figure, and UnitsPerCase is set as an int only when the per-case
                    // count is positive.
                    var kirilim = SalesOrderShipmentMath.KoliKirilimi(item.PreparedQuantity, koliIci);

                    deliveryNote.Details.Add(new DeliveryNoteDetail
                    {
                        LineNumber = lineNo++,
                        SalesOrderDetailId = item.SalesOrderDetailId,
                        ProductId = item.ProductId,
                        QuantityShipped = item.PreparedQuantity,
                        CaseQuantity = kirilim.NetKoliMiktar,
                        UnitsPerCase = kirilim.KoliIciMiktar > 0 ? (int)kirilim.KoliIciMiktar.Value : null,
                        PackageDefinitionId = koliTanim.KoliTanimId,
                        UnitId = item.UnitId,
                        InventoryLotId = item.InventoryLotId,
                        LotNumber = item.LotNumber,
                        ExpiryDate = item.ExpiryDate,
                        WarehouseLocationId = item.WarehouseLocationId
                    });
                }

                // Each note is saved on its own so that its Id and its detail Ids exist before the
                // dispatch items are linked. Notes saved earlier stay saved if a later customer
                // fails.
                context.DeliveryNotes.Add(deliveryNote);
                await context.SaveChangesAsync();

                // Kalemleri güncelle
                foreach (var item in items)
                {
                    // The tracked item is taken from dispatch.Items. Its detail is matched on
                    // product, order detail and lot, and the first match wins.
                    var dispatchItem = dispatch.Items.First(i => i.Id == item.Id);
                    dispatchItem.DeliveryNoteId = deliveryNote.Id;

                    var detail = deliveryNote.Details.FirstOrDefault(d =>
                        d.ProductId == item.ProductId &&
                        d.SalesOrderDetailId == item.SalesOrderDetailId &&
                        d.InventoryLotId == item.InventoryLotId);

                    if (detail != null)
                        dispatchItem.DeliveryNoteDetailId = detail.Id;

                    // These item changes are written by the next SaveChangesAsync, either in the
                    // following iteration or in the final save.
                    dispatchItem.ItemStatus = DispatchItemStatus.Loaded;
                }

                createdCount++;
            }

            // The list is marked Shipped only after notes exist for every preview entry.
            dispatch.Status = DispatchListStatus.Shipped;
            dispatch.ModifiedDate = DateTime.Now;
            await context.SaveChangesAsync();

            // Each customer gets exactly one note, so the same count appears twice in the message.
            SuccessMessage = $"{createdCount} müşteri için {createdCount} irsaliye oluşturuldu.";
            DeliveryLines.Clear();
            EnsureLineEntryRow();

            // After a successful save the wizard returns to the delivery note list.
            _mainViewModel.GoBackToOrNavigate(typeof(DeliveryNotesViewModel));
        }
        catch (Exception ex)
        {
            SetError($"Toplu irsaliye oluşturma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// The number uses local time to the second, so two calls within the same second return the
    /// same value.
    /// </summary>
    private string GenerateDeliveryNoteNumber()
    {
        return $"DN-{DateTime.Now:yyyyMMdd}-{DateTime.Now:HHmmss}";
    }

    #endregion

    #region Wizard State

    /// <summary>
    /// The toolkit generates a public CurrentStep property with change notification from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private int _currentStep;

    #endregion
}
