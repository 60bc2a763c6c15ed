/*
 * Holds the bindable state behind the e-invoice inbox's pickers and modal dialogs: branch choice,
 * supplier search and suggestions, a quick-add partner form, a create-product-from-template form
 * and a unit conversion wizard. Each field carries [ObservableProperty], so the CommunityToolkit
 * generator emits a public property named without the leading underscore that raises change
 * notifications. Views bind to those generated properties, and any code that sets a field directly
 * bypasses the notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    public partial class InboxEInvoicesViewModel
    {
        /// <summary>
        /// Generated as ShowBranchPicker; false by default, so no branch picker is shown until it
        /// is set.
        /// </summary>
        [ObservableProperty]
        private bool _showBranchPicker;

        /// <summary>
        /// Status text shown while importing incoming e-invoices.
        /// </summary>
        [ObservableProperty]
        private string _importDocumentNotes = string.Empty;

        /// <summary>
        /// Currently selected branch candidate (or null when none yet
        /// decided).
        /// </summary>
        [ObservableProperty]
        private BranchCandidate? _selectedBranchCandidate;

        /// <summary>
        /// Free-text supplier search box.
        /// </summary>
        [ObservableProperty] private string _importSupplierSearchText = string.Empty;

        /// <summary>
        /// Matched supplier results.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SupplierSearchItem>
            _importSupplierResults = new();

        /// <summary>
        /// Supplier suggestions.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SupplierSearchItem>
            _importSupplierSuggestions = new();

        /// <summary>
        /// A separate flag, not computed from the suggestions collection, so it changes only when
        /// assigned.
        /// </summary>
        [ObservableProperty] private bool _hasSupplierSuggestions;

        // ===== Quick-Add Partner modal state =====
        /// <summary>Modal visibility.</summary>
        [ObservableProperty] private bool _isAddPartnerOpen;

        // Form fields
        [ObservableProperty] private string _newPartnerCompanyName = string.Empty;
        /// <summary>
        /// Kept as a string, so leading zeros and partial input survive until the form is
        /// submitted.
        /// </summary>
        [ObservableProperty] private string _newPartnerVknTckn = string.Empty;
        [ObservableProperty] private string _newPartnerTaxOffice = string.Empty;
        /// <summary>
        /// Defaults to true, so a new partner starts flagged as a customer unless the form changes
        /// it.
        /// </summary>
        [ObservableProperty] private bool   _newPartnerIsCustomer = true;
        [ObservableProperty] private string _newPartnerEmail = string.Empty;
        [ObservableProperty] private string _newPartnerPhone = string.Empty;

        // Status
        [ObservableProperty] private string _addPartnerStatus = string.Empty;
        /// <summary>
        /// Holds a hex RGB colour string so the status text colour can be bound alongside the
        /// message.
        /// </summary>
        [ObservableProperty] private string _addPartnerStatusColor = "#64748B";
        /// <summary>
        /// Generated as AddPartnerIsBusy; starts false.
        /// </summary>
        [ObservableProperty] private bool   _addPartnerIsBusy;

        /// <summary>
        /// Opens or closes the supplier results dropdown independently of whether results exist.
        /// </summary>
        [ObservableProperty]
        private bool _isImportSupplierResultsOpen;

        // ===== Create-From-Template modal =====
        [ObservableProperty] private string _productSearchText = string.Empty;
        /// <summary>
        /// Created empty rather than null, so bindings see an empty list before any search runs.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ProductSearchItem>
            _productSearchResults = new();
        /// <summary>
        /// Null means no product is chosen from the results.
        /// </summary>
        [ObservableProperty] private ProductSearchItem? _selectedProductSearchResult;

        [ObservableProperty] private bool _isCreateFromTemplateOpen;
        [ObservableProperty] private string _createFromTemplateName = string.Empty;
        [ObservableProperty] private string _createFromTemplateCode = string.Empty;
        /// <summary>
        /// Both copy options start enabled.
        /// </summary>
        [ObservableProperty] private bool _createFromTemplateCopyPackaging = true;
        [ObservableProperty] private bool _createFromTemplateCopyConversions = true;
        [ObservableProperty] private bool _createFromTemplateBusy;
        [ObservableProperty] private string _createFromTemplateError = string.Empty;
        [ObservableProperty]
        private ObservableCollection<CYRIVIA.Domain.Entities.MDM.Unit>
            _createFromTemplateUnits = new();
        /// <summary>
        /// Null until a unit is chosen from CreateFromTemplateUnits.
        /// </summary>
        [ObservableProperty] private CYRIVIA.Domain.Entities.MDM.Unit? _createFromTemplateSelectedUnit;
        [ObservableProperty] private bool _createFromTemplateUnitDiffers;

        // ===== Unit Conversion Wizard =====
        [ObservableProperty] private bool _isUnitConversionModalOpen;
        [ObservableProperty]
        private ObservableCollection<UnitConversionItemVM>
            _unitConversionItems = new();
        /// <summary>
        /// Empty string means no error.
        /// </summary>
        [ObservableProperty] private string _unitConversionError = string.Empty;
    }
}
