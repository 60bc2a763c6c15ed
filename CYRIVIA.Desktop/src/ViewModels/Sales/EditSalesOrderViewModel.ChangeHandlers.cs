/*
 * Holds the lookup collections for the sales order edit screen and the change hooks that the MVVM
 * toolkit calls when generated properties change. Most hooks re-raise PropertyChanged for flags
 * that depend on the changed value, so bindings re-read them, and several also call
 * SevkHedefiBayraklariniTazele. Customer, branch and line selections start async loads without
 * awaiting them. The _isOrderLoading flag holds back the user-driven cascades while an order is
 * being filled in.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Satış siparişi düzenleme ekranı view model'i.
/// Sipariş detayları, kalemler, para birimi ve ödeme koşulu yönetim fonksiyonları barındırır.
/// </summary>
public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    #region Observable Properties

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property with change
    /// notification; all start as empty collections rather than null.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<EInvoice> _relatedEInvoices = [];

    [ObservableProperty]
    private ObservableCollection<EDeliveryNote> _relatedEDeliveryNotes = [];

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = [];

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customerBranches = [];

    [ObservableProperty]
    private ObservableCollection<Currency> _currencies = [];

    [ObservableProperty]
    private ObservableCollection<Product> _products = [];

    [ObservableProperty]
    private ObservableCollection<Unit> _units = [];

    [ObservableProperty]
    private ObservableCollection<Address> _shippingAddresses = [];

    [ObservableProperty]
    private ObservableCollection<PaymentTerm> _paymentTerms = [];

    #endregion

    /// <summary>
    /// The flags below are not raised on their own when OrderStatus changes, so they are announced
    /// here; a new status-dependent flag must be added to this list or the UI keeps its old value.
    /// </summary>
    partial void OnOrderStatusChanged(OrderStatus value)
    {
        OnPropertyChanged(nameof(IsDraft));
        OnPropertyChanged(nameof(IsConfirmed));
        OnPropertyChanged(nameof(IsInProgress));
        OnPropertyChanged(nameof(IsShipped));
        OnPropertyChanged(nameof(IsDelivered));
        OnPropertyChanged(nameof(IsCancelled));
        OnPropertyChanged(nameof(CanEditCustomer));
        OnPropertyChanged(nameof(CanEditLines));
        OnPropertyChanged(nameof(CanEditDiscount));
        OnPropertyChanged(nameof(CanAddRemoveLines));
        OnPropertyChanged(nameof(CanSave));
        SevkHedefiBayraklariniTazele();
    }

    partial void OnSuccessMessageChanged(string value) => OnPropertyChanged(nameof(HasSuccess));

    /// <summary>
    /// Delivery notes and invoices (next hook) raise the same set of flags; keep the two lists
    /// matching when adding one.
    /// </summary>
    partial void OnHasDeliveryNotesChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReadOnlyDueToDocuments));
        OnPropertyChanged(nameof(CanEditCustomer));
        OnPropertyChanged(nameof(CanEditLines));
        OnPropertyChanged(nameof(CanEditDiscount));
        OnPropertyChanged(nameof(CanAddRemoveLines));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(ShowRelatedSection));
        SevkHedefiBayraklariniTazele();
    }

    partial void OnHasInvoicesChanged(bool value)
    {
        OnPropertyChanged(nameof(IsReadOnlyDueToDocuments));
        OnPropertyChanged(nameof(CanEditCustomer));
        OnPropertyChanged(nameof(CanEditLines));
        OnPropertyChanged(nameof(CanEditDiscount));
        OnPropertyChanged(nameof(CanAddRemoveLines));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(ShowRelatedSection));
        SevkHedefiBayraklariniTazele();
    }

    /// <summary>
    /// Column visibility depends on MaxDiscountTier, so all four discount columns are re-checked on
    /// every tier change.
    /// </summary>
    partial void OnMaxDiscountTierChanged(int value)
    {
        OnPropertyChanged(nameof(IsDiscount2ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount3ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount4ColumnVisible));
        OnPropertyChanged(nameof(IsDiscount5ColumnVisible));
    }

    partial void OnCikisListesiKilitMesajiChanged(string value)
    {
        OnPropertyChanged(nameof(CikisListesiKilidiVar));
        SevkHedefiBayraklariniTazele();
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        // Statistics load fires and is not awaited; clearing a customer wipes customer, branch and
        // product stats at once.
        if (value is not null)
        {
            _ = LoadPartyStatsAsync(value.Id);
        }
        else
        {
            CustomerStats = null;
            BranchStats = null;
            ProductInfo = null;
        }

        // Yükleme sırasında cascade çalışmamalı, sadece kullanıcı değiştirince
        if (!_isOrderLoading && value is not null)
        {
            // The payment term is reset before the cascade runs, and only on a user change, so a
            // loaded order keeps its stored term.
            SelectedPaymentTerm = null;
            _ = ApplyCustomerChangeCascadeAsync(value);
        }
    }

    partial void OnSelectedBranchChanged(BusinessPartner? value)
    {
        if (value is not null)
        {
            if (!_isOrderLoading)
            {
                // A missing customer is passed as id 0; the current shipping address id is passed
                // along with the branch id.
                _ = LoadShippingAddressesAsync(SelectedCustomer?.Id ?? 0, value.Id, SelectedShippingAddress?.Id);
            }

            if (SelectedCustomer is not null)
            {
                // Branch stats need a customer, so no stats load happens if the branch is set
                // before the customer.
                _ = LoadPartyStatsAsync(SelectedCustomer.Id, value.Id);
            }
        }
        else
        {
            // Yükleme sırasında cascade çalışmamalı, sadece kullanıcı değiştirince
            if (!IsCustomerCascadeRunning && !_isOrderLoading)
            {
                // Clearing the branch reloads addresses with a null branch, but not while the
                // customer cascade or an order load is in progress.
                _ = LoadShippingAddressesAsync(SelectedCustomer?.Id ?? 0, null, SelectedShippingAddress?.Id);
            }

            BranchStats = null;
        }
    }

    partial void OnSelectedContactChanged(CustomerContact? value)
    {
        if (value is not null)
        {
            // Mobile is preferred over Phone; a null contact leaves the previous approver fields
            // unchanged.
            ApprovedByName = $"{value.FirstName} {value.LastName}";
            ApprovedByTitle = value.Title;
            ApprovedByPhone = value.Mobile ?? value.Phone;
            ApprovedByEmail = value.Email;
        }
    }

    partial void OnSelectedDetailChanged(SalesOrderDetail? value)
    {
        // A missing line or product gives 0, which fails the check below and clears ProductInfo.
        var productId = value?.ProductId ?? 0;
        if (productId > 0 && SelectedCustomer is not null)
        {
            _ = LoadProductInfoAsync(productId, SelectedCustomer.Id);
        }
        else
        {
            ProductInfo = null;
        }
    }

    partial void OnIsCustomerCascadeRunningChanged(bool value)
    {
        // CanSave depends on whether the customer cascade is running.
        OnPropertyChanged(nameof(CanSave));
        SevkHedefiBayraklariniTazele();
    }

    partial void OnHasReturnsChanged(bool value)
    {
        // Returns affect only whether the related documents section is shown, not the edit flags.
        OnPropertyChanged(nameof(ShowRelatedSection));
    }
}
