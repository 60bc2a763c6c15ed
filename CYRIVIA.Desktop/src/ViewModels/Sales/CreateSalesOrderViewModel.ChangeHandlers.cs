/*
 * Holds the sales order screen's totals, order lines, modal flags and discount shortcuts as
 * generated observable properties, and reacts to property changes through partial On…Changed
 * hooks. Changing the customer clears customer-dependent lists and caches, cancels any pending
 * customer load and starts a new one tagged with a sequence number from _customerCascade. Changing
 * the branch loads its shipping addresses and statistics, then asks the view to focus the order
 * date. Product, quantity and case-entry hooks keep Quantity equal to cases times pack size and
 * request the price again, while filter hooks rerun the product filter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    #region Observable Properties

    /// <summary>
    /// Each [ObservableProperty] field generates a public property (Subtotal, TotalDiscount and so
    /// on) that raises change notifications when set.
    /// </summary>
    [ObservableProperty]
    private decimal _subtotal;

    [ObservableProperty]
    private decimal _totalDiscount;

    [ObservableProperty]
    private decimal _totalTax;

    [ObservableProperty]
    private decimal _grandTotal;

    // Line Items Collection
    [ObservableProperty]
    private ObservableCollection<SalesOrderDetail> _orderLines = new();

    [ObservableProperty]
    private SalesOrderDetail? _selectedDetail;

    [ObservableProperty]
    private string? _kaydetEngeli;

    [ObservableProperty]
    private bool _isSuccessModalOpen;

    // Resumen mostrado en la modal de éxito (snapshot del SalesOrder guardado)
    [ObservableProperty]
    private CYRIVIA.Application.DTOs.Sales.SalesOrderDto? _savedOrderDto;

    [ObservableProperty]
    private bool _isLeaveConfirmOpen;

    [ObservableProperty]
    private ObservableCollection<DiscountShortcutGroup> _discountShortcuts = new();

    [ObservableProperty]
    private DiscountShortcutGroup? _activeDiscountShortcut;
    #endregion

    #region OnChanged Hooks
    /// <summary>
    /// IsLastStep is not a generated property, so its notification is raised by hand whenever the
    /// step changes.
    /// </summary>
    partial void OnCurrentStepChanged(int value)
    {
        OnPropertyChanged(nameof(IsLastStep));
    }

    partial void OnSuccessMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(HasSuccess));
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Hard reset de las pestañas dependientes del cliente (parity con DailySale).
        DisplayProducts.Clear();
        FilteredDisplayProducts.Clear();
        FrequentProducts.Clear();
        DiscountShortcuts.Clear();
        ActiveDiscountShortcut = null;
        OnPropertyChanged(nameof(IsCustomerRestricted));

        EnsureEmptyTemplateRow();

        // Limpia caches obsoletos cuando cambia el cliente.
        _draftPaymentTermId = null;
        _draftBranchId = null;
        // Cancela cualquier carga de cliente anterior (último ganador si el usuario tecleó rápido).
        _customerLoadCts?.Cancel();
        // The sequence number from Begin goes to the loader together with the new token.
        var seq = _customerCascade.Begin();
        // Remembered prices belonged to the previous customer and are dropped before anything is
        // repriced.
        _lastResolvedPrice.Clear();

        if (value != null)
        {
            SelectedBranch = null;
            CustomerBranches.Clear();
            CustomerHasBranches = false;
            ShippingAddresses.Clear();
            SelectedShippingAddress = null;
            SelectedPaymentTerm = null;
            CustomerStats = null;
            ProductInfo = null;
            IsCustomerLoading = true;

            // The new source is stored in the field before the load starts, so the next customer
            // change can cancel it.
            var cts = _customerLoadCts = new System.Threading.CancellationTokenSource();
            // The call is not awaited, so the hook returns while IsCustomerLoading is still true.
            LoadCustomerDetailsDebouncedAsync(value, seq, cts.Token);
        }
        else
        {
            SelectedBranch = null;
            CustomerBranches.Clear();
            CustomerHasBranches = false;
            ShippingAddresses.Clear();
            SelectedShippingAddress = null;
            // With no customer there is no load to follow, so discounts and credit info are
            // cleared and the step is revalidated and the lines repriced right away.
            CustomerGeneralDiscount = null;
            DiscountSummary = null;
            SelectedPaymentTerm = null;
            IsCustomerLoading = false;

            CustomerStats = null;
            BranchStats = null;
            ProductInfo = null;
            ClearCreditInfo();
            ValidateCurrentStep();
            RepriceOrderLines();
        }
        // Runs for both a selected and a cleared customer.
        RefreshOrderCommandStates();
    }

    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        if (value != null)
        {
            _ = LoadBranchShippingAddressesAsync(value.Id);
            // Sucursal: sus propias métricas históricas.
            if (SelectedCustomer != null) LoadPartyStatsAsync(SelectedCustomer.Id, value.Id);
        }
        else
        {
            // Without a branch, the shipping addresses fall back to the customer's own.
            UpdateShippingAddressesFromCustomer();
            BranchStats = null;
        }

        ValidateCurrentStep();
        RefreshOrderCommandStates();

        // Cuando el usuario elige/cambia la sucursal (no en el reset por limpiar el cliente),
        // el siguiente paso lógico es la Fecha: la encuadramos enseguida.
        if (value != null)
        {
            // Only a real branch choice moves focus; the null case also occurs when a customer
            // change resets SelectedBranch.
            FocusOrderDateRequested?.Invoke();
        }
    }

    /// <summary>
    /// Turning the option on with no customer selected changes nothing; turning it off clears all
    /// four new-branch fields.
    /// </summary>
    partial void OnUseCustomerInfoForBranchChanged(bool value)
    {
        if (value && SelectedCustomer != null)
        {
            NewBranchPhone = SelectedCustomer.Phone ?? string.Empty;
            NewBranchEmail = SelectedCustomer.Email ?? string.Empty;
            // Persona física: el contacto de la sucursal es la persona responsable.
            var personName = SelectedCustomer.IsRealPerson
                ? $"{SelectedCustomer.FirstName} {SelectedCustomer.LastName}".Trim()
                : string.Empty;
            NewBranchContactPerson = personName;
            // Prefers the first shipping address, otherwise the first address of any kind,
            // otherwise an empty line.
            var primaryAddress = CustomerAddresses.FirstOrDefault(a => a.IsShippingAddress) ?? CustomerAddresses.FirstOrDefault();
            NewBranchAddressLine = primaryAddress?.AddressLine1 ?? string.Empty;
        }
        else if (!value)
        {
            NewBranchPhone = string.Empty;
            NewBranchEmail = string.Empty;
            NewBranchContactPerson = string.Empty;
            NewBranchAddressLine = string.Empty;
        }
    }

    partial void OnSelectedProductChanged(CYRIVIA.Domain.Entities.MDM.Product? value)
    {
        if (value != null)
        {
            // Sincronizar SelectedUnit con el BaseUnitId del producto
            if (value.BaseUnitId > 0)
            {
                // If no unit has that Id, SelectedUnit becomes null.
                SelectedUnit = Units.FirstOrDefault(u => u.Id == value.BaseUnitId);
            }
            LoadProductPriceAsync(value.Id);
            UnitsPerCase = value.PackQuantity;
            // Si está en modo caja, mantener sincronizada la cantidad con las cajas × packs.
            if (UseCaseEntry && CaseQuantity.HasValue && UnitsPerCase is > 0)
            {
                // For example, 3 cases with PackQuantity 12 give Quantity 36. Setting Quantity
                // runs OnQuantityChanged, which requests this product's price again.
                Quantity = CaseQuantity.Value * UnitsPerCase.Value;
            }
        }
        else
        {
            UnitsPerCase = null;
        }
    }

    /// <summary>
    /// A quantity of zero or less, or no product, skips the price request.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        // Re-fetch the unit price whenever the quantity changes on a picked product.
        if (SelectedProduct != null && value > 0)
            LoadProductPriceAsync(SelectedProduct.Id);
    }

    partial void OnCaseQuantityChanged(decimal? value)
    {
        // For example, CaseQuantity 2 with UnitsPerCase 24 sets Quantity to 48. A null or zero
        // pack size leaves Quantity unchanged.
        if (UseCaseEntry && value.HasValue && UnitsPerCase is > 0)
        {
            Quantity = value.Value * UnitsPerCase.Value;
        }
    }

    partial void OnUseCaseEntryChanged(bool value)
    {
        if (!value)
        {
            // Switching case entry off clears only the case count; Quantity keeps its last value.
            CaseQuantity = null;
        }
        else if (SelectedProduct != null)
        {
            UnitsPerCase = SelectedProduct.PackQuantity;
        }
    }

    /// <summary>
    /// The four column-visibility properties depend on MaxDiscountTier, so each is re-notified.
    /// </summary>
    partial void OnMaxDiscountTierChanged(int value)
    {
        OnPropertyChanged(nameof(IsDiscount2ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount3ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount4ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount5ColumnVisible));
    }

    partial void OnProductFilterTextChanged(string? value)
    {
        // Each keystroke cancels the previous filter's token and starts a new run with a fresh
        // source.
        _productFilterCts?.Cancel();
        _productFilterCts = new CancellationTokenSource();
        _ = FilterProductsAsync(_productFilterCts.Token);
    }

    partial void OnSelectedCategoryFilterChanged(ProductCategory? value)
    {
        // Category and shortcut changes pass CancellationToken.None, so cancelling the text
        // filter's source does not reach these runs.
        _ = FilterProductsAsync(CancellationToken.None);
    }

    partial void OnSelectedContactChanged(CustomerContact? value)
    {
        if (value != null)
        {
            // Mobile is preferred over Phone; a null contact leaves the previous approver values
            // in place.
            ApprovedByName = $"{value.FirstName} {value.LastName}";
            ApprovedByTitle = value.Title;
            ApprovedByPhone = value.Mobile ?? value.Phone;
            ApprovedByEmail = value.Email;
        }
    }

    partial void OnSelectedDetailChanged(SalesOrderDetail? value)
    {
        // A null detail maps to product Id 0, which clears ProductInfo, as does having no customer
        // selected.
        var newProductId = value?.ProductId ?? 0;

        // Cargar info del producto y stats cuando se selecciona un item.
        if (newProductId > 0 && SelectedCustomer != null)
        {
            _ = LoadProductInfoAsync(newProductId, SelectedCustomer.Id);
        }
        else
        {
            ProductInfo = null;
        }
    }

    partial void OnActiveDiscountShortcutChanged(DiscountShortcutGroup? value)
    {
        FilterProductsAsync(CancellationToken.None);
    }
    #endregion
}
