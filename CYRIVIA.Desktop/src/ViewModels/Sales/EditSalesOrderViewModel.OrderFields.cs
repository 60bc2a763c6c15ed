/*
 * Holds the bindable state of the sales-order edit page: header values, customer contacts, order
 * lines, and the delivery notes, invoices, returns and account transactions linked to the order.
 * Each field carries [ObservableProperty], so the CommunityToolkit generator emits a public
 * property that raises change notification when assigned.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;

#nullable disable
using DomainCustomer = CYRIVIA.Domain.Entities.Customer;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
    {
        [ObservableProperty]
        private int _maxDiscountTier;

        // Identity / Time
        [ObservableProperty]
        private DateTime _orderDate;

        /// <summary>
        /// Declared under #nullable disable, so this string carries no nullability annotation and
        /// starts as null without compiler warnings.
        /// </summary>
        [ObservableProperty]
        private string _salesChannel;

        [ObservableProperty]
        private DateTime _requestedDeliveryDate;

        [ObservableProperty]
        private decimal _exchangeRate;

        // Contacts
        [ObservableProperty]
        private ObservableCollection<DomainCustomer.CustomerContact> _customerContacts = [];

        // Lines
        [ObservableProperty]
        private ObservableCollection<SalesOrderDetail> _editingDetails = [];

        // Related transactions
        [ObservableProperty]
        private ObservableCollection<DeliveryNote> _relatedDeliveryNotes = [];

        /// <summary>
        /// The collections start as empty lists through [], so bindings see no items before data
        /// arrives. Assigning a new collection raises notification through the generated setter,
        /// while item changes rely on ObservableCollection's own events.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SalesInvoice> _relatedInvoices = [];

        [ObservableProperty]
        private ObservableCollection<SalesReturn> _relatedReturns = [];

        [ObservableProperty]
        private ObservableCollection<CurrentAccountTransaction> _relatedTransactions = [];
    }
}
