/*
 * Saves the selected sales orders as one new draft dispatch list. It checks the selection, then
 * builds a daily sequential dispatch number. It picks the delivery zone shared by the most
 * selected orders; orders without a zone are ignored, ties go to the zone seen first, and the zone
 * is null if no order has one. It creates one item per open order line, sorted by customer route
 * order. It fills each item's product and unit with one batched query, moves still-Approved orders
 * to Confirmed, and writes everything in a single save. On success it shows a confirmation and
 * navigates back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Common;
using CYRIVIA.Desktop.ViewModels.Products;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Hr;
using CYRIVIA.Domain.Entities.Products;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDispatchListViewModel : PageViewModel
{
    [RelayCommand]
    private async Task SaveDispatch()
    {
        // Both checks run before IsLoading is set, so these early returns leave the loading state
        // untouched.
        if (SelectedOrders.Count == 0)
        {
            SetError("En az bir sipariş seçmelisiniz!");
            return;
        }

        if (SelectedWarehouse == null)
        {
            SetError("Depo seçmelisiniz!");
            return;
        }

        IsLoading = true;
        ClearError();

        try
        {
            // Each save uses its own short-lived context, which is disposed when the try block
            // ends.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Benzersiz cıkış numarası oluştur (her çağrıda taze)
            var today = DateTime.Today;
            var prefix = $"DCL-{today:yyyyMMdd}-";
            // Takes the highest number under today's prefix by string order, which matches numeric
            // order because the sequence is zero-padded.
            var lastNo = await context.DispatchLists
                .Where(d => d.DispatchNumber.StartsWith(prefix))
                .OrderByDescending(d => d.DispatchNumber)
                .Select(d => d.DispatchNumber)
                .FirstOrDefaultAsync();

            int nextSeq = 1;
            if (lastNo != null)
            {
                // A number such as DCL-yyyyMMdd-007 splits into three parts, and parts[2] parses
                // as 7, so the next sequence is 8. An unparsable suffix leaves the sequence at 1.
                var parts = lastNo.Split('-');
                if (parts.Length >= 3 && int.TryParse(parts[2], out int lastSeq))
                    nextSeq = lastSeq + 1;
            }
            // The 000 format pads the sequence to three digits, so 8 becomes 008.
            var dispatchNumber = $"{prefix}{nextSeq:000}";

            // En çok siparişe sahip teslimat bölgesini bul
            int? deliveryZoneId = SelectedOrders
                .Where(o => o.DeliveryZoneId.HasValue)
                .GroupBy(o => o.DeliveryZoneId!.Value)
                .OrderByDescending(g => g.Count())
                .Select(g => (int?)g.Key)
                .FirstOrDefault();

            // DispatchList olustur
            var dispatchList = new DispatchList
            {
                DispatchNumber = dispatchNumber,
                DispatchDate = DateTime.Now,
                WarehouseId = SelectedWarehouse.Id,
                VehicleId = SelectedVehicle?.Id,
                DriverId = SelectedDriver?.Id,
                VehiclePlate = SelectedVehicle?.PlateNumber,
                TrailerPlate = string.IsNullOrWhiteSpace(TrailerPlate) ? null : TrailerPlate,
                DriverName = SelectedDriver != null ? $"{SelectedDriver.FirstName} {SelectedDriver.LastName}" : null,
                DriverTcNo = SelectedDriver?.TcNo,
                DriverPhone = SelectedDriver?.Phone,
                DeliveryZoneId = deliveryZoneId,
                Status = DispatchListStatus.Draft,
                CreatedByUser = Environment.UserName,
                Notes = Notes,
                CreatedDate = DateTime.Now
            };

            // Rota sırası haritası: AddressId → TotalRouteOrder
            var routeOrderMap = new Dictionary<int, int>();
            // Only the first route entry for an address is kept; later duplicates of the same
            // address are ignored.
            foreach (var rc in RouteCustomers)
            {
                if (rc.AddressId.HasValue && !routeOrderMap.ContainsKey(rc.AddressId.Value))
                    routeOrderMap[rc.AddressId.Value] = rc.RouteOrder;
            }

            // Her sipariş için RemainingLines'dan eksik kalemleri ekle
            // Müşteri ve adrese göre grupla (ayrı alım sipariş kuralı)
            var orderGroups = SelectedOrders
                .GroupBy(o => o.ShippingAddressId ?? -o.CustomerId)
                .Select(g => new
                {
                    CustomerId = g.First().CustomerId,
                    AddressId = g.First().ShippingAddressId ?? 0,
                    RouteOrder = g.First().ShippingAddressId.HasValue && routeOrderMap.TryGetValue(g.First().ShippingAddressId!.Value, out var ro) ? ro : 0,
                    Orders = g.ToList()
                })
                .OrderBy(g => g.RouteOrder)
                .ToList();

            // Orders are grouped by shipping address. Orders without an address are keyed by their
            // negated customer id, so they gather per customer. Groups with no route entry get
            // route order 0, which sorts them first; OrderBy keeps the original order among equal
            // keys.
            foreach (var group in orderGroups)
            {
                foreach (var order in group.Orders)
                {
                    // Lines with nothing left to ship are skipped, so an order whose lines are all
                    // fully dispatched adds no items.
                    var remainingLines = order.RemainingLines
                        .Where(l => l.RemainingQuantity > 0);

                    foreach (var line in remainingLines)
                    {
                        // ProductId and UnitId start at 0. They are filled from the detail lookup
                        // below, and any item still at 0 afterwards is removed.
                        var dispatchItem = new DispatchListItem
                        {
                            SalesOrderId = order.OrderId,
                            SalesOrderDetailId = line.DetailId,
                            CustomerId = group.CustomerId,
                            ProductId = 0, // Validasyon geçmesi için initial kabul edilebilir değer
                            UnitId = 0,    // Daha sonra doldurulacak
                            OrderedQuantity = line.RemainingQuantity,
                            PreparedQuantity = 0,
                            ItemStatus = DispatchItemStatus.Pending,
                            CustomerRouteOrder = group.RouteOrder,
                            CreatedDate = DateTime.Now
                        };

                        dispatchList.Items.Add(dispatchItem);
                    }
                }
            }

            // SalesOrderDetail ID listesini topla (SQL IN klozu ile sorgulamak icin)
            var detailIds = dispatchList.Items
                .Where(i => i.SalesOrderDetailId.HasValue)
                .Select(i => i.SalesOrderDetailId!.Value)
                .ToList();

            // TOPLU CEKME (Performance Optimization)
            // Sadece dispatchList içinde kullanılan SalesOrderDetail'ları çekiyoruz
            var salesOrderDetailsMap = await context.SalesOrderDetails
                .AsNoTracking()
                .Where(d => detailIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id);

            // Urun ve birim bilgisini toplu cekilenlerden esle (OrderLine uzerinden degil, SalesOrderDetail ID uzeriden)
            foreach (var di in dispatchList.Items)
            {
                // An item whose detail id is missing or not found keeps 0 and is dropped in the
                // next step.
                if (di.SalesOrderDetailId.HasValue && salesOrderDetailsMap.TryGetValue(di.SalesOrderDetailId.Value, out var sod))
                {
                    di.ProductId = sod.ProductId;
                    di.UnitId = sod.UnitId;
                }
            }

            // Urun/birim bilgisi olmayan kalemleri temizle
            var invalidItems = dispatchList.Items.Where(i => i.ProductId == 0 || i.UnitId == 0).ToList();
            // When every item is removed, the method returns before the list is added to the
            // context. Nothing is saved and the order statuses stay unchanged.
            if (invalidItems.Count > 0)
            {
                foreach (var invalid in invalidItems)
                    dispatchList.Items.Remove(invalid);
                if (dispatchList.Items.Count == 0)
                {
                    SetError("Sipariş kalemlerinden ürün bilgisi alınamadı!");
                    return;
                }
            }

            // The list is only tracked here; it is inserted together with its items by the save
            // further down.
            context.DispatchLists.Add(dispatchList);

            // Siparişleri Confirmed durumuna al
            var orderIds = SelectedOrders.Select(o => o.OrderId).ToList();
            // Only orders still Approved in the database are confirmed. Selected orders in any
            // other status keep it, even though their lines are already in the list.
            var orders = await context.SalesOrders
                .Where(o => orderIds.Contains(o.Id) && o.Status == OrderStatus.Approved)
                .ToListAsync();

            foreach (var order in orders)
            {
                order.Status = OrderStatus.Confirmed;
                order.ModifiedDate = DateTime.Now;
            }

            // A single save writes the new list, its items and the order status changes together.
            await context.SaveChangesAsync();

            // The customer and order counts come from the summary properties. The item count
            // reflects the list after invalid items were removed.
            MessageBox.Show(
                $"Çıkış listesi '{dispatchNumber}' başarıyla oluşturuldu.\n\n" +
                $"{SummaryCustomerCount} müşteri, {SummaryOrderCount} sipariş, {dispatchList.Items.Count} kalem",
                "Başarılı",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            _mainViewModel.GoBackToOrNavigate(typeof(DispatchListsViewModel));
        }
        catch (Exception ex)
        {
            // Any failure, including one during the save, is shown through SetError, and no
            // navigation happens.
            SetError($"Kaydetme hatası: {ex.Message}");
        }
        finally
        {
            // Runs on every path out of the try, including the early return when no items remain.
            IsLoading = false;
        }
    }
}
