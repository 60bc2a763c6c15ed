/*
 * Loads the addresses stored for a branch business partner and fills the shipping-address list and
 * its selection from them. It falls back to the customer's addresses when the branch has none or
 * the load throws. Results for a branch that is no longer selected are dropped, and validation
 * then reruns.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    private async Task LoadBranchShippingAddressesAsync(int branchId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // ✅ Şubeye ait adresleri yükle
            var addresses = await context.Set<Address>()
                .Include(a => a.City)
                .Include(a => a.District)
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == branchId)
                .AsNoTracking()
                .ToListAsync();

            // Bu arada başka bir şube seçildiyse sonucu yok say
            if (SelectedBranch?.Id != branchId)
                return;

            if (addresses.Any())
            {
                // Sevk adresi olarak işaretlenmiş adresler öncelikli
                var shippingAddresses = addresses.Where(a => a.IsShippingAddress).ToList();
                // With no address flagged for shipping, every branch address is offered instead.
                if (!shippingAddresses.Any())
                    shippingAddresses = addresses;

                ShippingAddresses = new ObservableCollection<Address>(shippingAddresses);
                // The address flagged as default wins; otherwise the first one in the list is
                // selected.
                SelectedShippingAddress = shippingAddresses.FirstOrDefault(a => a.IsDefault)
                    ?? shippingAddresses.FirstOrDefault();
            }
            else
            {
                UpdateShippingAddressesFromCustomer();
            }
        }
        catch (Exception)
        {
            // This repeats the stale check above, so a failed load for an earlier branch leaves
            // the current list untouched.
            if (SelectedBranch?.Id != branchId)
                return;

            // Hata durumunda müşterinin adreslerine dön
            UpdateShippingAddressesFromCustomer();
        }

        // Stale results return before this point and skip validation.
        ValidateCurrentStep();
    }
}
