/*
 * Loads the shipping addresses for a customer and selects one of them. The branch's addresses are
 * queried first, and the customer's are used if the branch has none. The result is discarded if
 * the customer cascade has moved on, or if the selected branch changed (unless the order is
 * loading). Addresses flagged for shipping are preferred. The selection is the kept Id, then the
 * default address, then the first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        /// <summary>
        /// Sevkiyat adreslerini şubeye, şubede adres yoksa cari hesaba göre yükler
        /// ve öntanımlı adresi seçer.
        /// </summary>
        /// <param name="branchId">Şube tercihi; null ise cari hesaba düşülür.</param>
        /// <param name="korunacakAdresId">Satırdan yüklenirken veritabanında kayıtlı, önceden seçili adres Id'si.</param>
        private async Task LoadShippingAddressesAsync(
            int customerId,
            int? branchId,
            int? korunacakAdresId = null,
            int? cascadeVersion = null)
        {
            try
            {
                // One context is created per call and disposed on return, and the local function
                // below shares it between both lookups.
                await using var context = await _dbContextFactory.CreateDbContextAsync();

                Task<List<Address>> AdresleriGetirAsync(int cariId) => LoadShippingAddressesAsync(context, cariId);

                var adreslerKaynak = new List<Address>();
                // A branch Id equal to the customer Id is skipped here, so the customer lookup
                // below fetches that Id only once.
                if (branchId.HasValue && branchId.Value > 0 && branchId.Value != customerId)
                {
                    adreslerKaynak = await AdresleriGetirAsync(branchId.Value);
                }

                if (adreslerKaynak.Count == 0 && customerId > 0)
                {
                    adreslerKaynak = await AdresleriGetirAsync(customerId);
                }

                // A newer cascade version means a later customer change has started, and returning
                // keeps this stale list from overwriting it.
                if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value))
                {
                    return;
                }

                // Example: addresses were requested for branch 5, but SelectedBranch is now 7, so
                // the result is dropped.
                if (!_isOrderLoading &&
                    SelectedBranch?.Id != branchId)
                {
                    return;
                }

                var adresler = adreslerKaynak.Where(a => a.IsShippingAddress).ToList();
                // If none of the addresses is flagged for shipping, all of them are shown.
                if (adresler.Count == 0)
                {
                    adresler = adreslerKaynak;
                }
                ShippingAddresses = new ObservableCollection<Address>(adresler);

                // Öncelik: korunacak adres > varsayılan > ilk.
                var korunacak = korunacakAdresId is > 0
                    ? adresler.FirstOrDefault(a => a.Id == korunacakAdresId.Value)
                    : null;
                SelectedShippingAddress = korunacak
                    ?? adresler.FirstOrDefault(a => a.IsDefault)
                    ?? adresler.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors from the queries are reported through SetError instead of propagating to
                // the caller.
                SetError($"Sevkiyat adresleri yüklenirken hata: {ex.Message}");
            }
        }
    }
}
