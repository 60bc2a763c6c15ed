/*
 * Adds products to the sales-order cart, saves the order as a draft, confirms it, and guards
 * navigation away from unsaved lines. AddItem converts case and piece entries into a base quantity
 * and checks it against available stock. It prices the quantity through the price service, and
 * through the discount service for assigned products. It then merges into a matching cart line or
 * appends a new one, and recalculates totals. SaveDraft creates an order once and keeps its id in
 * DraftOrderId, so later saves update that order; SaveOrderAsync saves and then confirms. The
 * leave commands resolve a navigation action held in _pendingLeaveAction.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        /// <summary>
        /// Adds the entered quantity of a product to Cart, or grows the matching line. Validation
        /// failures set an error and return before any service call or cart change.
        /// </summary>
        [RelayCommand]
        private async Task AddItem(ProductDisplayItem? item)
        {
            // With no item or no customer the command returns without an error message, because
            // pricing needs the customer id.
            if (item == null || SelectedCustomer == null)
                return;

            // Total base quantity is cases times pack size plus loose pieces. With 3 cases of 12
            // and 5 pieces this gives 41. A null PackQuantity counts each case as one piece.
            var totalQuantity = item.EntryKoli * (item.PackQuantity ?? 1) + item.EntryAdet;
            // A zero or negative total, e.g. nothing entered, is rejected before any stock or
            // price lookup.
            if (totalQuantity <= 0)
            {
                SetError("Lütfen miktar giriniz!");
                return;
            }

            // AGGREGATE STOCK CHECK
            if (item.TotalAvailable > 0) // Only check if we have stock data
            {
                // Sums every cart line of this product whatever its unit, so the check covers the
                // aggregate order rather than just this entry.
                var existingQty = Cart
                    .Where(c => c.ProductId == item.ProductId)
                    .Sum(c => c.Quantity);

                // With 30 already in the cart, 41 entered and 60 available, 71 exceeds 60 and the
                // add is refused. When TotalAvailable is zero or less, no limit is applied.
                if (existingQty + totalQuantity > item.TotalAvailable)
                {
                    SetError($"Toplam sipariş ({existingQty + totalQuantity:N0}) mevcut stok + üretim planını ({item.TotalAvailable:N0}) aşıyor!");
                    return;
                }
            }

            try
            {
                ClearError();

                // Fiyat ve İskonto Hesaplama (CRM)
                decimal unitPrice = item.ListPrice; // Fallback

                // 1. Get Best Price
                var priceResult = await _priceService.GetProductPriceAsync(SelectedCustomer.Id, item.ProductId, totalQuantity);
                // A failed price lookup is not reported; the list price stays as the unit price.
                if (priceResult.IsSuccess)
                {
                    unitPrice = priceResult.Data;
                }

                // 2. Apply Discount Engine
                decimal discountPercentage = 0m;
                decimal discountAmount = 0m;
                string discountBreakdown = "İskonto Yok";
                decimal finalPrice = unitPrice;

                // Only assigned products go through the discount service; all others keep the
                // looked-up price with no discount.
                if (item.IsAssignedProduct)
                {
                    var discountResult = await _discountService.CalculateDiscountAsync(SelectedCustomer.Id, item.ProductId, unitPrice, totalQuantity);
                    if (discountResult.IsSuccess && discountResult.Data != null)
                    {
                        finalPrice = discountResult.Data.FinalPrice;
                        discountPercentage = discountResult.Data.TotalDiscountPercentage;
                        // The service amount is multiplied by the quantity to give a line-level
                        // value, e.g. 0.50 on 41 units stores 20.50.
                        discountAmount = discountResult.Data.TotalDiscountAmount * totalQuantity; // Kalem bazlı
                        discountBreakdown = FormatDiscountBreakdown(discountResult.Data);
                    }
                    else
                    {
                        // Kampanyadan düşmemiş olabilir, temel fiyat kalır
                        finalPrice = unitPrice;
                        discountPercentage = 0;
                        discountAmount = 0;
                        discountBreakdown = "İskonto Yok";
                    }
                }
                else
                {
                    // Cart kalemlerinde atanmamış ürünler için CRM devreye girmez
                    finalPrice = unitPrice;
                    discountPercentage = 0;
                    discountAmount = 0;
                    discountBreakdown = "İskonto Yok";
                }

                // Vergi Hesaplama
                decimal taxRate = item.TaxRate;

                // Aynı ürün zaten sepette var mı?
                var existing = Cart.FirstOrDefault(c => c.ProductId == item.ProductId && c.UnitId == item.BaseUnitId);
                // A merge needs both the same product and the base unit, while the stock check
                // above counted every unit of the product.
                if (existing != null)
                {
                    // Miktar artır ve satırı yeniden hesapla
                    var newQty = existing.Quantity + totalQuantity;

                    // Artan toplam miktara göre yeniden fiyat ve CRM kontrolü yap
                    var updatedPriceResult = await _priceService.GetProductPriceAsync(SelectedCustomer.Id, item.ProductId, newQty);
                    // If repricing fails, the price looked up for the added quantity alone is
                    // used, not the line's previous price.
                    var updatedUnitPrice = updatedPriceResult.IsSuccess ? updatedPriceResult.Data : unitPrice;

                    var updatedFinalPrice = updatedUnitPrice;
                    var updatedDiscPct = 0m;
                    var updatedDiscAmt = 0m;
                    var updatedBreakdown = "İskonto Yok";

                    // Unlike the first pass, a failed discount here simply leaves the zero
                    // defaults set above.
                    if (item.IsAssignedProduct)
                    {
                        var updatedDiscResult = await _discountService.CalculateDiscountAsync(SelectedCustomer.Id, item.ProductId, updatedUnitPrice, newQty);
                        if (updatedDiscResult.IsSuccess && updatedDiscResult.Data != null)
                        {
                            updatedFinalPrice = updatedDiscResult.Data.FinalPrice;
                            updatedDiscPct = updatedDiscResult.Data.TotalDiscountPercentage;
                            updatedDiscAmt = updatedDiscResult.Data.TotalDiscountAmount * newQty;
                            updatedBreakdown = FormatDiscountBreakdown(updatedDiscResult.Data);
                        }
                    }

                    // Totals use the discounted final price, while UnitPrice keeps the
                    // undiscounted price. A total of 100 at an 18 rate gives 18 tax and 118 with
                    // tax.
                    var updatedTotal = updatedFinalPrice * newQty;
                    var updatedTax = updatedTotal * (taxRate / 100m);

                    existing.Quantity = newQty;
                    existing.UnitPrice = updatedUnitPrice;
                    existing.DiscountPercentage = updatedDiscPct;
                    existing.DiscountAmount = updatedDiscAmt;
                    existing.DiscountBreakdown = updatedBreakdown;
                    existing.TaxAmount = updatedTax;
                    existing.LineTotal = updatedTotal;
                    existing.LineTotalWithTax = updatedTotal + updatedTax;

                    // Koli bilgisini de güncelle + ambalaj snapshot'ı.
                    var mergedCases = (existing.CaseQuantity ?? 0m) + (item.EntryKoli > 0 ? item.EntryKoli : 0);
                    existing.CaseQuantity = mergedCases > 0 ? mergedCases : null;
                    // The pack size is overwritten with the item's current value even when no
                    // cases were entered in this add.
                    existing.UnitsPerCase = item.PackQuantity;
                    // A package choice made now replaces the stored one; with none selected, the
                    // earlier snapshot is kept.
                    existing.PackageDefinitionId = item.SelectedPackageOption?.Id ?? existing.PackageDefinitionId;
                    // The line is edited in place rather than replaced, so this call follows the
                    // property changes above.
                    existing.NotifyAllChanged();
                }
                else
                {
                    // Yeni satır (CreateSalesOrderDto → Details'a map edilecek)
                    var total = finalPrice * totalQuantity;
                    var tax = total * (taxRate / 100m);

                    // The line number is the next position in Cart. When BaseUnitId is not found
                    // in Units, UnitId falls back to that raw id and UnitCode to an empty string.
                    var cartItem = new CartLineItem
                    {
                        LineNumber = Cart.Count + 1,
                        Product = item.Product, // Legacy property (may be null)
                        ProductId = item.ProductId,
                        ProductCode = item.ProductCode,
                        ProductName = item.ProductName,
                        Unit = Units.FirstOrDefault(u => u.Id == item.BaseUnitId),
                        UnitId = Units.FirstOrDefault(u => u.Id == item.BaseUnitId)?.Id ?? item.BaseUnitId,
                        UnitCode = Units.FirstOrDefault(u => u.Id == item.BaseUnitId)?.UnitCode ?? "",
                        Quantity = totalQuantity,
                        UnitPrice = unitPrice,
                        DiscountPercentage = discountPercentage,
                        DiscountAmount = discountAmount,
                        DiscountBreakdown = discountBreakdown,
                        TaxRate = taxRate,
                        TaxAmount = tax,
                        LineTotal = total,
                        LineTotalWithTax = total + tax,

                        // Koli bilgisini ref kabul stock'ından gelen item'dan al
                        CaseQuantity = item.EntryKoli > 0 ? item.EntryKoli : null,
                        UnitsPerCase = item.EntryKoli > 0 ? item.PackQuantity : null,

                        // Dağıtım ambalajı — SelectedPackageOption (palet/koli/adet)
                        // kullanıcı tarafından seçilmiş olabilir; snapshot olarak satıra yaz.
                        PackageDefinitionId = item.SelectedPackageOption?.Id,

                        // Ürün kısa bilgileri
                        Gtin = item.GTIN,
                        CategoryName = item.CategoryName,
                        BrandName = item.BrandName,
                        ImageUrl = item.ImageUrl,

                        // Ürün meta verileri (görsel/ağırlık/lot/SKT/soğuk zincir)
                        NetWeight = item.NetWeight,
                        GrossWeight = item.GrossWeight,
                        RequiresLotTracking = item.RequiresLotTracking,
                        RequiresExpiryDate = item.RequiresExpiryDate,
                        ShelfLifeDays = item.ShelfLifeDays,
                        RequiresTemperatureControl = item.RequiresTemperatureControl,
                        MinTemperature = item.MinTemperature,
                        MaxTemperature = item.MaxTemperature
                    };

                    // Only new lines are appended; merged lines stay at their original position
                    // and line number.
                    Cart.Add(cartItem);
                }

                // Runs after both the merge and the append paths so order totals include the
                // changed line. The entry fields are cleared only on success, so a refused entry
                // stays editable.
                RecalculateTotals();

                // Inputs reset
                item.EntryKoli = 0;
                item.EntryAdet = 0;
                ClearError();
                // Re-checks the wizard step, since a non-empty cart can change whether the user
                // may continue.
                ValidateCurrentStep();
            }
            catch (Exception ex)
            {
                // Any exception from the services or the cart update is shown as an error instead
                // of escaping the command.
                SetError($"Sepete ekleme sırasında hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Taslak olarak kaydet. Bu oturumda kayıtlı taslak varsa güncellenir,
        /// yoksa yeni bir satış siparişi oluşturulur.
        /// </summary>
        [RelayCommand]
        private async Task SaveDraft()
        {
            // Without a customer the message names the missing field; otherwise CanSaveDraft is
            // false and the user is asked to wait.
            if (!CanSaveDraft || SelectedCustomer == null)
            {
                SetError(SelectedCustomer == null
                    ? "Kaydedilemedi — eksik/geçersiz alanlar: Müşteri"
                    : "Taslak şu an kaydedilemiyor — müşteri bilgileri yükleniyor olabilir, lütfen bekleyin.");
                return;
            }
            // Pending per-line repricing has to finish before saving, so the stored prices match
            // the grid. A false result aborts the save.
            if (!await DrainPendingLineRepricesAsync())
            {
                SetError("Satır fiyatları güncelleniyor, lütfen bekleyin.");
                return;
            }

            try
            {
                IsLoading = true;
                // The currency id below falls back in order: the selected currency, the default
                // one, the first listed, then 1.
                ClearError();

                // OrderDate = Siparişin gerçek tarihi (POS/Procurement pattern'i).
                var currencyId = SelectedCurrency?.Id ?? Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 1;

                // A draft already saved in this session is updated in place rather than created
                // again.
                if (DraftOrderId.HasValue)
                {
                    // Bu oturumda zaten kayıtlı taslak → mevcut siparişi güncelle (upsert).
                    var update = new UpdateSalesOrderDto
                    {
                        Id = DraftOrderId.Value,
                        OrderDate = OrderDate,
                        SalesChannel = "Yurt İçi",
                        CustomerId = SelectedCustomer!.Id,
                        CustomerBranchId = SelectedBranch?.Id,
                        ShippingAddressId = SelectedShippingAddress?.Id,
                        RequestedDeliveryDate = RequestedDeliveryDate,
                        PaymentTermId = SelectedPaymentTerm?.Id,
                        CurrencyId = currencyId,
                        ExchangeRate = ExchangeRate,
                        DiscountAmount = TotalDiscount,
                        PricesAreAuthoritative = true,
                        Notes = Notes,
                        CustomerPOReference = CustomerPOReference,
                        ApprovedByContactId = SelectedContact?.Id,
                        ApprovedByName = ApprovedByName,
                        ApprovedByTitle = ApprovedByTitle,
                        ApprovedByPhone = ApprovedByPhone,
                        ApprovedByEmail = ApprovedByEmail,
                        Details = BuildUpdateDetails()
                    };

                    // Unlike the create path, the update sends the header DiscountAmount from
                    // TotalDiscount and carries no CreatedBy.
                    var upd = await _salesOrderService.UpdateOrderAsync(DraftOrderId.Value, update);
                    if (upd.IsSuccess)
                        SetSuccess($"Taslak güncellendi!");
                    else
                        SetError(upd.ErrorMessage ?? "Taslak güncellenemedi!");
                    // Returning inside try still runs finally, so IsLoading is reset on both
                    // update outcomes.
                    return;
                }

                // First save in this session: a new order is created with prices and discounts
                // marked authoritative.
                var dto = new CreateSalesOrderDto
                {
                    OrderDate = OrderDate,
                    SalesChannel = "Yurt İçi",
                    CustomerId = SelectedCustomer!.Id,
                    CustomerBranchId = SelectedBranch?.Id,
                    ShippingAddressId = SelectedShippingAddress?.Id,
                    RequestedDeliveryDate = RequestedDeliveryDate,
                    PaymentTermId = SelectedPaymentTerm?.Id,
                    CurrencyId = currencyId,
                    ExchangeRate = ExchangeRate,
                    Notes = Notes,
                    CustomerPOReference = CustomerPOReference,
                    ApprovedByContactId = SelectedContact?.Id,
                    ApprovedByName = ApprovedByName,
                    ApprovedByTitle = ApprovedByTitle,
                    ApprovedByPhone = ApprovedByPhone,
                    ApprovedByEmail = ApprovedByEmail,
                    CreatedBy = _authService.CurrentUser?.Id,
                    PricesAreAuthoritative = true,
                    DiscountsAreAuthoritative = true,
                    Details = BuildCreateDetails()
                };

                var result = await _salesOrderService.CreateOrderAsync(dto);
                // DraftOrderId is set only when the service returns the order. SaveOrderAsync
                // checks that id, and later saves use it to update instead of create.
                if (result.IsSuccess && result.Data != null)
                {
                    DraftOrderId = result.Data.Id;
                    SetSuccess($"Taslak kaydedildi: {result.Data.OrderNumber}");
                }
                else
                {
                    SetError(result.ErrorMessage ?? "Taslak kaydedilemedi!");
                }
            }
            catch (Exception ex)
            {
                SetError($"Taslak kaydedilirken hata: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, including the early return of the update path.
                IsLoading = false;
            }
        }

        private List<CreateSalesOrderDetailDto> BuildCreateDetails() => OrderLines
            .Where(d => d.ProductId > 0)
            .Select((d, i) => new CreateSalesOrderDetailDto
            {
                LineNumber = i + 1,
                ProductId = d.ProductId,
                OrderedQuantity = d.OrderedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitPrice = d.UnitPrice,
                DiscountPercentage = d.DiscountPercentage,
                TaxRate = d.TaxRate,
                WarehouseId = d.WarehouseId,
                RequestedDeliveryDate = d.RequestedDeliveryDate
            }).ToList();

        /// <summary>
        /// Reuses the create list, so the update gets the same filtering and numbering.
        /// </summary>
        private List<UpdateSalesOrderDetailDto> BuildUpdateDetails() => BuildCreateDetails()
            .Select(d => new UpdateSalesOrderDetailDto
            {
                LineNumber = d.LineNumber,
                ProductId = d.ProductId,
                OrderedQuantity = d.OrderedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitPrice = d.UnitPrice,
                DiscountPercentage = d.DiscountPercentage,
                TaxRate = d.TaxRate,
                WarehouseId = d.WarehouseId,
                RequestedDeliveryDate = d.RequestedDeliveryDate
            }).ToList();

        /// <summary>
        /// Siparisi kaydeder (taslak yolu: yeni ya da bu oturumdaki taslagin guncellemesi) ve
        /// onaylar; kaydedilen siparis basari penceresinde gosterilir.
        /// </summary>
        [RelayCommand]
        private async Task SaveOrderAsync()
        {
            // KaydetEngeli, when set, supplies the reason the order cannot be saved.
            if (!CanSave)
            {
                SetError(KaydetEngeli ?? "Sipariş şu an kaydedilemiyor.");
                return;
            }
            // SaveDraft reports failure only through HasError, so both the error flag and a stored
            // id are checked before confirming.
            await SaveDraft();
            if (HasError || !DraftOrderId.HasValue) return;

            try
            {
                // SaveDraft's finally cleared IsLoading, so it is set again for the confirm call.
                IsLoading = true;
                var confirm = await _salesOrderService.ConfirmOrderAsync(DraftOrderId.Value, _authService.CurrentUser?.Id);
                if (!confirm.IsSuccess)
                {
                    SetError(confirm.ErrorMessage ?? "Sipariş onaylanamadı!");
                    return;
                }
                // The confirmed order is reloaded for the modal. A failed reload leaves
                // SavedOrderDto null, but the modal still opens.
                var saved = await _salesOrderService.GetOrderByIdAsync(DraftOrderId.Value);
                SavedOrderDto = saved.IsSuccess ? saved.Data : null;
                // The draft's success message is cleared; the modal reports the result instead.
                SuccessMessage = null;
                IsSuccessModalOpen = true;
            }
            catch (Exception ex)
            {
                SetError($"Sipariş kaydedilirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Basari penceresini kapatir ve formu yeni siparis icin bosaltir.</summary>
        [RelayCommand]
        private void CloseSuccessModal()
        {
            // Clearing DraftOrderId makes the next save create a new order instead of updating the
            // confirmed one.
            IsSuccessModalOpen = false;
            SavedOrderDto = null;
            DraftOrderId = null;
            SelectedCustomer = null;
            Notes = null;
            CustomerPOReference = null;
            ResetOrderLines();
            // Refreshes command states, since customer and lines have been cleared.
            RefreshOrderCommandStates();
        }

        // ====== LEAVE CONFIRMATION ======
        public void RequestLeave(Action onConfirmLeave)
        {
            // Only a grid with product lines holds work that leaving would lose.
            if (!HasValidLines || IsSuccessModalOpen) { onConfirmLeave(); return; }
            // The navigation is held here until LeaveWithSaveAsync, LeaveWithoutSave or
            // CancelLeave resolves it.
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        /// <summary>
        /// Saves the draft, then runs the held navigation if the save succeeded.
        /// </summary>
        [RelayCommand]
        private async Task LeaveWithSaveAsync()
        {
            await SaveDraft();
            // The dialog closes whatever the outcome. The held action is cleared before the error
            // check, so after a failed save a new leave request is needed.
            IsLeaveConfirmOpen = false;
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            // A failed save keeps the user on the screen with the error.
            if (HasError) return;
            // The draft is stored; the emptied grid lets a repeated leave go through.
            ResetOrderLines();
            action?.Invoke();
        }

        [RelayCommand]
        private void LeaveWithoutSave()
        {
            // Only the grid is emptied; a draft already saved stays stored under DraftOrderId.
            IsLeaveConfirmOpen = false;
            ResetOrderLines();
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
        }

        [RelayCommand]
        private void CancelLeave()
        {
            // Drops the held navigation so the user stays on the page with the lines intact.
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
        }
    }
}
