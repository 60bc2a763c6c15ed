/*
 * Declares the state behind this page. Each [ObservableProperty] field produces a public property
 * with change notification and an On...Changed hook, and other parts of the class implement some
 * of those hooks. The private fields hold navigation data and the dirty-check snapshots.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        #region ObservableProperty Fields
        [ObservableProperty]
        private ObservableCollection<CustomerNote> _notes = new();
        [ObservableProperty]
        private ObservableCollection<CustomerCommunication> _communications = new();
        [ObservableProperty]
        private CustomerNote? _selectedNote;
        [ObservableProperty]
        private CustomerCommunication? _selectedCommunication;
        /// <summary>
        /// This is the form's working copy. It is replaced, never mutated in place, on New, Edit
        /// and Cancel, and it is not null.
        /// </summary>
        [ObservableProperty]
        private CustomerNote _editingNote = new();
        [ObservableProperty]
        private CustomerCommunication _editingCommunication = new();
        [ObservableProperty]
        private bool _isEditingNote;
        [ObservableProperty]
        private bool _isEditingCommunication;
        /// <summary>
        /// One flag is shared by both forms. Save reads it to choose between Add and Update.
        /// </summary>
        [ObservableProperty]
        private bool _isNewRecord;
        [ObservableProperty]
        private string _searchText = string.Empty;
        [ObservableProperty]
        private string? _successMessage;

        // Customer Selection
        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _customers = new();
        [ObservableProperty]
        private ObservableCollection<CustomerContact> _contacts = new();
        /// <summary>
        /// Setting this property triggers OnSelectedCustomerChanged, which resets paging and
        /// reloads. UpdateFilteredCustomers writes the field directly to avoid that.
        /// </summary>
        [ObservableProperty]
        private BusinessPartner? _selectedCustomer;
        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _filteredCustomers = new();
        [ObservableProperty]
        private string _customerSearchText = string.Empty;
        /// <summary>
        /// Taken from the navigation context in the constructor and set back to null by
        /// ClearFilters.
        /// </summary>
        private int? _navigationCustomerId;

        // Tab Management
        [ObservableProperty]
        private string _activeTab = "Notes";

        // Pagination
        [ObservableProperty]
        private int _currentPage = 1;
        /// <summary>
        /// The number of rows per page; TotalPages divides FilteredCount by this value.
        /// </summary>
        [ObservableProperty]
        private int _pageSize = 100;
        /// <summary>
        /// Changes here also raise a change notice for TotalPages.
        /// </summary>
        [ObservableProperty]
        private int _filteredCount;

        // Summary Statistics
        [ObservableProperty]
        private int _totalNotes;
        [ObservableProperty]
        private int _pendingReminders;
        [ObservableProperty]
        private int _totalCommunications;
        [ObservableProperty]
        private int _thisMonthCount;

        // Navigation Filter
        [ObservableProperty]
        private string? _filterCustomerName;
        [ObservableProperty]
        private bool _hasNavigationFilter;

        // Navigation
        private Type? _sourcePageType;
        /// <summary>
        /// Both snapshots start empty, so the dirty checks report nothing until a form has been
        /// opened.
        /// </summary>
        private Dictionary<string, object?> _noteSnapshot = new();
        private Dictionary<string, object?> _communicationSnapshot = new();
        #endregion
    }
}
