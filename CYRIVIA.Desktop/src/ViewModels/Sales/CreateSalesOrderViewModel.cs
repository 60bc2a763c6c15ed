/*
 * Handles customer selection in a multi-step sales order wizard. After a 200 ms debounce it fills
 * credit fields from the customer entity and loads branches, addresses, discount and contacts in
 * parallel. It then settles the branch and payment term (draft values first), picks a shipping
 * address, refreshes the product picker and reprices existing lines. Stats and product-info panels
 * load in the background and drop their result if the selection changed meanwhile. SetSuccess
 * keeps the success and error banners from showing together, and new-branch mode clears its input
 * fields when switched off.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Satış Siparişi Oluşturma ViewModel - Multi-Step Wizard
/// </summary>
public partial class CreateSalesOrderViewModel : PageViewModel, CYRIVIA.Desktop.ViewModels.INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
{
    private readonly ISalesOrderService _salesOrderService;
    private readonly ICustomerDiscountService _discountService;
    private readonly IPriceService _priceService;
    /// <summary>
    /// Passed to the stats, product-info and payment-term helpers, which run their own queries with
    /// it.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;
    private readonly IPackageDefinitionProvider _packageDefinitionProvider;
    private readonly ICustomerCodeGenerator _codeGenerator;
    private System.Threading.CancellationTokenSource? _customerLoadCts;
    private int _pendingLineReprices;

    private System.Threading.CancellationTokenSource? _productFilterCts;
    /// <summary>
    /// Set when resuming a draft; AutoFillPaymentTermAsync prefers it over the resolved term, but
    /// only if that id exists in PaymentTerms.
    /// </summary>
    private int? _draftPaymentTermId;
    /// <summary>
    /// Set when resuming a draft; read once by LoadCustomerDetailsAsync and then reset to null, so
    /// later customer changes ignore it.
    /// </summary>
    private int? _draftBranchId;
    private bool _viewLoadedOnce;
    private System.Action? _pendingLeaveAction;

    /// <summary>
    /// Never returns null: a product whose options are not yet in the cache gets an empty array.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto> GetPackageOptionsForProduct(int productId)
        => _packageOptionsByProduct.TryGetValue(productId, out var opts)
            ? opts
            : System.Array.Empty<CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto>();

    /// <summary>Tanımlı ambalaj çözümlerini yine de gösterir; fail = o ürün için boş liste (kapısız fallback).</summary>
    private System.Threading.Tasks.Task EnsurePackageOptionsLoadedAsync(System.Collections.Generic.IEnumerable<int> productIds)
        => CYRIVIA.Desktop.Helpers.AmbalajCozumu.TanimlariYukleAsync(
            _packageDefinitionProvider, _packageOptionsByProduct, productIds, "SalesOrder");

    /// <summary>Üstte "X Başarılı" banner'ını gösterir mi?</summary>
    public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);

    /// <summary>Success state'i yazarken ErrorMessage'ı silerek tek-rol kuralını uygular.</summary>
    private void SetSuccess(string message)
    {
        SuccessMessage = message;
        ErrorMessage = null;
    }

    [RelayCommand] private void ClearSuccessMsg() => SuccessMessage = null;
    [RelayCommand] private void ClearErrorMsg() => ErrorMessage = null;

    // Müşteri detayları debounce — hızlı ardışık seçimde eski müşteri için istek atılmasın.
    private async System.Threading.Tasks.Task LoadCustomerDetailsDebouncedAsync(BusinessPartner customer, int cascadeVersion, System.Threading.CancellationToken ct)
    {
        // A new selection within 200 ms cancels this token, and the wait ends quietly, so only the
        // last pick reaches the load.
        try { await System.Threading.Tasks.Task.Delay(200, ct); }
        catch (System.Threading.Tasks.TaskCanceledException) { return; }
        // Covers a cancel that arrives just as the delay completes normally.
        if (ct.IsCancellationRequested) return;
        await LoadCustomerDetailsAsync(customer, cascadeVersion, ct);
    }

    // Yeni müşteri seçildiğinde bilgileri yükle
    private async System.Threading.Tasks.Task LoadCustomerDetailsAsync(BusinessPartner customer, int cascadeVersion, System.Threading.CancellationToken ct = default)
    {
        // Captured before the loads so the same branch can be restored below if SelectedBranch is
        // still empty afterwards.
        int? keepBranchId = SelectedBranch?.Id;
        try
        {
            // Ötelenen müşterilerin kredi/adres/iskonto bilgilerini burada çek
            LoadCustomerCreditInfo(customer);

            // Bağımsız sorgular (şubeler, adresler, iskonto, iletişim kişileri) paralel yürür.
            await System.Threading.Tasks.Task.WhenAll(
                LoadCustomerBranchesAsync(customer.Id, cascadeVersion),
                LoadCustomerAddressesAsync(customer.Id, cascadeVersion),
                LoadCustomerDiscountAsync(customer.Id, cascadeVersion),
                LoadCustomerContactsAsync(customer.Id, cascadeVersion));

            // Returning inside the try leaves the whole method, so a cancelled load also skips
            // step validation, the loading-flag reset and the focus request.
            if (ct.IsCancellationRequested) return;
            CustomerHasBranches = CustomerBranches.Count > 0;

            // Taslaktan gelen şube aktif listede aranır; bulunamazsa varsayılan seçim yapılmaz.
            bool draftBranchInactive = false;
            // A draft branch wins over the kept branch and the single-branch default, but only
            // while nothing is selected yet.
            if (_draftBranchId.HasValue)
            {
                if (SelectedBranch == null)
                {
                    SelectedBranch = CustomerBranches.FirstOrDefault(b =>
                        b.Id == _draftBranchId.Value);
                    // The draft's branch is not among the loaded branches, so no fallback
                    // selection is made and the user gets the error below.
                    draftBranchInactive = SelectedBranch == null;
                }
                _draftBranchId = null;
            }

            // Önceden seçili şubeyi koru.
            if (keepBranchId.HasValue
                && SelectedBranch == null
                && !draftBranchInactive)
            {
                SelectedBranch = CustomerBranches.FirstOrDefault(b => b.Id == keepBranchId.Value);
            }

            // Yalnız tek şube varsa → otomatik seç, olmadığında kullanıcı hafızadan/şube listesinden seçsin.
            if (SelectedBranch == null && CustomerBranches.Count == 1 && !draftBranchInactive)
            {
                SelectedBranch = CustomerBranches[0];
            }
            if (draftBranchInactive)
            {
                SetError("Taslağın şubesi artık aktif değil — şubeyi yeniden seçin.");
            }

            // Müşteri değiştiğinde adresleri de güncelle
            UpdateShippingAddressesFromCustomer();

            // Ödeme Vadesi otomatik istihbaratı!
            await AutoFillPaymentTermAsync(customer);

            // Bağımsız stat panelleri (müşteri geneli) — UI'ı bekletmeden paralel yükle
            _ = LoadPartyStatsAsync(customer.Id, null);
            // A product id of 0 means no line or no product is selected, so no product-info
            // request is made.
            int selectedPid = SelectedDetail?.ProductId ?? 0;
            if (selectedPid > 0) _ = LoadProductInfoAsync(selectedPid, customer.Id);

            // Kategori müşteri-atama kurallarına bağlı olduğundan picker'ı müşteri seçildikten SONRA doldur.
            await LoadProductDisplayItemsAsync();

            // Sepetteki satırları yeniden fiyatla.
            RepriceOrderLines();
        }
        catch (Exception ex)
        {
            // Errors do not return early: validation, the loading flag and focus still run below.
            SetError("Müşteri bilgileri yüklenirken hata: " + ex.Message);
        }

        ValidateCurrentStep();
        // İptal edilmiş bir yükleme yükleniyor durumunu kapatmasın / odağı değiştirmesin.
        if (ct.IsCancellationRequested) return;
        IsCustomerLoading = false;
        RefreshOrderCommandStates();

        // Müşteri seçildikten sonra UI'da odağı (imleci) yönlendir!
        // Eğer müşterinin kayıtlı şubesi varsa → şube seçimi focus'u
        // Yoksa → direkt sipariş tarihine geç
        if (CustomerHasBranches && SelectedBranch == null)
        {
            FocusBranchRequested?.Invoke();
        }
        else
        {
            FocusOrderDateRequested?.Invoke();
        }
    }

    /// <summary>Paneldeki müşteri/şube istatistiklerini arkaplanda doldurur — orderı bekletmez.</summary>
    private async System.Threading.Tasks.Task LoadPartyStatsAsync(int customerId, int? branchId)
    {
        try
        {
            // One provider call serves both panels; a branch id gives branch stats, null gives
            // customer-wide stats.
            var stats = await OrderStatsProvider.GetPartyStatsAsync(_contextFactory, customerId, branchId);
            if (branchId.HasValue)
            {
                // The result is written only if the same branch or customer is still selected, so
                // a slow reply for an earlier pick is discarded.
                if (SelectedBranch?.Id == branchId.Value) BranchStats = stats;
            }
            else if (SelectedCustomer?.Id == customerId)
            {
                CustomerStats = stats;
            }
        }
        catch
        {
            // İstatistikler opsiyonel — sessiz geç, sipariş akışını bozma.
        }
    }

    private async System.Threading.Tasks.Task LoadProductInfoAsync(int productId, int customerId)
    {
        try
        {
            var info = await OrderStatsProvider.GetProductInfoAsync(_contextFactory, productId, customerId);
            // Dropped when the selected line or customer changed while the query ran; failures are
            // ignored like the stats panels.
            if (SelectedDetail?.ProductId == productId && SelectedCustomer?.Id == customerId) ProductInfo = info;
        }
        catch
        {
        }
    }

    private async System.Threading.Tasks.Task AutoFillPaymentTermAsync(BusinessPartner customer)
    {
        // Taslaktan dönüşte taslağın kendi vadesi, müşterinin historik vadesinin önüne geçer.
        if (_draftPaymentTermId.HasValue)
        {
            // If the draft term is not in PaymentTerms, the code falls through to normal
            // resolution. The draft id is not cleared here.
            var draftTerm = PaymentTerms.FirstOrDefault(p => p.Id == _draftPaymentTermId.Value);
            if (draftTerm != null) { SelectedPaymentTerm = draftTerm; return; }
        }

        // The helper returns the chosen term and a success flag; a successful result may still be
        // a null term.
        var (paymentTerm, resolved) = await CYRIVIA.Desktop.Helpers.PaymentTermAutoFill.ResolveAsync(_contextFactory, customer.Id, PaymentTerms);
        // Çözüm başarısızsa (ağ kopması vb.) vade boşaltılır ve kullanıcı uyarılır.
        if (!resolved)
        {
            // Clearing the term on failure keeps a stale term from the previous customer off this
            // order.
            SelectedPaymentTerm = null;
            SetError("Vade çözümü başarısız oldu (bağlantı hatası olabilir) — müşteriyi yeniden seçin.");
            return;
        }
        SelectedPaymentTerm = paymentTerm;
    }

    private void LoadCustomerCreditInfo(BusinessPartner customer)
    {
        CustomerCreditLimit = customer.CreditLimit;
        CustomerCreditUsed = customer.CreditUsed;
        CustomerAvailableCredit = customer.AvailableCredit;
        CustomerCreditBlocked = customer.IsCreditBlocked;
        CustomerCreditBlockReason = customer.CreditBlockReason;

        // Kredi durumu mesajı
        if (customer.IsCreditBlocked)
        {
            CreditStatusMessage = $"⛔ KREDİ BLOKE: {customer.CreditBlockReason ?? "Sipariş girişi engellendi"}";
            HasCreditWarning = true;
        }
        else if (customer.CreditLimit.HasValue)
        {
            // A zero limit gives 0 percent to avoid dividing by zero. Example: used 8,500 of
            // 10,000 gives 85, which shows the "approaching" warning.
            var usagePercent = customer.CreditLimit.Value > 0 
                ? (customer.CreditUsed / customer.CreditLimit.Value) * 100 
                : 0;
                
            // Blocked status is checked first, so a blocked customer gets the block message even
            // when under the limit.
            if (usagePercent >= 100)
            {
                CreditStatusMessage = $"⚠️ KREDİ LİMİTİ AŞILDI! Limit: {customer.CreditLimit:N2} ₺, Kullanılan: {customer.CreditUsed:N2} ₺";
                HasCreditWarning = true;
            }
            else if (usagePercent >= 80)
            {
                CreditStatusMessage = $"⚠️ Kredi limitine yaklaşıldı (%{usagePercent:F0}). Kalan: {customer.AvailableCredit:N2} ₺";
                HasCreditWarning = true;
            }
            else
            {
                CreditStatusMessage = $"✅ Kredi durumu normal. Kalan limit: {customer.AvailableCredit:N2} ₺";
                HasCreditWarning = false;
            }
        }
        else
        {
            CreditStatusMessage = "ℹ️ Kredi limiti tanımlı değil";
            HasCreditWarning = false;
        }
    }

    /// <summary>
    /// Resets to the no-customer state; CreditUsed becomes 0 rather than null.
    /// </summary>
    private void ClearCreditInfo()
    {
        CustomerCreditLimit = null;
        CustomerCreditUsed = 0;
        CustomerAvailableCredit = null;
        CustomerCreditBlocked = false;
        CustomerCreditBlockReason = null;
        CreditStatusMessage = null;
        HasCreditWarning = false;
    }

    private void UpdateShippingAddressesFromCustomer()
    {
        // Addresses flagged for shipping come first; if there are none, every address is offered.
        var addresses = CustomerAddresses.Where(a => a.IsShippingAddress).ToList();
        
        // Eğer shipping adresi yoksa, local'daki adresleri göster
        if (!addresses.Any())
        {
            addresses = CustomerAddresses.ToList();
        }

        ShippingAddresses = new ObservableCollection<Address>(addresses);
        
        // Default adresi seç
        SelectedShippingAddress = addresses.FirstOrDefault(a => a.IsDefault) 
                               ?? addresses.FirstOrDefault();
    }

    [RelayCommand]
    private void ToggleNewBranchMode()
    {
        // Fields are cleared only when the mode is switched off, so input survives while the mode
        // stays on.
        IsNewBranchMode = !IsNewBranchMode;
        if (!IsNewBranchMode)
        {
            // Mod kapatılınca yeni şube alanlarını temizle
            ClearNewBranchFields();
        }
    }

    private void ClearNewBranchFields()
    {
        NewBranchName = string.Empty;
        NewBranchPhone = string.Empty;
        NewBranchEmail = string.Empty;
        NewBranchContactPerson = string.Empty;
        NewBranchAddressLine = string.Empty;
        UseCustomerInfoForBranch = false;
    }

    /// <summary>
    /// False when no customer is selected.
    /// </summary>
    public bool IsCustomerRestricted => SelectedCustomer?.RestrictToAssignedProducts ?? false;

    /// <summary>
    /// The second discount column appears only when the discount tier count reaches 2 or more.
    /// </summary>
    public bool IsDiscount2ColumnVisible => MaxDiscountTier >= 2;
}
