/*
 * Holds per-area visibility flags for master data, HR and customer/CRM screens as private bool
 * fields that the CommunityToolkit MVVM source generator turns into public notifying properties on
 * the partial MainViewModel. No logic lives here: other code assigns the values and readers use
 * the generated properties. Each flag stays false, its default, until some code sets it.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels;

    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// The generator drops the underscore and capitalises the first letter, so
        /// _canViewProductBarcodes becomes CanViewProductBarcodes. Renaming a field renames its
        /// property and breaks anything that refers to the old name.
        /// </summary>
        [ObservableProperty]
        private bool _canViewProductBarcodes;

        [ObservableProperty]
        private bool _canViewGs1Prefixes;

        [ObservableProperty]
        private bool _canViewBarcodeAudit;

        [ObservableProperty]
        private bool _canViewProductCategories;

        [ObservableProperty]
        private bool _canViewBrands;

        [ObservableProperty]
        private bool _canViewPriceLists;

        [ObservableProperty]
        private bool _canViewUnits;

        [ObservableProperty]
        private bool _canViewBanks;

        [ObservableProperty]
        private bool _canViewCurrencies;

        [ObservableProperty]
        private bool _canViewGeography;

        [ObservableProperty]
        private bool _canViewTaxes;

        [ObservableProperty]
        private bool _canViewPaymentTerms;

        [ObservableProperty]
        private bool _canViewAccountingGroups;

        [ObservableProperty]
        private bool _canViewAllergens;

        /// <summary>
        /// The generated setter raises PropertyChanged only when the new value differs, so
        /// assigning true to a flag that is already true notifies nobody.
        /// </summary>
        [ObservableProperty]
        private bool _canViewEmployees;

        [ObservableProperty]
        private bool _canViewDepartments;

        [ObservableProperty]
        private bool _canViewAttendance;

        [ObservableProperty]
        private bool _canViewPayroll;

        [ObservableProperty]
        private bool _canViewLeaveManagement;

        [ObservableProperty]
        private bool _canViewShiftSchedule;

        [ObservableProperty]
        private bool _canViewPublicHolidays;

        [ObservableProperty]
        private bool _canViewPdksAttendance;

        [ObservableProperty]
        private bool _canViewPdksManagement;

        /// <summary>
        /// The customer flags are independent of one another, and nothing in this file links them.
        /// For example, setting CanViewCustomers does not set the branch, contact or credit flags.
        /// </summary>
        [ObservableProperty]
        private bool _canViewCustomers;

        [ObservableProperty]
        private bool _canViewCustomerBranches;

        [ObservableProperty]
        private bool _canViewCustomerContacts;

        [ObservableProperty]
        private bool _canViewCustomerCredit;

        [ObservableProperty]
        private bool _canViewCustomerNotes;

        [ObservableProperty]
        private bool _canViewCustomerAddresses;

        [ObservableProperty]
        private bool _canViewCustomerEInvoice;

        [ObservableProperty]
        private bool _canViewCustomerDiscounts;

        [ObservableProperty]
        private bool _canViewProductLists;

        [ObservableProperty]
        private bool _canViewCustomerBankAccounts;

        [ObservableProperty]
        private bool _canViewLeads;

        [ObservableProperty]
        private bool _canViewOpportunities;

        [ObservableProperty]
        private bool _canViewCampaigns;

        [ObservableProperty]
        private bool _canViewActivities;

        [ObservableProperty]
        private bool _canViewProjects;
    }
