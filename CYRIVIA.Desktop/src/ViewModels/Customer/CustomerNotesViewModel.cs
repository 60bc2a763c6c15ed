/*
 * Builds the page from the DbContext factory, the shared navigation context and the service
 * provider. At construction it reads any customer filter and source page that another page left in
 * the navigation context. NavigateBack later uses that source page to return and clears the
 * context.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Views.Customer;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Services;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using System.Linq;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Customer
{
    public partial class CustomerNotesViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly INavigationContext _navigationContext;
        private readonly IServiceProvider _serviceProvider;

        public CustomerNotesViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            INavigationContext navigationContext,
            IServiceProvider serviceProvider)
            : base("Musteri Notlari", "Musteri notlari ve iletisim kayitlari", "NotePlusOutline")
        {
            _contextFactory = contextFactory;
            _navigationContext = navigationContext;
            _serviceProvider = serviceProvider;

            // Check if there's a navigation filter from the service
            if (_navigationContext.CustomerId.HasValue)
            {
                // These values are read once here; any later change to the context does not update
                // this page.
                _navigationCustomerId = _navigationContext.CustomerId;
                FilterCustomerName = _navigationContext.CustomerName;
                HasNavigationFilter = true;
            }

            // The source is captured now because NavigateToPage later overwrites the context's
            // SourcePageType and Clear wipes it.
            _sourcePageType = _navigationContext.SourcePageType;
        }

        [RelayCommand]
        private void NavigateBack()
        {
            // Falls back to the customer list page when no source page was recorded.
            var sourceType = _sourcePageType ?? typeof(CustomersViewModel);
            // The shared context is cleared before navigating, so this page's customer filter and
            // source data are not carried to the next page.
            _navigationContext.Clear(); // Navigation işlemi tamamlandı
            var mainVm = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
            mainVm?.NavigateTo(sourceType, null, false);
        }

    }
}
