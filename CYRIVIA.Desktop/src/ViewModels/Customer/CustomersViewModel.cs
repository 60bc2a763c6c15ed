/*
 * Holds the bindable state of the customer list page: city filter and sort settings, summary
 * counters by status, payment type and customer type, Excel import progress, and detail-panel data
 * such as contacts, addresses, tax number query results, account options, bulk query progress and
 * analysis paging. CommunityToolkit.Mvvm turns each marked field into a public property that
 * raises change notifications, so views bind to those generated properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Common;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomersViewModel : PageViewModel
    {
        /// <summary>
        /// Code should assign the generated property (FilterCityName), not the field, because
        /// writing the field directly raises no change notification and bound views stay stale.
        /// </summary>
        [ObservableProperty]
        private string? filterCityName;

        [ObservableProperty]
        private ObservableCollection<string> cityList = [];

        /// <summary>
        /// Defaults give an ascending sort on "Name" until the user changes it.
        /// </summary>
        [ObservableProperty]
        private string selectedSortField = "Name";

        [ObservableProperty]
        private bool sortDescending = false;

        /// <summary>
        /// Every counter starts at zero, so the page shows zeros until values are assigned.
        /// </summary>
        [ObservableProperty]
        private int totalCustomers = 0;

        [ObservableProperty]
        private int activeCustomers = 0;

        [ObservableProperty]
        private int passiveCustomers = 0;

        [ObservableProperty]
        private decimal totalCreditLimit = 0;

        [ObservableProperty]
        private int eInvoiceUsers = 0;

        // Ödeme Tipi Bazlı Sayılar
        [ObservableProperty]
        private int noPaymentTermCount = 0;

        [ObservableProperty]
        private int pesinCount = 0;

        [ObservableProperty]
        private int vadeliCount = 0;

        // Cari Tipi Bazlı Sayılar
        [ObservableProperty]
        private int perakendeCount = 0;

        [ObservableProperty]
        private int toptanCount = 0;

        [ObservableProperty]
        private int distributorCount = 0;

        // Excel import properties
        [ObservableProperty]
        private bool isImporting = false;

        [ObservableProperty]
        private string importMessage = string.Empty;

        #region Detail Panel Properties

        /// <summary>
        /// Full qualification is needed because this class lives in a namespace ending in Customer,
        /// where the bare name Customer would bind to that namespace instead of the entity
        /// namespace.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CYRIVIA.Domain.Entities.Customer.CustomerContact> contacts = [];

        [ObservableProperty]
        private ObservableCollection<Address> addresses = [];

        [ObservableProperty]
        private bool isQueryingTaxNumber = false;

        [ObservableProperty]
        private TaxpayerInfo? lastTaxpayerInfo;

        [ObservableProperty]
        private string taxQueryMessage = string.Empty;

        [ObservableProperty]
        private ObservableCollection<CYRIVIA.Domain.Entities.MDM.City> cities = [];

        [ObservableProperty]
        private CYRIVIA.Domain.Entities.MDM.City? selectedCity;

        [ObservableProperty]
        private string newAddressLine = string.Empty;

        [ObservableProperty]
        private bool isGeneratingCode = false;

        [ObservableProperty]
        private ObservableCollection<AccountItem> availableAccounts = [];

        [ObservableProperty]
        private bool isCreatingAccount = false;

        [ObservableProperty]
        private bool isBulkAnalysisModalOpen = false;

        [ObservableProperty]
        private bool isBulkQuerying = false;

        /// <summary>
        /// Total and processed start at zero together, so the bulk query shows no progress until
        /// values are set.
        /// </summary>
        [ObservableProperty]
        private int bulkQueryTotal = 0;

        [ObservableProperty]
        private int bulkQueryProcessed = 0;

        [ObservableProperty]
        private string bulkQueryStatus = string.Empty;

        // Analiz Modalı Sayfalama (Pagination)
        [ObservableProperty]
        private ObservableCollection<CustomerAnalysisItem> analysisPageItems = [];

        /// <summary>
        /// Starts at 0, the first value the analysis paging shows.
        /// </summary>
        [ObservableProperty]
        private int analysisPageIndex = 0;
        #endregion
    }
}
