/*
 * Reacts to generated property-change hooks and filters the customer picker. Changing the selected
 * customer resets paging and starts a load. Typing in the customer search narrows
 * FilteredCustomers. ClearFilters resets every filter, including the shared navigation context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Views.Customer;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel
    {
        #region Property Change Handlers
        /// <summary>
        /// The load is started without awaiting it, from page 1. It is skipped while IsLoading is
        /// true, so changing the selection during a load does not start a second one.
        /// </summary>
        partial void OnSelectedCustomerChanged(BusinessPartner? value)
        {
            if (!IsLoading)
            {
                CurrentPage = 1;
                _ = LoadDataCommand.ExecuteAsync(null);
            }
        }

        partial void OnCustomerSearchTextChanged(string value)
        {
            UpdateFilteredCustomers();
        }

        /// <summary>
        /// TotalPages is derived from FilteredCount, so its change notice has to be raised by hand
        /// here.
        /// </summary>
        partial void OnFilteredCountChanged(int value)
        {
            OnPropertyChanged(nameof(TotalPages));
        }
        #endregion

        #region Filtering and Search
        /// <summary>
        /// A customer is kept when the normalized search is empty, when it appears in CompanyName
        /// or PartnerCode, or when that customer is the current selection. Keeping the selection
        /// stops the picker from dropping it when it doesn't match the search.
        /// </summary>
        private void UpdateFilteredCustomers()
        {
            var currentSelection = SelectedCustomer;
            var search = TurkishSearch.Normalize(CustomerSearchText);
            var filtered = new List<BusinessPartner>();
            foreach (var customer in Customers)
            {
                if (string.IsNullOrWhiteSpace(search)
                    || TurkishSearch.NormalizedContains(customer.CompanyName, search)
                    || TurkishSearch.NormalizedContains(customer.PartnerCode, search)
                    || ReferenceEquals(customer, currentSelection))
                {
                    filtered.Add(customer);
                }
            }
            FilteredCustomers = new ObservableCollection<BusinessPartner>(filtered);

            if (currentSelection != null)
            {
                var match = FilteredCustomers.FirstOrDefault(c => c.Id == currentSelection.Id);
                if (match != null)
                {
                    // The backing field is written directly so that OnSelectedCustomerChanged does
                    // not run and start a reload. The change notice is then raised by hand.
                    _selectedCustomer = match;
                    OnPropertyChanged(nameof(SelectedCustomer));
                }
            }
        }

        [RelayCommand] private async Task SearchAsync() => await LoadDataAsync();

        /// <summary>
        /// Resets the search text, the selected customer, the navigation filter and the shared
        /// navigation context, then reloads from page 1.
        /// </summary>
        [RelayCommand]
        private async Task ClearFiltersAsync()
        {
            SearchText = string.Empty;
            CustomerSearchText = string.Empty;
            SelectedCustomer = null;
            FilterCustomerName = null;
            HasNavigationFilter = false;
            _navigationCustomerId = null;
            _navigationContext.Clear();
            CurrentPage = 1;
            await LoadDataAsync();
        }
        #endregion
    }
}
