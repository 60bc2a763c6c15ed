/*
 * Loads confirmed sales orders that still have quantity left to ship and turns them into a
 * dispatch list saved in one transaction. LoadPendingOrdersAsync reads the orders and their
 * related data, looks up packaging and pallet sizes for the products involved, and builds a
 * SelectableOrder for each order with weight, case, volume and pallet estimates. It then groups
 * these by the shipping city's zone into Allsons. SaveDispatchListAsync takes the user's chosen
 * orders from selectedOrders, writes a DispatchList with its DispatchOrder and DispatchDetail
 * rows, and marks those sales orders as assigned to dispatch.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Features.Northwind.Sales.DTOs;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Reporting;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDispatchListViewModel : PageViewModel
{
    private async Task LoadPendingOrdersAsync()
    {
        try
        {
            using CyriviaDbContext context = await _dbFactory.CreateDbContextAsync();
            // Only orders that are confirmed and Open or PartiallyShipped are read. The filtered
            // Include loads only detail lines with RemainingQuantity above zero, so o.Details
            // later holds just those lines and LineCount counts them.
            List<SalesOrder> source = await (from o in context.Set<SalesOrder>()
                                             where o.ConfirmedAt != null && (o.OrderStatus == OrderStatus.Open || o.OrderStatus == OrderStatus.PartiallyShipped)
                                             orderby o.RequestedDeliveryDate, o.Customer!.RouteOrder, o.ShippingAddress!.City!.CityName
                                             select o).Include(x => x.Customer!.DeliveryZone).Include(x => x.ShippingAddress)
                .ThenInclude((Address a) => a!.City)
                .ThenInclude((City c) => c.Zone)
                .Include(x => x.CustomerBranch!.DeliveryZone)
                .Include(x => x.Details.Where((SalesOrderDetail d) => d.RemainingQuantity > 0m))
                .ThenInclude((SalesOrderDetail d) => d.Product)
                .Include(x => x.Details.Where((SalesOrderDetail d) => d.RemainingQuantity > 0m))
                .ThenInclude((SalesOrderDetail d) => d.Unit)
                .ToListAsync();
            List<int> productIds = (from o in source
                                    from d in o.Details
                                    where d.RemainingQuantity > 0m
                                    select d.ProductId).Distinct().ToList();
            // ToDictionary throws if one product has two loose-default packagings; the catch below
            // then shows the exception.
            List<ProductPackaging> pkgList = await (from p in context.Set<ProductPackaging>()
                                                    where productIds.Contains(p.ProductId) && p.IsLooseDefault
                                                    select p).ToListAsync();
            Dictionary<int, ProductPackaging> packagingDict = pkgList.ToDictionary(p => p.ProductId);
            // For each product, takes the StorageZone of the first matching sales order detail
            // anywhere in the table, not just in the loaded orders.
            var list = await (from d in context.Set<SalesOrderDetail>()
                              where productIds.Contains(d.ProductId) && d.StorageZone != null
                              select d).GroupBy((SalesOrderDetail d) => d.ProductId).Select((IGrouping<int, SalesOrderDetail> g) => new { ProductId = g.Key, StorageZone = g.First().StorageZone }).ToListAsync();
            Dictionary<int, string> zoneNames = new Dictionary<int, string>();
            foreach (var item in list)
            {
                if (item.StorageZone != null)
                {
                    zoneNames[item.ProductId] = item.StorageZone;
                }
            }
            Dictionary<int, int> palletQtyDict = new Dictionary<int, int>();
            // Where a product has several pallet packagings with QuantityPerPallet set, the first
            // one in each group is used.
            foreach (var palletEntry in await (from p in context.Set<ProductPackaging>()
                                         where productIds.Contains(p.ProductId) && p.IsPallet && p.QuantityPerPallet.HasValue
                                         select new { p.ProductId, p.QuantityPerPallet }).GroupBy(p => p.ProductId).Select(g => new { ProductId = g.Key, Qty = g.First().QuantityPerPallet }).ToListAsync())
            {
                if (palletEntry.Qty.HasValue)
                {
                    palletQtyDict[palletEntry.ProductId] = palletEntry.Qty.Value;
                }
            }

            // Builds the estimates for one order from its remaining lines, using the packaging and
            // pallet dictionaries built above.
            SelectableOrder ToSelectableOrder(SalesOrder o)
            {
                List<SalesOrderDetail> remaining = o.Details.Where((SalesOrderDetail d) => d.RemainingQuantity > 0m).ToList();
                decimal totalWeight = 0m;
                decimal totalVolume = 0m;
                int totalCases = 0;
                decimal totalPallets = 0m;
                bool hasUnknownPallet = false;
                foreach (SalesOrderDetail line in remaining)
                {
                    // A line without a product adds nothing to weight, cases, volume or pallets,
                    // but marks the order's pallet estimate as incomplete.
                    if (line.Product == null)
                    {
                        hasUnknownPallet = true;
                        continue;
                    }
                    // The line's own UnitsPerCase wins, then the product's PackQuantity, then 1.
                    // For example, with no UnitsPerCase, PackQuantity 12 and 30 remaining, 30 / 12
                    // = 2.5 rounds up to 3 cases.
                    int unitsPerCase = line.UnitsPerCase is int perCase && perCase > 0
                        ? perCase
                        : (line.Product.PackQuantity is int packQty && packQty > 0 ? packQty : 1);
                    int cases = (int)Math.Ceiling(line.RemainingQuantity / unitsPerCase);
                    // Weight is per case, so those 3 cases at a GrossWeight of 8 add 24; a missing
                    // GrossWeight counts as 0.
                    totalWeight += cases * line.Product.GrossWeight.GetValueOrDefault();
                    totalCases += cases;
                    if (packagingDict.TryGetValue(line.ProductId, out ProductPackaging? packaging)
                        && packaging.Length.HasValue && packaging.Width.HasValue && packaging.Height.HasValue)
                    {
                        // Volume needs all three dimensions of the loose-default packaging, and
                        // their product is divided by 1,000,000. For example, 40 × 30 × 25 =
                        // 30,000 gives 0.03 per case, or 0.09 for 3 cases.
                        totalVolume += cases * (packaging.Length.Value * packaging.Width.Value * packaging.Height.Value / 1000000m);
                    }
                    // The product's own CasesPerPallet wins, then the pallet packaging quantity.
                    // If neither is positive, the order is flagged instead. For example, 3 cases
                    // at 40 per pallet add 0.075, which rounds to 0.08 on the result.
                    decimal? casesPerPallet = line.Product.CasesPerPallet > 0
                        ? (decimal?)line.Product.CasesPerPallet
                        : (palletQtyDict.TryGetValue(line.ProductId, out int palletQty) && palletQty > 0 ? (decimal?)palletQty : null);
                    if (casesPerPallet is decimal perPallet && perPallet > 0m)
                    {
                        totalPallets += cases / perPallet;
                    }
                    else
                    {
                        hasUnknownPallet = true;
                    }
                }
                // The branch's delivery zone takes precedence over the customer's.
                int? deliveryZoneId = o.CustomerBranch?.DeliveryZoneId ?? o.Customer?.DeliveryZoneId;
                // ZoneName is that same zone's name.
                return new SelectableOrder
                {
                    OrderId = o.Id,
                    OrderNumber = o.OrderNumber,
                    OrderDate = o.OrderDate,
                    CustomerId = o.CustomerId,
                    CustomerName = o.Customer?.CompanyName ?? "",
                    LineCount = o.Details.Count,
                    TotalAmount = o.TotalAmount,
                    RequestedDeliveryDate = o.RequestedDeliveryDate,
                    ShippingAddressId = o.ShippingAddressId,
                    CustomerBranchId = o.CustomerBranchId,
                    BranchName = o.CustomerBranch?.CompanyName ?? "",
                    ShippingCity = o.ShippingAddress?.City?.CityName ?? "",
                    ShippingAddressDisplay = o.ShippingAddress?.AddressLine1 ?? "",
                    EstimatedWeightKg = totalWeight,
                    EstimatedVolumeM3 = Math.Round(totalVolume, 3),
                    EstimatedCases = totalCases,
                    EstimatedPallets = Math.Round(totalPallets, 2),
                    HasUnknownPallet = hasUnknownPallet,
                    DeliveryZoneId = deliveryZoneId,
                    ZoneName = (o.CustomerBranch?.DeliveryZone ?? o.Customer?.DeliveryZone)?.ZoneName ?? "",
                    HasCity = o.ShippingAddress?.CityId > 0,
                    HasDistrict = o.ShippingAddress?.DistrictId > 0,
                    HasAddress = !string.IsNullOrWhiteSpace(o.ShippingAddress?.AddressLine1),
                    MissingFields = GetMissingAddressFields(o.ShippingAddress),
                    RemainingLines = remaining.Select((SalesOrderDetail d) => new OrderLinePreview
                    {
                        ProductName = d.Product?.ProductName ?? "",
                        ProductCode = d.Product?.ProductCode ?? "",
                        UnitCode = d.Unit?.UnitCode ?? "",
                        OrderedQuantity = d.OrderedQuantity,
                        ShippedQuantity = d.ShippedQuantity,
                        RemainingQuantity = d.RemainingQuantity,
                        DetailId = d.Id
                    }).ToList()
                };
            }

            // Orders are grouped by the shipping city's zone name. A missing zone falls under a
            // single space, so these orders still appear. Within each zone the orders are sorted
            // by OrderDate, replacing the delivery-date order from the query.
            Allsons = (from o in source
                       group o by (o.ShippingAddress?.City?.Zone?.Name ?? " ") into g
                       orderby g.Key
                       select new MasterZone(g.Key, g.Select((SalesOrder o) => ToSelectableOrder(o)).OrderBy(o => o.OrderDate).ToList()) into z
                       where z.Orders.Any()
                       select z).ToList();
            // Called only after Allsons has been replaced with the new grouping.
            RefreshPendingByZone();
        }
        catch (Exception ex)
        {
            // If anything fails before the assignment above, Allsons keeps its previous contents.
            CustomMessageBox.Show(ex.ToString());
        }
        finally
        {
            // Clears the busy flag whether loading succeeded or not.
            IsProcessing = false;
        }
    }
    private async Task SaveDispatchListAsync()
    {
        // Both checks run before the busy flag is set or a context is created, so a missing value
        // returns without touching the database.
        if (string.IsNullOrWhiteSpace(DispatchSendType))
        {
            CustomMessageBox.Show("Lütfen gönderim yöntemi seçin. (Kamyonet / Rent-Kamyon / Rent-TIR)");
            return;
        }
        if (string.IsNullOrWhiteSpace(Plate))
        {
            CustomMessageBox.Show("Lütfen plaka girin.");
            return;
        }
        // This sorted sequence supplies only the id lists. The DispatchOrder and DispatchDetail
        // rows below follow the order of selectedOrders itself.
        IOrderedEnumerable<SelectableOrder> ordersQuery = from o in selectedOrders
                                                          orderby o.RequestedDeliveryDate, o.CustomerId, o.ShippingAddressDisplay
                                                          select o;
        System.Collections.Generic.List<int> orderIds = ordersQuery.Select(o => o.OrderId).ToList();
        // Only lines that still had quantity left when the orders were loaded are looked up again.
        System.Collections.Generic.List<int> detailIds = ordersQuery.SelectMany(o => o.RemainingLines).Where(d => d.RemainingQuantity > 0m).Select(d => d.DetailId)
            .ToList();
        IsProcessing = true;
        try
        {
            using CyriviaDbContext context = await _dbFactory.CreateDbContextAsync();
            // Everything from here to the commit shares this transaction. If CommitAsync is not
            // reached, disposing the transaction discards the work.
            await using var transaction = await context.Database.BeginTransactionAsync();
            string prefix = DUUSs.GetPrefix();
            // The next number is the current maximum plus one, or 1 when the table is empty. For
            // example, a maximum of 57 gives 58.
            int lastNumber = await context.Set<DispatchList>().MaxAsync(x => (int?)x.DispatchNumber) ?? 0;
            // DispatchSendType starts as Kamyonet and is replaced below only if the chosen text
            // parses.
            DispatchList dispatchList = new DispatchList
            {
                DispatchNumber = lastNumber + 1,
                QRCode = prefix + "-" + Convert.ToString(lastNumber + 1),
                DispatchSendType = CYRIVIA.Domain.Enums.Sales.DispatchSendType.Kamyonet,
                DispatchType = DispatchType.Customer,
                RequestedDeliveryDate = ShippingDate,
                DriverName = DriverName,
                DriverPhone = DrivePhone,
                Plate = Plate,
                OrderCount = selectedOrders.Count,
                Status = "PreAssignment",
                PlanningType = AutoAssign ? "AutoPlanning" : "ManuelPlanning",
                CreatedByUserId = Injector.WorkingUser.Id,
                CreatedAt = DateTime.Now
            };
            await context.Set<DispatchList>().AddAsync(dispatchList);
            // Saving first writes the list row, and its Id is then passed to each DispatchDetail.
            await context.SaveChangesAsync();
            // The prefix is added again in front of the stored QRCode. With prefix P and number
            // 58, "P-58" becomes "P-P-58", and this value links the DispatchOrder rows.
            string qrContent = prefix + "-" + dispatchList.QRCode;
            dispatchList.QRCode = qrContent;
            // The parse ignores case. Text that is not an enum name leaves Kamyonet in place.
            if (Enum.TryParse<CYRIVIA.Domain.Enums.Sales.DispatchSendType>(DispatchSendType, ignoreCase: true, out var type))
            {
                dispatchList.DispatchSendType = type;
            }
            context.Set<DispatchList>().Update(dispatchList);
            // Each selected order gets a sequence number from its position in selectedOrders,
            // starting at 1.
            await context.Set<DispatchOrder>().AddRangeAsync(selectedOrders.Select((SelectableOrder s, int i) => new DispatchOrder(s, qrContent, i + 1)));
            await context.SaveChangesAsync();
            // These details are tracked by this context and are handed to each DispatchDetail
            // constructor keyed by Id.
            Dictionary<int, SalesOrderDetail> detailsById = await context.Set<SalesOrderDetail>().Where((SalesOrderDetail d) => detailIds.Contains(d.Id)).ToDictionaryAsync((SalesOrderDetail d) => d.Id);
            // One DispatchDetail is created per remaining line of every selected order, all
            // pointing at the new list.
            foreach (DispatchDetail item in selectedOrders.SelectMany((SelectableOrder s) => s.RemainingLines.Select((OrderLinePreview r, int idx) => new DispatchDetail(r, detailsById, dispatchList.Id))))
            {
                await context.Set<DispatchDetail>().AddAsync(item);
            }
            // Only the orders in the selection are reloaded and moved to AssignedToDispatch,
            // stamped with the working user and local time.
            List<SalesOrder> orders = await context.Set<SalesOrder>().Where((SalesOrder o) => orderIds.Contains(o.Id)).ToListAsync();
            foreach (SalesOrder so in orders)
            {
                so.OrderStatus = OrderStatus.AssignedToDispatch;
                so.UpdatedAt = DateTime.Now;
                so.UpdatedByByUserId = Injector.WorkingUser.Id;
            }
            context.Set<SalesOrder>().UpdateRange(orders);
            // There are three separate SaveChanges calls inside one transaction, so a failure here
            // rolls back the list and its orders along with the sales order changes.
            await context.SaveChangesAsync();
            // Sayi, the message and navigation below happen only after a successful commit.
            await transaction.CommitAsync();
            Sayi++;
            CustomMessageBox.Show($"Sevk listesi oluşturuldu: {prefix}-{dispatchList.QRCode}");
            NavigationService.Instance.NavigateTo<DispatchListViewModel>();
        }
        catch (Exception ex)
        {
            // On failure the exception text is shown and the page stays open, so the user can
            // retry with the same selection.
            CustomMessageBox.Show(ex.ToString());
        }
        finally
        {
            // Clears the busy flag that was set before the transaction began, whether or not the
            // save succeeded.
            IsProcessing = false;
        }
    }
}
