/*
 * Holds the save and navigation commands of the sales order edit screen. SaveAsync runs staged
 * checks and stops at the first failure: customer cascade, read-only state, pending line reprices,
 * required fields, payment term and then the lines themselves. It then builds an
 * UpdateSalesOrderDto for the sales order service. On success it reloads the order and resets
 * _originalSnapshot from the reloaded values. SaveSevkHedefiAsync is a narrower path that only
 * changes the branch and shipping address, through its own service and context. The remaining
 * commands navigate through MainViewModel, gated on order status, or maintain the empty template
 * row used to enter new lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Entities.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class EditSalesOrderViewModel
{
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Both messages are cleared on every attempt, so a message from an earlier save never
        // lingers.
        ClearError();
        SuccessMessage = null;

        // While IsCustomerCascadeRunning is true the save is refused, so the DTO is never built
        // from customer fields that are still changing.
        if (IsCustomerCascadeRunning)
        {
            SetError("Müşteri değişikliği işleniyor, lütfen bekleyin.");
            return;
        }

        if (IsReadOnlyDueToDocuments)
        {
            SetError("İrsaliye veya fatura oluşturulmuş siparişler güncellenemez.");
            return;
        }

        // Bekleyen satır fiyat güncellemeleri bitsin
        if (!await DrainPendingLineRepricesAsync())
        {
            // A false result means the line reprices did not finish. The save stops because the
            // DTO sends unit prices marked as authoritative.
            SetError("Satır fiyatları güncelleniyor, lütfen bekleyin.");
            return;
        }

        // Zorunlu alanlar — EksikAlanlar yardımcı sınıfıyla
        var eksikler = new EksikAlanlar()
            .Ekle(SelectedCustomer == null, "Müşteri")
            .Ekle(SelectedCurrency == null, "Para Birimi")
            .Ekle(SelectedShippingAddress == null, "Sevkiyat Adresi");
        // If any required selection is missing, the message comes from eksikler.Mesaj and nothing
        // further is checked.
        if (eksikler.VarMi)
        {
            SetError(eksikler.Mesaj);
            return;
        }
        // A payment term is required, but first the method tries to fill it from the selected
        // customer's own terms.
        if (SelectedPaymentTerm == null)
        {
            // Ödeme koşulu seçili değilse müşterinin kendi vadesinden çözülmeye çalışılır
            await ResolvePaymentTermFromCustomerAsync(SelectedCustomer);
            if (SelectedPaymentTerm == null)
            {
                // The HasError check keeps any message ResolvePaymentTermFromCustomerAsync set
                // itself instead of overwriting it.
                if (!HasError) SetError("Bu carinin vade tanımı yok. Önce cari kartına vade girin.");
                return;
            }
        }

        // Boş ürün seçimli satırları temizle (şablon + yarım kalmış yeni satırlar)
        var bosSatirlar = EditingDetails.Where(d => d.ProductId == 0).ToList();
        // Rows with ProductId 0 are removed before validation, and this includes the template row.
        // The ProductId <= 0 check below can therefore only catch negative ids.
        foreach (var bos in bosSatirlar)
            EditingDetails.Remove(bos);

        if (EditingDetails.Count == 0)
        {
            SetError("En az bir sipariş satırı eklemelisiniz!");
            // The template row removed above is put back so the user can keep entering lines after
            // the error.
            EnsureEmptyTemplateRow();
            return;
        }

        // Satır doğrulama
        foreach (var d in EditingDetails)
        {
            // Validation stops at the first bad line and reports it by its LineNumber.
            if (d.ProductId <= 0)
            {
                SetError($"Satır {d.LineNumber}: Ürün seçimi zorunludur!");
                return;
            }
            if (d.OrderedQuantity <= 0)
            {
                SetError($"Satır {d.LineNumber}: Miktar sıfırdan büyük olmalıdır!");
                return;
            }
            if (d.UnitPrice < 0)
            {
                SetError($"Satır {d.LineNumber}: Birim fiyat negatif olamaz!");
                return;
            }

        }

        try
        {
            IsLoading = true;

            // For a draft order the customer, branch and address come from the current selections.
            // Otherwise the ids loaded with the order are sent, so a non-draft order keeps its
            // original links whatever the pickers show. A UnitId of 0 or less is sent as 1.
            var dto = new UpdateSalesOrderDto
            {
                Id = EditingSalesOrderId,
                OrderDate = OrderDate,
                SalesChannel = SalesChannel,
                CustomerId = IsDraft ? SelectedCustomer!.Id : _loadedCustomerId,
                CustomerBranchId = IsDraft ? SelectedBranch?.Id : _loadedCustomerBranchId,
                ShippingAddressId = IsDraft ? SelectedShippingAddress!.Id : _loadedShippingAddressId,
                SalespersonCode = SalespersonCode,
                SalespersonName = SalespersonName,
                RequestedDeliveryDate = RequestedDeliveryDate,
                ConfirmedDeliveryDate = ConfirmedDeliveryDate,
                PaymentTermId = SelectedPaymentTerm?.Id,
                CurrencyId = SelectedCurrency!.Id,
                ExchangeRate = ExchangeRate,
                DiscountAmount = OrderDiscountTotal,
                PricesAreAuthoritative = true,
                CustomerPOReference = CustomerPOReference,
                CostCenterId = CostCenterId,
                Notes = Notes,
                ApprovedByContactId = SelectedContact?.Id,
                ApprovedByName = ApprovedByName,
                ApprovedByTitle = ApprovedByTitle,
                ApprovedByPhone = ApprovedByPhone,
                ApprovedByEmail = ApprovedByEmail,
                Details = EditingDetails.Select(d => new UpdateSalesOrderDetailDto
                {
                    LineNumber = d.LineNumber,
                    ProductId = d.ProductId,
                    OrderedQuantity = d.OrderedQuantity,
                    CaseQuantity = d.CaseQuantity,
                    UnitsPerCase = d.UnitsPerCase,
                    PackageDefinitionId = d.PackageDefinitionId,
                    UnitId = d.UnitId > 0 ? d.UnitId : 1,
                    UnitPrice = d.UnitPrice,
                    DiscountPercentage = d.DiscountPercentage,
                    TaxRate = d.TaxRate,
                    WarehouseId = d.WarehouseId,
                    RequestedDeliveryDate = d.RequestedDeliveryDate,
                }).ToList()
            };

            // The order id is passed both as an argument and inside the DTO.
            var result = await _salesOrderService.UpdateOrderAsync(EditingSalesOrderId, dto);

            if (result.IsSuccess)
            {
                // The order is reloaded so the screen shows the stored state. The snapshot is
                // taken afterwards, so the freshly saved values are not seen as unsaved changes.
                await LoadOrderAsync(EditingSalesOrderId);
                _originalSnapshot = CreateSnapshot();
                SuccessMessage = string.IsNullOrEmpty(result.Warning)
                    ? "Sipariş başarıyla güncellendi!"
                    : "Sipariş güncellendi — " + result.Warning;
                // This is not awaited: after 3 seconds the message is cleared on the UI
                // dispatcher. The null-conditionals skip the clear if no application or dispatcher
                // is available.
                _ = Task.Delay(3000).ContinueWith(_ =>
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
            }
            else
            {
                SetError(result.ErrorMessage ?? "Sipariş güncellenemedi!");
                // Empty rows were removed before the call, so the template row is restored here
                // when lines can still be added.
                if (CanAddRemoveLines)
                    EnsureEmptyTemplateRow();
            }
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata oluştu: {ex.Message}");
        }
        finally
        {
            // IsLoading is reset in finally, so a thrown exception cannot leave the screen stuck
            // in loading.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The CanExecute gate is SevkHedefiKaydedilebilir. The guards below are checked again when the
    /// method runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SevkHedefiKaydedilebilir))]
    private async Task SaveSevkHedefiAsync()
    {
        ClearError();
        SuccessMessage = null;

        // When SevkHedefiDarYolAktif is false, the error text shown is SevkHedefiIpucu itself.
        if (!SevkHedefiDarYolAktif)
        {
            SetError(SevkHedefiIpucu);
            return;
        }

        if (CikisListesiKilidiVar)
        {
            SetError(CikisListesiKilitMesaji);
            return;
        }

        if (IsCustomerCascadeRunning)
        {
            SetError("Müşteri değişikliği işleniyor, lütfen bekleyin.");
            return;
        }

        if (SelectedShippingAddress == null)
        {
            SetError("Sevkiyat Adresi seçilmelidir.");
            return;
        }

        // Şube seçilmemişse ve siparişin önceden bağlı olduğu şube, şube listesinin
        // dışındaysa (pasif/silinmiş) şube bağı sessizce koparılmasın diye kayıt durdurulur.
        if (SelectedBranch == null && _loadedCustomerBranchId is { } yukluSubeId &&
            CustomerBranches.All(b => b.Id != yukluSubeId))
        {
            SetError("Siparişin şubesi aktif şube listesinde bulunamadı (pasifleşmiş ya da silinmiş olabilir) — şube bağının sessizce kopmaması için kayıt durduruldu. Şubeyi Müşteriler ▸ Şubeler sayfasından etkinleştirin ya da listeden başka bir şube seçin.");
            return;
        }

        try
        {
            IsLoading = true;

            // Tam "Düzenle" yerine sadece şube/adres bilgisini güncelleyen özel servis.
            await using var ctx = await _dbContextFactory.CreateDbContextAsync();
            // The service gets this method's own context and is disposed with it, independent of
            // _salesOrderService.
            var guncelleServis = new CYRIVIA.Infrastructure.Services.Sales.SalesOrderShippingEditService(ctx, "Sipariş Düzenleme");
            // A null branch id is passed through as is. The user id and name are null when no user
            // is signed in.
            var result = await guncelleServis.SiparisSubesiGuncelleAsync(
                EditingSalesOrderId,
                SelectedBranch?.Id,
                SelectedShippingAddress.Id,
                _authService.CurrentUser?.Id,
                _authService.CurrentUser?.FullName);

            if (result.IsSuccess)
            {
                await LoadOrderAsync(EditingSalesOrderId);
                _originalSnapshot = CreateSnapshot();
                // On success Data is expected to be present. Its warnings are appended after the
                // summary, separated by spaces, so summary "X" with warnings "a" and "b" becomes
                // "X a b".
                var sonuc = result.Data!;
                SuccessMessage = sonuc.OzetMesaj
                    + (sonuc.Uyarilar.Count > 0
                        ? " " + string.Join(" ", sonuc.Uyarilar)
                        : string.Empty);
                // This message stays for 8 seconds before it is cleared on the dispatcher.
                _ = Task.Delay(8000).ContinueWith(_ =>
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null));
            }
            else
            {
                SetError(result.ErrorMessage ?? "Sevk bilgisi güncellenemedi.");
            }
        }
        catch (Exception ex)
        {
            SetError($"Sevk bilgisi kaydedilirken hata oluştu: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void GoBack()
    {
        // With unsaved changes, navigation runs only through the callback given to RequestLeave.
        if (HasUnsavedChanges())
            RequestLeave(() => NavigateBackToList());
        else
            NavigateBackToList();
    }

    private void NavigateBackToList()
    {
        // MainViewModel is resolved from the container on each call rather than held in a field.
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainVm.GoBack();
    }

    [RelayCommand]
    private async Task CreateDeliveryNoteAsync()
    {
        // Delivery notes are allowed only for Confirmed or PartialShipped orders. Shipped is
        // excluded here, unlike for invoices.
        if (OrderStatus != Domain.Enums.OrderStatus.Confirmed && OrderStatus != Domain.Enums.OrderStatus.PartialShipped)
        {
            SetError("Sadece onaylanmış veya devam eden siparişler için irsaliye oluşturulabilir!");
            return;
        }

        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        await mainVm.NavigateToCreateDeliveryNote(EditingSalesOrderId);
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        if (OrderStatus != Domain.Enums.OrderStatus.Confirmed &&
            OrderStatus != Domain.Enums.OrderStatus.PartialShipped &&
            OrderStatus != Domain.Enums.OrderStatus.Shipped)
        {
            SetError("Sadece onaylanmış, devam eden veya sevk edilmiş siparişler için fatura oluşturulabilir!");
            return;
        }

        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        // The invoice screen is opened with the source string "SIPARIS", a null second argument
        // and this order's id.
        await mainVm.NavigateToCreateSalesInvoice(
            "SIPARIS",
            null,
            EditingSalesOrderId);
    }

    [RelayCommand]
    private void AddDetail()
    {
        // The command refuses to add a line when lines are locked. Otherwise it adds a row only if
        // no template row exists yet.
        if (!CanAddRemoveLines)
        {
            SetError("Bu durumda satır eklenemez!");
            return;
        }
        EnsureEmptyTemplateRow();
    }

    private void EnsureEmptyTemplateRow()
    {
        // Mevcut şablon satırı zaten varsa yenisini EKLEME — aksi halde kullanıcı
        // her seçimden sonra yeni bir boş satır görürdü, çok satırlı doldurması
        // imkansızlaşırdı
        var son = EditingDetails.LastOrDefault();
        if (son != null && son.ProductId == 0)
            return;

        var nextLine = EditingDetails.Count > 0
            ? EditingDetails.Max(d => d.LineNumber) + 1
            : 1;
        // ProductId is left at its default, which is what the ProductId == 0 checks in this class
        // treat as the template row. The tax rate starts at 20.
        EditingDetails.Add(new SalesOrderDetail
        {
            LineNumber = nextLine,
            CaseQuantity = 0m,
            UnitsPerCase = 0,
            ExtraQuantity = 0m,
            OrderedQuantity = 0,
            TaxRate = 20m
        });
    }

    /// <summary>
    /// Düzenleme sonrası ambalaj seçimlerini eşitler; satır eklenebiliyorsa
    /// boş şablon satırını sağlar ve toplamları yeniden hesaplar.
    /// </summary>
    public void EnsureTemplateRowAfterEdit()
    {
        AmbalajSecimleriniEsitle();
        // Package selections are synchronised even when lines are locked. Only the template row
        // and the totals recalculation are skipped.
        if (!CanAddRemoveLines) return;
        EnsureEmptyTemplateRow();
        RecalculateTotals();
    }
}
