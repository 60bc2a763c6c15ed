/*
 * Loads the reference data the delivery-note form picks from, and fills the delivery lines from
 * one or several sales orders. LoadLookupsAsync runs every lookup query through a single database
 * context, replaces each bound collection, and then loads orders. The two order loaders share one
 * shape: select the order's customer, drop each order detail whose open-to-ship quantity is not
 * positive, then apply the customer branch, refresh warehouse stock and notify totals. All three
 * keep IsLoading raised for their whole run and turn any exception into an error message instead
 * of letting it escape.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDeliveryNoteViewModel : PageViewModel, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi, INavigationGuard
{
    private async Task LoadLookupsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            using var context = await _contextFactory.CreateDbContextAsync();
            
            // Only active, top-level partners (no parent customer) that are customers or both
            // kinds are offered, sorted by company name; AsNoTracking because these are read-only
            // lists.
            var customers = await context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive && bp.ParentCustomerId == null && (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both))
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking()
                .ToListAsync();
            // Called with the same open context before the list is wrapped, so anything it sets on
            // the customers is already in place when the bound collection is created.
            await CYRIVIA.Desktop.Helpers.PartnerSearchStamp.StampAsync(context, customers);
            Customers = new ObservableCollection<BusinessPartner>(customers);
            // BaseUnit and UnitConversions are loaded eagerly because the tracking-free context is
            // disposed when the method ends, so these navigations cannot be loaded later.
            var products = await context.Set<Product>()
                .Include(p => p.BaseUnit)
                .Include(p => p.UnitConversions)
                .Where(p => p.IsActive && !p.IsDeleted && (p.ProductType == "Mamul" || p.ProductType == "Ticari" || p.ProductType == "TICARI MAL"))
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            Products = new ObservableCollection<Product>(products);

            // Has its own try so a failed package catalog is only written to debug output and
            // leaves _packageOptionsByProduct as it was; the remaining lookups still load.
            try { _packageOptionsByProduct = CYRIVIA.Desktop.Helpers.AmbalajCozumu.KoliSozluguKur(
                await _packageDefinitionProvider.GetActiveDefinitionsAsync(products.Select(p => p.Id).ToList())); }
            catch (System.Exception ex) { System.Diagnostics.Debug.WriteLine($"[Ambalaj-Cari] katalog yüklenemedi: {ex.Message}"); }
            
            var units = await context.Set<Unit>()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            var warehouses = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .AsNoTracking()
                .ToListAsync();
            // The plain warehouse list is kept alongside the wrapped items used for binding.
            _cachedWarehouses = warehouses;
            WarehouseItems = new ObservableCollection<WarehouseStockItem>(warehouses.Select(w => new WarehouseStockItem { Warehouse = w }));
            
            // An existing selection is kept on reload; otherwise the main warehouse is preferred,
            // then the first one, and it stays null when no active warehouse exists.
            if (SelectedWarehouseItem == null)
            {
                SelectedWarehouseItem = WarehouseItems.FirstOrDefault(w => w.Warehouse.IsMainWarehouse) ?? WarehouseItems.FirstOrDefault();
            }
            
            // Load Vehicles
            var vehicles = await context.Set<Vehicle>()
                .Where(v => v.IsActive && !v.IsTemplate)
                .OrderBy(v => v.PlateNumber)
                .AsNoTracking()
                .ToListAsync();
            Vehicles = new ObservableCollection<Vehicle>(vehicles);

            // Load Drivers
            var drivers = await context.Set<Driver>()
                .Where(d => d.IsActive)
                .OrderBy(d => d.FirstName)
                .ThenBy(d => d.LastName)
                .AsNoTracking()
                .ToListAsync();
            Drivers = new ObservableCollection<Driver>(drivers);

            // Runs inside the same try, so IsLoading stays true until orders are loaded too and
            // their failure is reported with the lookup error message.
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            SetError($"Veri yüklenirken hata oluştu: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadOrderDetailsAsync(int orderId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            
            var result = await _salesOrderService.GetOrderByIdAsync(orderId);
            if (result.IsSuccess && result.Data != null)
            {
                var order = result.Data;
                SalesOrderId = order.Id;
                CustomerId = order.CustomerId;

                // The flag is true only during this assignment and is reset right after it, so
                // code reacting to the customer change can tell it came from loading an order.
                _suppressCustomerAutoLoad = true;
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == order.CustomerId);
                _suppressCustomerAutoLoad = false;

                if (SelectedCustomer != null)
                {
                    // Started without awaiting so the order lines load while the customer
                    // statistics arrive.
                    _ = LoadPartyStatsAsync(SelectedCustomer.Id);
                }

                DeliveryLines.Clear();
                int lineNumber = 1;
                
                Dictionary<int, decimal> openMap;
                // The context lives only for the open-quantity query and is disposed before the
                // lines are built.
                using (var ctx = await _contextFactory.CreateDbContextAsync())
                {
                    openMap = await CYRIVIA.Infrastructure.Services.Sales.OpenToShipCalculator.ForLinesAsync(ctx,
                        order.Details.Select(d => d.Id).ToList());
                }

                foreach (var detail in order.Details)
                {
                    // A detail missing from the map counts as zero; for example an open value of 4
                    // on a 10-unit detail yields a line for 4, while 0 or no entry skips it.
                    var acik = openMap.TryGetValue(detail.Id, out var v) ? v : 0m;
                    if (acik <= 0) continue;

                    // lineNumber advances only for kept details, so numbering stays contiguous
                    // from 1 even when details are skipped.
                    DeliveryLines.Add(BuildLineFromOrderDetail(detail, lineNumber++, order.OrderNumber, acik));
                }

                // An order with nothing open still gets branch, stock and totals applied; only the
                // message reports the empty result.
                if (DeliveryLines.Count == 0)
                {
                    SetError("Bu siparişte sevk edilecek açık kalem yok — tüm kalemler sevk edildi ya da taslak irsaliyelerde rezerve.");
                }
                await ApplyOrderCustomerBranchAsync(SelectedCustomer, order.CustomerBranchId);
                
                await UpdateWarehouseStockAsync();
                NotifyTotals();
            }
            else
            {
                SetError(result.ErrorMessage ?? "Sipariş bilgileri yüklenemedi!");
            }
        }
        catch (Exception ex)
        {
            SetError($"Sipariş detayları yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The first checked order decides the customer, branch and SalesOrderId; later orders only
    /// contribute lines. An empty list makes First throw, which ends in the catch as an error
    /// message.
    /// </summary>
    private async Task LoadMultiOrderDetailsAsync(List<SalesOrderDto> checkedOrders)
    {
        try
        {
            IsLoading = true;
            ClearError();

            DeliveryLines.Clear();
            int lineNumber = 1;

            var firstOrder = checkedOrders.First();
            CustomerId = firstOrder.CustomerId;

            _suppressCustomerAutoLoad = true;
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == firstOrder.CustomerId);
            _suppressCustomerAutoLoad = false;

            if (SelectedCustomer != null)
            {
                _ = LoadPartyStatsAsync(SelectedCustomer.Id);
            }

            SalesOrderId = firstOrder.Id; // Set the main order ID

            var siparisDepolari = new HashSet<int>();
            // One context serves the open-quantity query of every order and is disposed when the
            // method returns.
            using var orderScopeCtx = await _contextFactory.CreateDbContextAsync();
            foreach (var checkedOrder in checkedOrders)
            {
                var result = await _salesOrderService.GetOrderByIdAsync(checkedOrder.Id);
                // A failed order sets an error and the loop continues with the others; a later
                // success does not clear that message.
                if (!result.IsSuccess || result.Data == null)
                {
                    SetError($"Sipariş yüklenemedi: {checkedOrder.OrderNumber}");
                    continue;
                }

                var order = result.Data;

                var openOfOrder = await CYRIVIA.Infrastructure.Services.Sales.OpenToShipCalculator
                    .ForLinesAsync(orderScopeCtx, order.Details.Select(d => d.Id).ToList());
                foreach (var detail in order.Details)
                {
                    var acik = openOfOrder.TryGetValue(detail.Id, out var v2) ? v2 : 0m;
                    if (acik <= 0) continue;

                    // Only details that are actually kept and carry a positive warehouse id are
                    // collected, as distinct ids.
                    if (detail.WarehouseId is > 0) siparisDepolari.Add(detail.WarehouseId!.Value);
                    // The number counts on across orders, so lines from the second order continue
                    // after the first order's last line.
                    DeliveryLines.Add(BuildLineFromOrderDetail(detail, lineNumber++, checkedOrder.OrderNumber, acik));
                }
            }

            if (DeliveryLines.Count == 0)
            {
                SetError("Seçilen siparişlerde sevk edilecek açık kalem yok — tüm kalemler sevk edildi ya da taslak irsaliyelerde rezerve.");
            }
            
            await ApplyOrderCustomerBranchAsync(SelectedCustomer, firstOrder.CustomerBranchId);
            
            await UpdateWarehouseStockAsync();

            // The order warehouse is used only when none is selected and every kept line points to
            // one warehouse; ids 3, 3 and 5 give two entries, so nothing is chosen.
            if (SelectedWarehouseItem == null && siparisDepolari.Count == 1)
            {
                SelectedWarehouseItem = WarehouseItems.FirstOrDefault(w => w.Warehouse.Id == siparisDepolari.First());
            }
            
            NotifyTotals();
        }
        catch (Exception ex)
        {
            SetError($"Çoklu sipariş detayları yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
