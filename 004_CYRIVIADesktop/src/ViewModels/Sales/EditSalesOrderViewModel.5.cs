#nullable enable
using System;
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Abstractions.Repositories;
using CYRIVIA.Application.Abstractions.Services;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Services.Masters;
using CYRIVIA.Application.Services.Products;
using CYRIVIA.Application.Services.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.InventoryManagement;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums.MDM;
using CYRIVIA.Domain.Enums.SalesOperations;
using CYRIVIA.Infrastructure.Services.Reporting;
using CYRIVIA.Shared.Entities;
using CYRIVIA.Shared.Enums.InventoryManagement;
using CYRIVIA.Shared.Enums.SalesOperations;
using CYRIVIA.Shared.Finance;

#nullable disable
using DomainCustomer = CYRIVIA.Domain.Entities.Customer;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
    {
        /// <summary>
        /// The toolkit generates a public MaxDiscountTier property from this field, and views bind
        /// to that generated name. Renaming the field renames the property and silently breaks
        /// those bindings. The same applies to every field below.
        /// </summary>
        [ObservableProperty]
        private int _maxDiscountTier;

        /// <summary>
        /// Nullable checking is disabled for this file section. Reference fields like this one
        /// start as null with no compiler warning, so readers must allow for null.
        /// </summary>
        [ObservableProperty]
        private string _cikisListesiKilitMesaji;

        // Identity / Time
        [ObservableProperty]
        private DateTime _orderDate;

        [ObservableProperty]
        private string _salesChannel;

        // Party
        [ObservableProperty]
        private BusinessPartner _selectedCustomer;

        [ObservableProperty]
        private BusinessPartner _selectedBranch;

        // Delivery / Logistics
        [ObservableProperty]
        private Address _selectedShippingAddress;

        [ObservableProperty]
        private string _salespersonCode;

        [ObservableProperty]
        private string _salespersonName;

        /// <summary>
        /// A DateTime that is never assigned holds DateTime.MinValue, not an empty value.
        /// </summary>
        [ObservableProperty]
        private DateTime _requestedDeliveryDate;

        /// <summary>
        /// This is nullable, unlike RequestedDeliveryDate, so "no date" is stored as null rather
        /// than as a default DateTime.
        /// </summary>
        [ObservableProperty]
        private DateTime? _confirmedDeliveryDate;

        // Financial Terms
        [ObservableProperty]
        private PaymentTerm _selectedPaymentTerm;

        [ObservableProperty]
        private Currency _selectedCurrency;

        /// <summary>
        /// This is 0 until it is assigned. Any calculation that uses it as a divisor sees zero at
        /// that point.
        /// </summary>
        [ObservableProperty]
        private decimal _exchangeRate;

        // References
        [ObservableProperty]
        private string _customerPOReference;

        [ObservableProperty]
        private int? _costCenterId;

        [ObservableProperty]
        private string _notes;

        // Contacts
        [ObservableProperty]
        private ObservableCollection<DomainCustomer.CustomerContact> _customerContacts;

        [ObservableProperty]
        private DomainCustomer.CustomerContact _selectedContact;

        // Approved By
        [ObservableProperty]
        private string _approvedByName;

        [ObservableProperty]
        private string _approvedByTitle;

        [ObservableProperty]
        private string _approvedByPhone;

        [ObservableProperty]
        private string _approvedByEmail;

        // Lines
        [ObservableProperty]
        private ObservableCollection<SalesOrderDetail> _editingDetails;

        [ObservableProperty]
        private SalesOrderDetail _selectedDetail;

        // Stats
        [ObservableProperty]
        private OrderPartyStats _customerStats;

        [ObservableProperty]
        private OrderPartyStats _branchStats;

        [ObservableProperty]
        private ProductSalesInfo _productInfo;

        [ObservableProperty]
        private bool _isCustomerCascadeRunning;

        // Related transactions
        [ObservableProperty]
        private ObservableCollection<DeliveryNote> _relatedDeliveryNotes;

        [ObservableProperty]
        private ObservableCollection<SalesInvoice> _relatedInvoices;

        [ObservableProperty]
        private ObservableCollection<SalesReturn> _relatedReturns;

        [ObservableProperty]
        private ObservableCollection<CurrentAccountTransaction> _relatedTransactions;
    }
}
