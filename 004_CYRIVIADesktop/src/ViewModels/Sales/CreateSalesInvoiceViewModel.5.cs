using System.Collections; using System.Collections.ObjectModel; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using Microsoft.EntityFrameworkCore; using Microsoft.Extensions.Configuration; using Microsoft.Extensions.DependencyInjection; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using CYRIVIA.Application.Common.Interfaces; using CYRIVIA.Desktop.Common; using CYRIVIA.Desktop.Services.Interfaces; using CYRIVIA.Desktop.ViewModels.Common; using CYRIVIA.Desktop.ViewModels.Finance; using CYRIVIA.Domain.Entities.HumanResources; using CYRIVIA.Domain.Entities.Common; using CYRIVIA.Domain.Entities.Finance; using CYRIVIA.Domain.Entities.Inventory; using CYRIVIA.Domain.Entities.MDM; using CYRIVIA.Domain.Entities.Sales;
namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
    {
        /// <summary>
        /// The [ObservableProperty] fields generate public properties, such as Units from _units,
        /// that raise change notifications; bindings use the generated names.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Unit> _units;

        [ObservableProperty]
        private ObservableCollection<Tax> _taxes;

        [ObservableProperty]
        private ObservableCollection<WarehouseStockItem> _warehouseItems;

        [ObservableProperty]
        private WarehouseStockItem? _selectedWarehouseItem;

        [ObservableProperty]
        private DateTime _invoiceDate;

        /// <summary>
        /// Changing this code also raises a change notification for IsTevkifatInvoice, so anything
        /// bound to that flag refreshes when the type is switched.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTevkifatInvoice))]
        private string _invoiceTypeCode;

        [ObservableProperty]
        private string? _withholdingTaxCode;

        [ObservableProperty]
        private decimal? _withholdingTaxRate;

        [ObservableProperty]
        private EInvoiceScenario _selectedScenario;

        [ObservableProperty]
        private ObservableCollection<Address> _billingAddresses;
        [ObservableProperty]
        private Address? _selectedBillingAddress;

        [ObservableProperty]
        private ObservableCollection<Currency> _currencies;
        [ObservableProperty]
        private Currency? _selectedCurrency;
        /// <summary>
        /// The rate is a non-nullable decimal, so it reads 0 until something assigns it.
        /// </summary>
        [ObservableProperty]
        private decimal _exchangeRate;
        [ObservableProperty]
        private string? _exchangeRateInfo;

        // Export Fields
        [ObservableProperty] private bool _isExportPanelExpanded = false;
        [ObservableProperty] private string? _exportIncoterm;
        [ObservableProperty] private string? _exportTransportMode;
        /// <summary>
        /// Only this export text field is non-nullable, yet it has no initial value in the code
        /// shown.
        /// </summary>
        [ObservableProperty] private string _exportOrigin;
        [ObservableProperty] private string? _exportPaymentMethod;
        /// <summary>
        /// Kap and koli package counts stay nullable so an empty box is kept apart from an entered
        /// zero.
        /// </summary>
        [ObservableProperty] private int? _exportPackageKap;
        [ObservableProperty] private int? _exportPackageKoli;
        /// <summary>
        /// Gross weight, net weight and freight are nullable for the same reason: no value means
        /// the user entered nothing.
        /// </summary>
        [ObservableProperty] private decimal? _exportGrossWeight;
        [ObservableProperty] private decimal? _exportNetWeight;
        [ObservableProperty] private decimal? _exportFreightAmount;
        [ObservableProperty] private ObservableCollection<BankAccount> _companyBankAccounts;
        [ObservableProperty] private BankAccount? _selectedExportBankAccount;

        [ObservableProperty]
        private ObservableCollection<PaymentTerm> _paymentTerms;

        [ObservableProperty]
        private PaymentTerm? _selectedPaymentTerm;

        [ObservableProperty]
        private DateTime? _dispatchDate;

        [ObservableProperty]
        private string? _dispatchNumber;

        [ObservableProperty]
        private string? _notes;

        // For Refund Invoice (IADE)
        [ObservableProperty]
        private string? _originalInvoiceNumber;
    }
}
