using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{

    /// <summary>Müşteri e-fatura alıcı listesindeyse kısa rozet metni (ör. "e-Fatura · PK: X").</summary>
    [ObservableProperty] private string? _customerEInvoiceInfo;

    /// <summary>
    /// IsLastStep is derived from CurrentStep, so the binding has to be told separately.
    /// </summary>
    partial void OnCurrentStepChanged(int value) => OnPropertyChanged(nameof(IsLastStep));

    partial void OnSourceTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsFromDeliveryNote));
        OnPropertyChanged(nameof(IsFromOrder));
        OnPropertyChanged(nameof(IsManual));

        // The source type decides whether the customer is locked, so both the lock state and
        // validation must be refreshed before any load.
        NotifyCustomerLockChanged();
        ValidateCurrentStep();

        // Kaynak yüklemesi bastırıldıysa tekrar yükleme
        if (_kaynakYuklemesiBastirildi) return;

        // A manual source loads nothing. Loads are fire-and-forget, and validation has already run
        // against the new type.
        if (IsFromDeliveryNote)
            _ = LoadDeliveryNotesAsync();
        else if (IsFromOrder)
            _ = LoadSalesOrdersAsync();
    }

    partial void OnSelectedOrderChanged(SalesOrderDto? value)
    {
        if (value is not null)
        {
            // The customer name and id are taken from the order. SelectedCustomer itself is not
            // set here, so the customer-change cascade does not run.
            SelectedCustomerName = value.CustomerName;
            SelectedCustomerId = value.CustomerId;
        }
        NotifyCustomerLockChanged();
        ValidateCurrentStep();
    }

    /// <summary>
    /// Müşteri değiştiğinde şube seçimini ve müşteri/ürün bilgisini sıfırla,
    /// müşteri verisini yükle. <see cref="_suppressCustomerAutoLoad"/> set
    /// edilmişse otomatik yükleme atlanır.
    /// </summary>
    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Kaynak belge (sipariş/irsaliye) bir müşteriye bağlıysa kullanıcı seçimi
        // müşteriyi değiştiremez; kaynak belgenin müşterisi geri yüklenir.
        if (!_suppressCustomerAutoLoad && value is not null && SelectedCustomerId > 0
            && value.Id != SelectedCustomerId && HasSourceBinding)
        {
            // Re-selects the customer bound to the source document. If that customer is missing
            // from Customers, this yields null and the reassignment below clears the selection.
            var kaynakMusteri = Customers.FirstOrDefault(c => c.Id == SelectedCustomerId);
            // The flag brackets the reassignment so that the nested change callback skips both
            // this lock check and the automatic data load. It must be reset straight after, or
            // later user selections would never load data.
            _suppressCustomerAutoLoad = true;
            SelectedCustomer = kaynakMusteri;
            _suppressCustomerAutoLoad = false;
            SetError("Kaynak belge bağlıyken müşteri değiştirilemez. Önce kaynak seçimini temizleyin.");
            return;
        }

        // Yanıt doğrulama imleci — her müşteri değişiminde artar; geç gelen
        // eski yanıtlar yok sayılır.
        var customerSeq = _customerCascade.Begin();
        // The branch belongs to the previous customer, so it is always cleared first. While the
        // suppress flag is off, this clearing also runs the branch-cleared path in
        // OnSelectedBranchChanged.
        SelectedBranch = null;

        if (value is not null)
        {
            SelectedCustomerName = value.CompanyName;
            SelectedCustomerId = value.Id;
            // Müşteri anında set edilir; limit/risk ekranı branch bekletmez.
            Credit.Load(value);
        }

        // Programatik seçimde otomatik veri çekme yapılmaz.
        if (_suppressCustomerAutoLoad)
        {
            // A programmatic selection still revalidates the step, even though no data is fetched.
            ValidateCurrentStep();
            return;
        }

        if (value is not null)
        {
            IsCustomerLoading = true;
            // Clear the old customer's figures before the async load so they are not shown against
            // the new customer.
            CustomerStats = null;
            ProductInfo = null;
            _ = LoadCustomerThenFocusAsync(value.Id, customerSeq);
        }
        else
        {
            // With no customer, every customer-dependent panel is reset synchronously because no
            // load will follow.
            CustomerBranches.Clear();
            CustomerHasBranches = false;
            BillingAddresses.Clear();
            SelectedBillingAddress = null;
            IsCustomerLoading = false;
            CustomerStats = null;
            BranchStats = null;
            ProductInfo = null;
            Credit.Clear();
        }

        ValidateCurrentStep();
    }

    /// <summary>
    /// Şube seçimi değiştiğinde ilgili istatistikleri de yeniler.
    /// Programatik seçimlerde veri çekilmez.
    /// </summary>
    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        // Skipped during programmatic customer restores or assignments, so no branch fetch runs
        // while the flag is set.
        if (_suppressCustomerAutoLoad) return;

        if (value is not null)
        {
            _ = LoadBranchThenFocusAsync(value.Id);
            // Party stats need both ids. With no customer id yet, only the branch itself is
            // loaded.
            if (SelectedCustomerId > 0)
                _ = LoadPartyStatsAsync(SelectedCustomerId, value.Id);
        }
        else
        {
            // Şube kaldırılınca adres seçenekleri yeniden ana müşteriye göre
            // oluşturulur; şube istatistiği temizlenir.
            if (SelectedCustomer is not null)
                _ = LoadCustomerAddressesAsync(SelectedCustomer.Id, true);
            BranchStats = null;
        }
    }

    /// <summary>
    /// Satır seçimi değiştiğinde ürün istatistiğini getirir.
    /// </summary>
    partial void OnSelectedLineChanged(InvoiceLineItem? value)
    {
        // A null line or a line without a product maps to 0, which clears ProductInfo instead of
        // querying.
        var productId = value?.ProductId ?? 0;
        if (productId > 0 && SelectedCustomerId > 0)
            _ = LoadProductInfoAsync(productId, SelectedCustomerId);
        else
            ProductInfo = null;
    }

    /// <summary>
    /// Fatura tarihi değiştiğinde vade tarihini yeniden hesapla.
    /// </summary>
    partial void OnInvoiceDateChanged(DateTime value)
    {
        // Tarih değişirse vade elle verilmiş kabul edilmez; yeni tarihten türet.
        _storedDueDateOverride = null;
        // DueDate is computed. With the override cleared, it is re-derived from the new invoice
        // date.
        OnPropertyChanged(nameof(DueDate));
    }

    /// <summary>
    /// İade modu değişince başlık, buton metni ve vergi istisnası durumu güncellenir.
    /// </summary>
    partial void OnInvoiceTypeCodeChanged(string value)
    {
        OnPropertyChanged(nameof(IsReturnInvoice));
        OnPropertyChanged(nameof(FormHeaderTitle));
        OnPropertyChanged(nameof(FormHeaderSubtitle));
        OnPropertyChanged(nameof(SaveButtonText));

        // Vergi istisnası durumu yeniden değerlendirilir.
        OnTaxExemptStateChanged();
    }

    partial void OnSelectedScenarioChanged(EInvoiceScenario value)
    {
        // Senaryo değiştiği anda vergi istisnası durumu tazelenir.
        OnTaxExemptStateChanged();

        // İhracat senaryosu seçilince şirket banka hesapları yüklenir.
        if (value == EInvoiceScenario.Export)
        {
            // The bank accounts load asynchronously, while the export quantities are recomputed
            // right away from the current lines.
            _ = LoadCompanyBankAccountsAsync();
            // İhracat miktarları satırlardan yeniden hesaplanır.
            RecomputeExportQuantitiesFromLines();
        }

    }

    /// <summary>
    /// Fatura dövizi değiştiğinde kur alanının görünürlüğünü ve etiketini
    /// güncelle; kur başka bir dövize aitse 1'e sıfırla.
    /// </summary>
    partial void OnSelectedCurrencyChanged(Currency? value)
    {
        OnPropertyChanged(nameof(IsForeignCurrency));
        OnPropertyChanged(nameof(ExchangeRateLabel));

        // A rate is kept only while it belongs to the currency now selected. Switching from one
        // currency to another, or to none, resets it to 1, which marks the rate as unset.
        if (value is null || value.Id != _exchangeRateCurrencyId)
        {
            // Setting 1 here does not re-tag the currency id, because OnExchangeRateChanged
            // ignores 1.
            ExchangeRate = 1m;
            ExchangeRateInfo = null;
            _exchangeRateCurrencyId = 0;
        }

        // İhracat faturasında banka hesapları yeniden yüklenir.
        if (IsExportInvoice) _ = LoadCompanyBankAccountsAsync();
    }

    partial void OnExchangeRateChanged(decimal value)
    {
        // A value of 1 never records an owner currency. Any other value ties the rate to the
        // current currency, so returning to that currency keeps it.
        if (value != 1m && SelectedCurrency is not null)
            _exchangeRateCurrencyId = SelectedCurrency.Id;
    }

    // ── İhracat gümrük bilgileri ──
    // Kullanıcı koli/ağırlık alanlarına dokunduysa otomatik hesap o alandan çekilmez.
    partial void OnExportPackageKoliChanged(int? value)
    {
        // Only user edits mark the field as manual. Auto-fill writes happen with
        // _isAutoFillingExport set, so recomputation can keep updating these fields.
        if (!_isAutoFillingExport) _exportKoliManual = true;
    }

    partial void OnExportGrossWeightChanged(decimal? value)
    {
        if (!_isAutoFillingExport) _exportGrossManual = true;
    }

    partial void OnExportNetWeightChanged(decimal? value)
    {
        if (!_isAutoFillingExport) _exportNetManual = true;
    }

    partial void OnSelectedPaymentTermChanged(PaymentTerm? value)
    {
        // Ödeme terimi vadeyi türetir — elle verilmiş vade geçersiz
        // kabul edilip yeniden hesaplanır.
        _storedDueDateOverride = null;
        OnPropertyChanged(nameof(DueDate));
    }

}
