/*
 * Imports the selected incoming e-despatch into a warehouse, either as a new pending goods receipt
 * or by linking it to an existing receipt. The flow validates the selection and sends return mode
 * to its own handler. It then resolves unit conversions, builds product matches from the matched
 * lines, resolves the supplier by tax number and checks the warehouse. It saves remembered matches
 * and calls the import service, retrying once with a user-chosen over-receipt action if needed.
 * The ImportIsProcessing flag is set at the start and cleared in the finally block on every exit
 * path.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Desktop.Views.Dialogs;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    public partial class InboxEDespatchesViewModel : PageViewModel
    {
        /// <summary>
        /// Seçili e-İrsaliyeyi depoya aktarır; bekleyen bir mal kabul oluşturur veya mevcut mal kabule bağlar.
        /// </summary>
        [RelayCommand]
        private async Task ImportToWarehouseAsync()
        {
            try
            {
                // The busy flag is raised before any check, so even the early returns below rely
                // on the finally block to lower it.
                ImportIsProcessing = true;
                ImportStatusMessage = "Aktarılıyor...";
                ImportStatusColor = "#1E88E5";

                // A missing selection or UUID ends the command silently, without changing the
                // status text.
                if (SelectedDespatch == null)
                    return;

                var uuid = SelectedDespatch.Uuid;
                if (string.IsNullOrEmpty(uuid))
                    return;

                // Return mode takes priority over the normal flow. Its own handler does the whole
                // import.
                if (IsReturnImportMode)
                {
                    await ConfirmReturnDespatchImportAsync(uuid);
                    return;
                }

                // Birim dönüşümleri: bilinmeyen varsa kullanıcıya sor
                var scan = await ScanUnitConversionsAsync();
                // Any unknown conversion opens the conversion modal with just those items and
                // stops before anything is written to the database.
                if (scan.Unknown.Count > 0)
                {
                    UnitConversionError = null;
                    UnitConversionItems = new ObservableCollection<UnitConversionItemVM>(scan.Unknown);
                    IsUnitConversionModalOpen = true;
                    ImportIsProcessing = false;
                    return;
                }

                // Known conversions are applied before the match list is built, because that list
                // reads each line's Quantity and UnitCode at the moment it is built.
                foreach (var known in scan.Known)
                    ApplyConvertedQty(known.Item1, known.Item2, known.Item3);

                // Only lines that are matched and carry a product id are sent. A BaseUnitId of 0
                // becomes a null unit. A blank lot number becomes null, and any other lot number
                // is trimmed, so " L42 " is sent as "L42".
                var matches = ImportLines
                    .Where(l => l.IsMatched && l.MatchedProductId.HasValue)
                    .Select(l => new ProductMatchResult
                    {
                        LineNumber = l.LineNumber,
                        SourceLine = new IncomingLineItem
                        {
                            LineNumber = l.LineNumber,
                            ProductName = l.ProductName,
                            Quantity = l.Quantity,
                            UnitCode = l.UnitCode,
                            SellerProductCode = l.SupplierProductCode
                        },
                        MatchedProductId = l.MatchedProductId,
                        MatchedProductCode = l.MatchedProductCode,
                        MatchedUnitId = l.BaseUnitId > 0 ? l.BaseUnitId : null,
                        SupplierLotNumber = string.IsNullOrWhiteSpace(l.LotNumber) ? null : l.LotNumber.Trim(),
                        ReceiptExpiryDate = l.LotExpiryDate,
                        ReceiptManufacturingDate = l.LotManufacturingDate
                    })
                    .ToList();

                // Satıcıyı VKN/TCKN ile bul (ana müşteri varsa ona bağla)
                int supplierId = 0;
                // An empty tax number skips the lookup, leaves supplierId at 0, and is reported
                // below as a supplier mismatch.
                if (!string.IsNullOrEmpty(SelectedDespatch.TargetVknTckn))
                {
                    using (var db = await _contextFactory.CreateDbContextAsync())
                    {
                        var partners = await db.BusinessPartners
                            .Where(bp => bp.TaxNumber == SelectedDespatch.TargetVknTckn && bp.IsActive && !bp.IsDeleted)
                            .Select(bp => new { bp.Id, bp.ParentCustomerId })
                            .AsNoTracking()
                            .ToListAsync();

                        // Sorting on HasValue puts partners without a parent first, then the
                        // lowest Id. For {Id 7, parent 3} and {Id 9, no parent}, Id 9 is chosen.
                        // If only {Id 7, parent 3} exists, supplierId becomes the parent, 3.
                        var partner = partners
                            .OrderBy(p => p.ParentCustomerId.HasValue)
                            .ThenBy(p => p.Id)
                            .FirstOrDefault();

                        if (partner != null)
                            supplierId = partner.ParentCustomerId ?? partner.Id;
                    }
                }

                // The supplier check runs before the warehouse check, so with both missing only
                // the supplier error is shown.
                if (supplierId == 0)
                {
                    ImportStatusMessage = "Satıcı VKN ile eşleştirilemedi!";
                    ImportStatusColor = "#E53935";
                    ImportIsProcessing = false;
                    return;
                }

                if (SelectedWarehouseId == 0)
                {
                    ImportStatusMessage = "Lütfen bir depo seçiniz!";
                    ImportStatusColor = "#E53935";
                    ImportIsProcessing = false;
                    return;
                }

                // Hatırlanması istenen ürün eşleşmelerini kaydet
                foreach (var line in ImportLines.Where(l => l.IsMatched && l.RememberMatch && l.MatchedProductId.HasValue))
                {
                    // The key comes from the supplier code and product name. Lines whose key is
                    // blank are not remembered. These saves happen before the import call, so they
                    // persist even if the import then fails.
                    var key = EDocumentImportService.MatchKeyOf(line.SupplierProductCode, line.ProductName);
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    await _importService.SaveProductMatchAsync(supplierId, key, line.ProductName, line.MatchedProductId.Value, null);
                }

                var orderIds = SelectedImportOrderIds;
                // Only the first selected order is passed as the single linked order, while the
                // full list is also passed further down.
                int? firstOrderId = orderIds.Count > 0 ? orderIds[0] : null;
                // A null receipt or a receipt with a non-positive Id yields null, which means a
                // new pending receipt is created instead of linking.
                int? existingReceiptId = SelectedImportReceipt?.Id > 0 ? SelectedImportReceipt.Id : null;
                // When despatch detail is loaded, its driver name is used even if null. The
                // trailer plate falls back to the despatch value whenever the detail value is
                // null.
                var detail = _importDespatchDetail;

                // The first attempt passes OverReceiptAction.None so the service can report an
                // order-quantity overrun instead of acting on it.
                var result = await _importService.ImportEDespatchAsync(
                    uuid,
                    matches,
                    supplierId,
                    SelectedWarehouseId,
                    SelectedDespatch.DespatchNumber ?? "",
                    SelectedDespatch.DespatchDate ?? DateTime.Today,
                    SelectedDespatch.VehiclePlate,
                    detail != null ? detail.DriverName : SelectedDespatch.DriverName,
                    detail?.CarrierName,
                    null,
                    firstOrderId,
                    false,
                    existingReceiptId,
                    false,
                    detail?.TrailerPlate ?? SelectedDespatch.TrailerPlate,
                    detail?.DriverTcNo,
                    _authService?.CurrentUser?.Id ?? 0,
                    detail?.ExtraTrailerPlates,
                    OverReceiptAction.None,
                    orderIds,
                    true,
                    ImportSupplierBranchId);

                // Sipariş miktarı aşılıyorsa kullanıcıya sor ve seçilen işlemle tekrar dene
                if (!result.IsSuccess && (result.ErrorMessage ?? "").StartsWith("OVER_RECEIPT|", StringComparison.Ordinal))
                {
                    // The dialog receives only the text after the prefix, so "OVER_RECEIPT|abc"
                    // shows "abc". A null answer means the user declined.
                    var action = OverReceiptDialog.Sor(result.ErrorMessage.Substring("OVER_RECEIPT|".Length));
                    if (!action.HasValue)
                    {
                        // Nothing further is done after this message. The finally block still
                        // clears the busy flag.
                        ImportStatusMessage = "Aktarım iptal edildi — sipariş miktarı aşılıyordu.";
                        ImportStatusColor = "#E53935";
                        return;
                    }

                    // The retry repeats the same arguments except for the chosen action. Its
                    // result goes through the same success and failure handling below, so a second
                    // overrun is shown as a plain error.
                    result = await _importService.ImportEDespatchAsync(
                        uuid,
                        matches,
                        supplierId,
                        SelectedWarehouseId,
                        SelectedDespatch.DespatchNumber ?? "",
                        SelectedDespatch.DespatchDate ?? DateTime.Today,
                        SelectedDespatch.VehiclePlate,
                        detail != null ? detail.DriverName : SelectedDespatch.DriverName,
                        detail?.CarrierName,
                        null,
                        firstOrderId,
                        false,
                        existingReceiptId,
                        false,
                        detail?.TrailerPlate ?? SelectedDespatch.TrailerPlate,
                        detail?.DriverTcNo,
                        _authService?.CurrentUser?.Id ?? 0,
                        detail?.ExtraTrailerPlates,
                        action.Value,
                        orderIds,
                        true,
                        ImportSupplierBranchId);
                }

                if (result.IsSuccess)
                {
                    // Branch learning needs a pending flag, a chosen supplier branch and a
                    // non-empty learn key. The sender name comes from the detail, or else from the
                    // despatch title.
                    if (_branchLearnPending && ImportSupplierBranchId.HasValue && !string.IsNullOrEmpty(_pendingBranchLearnKey))
                    {
                        // A learning failure is swallowed so an import that already succeeded is
                        // not reported as an error. The pending flag stays set, so a later
                        // successful import tries again.
                        try
                        {
                            await _importService.LearnBranchMatchAsync(
                                supplierId,
                                _pendingBranchLearnKey,
                                _importDespatchDetail?.SenderName ?? SelectedDespatch.TargetTitle,
                                ImportSupplierBranchId.Value);
                            _branchLearnPending = false;
                        }
                        catch
                        {
                        }
                    }

                    // When linking to an existing receipt, result.Data is shown next to that
                    // receipt's number.
                    if (existingReceiptId.HasValue)
                    {
                        ImportStatusMessage = $"İrsaliye MEVCUT mal kabule bağlandı: {SelectedImportReceipt.ReceiptNumber} (#{result.Data}). "
                            + "Yeni mal kabul/stok üretilmedi; belgenin kendi akışı (Onayla/KK/Yerleştir) geçerlidir.";
                    }
                    else
                    {
                        // The order note uses the selected order's number and is added only when
                        // an order id was passed.
                        var orderInfo = firstOrderId.HasValue
                            ? " Sipariş bağlandı: " + SelectedImportOrder?.OrderNumber + "."
                            : "";
                        var warning = !string.IsNullOrWhiteSpace(result.Warning) ? " " + result.Warning : "";
                        ImportStatusMessage = $"Başarıyla aktarıldı! Mal Kabul (Beklemede) ID: {result.Data}.{orderInfo}{warning} "
                            + "Stok için Satın Alma → Mal Kabul'den onaylayıp tamamlayın.";
                    }

                    ImportStatusColor = "#43A047";
                    // The receipt id is stored and the modal closed. The imported UUID list is
                    // then reloaded.
                    LastImportedGoodsReceiptId = result.Data;
                    IsImportModalOpen = false;
                    await LoadImportedUuidsAsync();
                }
                else
                {
                    // A failed result without an error message falls back to a generic error text.
                    ImportStatusMessage = result.ErrorMessage ?? "Aktarım hatası!";
                    ImportStatusColor = "#E53935";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the database, the dialog or the service is shown in the
                // status text instead of propagating out of the command.
                ImportStatusMessage = "Hata: " + ex.Message;
                ImportStatusColor = "#E53935";
            }
            finally
            {
                // Runs after every return, the cancelled retry and any exception, so the UI never
                // stays busy.
                ImportIsProcessing = false;
            }
        }
    }
}
