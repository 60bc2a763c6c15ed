/*
 * Holds the sales invoice form's bindable state: lookup lists for the pickers, plus header values
 * such as date, type code, scenario, exchange rate and export details. The CommunityToolkit
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
    {
        [ObservableProperty]
        private ObservableCollection<Unit> _units = new();

        [ObservableProperty]
        private ObservableCollection<Tax> _taxes = new();

        [ObservableProperty]
        private ObservableCollection<WarehouseStockItem> _warehouseItems = new();

        /// <summary>
        /// DateTime.Today carries no time part, so a new invoice defaults to midnight of the
        /// current day.
        /// </summary>
        [ObservableProperty]
        private DateTime _invoiceDate = DateTime.Today;

        /// <summary>
        /// Changing the type code also raises PropertyChanged for IsTevkifatInvoice, so bindings to
        /// that derived flag refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTevkifatInvoice))]
        private string _invoiceTypeCode = "SATIS";

        [ObservableProperty]
        private EInvoiceScenario _selectedScenario;

        [ObservableProperty]
        private ObservableCollection<Address> _billingAddresses = new();

        [ObservableProperty]
        private ObservableCollection<Currency> _currencies = new();
        /// <summary>
        /// Starts at zero until a rate is assigned.
        /// </summary>
        [ObservableProperty]
        private decimal _exchangeRate;

        // Export Fields
        [ObservableProperty] private bool _isExportPanelExpanded = false;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        [ObservableProperty] private string _exportOrigin = string.Empty;
        [ObservableProperty] private ObservableCollection<BankAccount> _companyBankAccounts = new();

        [ObservableProperty]
        private ObservableCollection<PaymentTerm> _paymentTerms = new();

        // For Refund Invoice (IADE)
    }
}
