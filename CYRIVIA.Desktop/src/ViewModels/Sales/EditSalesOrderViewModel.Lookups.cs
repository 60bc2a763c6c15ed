/*
 * Loads the lookup lists for the sales order editor: the general reference lists, the lists that
 * depend on the chosen customer (branches, shipping addresses, contacts, assigned products), and
 * the guarded load of an existing order. Each method opens its own short-lived context from the
 * factory and replaces a whole ObservableCollection instead of changing it item by item.
 * Customer-dependent loaders take an optional cascade version and drop their results when
 * _customerCascade reports it stale, so a slow query for an earlier customer cannot overwrite
 * lists for the current one. LoadAssignedProductsAsync narrows Products, so it relies on
 * LoadLookupsAsync having filled that list first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Linq;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Models;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        private async Task LoadLookupsAsync()
        {
            // The queries below run one after another on this single context, because an EF Core
            // context does not allow overlapping queries.
            using var context = await _dbContextFactory.CreateDbContextAsync();

            // SADECE bagimsiz ana kayitlar: alt bayinin genis arama/kopya secicisine
            // "Alt Bayi" olarak sızmaması ve ust-alt ikiletmesi icin ParentCustomerId==null.
            var customers = await context.BusinessPartners.AsNoTracking()
                .Where(c => c.IsActive && !c.IsDeleted && (c.PartnerType == BusinessPartnerType.Customer || c.PartnerType == BusinessPartnerType.Both) && c.ParentCustomerId == null)
                .OrderBy(c => c.CompanyName)
                .ToListAsync();

            await CYRIVIA.Desktop.Helpers.PartnerSearchStamp.StampAsync(context, customers)!;

            Customers = new ObservableCollection<BusinessPartner>(customers);

            var currencies = await context.Currencies.AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);

            // Tax is included because these untracked products are not attached to a context, so
            // the navigation cannot be loaded later; only the "Mamul" and "Ticari" product types
            // are offered on a sales line.
            var products = await context.Products
                .Include(p => p.Tax)
                .AsNoTracking()
                .Where(p => p.IsActive && !p.IsDeleted && (p.ProductType == "Mamul" || p.ProductType == "Ticari"))
                .OrderBy(p => p.ProductCode)
                .ToListAsync();
            Products = new ObservableCollection<Product>(products);
            
            var units = await context.Units.AsNoTracking()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            var paymentTerms = await context.PaymentTerms.AsNoTracking()
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.TermName)
                .ToListAsync();
            PaymentTerms = new ObservableCollection<PaymentTerm>(paymentTerms);
        }

        // müşteri filtre kademesi — doğrudan atanmış ürünler (CustomerProductAssignment)
        // + atanmış listelerin kalemleri (ProductListItem). Sadece kısıtlı müşteride daraltma.
        private async Task LoadAssignedProductsAsync(int? cascadeVersion = null)
        {
            // With no customer selected, both Products and _assignedProductIds stay as they were.
            if (SelectedCustomer == null) return;
            using var context = await _dbContextFactory.CreateDbContextAsync();
            // The validity check is inclusive on both ends, so an assignment whose EffectiveDate
            // and ExpiryDate are both today still counts.
            var today = DateTime.Today;

            // The set removes duplicates, for example direct ids {5,7} and list ids {7,9} give
            // {5,7,9}.
            var assignedProductIds = new System.Collections.Generic.HashSet<int>();

            var directIds = await context.CustomerProductAssignments
                .Where(a => a.CustomerId == SelectedCustomer.Id && a.ProductId != null
                    && !a.IsDeleted && a.EffectiveDate <= today && a.ExpiryDate >= today)
                .Select(a => a.ProductId!.Value)
                .ToListAsync();
            assignedProductIds.UnionWith(directIds);

            // List assignments are expanded through the ProductList navigation into the product id
            // of each item.
            var listedIds = await context.CustomerProductAssignments
                .Where(a => a.CustomerId == SelectedCustomer.Id && a.ProductListId != null
                    && !a.IsDeleted && a.EffectiveDate <= today && a.ExpiryDate >= today)
                .SelectMany(a => a.ProductList.Items.Select(i => i.ProductId))
                .ToListAsync();
            assignedProductIds.UnionWith(listedIds);

            // Eskimiş müşteri yayılımıysa sonucu uygulama.
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;

            // atanmamış müşteri ürünü düzenlenen kayıtta kayboluyordu — düzenlenen
            // siparişteki tüm kalem ürünleri atanmış tutulur.
            var detailProductIds = EditingDetails
                .Where(d => d.ProductId > 0).Select(d => d.ProductId).ToHashSet();

            // Restrict toggle controls filtering
            if (SelectedCustomer.RestrictToAssignedProducts)
            {
                // A separate set is built so that _assignedProductIds keeps only the assignment
                // ids, without the edited order's line products.
                var allowedIds = new System.Collections.Generic.HashSet<int>(assignedProductIds);
                allowedIds.UnionWith(detailProductIds);
                // This filters whatever Products holds right now instead of querying again; for an
                // unrestricted customer Products is left unchanged.
                Products = new ObservableCollection<Product>(Products.Where(p => allowedIds.Contains(p.Id)));
            }

            // Stored whether or not the customer is restricted, and only when the cascade version
            // was not stale.
            _assignedProductIds = assignedProductIds;
        }

        /// <summary>
        /// Yaris kalkani: _isOrderLoading BURADA sahiplenilir.
        /// </summary>
        private async Task LoadOrderAsync(int orderId)
        {
            // The flag is set before the per-line caches are cleared and is reset in finally, so
            // it goes back to false even when loading throws.
            _isOrderLoading = true;
            // Price tokens, resolved prices and package snapshots are keyed to the previous
            // order's lines, so they are emptied before the new lines arrive.
            _lineRepriceTokens.Clear();
            _lastResolvedPrice.Clear();
            _rowPackageSnapshot.Clear();
            try
            {
                await LoadOrderCoreAsync(orderId);
            }
            finally
            {
                _isOrderLoading = false;
            }
        }

        private async Task LoadCustomerBranchesAsync(int customerId, int? cascadeVersion = null)
        {
            using var context = await _dbContextFactory.CreateDbContextAsync();
            // Branches are active, undeleted partners whose ParentCustomerId points at this
            // customer; no partner type filter is applied here.
            var branches = await context.BusinessPartners.AsNoTracking()
                .Where(b => b.ParentCustomerId == customerId && b.IsActive && !b.IsDeleted)
                .OrderBy(b => b.CompanyName).ToListAsync();

            // Unlike the customer list, the branches are stamped together with the parent's
            // company name.
            await CYRIVIA.Desktop.Helpers.PartnerSearchStamp.StampAsync(
                context, branches, SelectedCustomer?.CompanyName);

            // yaris kalkani
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;

            CustomerBranches = new ObservableCollection<BusinessPartner>(branches);
        }

        // Selection PRESERVATION: now delegates preserving current SelectedShippingAddress
        private Task LoadCustomerAddressesAsync(int customerId, int? cascadeVersion = null)
        {
            // The current branch and shipping address ids are passed on so that the address loader
            // can keep the existing selection.
            return LoadShippingAddressesAsync(
                customerId, SelectedBranch?.Id, SelectedShippingAddress?.Id, cascadeVersion);
        }

        private async Task LoadCustomerContactsAsync(int customerId, int? cascadeVersion = null)
        {
            using var context = await _dbContextFactory.CreateDbContextAsync();
            // Decision makers come first, then primary contacts; no further order is set among the
            // rest.
            var contacts = await context.CustomerContacts.AsNoTracking()
                .Where(c => c.CustomerId == customerId && c.IsActive && !c.IsDeleted)
                .OrderByDescending(c => c.IsDecisionMaker)
                .ThenByDescending(c => c.IsPrimary)
                .ToListAsync();

            // yaris kalkani
            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value)) return;
            
            CustomerContacts = new ObservableCollection<CustomerContact>(contacts);
        }
    }
}
