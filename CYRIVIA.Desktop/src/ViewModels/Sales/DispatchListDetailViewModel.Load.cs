/*
 * Loads one dispatch list for the detail screen in a single pass. It reads the list with its
 * active items and their customer, product, unit and order data, then fills the header fields, the
 * item counts and the sorted item rows. It then reads the list's non-cancelled delivery notes and,
 * only when the list awaits a stock decision, builds decision rows by linking each item to its
 * draft note line. Items are grouped into stops, each stop gets an address and coordinates, and
 * addresses without coordinates are geocoded and read again. It ends by setting the depot position
 * and either taking the saved route from the list or awaiting a new calculation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Çıkış Listesi Detay ViewModel'i.
///   - Kalem durumu DispatchListItem.ItemStatus üzerinden
///   - Taslak İrsaliye + Stok Kararı
///   - Not → DispatchList.Notes
/// </summary>
public partial class DispatchListDetailViewModel : PageViewModel
{
    /// <summary>Loads the given dispatch list into the screen.</summary>
    public Task InitializeAsync(int dispatchListId) => LoadAsync(dispatchListId);

    /// <summary>
    /// All queries in this method share one context, and IsLoading brackets the whole load. Any
    /// exception, including one from geocoding or route calculation, becomes an error message.
    /// Fields already assigned before the failure keep their new values.
    /// </summary>
    private async Task LoadAsync(int dispatchListId)
    {
        IsLoading = true;
        // The id is stored before the query, so it is kept even when the list is missing or
        // loading fails.
        DispatchListId = dispatchListId;

        try
        {
            // The context stays open until the method ends, so the re-read of geocoded addresses
            // after the geocoding call uses this same context.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The list is read untracked, so nothing changed on these entities is saved through
            // this context. The filtered Include limits the loaded items to active, undeleted
            // ones.
            var liste = await context.DispatchLists
                .AsNoTracking()
                .Include(d => d.Warehouse)
                .Include(d => d.Vehicle)
                .Include(d => d.Driver)
                .Include(d => d.Items.Where(i => i.IsActive && !i.IsDeleted))
                    .ThenInclude(i => i.Customer)
                .Include(d => d.Items)
                    .ThenInclude(i => i.Product)
                .Include(d => d.Items)
                    .ThenInclude(i => i.Unit)
                .Include(d => d.Items)
                    .ThenInclude(i => i.SalesOrder)
                        .ThenInclude(so => so!.CustomerBranch)
                .FirstOrDefaultAsync(d => d.Id == dispatchListId);

            if (liste == null)
            {
                // The return still passes through finally, so IsLoading is reset on this path too.
                SetError($"Çıkış listesi bulunamadı (Id: {dispatchListId}) — silinmiş olabilir.");
                return;
            }

            // Başlık
            DispatchNumber = liste.DispatchNumber;
            PageDescription = liste.DispatchNumber;
            PageTitle = $"Çıkış Listesi: {liste.DispatchNumber}";
            Status = liste.Status;
            StatusText = GetStatusText(liste.Status);
            VehiclePlate = liste.VehiclePlate ?? "";
            TrailerPlate = liste.TrailerPlate ?? "";
            DriverName = liste.DriverName ?? "";
            WarehouseName = liste.Warehouse?.WarehouseName ?? "";
            DispatchDate = liste.DispatchDate;
            Notes = liste.Notes ?? "";

            // İstatistikler
            var aktifKalemler = liste.Items.Where(i => i.IsActive && !i.IsDeleted).ToList();
            // The counts use the in-memory filtered list, not the raw navigation collection.
            TotalItems = aktifKalemler.Count;
            // Prepared, Loaded and Delivered all count as prepared, since each is at or past
            // preparation.
            PreparedItems = aktifKalemler.Count(i =>
                i.ItemStatus == DispatchItemStatus.Prepared
                || i.ItemStatus == DispatchItemStatus.Loaded
                || i.ItemStatus == DispatchItemStatus.Delivered);
            // A Prepared item is counted here as well as in PreparedItems, so the two counts can
            // overlap.
            PendingItems = aktifKalemler.Count(i =>
                i.ItemStatus == DispatchItemStatus.Pending
                || i.ItemStatus == DispatchItemStatus.Prepared);
            // Returned items are counted together with Cancelled ones and are taken out of the
            // percentage base below.
            CancelledItems = aktifKalemler.Count(i =>
                i.ItemStatus == DispatchItemStatus.Cancelled
                || i.ItemStatus == DispatchItemStatus.Returned);

            var aktifSayisi = TotalItems - CancelledItems;
            // For example, 10 items with 2 cancelled and 4 prepared give 4 / 8 × 100 = 50. When
            // every item is cancelled or returned, the base is 0 and the percentage is 0 instead
            // of a division by zero.
            PreparationPercent = aktifSayisi > 0 ? (double)PreparedItems / aktifSayisi * 100 : 0;

            // Kalemler — rota sırası, müşteri ve ürün adına göre
            var kalemRowlar = aktifKalemler
                .OrderBy(i => i.CustomerRouteOrder)
                .ThenBy(i => i.Customer?.CompanyName)
                .ThenBy(i => i.Product?.ProductName)
                .Select(i => new DispatchDetailItemDto
                {
                    Id = i.Id,
                    RouteOrder = i.CustomerRouteOrder,

                    // Durak gruplama anahtarı — teslimat adresi, yoksa negatif müşteri id
                    StopKey = i.SalesOrder?.ShippingAddressId ?? -i.CustomerId,

                    // Müşteri
                    CustomerId = i.CustomerId,
                    CustomerName = i.Customer?.CompanyName ?? "",

                    // Şube (varsa)
                    CustomerBranchId = i.SalesOrder?.CustomerBranchId,
                    BranchName = i.SalesOrder?.CustomerBranch?.CompanyName ?? "",

                    // Sipariş
                    SalesOrderId = i.SalesOrderId,
                    OrderNumber = i.SalesOrder?.OrderNumber ?? "",

                    // Ürün
                    ProductId = i.ProductId,
                    ProductCode = i.Product?.ProductCode ?? "",
                    ProductName = i.Product?.ProductName ?? "",
                    UnitCode = i.Unit?.UnitCode ?? "",

                    // Miktar
                    OrderedQuantity = i.OrderedQuantity,
                    PreparedQuantity = i.PreparedQuantity,

                    // Lot
                    LotNumber = i.LotNumber,
                    ExpiryDate = i.ExpiryDate,

                    // Durum
                    ItemStatus = i.ItemStatus,
                    StatusText = GetItemStatusText(i.ItemStatus)
                })
                .ToList();
            // Rows are ordered by route order, then customer name, then product name. The same
            // sorted list is passed to KalemGruplariniKur further down.
            DetailItems = new ObservableCollection<DispatchDetailItemDto>(kalemRowlar);

            // Taslak irsaliyeler
            var irsaliyeler = await context.DeliveryNotes
                .AsNoTracking()
                .Where(n => n.DispatchListId == dispatchListId
                         && n.IsActive && !n.IsDeleted
                         && n.Status != DeliveryNoteStatus.Cancelled)
                .Select(n => new DispatchDraftNoteDto
                {
                    Id = n.Id,
                    DeliveryNoteNumber = n.DeliveryNoteNumber,
                    CustomerName = n.Customer.CompanyName,
                    BranchName = n.CustomerBranch != null ? n.CustomerBranch.CompanyName : "",
                    Status = n.Status,
                    LineCount = n.Details.Count(d => !d.IsDeleted),
                    TotalQuantity = n.Details.Where(d => !d.IsDeleted)
                        .Sum(d => (decimal?)d.QuantityShipped) ?? 0
                })
                .OrderBy(n => n.DeliveryNoteNumber)
                .ToListAsync();

            // Status text is filled in memory after the query, from the status enum's description.
            foreach (var doc in irsaliyeler)
                doc.StatusText = doc.Status.GetDescription();

            // The Sum runs over a nullable decimal and falls back to 0, so a note with no
            // undeleted lines gets a total of 0 instead of a null sum.
            DispatchDeliveryNotes = new ObservableCollection<DispatchDraftNoteDto>(irsaliyeler);

            // Stok Kararı kartı yalnız stok kararı bekleyen listede
            if (liste.Status == DispatchListStatus.StockCorrectionPending)
            {
                // Taslak irsaliye satırları
                var satirIds = aktifKalemler
                    .Where(i => i.DeliveryNoteDetailId.HasValue)
                    .Select(i => i.DeliveryNoteDetailId!.Value)
                    .Distinct().ToList();
                // Only the detail lines linked from active items are read, keyed by detail id.
                // Deleted lines are left out, so such items get no draft quantity.
                var taslakSatirlar = await context.DeliveryNoteDetails
                    .AsNoTracking()
                    .Where(d => satirIds.Contains(d.Id) && !d.IsDeleted)
                    .Select(d => new { d.Id, d.DeliveryNoteId, d.QuantityShipped })
                    .ToDictionaryAsync(d => d.Id);

                // This lookup holds only the non-cancelled, active notes loaded above. A line
                // whose note is not in it therefore gets no note number and is not editable.
                var notlar = irsaliyeler.ToDictionary(n => n.Id);

                // Cancelled lines are dropped. This order differs from the item list: it sorts by
                // customer, then order, then product, not by route.
                var kararlar = aktifKalemler
                    .Where(i => i.ItemStatus != DispatchItemStatus.Cancelled)
                    .OrderBy(i => i.Customer?.CompanyName)
                    .ThenBy(i => i.SalesOrder?.OrderNumber)
                    .ThenBy(i => i.Product?.ProductName)
                    .Select(i =>
                    {
                        // The draft quantity is the linked draft note line's quantity; only a line of
                        // a note still in Draft can be edited here.
                        var ts = i.DeliveryNoteDetailId.HasValue
                            && taslakSatirlar.TryGetValue(i.DeliveryNoteDetailId.Value, out var satir)
                                ? satir
                                : null;
                        // If the line exists but its note was filtered out, doc is null. The draft
                        // quantity is still shown, but the row stays read-only.
                        var doc = ts != null && notlar.TryGetValue(ts.DeliveryNoteId, out var n) ? n : null;
                        // DraftQuantity and OriginalDraftQuantity start from the same value.
                        // IsEditable is true only when the line's note is in Draft status.
                        return new StockDecisionRow
                        {
                            DispatchItemId = i.Id,
                            CustomerName = i.Customer?.CompanyName ?? "",
                            BranchName = i.SalesOrder?.CustomerBranch?.CompanyName ?? "",
                            OrderNumber = i.SalesOrder?.OrderNumber ?? "",
                            ProductCode = i.Product?.ProductCode ?? "",
                            ProductName = i.Product?.ProductName ?? "",
                            UnitCode = i.Unit?.UnitCode ?? "",
                            DeliveryNoteNumber = doc?.DeliveryNoteNumber ?? "",
                            OrderedQuantity = i.OrderedQuantity,
                            PreparedQuantity = i.PreparedQuantity,
                            DraftQuantity = ts?.QuantityShipped,
                            OriginalDraftQuantity = ts?.QuantityShipped,
                            DeliveryNoteId = ts?.DeliveryNoteId,
                            DeliveryNoteDetailId = ts?.Id,
                            IsEditable = doc?.Status == DeliveryNoteStatus.Draft
                        };
                    })
                    .ToList();
                // Only Cancelled items are left out of the decision rows; Returned ones stay in.
                StockDecisionRows = new ObservableCollection<StockDecisionRow>(kararlar);
            }
            else
            {
                // Any other status gets an empty collection, so rows from an earlier load are
                // cleared.
                StockDecisionRows = new ObservableCollection<StockDecisionRow>();
            }

            // Kalemlerin müşteri id'leri ve teslimat adreslerinin id'leri
            var customerIds = aktifKalemler.Select(i => i.CustomerId).Distinct().ToList();

            // These are the fallback addresses: active shipping addresses of type BusinessPartner
            // for every customer on the list. They are loaded with their city.
            var customerAddresses = await context.Addresses
                .AsNoTracking()
                .Where(a => a.EntityType == "BusinessPartner" && customerIds.Contains(a.EntityId)
                         && a.IsShippingAddress && a.IsActive)
                .Include(a => a.City)
                .ToListAsync();

            // Only positive order shipping address ids are collected. Items without an order or
            // address fall back to the customer's address.
            var shippingAddressIds = aktifKalemler
                .Where(i => i.SalesOrder?.ShippingAddressId > 0)
                .Select(i => i.SalesOrder!.ShippingAddressId)
                .Distinct().ToList();

            // These are looked up by id without an active filter, so the address chosen on the
            // order is used as stored.
            var shippingAddressById = await context.Addresses
                .AsNoTracking()
                .Include(a => a.City)
                .Where(a => shippingAddressIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id);

            // Güzergâh (RoutePoint) — durak başına toplanan kalemler
            var stops = aktifKalemler
                .GroupBy(i => i.SalesOrder?.ShippingAddressId ?? -i.CustomerId)
                .OrderBy(g => g.Min(i => i.CustomerRouteOrder))
                .ToList();

            var routePoints = new List<DetailRoutePoint>();
            // Stops are renumbered from 1 in that order. For example, groups with minimum route
            // orders 3 and 7 become stops 1 and 2.
            var sira = 1;
            foreach (var grup in stops)
            {
                // The first item of the group supplies the customer, branch and address for the
                // whole stop.
                var item = grup.First();
                var shipAddressId = item.SalesOrder?.ShippingAddressId ?? 0;

                Address? addr = null;
                // The order's shipping address wins. Otherwise the customer's first returned
                // shipping address is used, and when a customer has several, this code does not
                // choose which one.
                if (shipAddressId > 0 && shippingAddressById.TryGetValue(shipAddressId, out var shipAddr))
                    addr = shipAddr;
                else
                    addr = customerAddresses.FirstOrDefault(a => a.EntityId == item.CustomerId);

                // A coordinate of zero is treated as missing and stored as null, so such a stop is
                // picked up for geocoding below when it has an address id.
                var rp = new DetailRoutePoint
                {
                    RouteOrder = sira++,
                    StopKey = grup.Key,
                    CustomerName = item.Customer?.CompanyName ?? "",
                    BranchName = item.SalesOrder?.CustomerBranch?.CompanyName ?? "",
                    Address = addr?.AddressLine1 ?? "",
                    CityName = addr?.City?.CityName ?? "",
                    Latitude = addr != null && addr.Latitude is not null and not 0 ? addr.Latitude : (decimal?)null,
                    Longitude = addr != null && addr.Longitude is not null and not 0 ? addr.Longitude : (decimal?)null,
                    AddressId = addr?.Id,
                    ItemCount = grup.Count(),
                    PreparedCount = grup.Count(i => i.ItemStatus == DispatchItemStatus.Prepared
                                                 || i.ItemStatus == DispatchItemStatus.Loaded
                                                 || i.ItemStatus == DispatchItemStatus.Delivered)
                };
                routePoints.Add(rp);
            }
            RoutePoints = new ObservableCollection<DetailRoutePoint>(routePoints);

            // KalemGruplariniKur is given the same route-sorted item rows as DetailItems.
            KalemGruplariniKur(kalemRowlar);

            // Koordinatı olmayan adresler için geocoding
            var geocodeNeeded = routePoints.Where(p => !p.HasCoordinates && p.AddressId.HasValue).ToList();
            // Only stops that have an address but lack coordinates go to geocoding; stops with no
            // address are skipped.
            if (geocodeNeeded.Count > 0)
            {
                var geocodeAddressIds = geocodeNeeded.Select(p => p.AddressId!.Value).ToList();
                // The geocoding service receives the address ids, and the addresses are then read
                // again from the database to pick up what it stored.
                await _geocodingService.GeocodeCustomerAddressesAsync(geocodeAddressIds);

                var refreshedAddresses = await context.Addresses
                    .AsNoTracking()
                    .Where(a => geocodeAddressIds.Contains(a.Id))
                    .ToDictionaryAsync(a => a.Id);

                // Coordinates are copied as read from the database, onto the same route point
                // objects already placed in RoutePoints.
                foreach (var rp in geocodeNeeded)
                {
                    var geocodeAddressId = rp.AddressId;
                    // An address id missing from the re-read leaves that route point unchanged.
                    if (geocodeAddressId.HasValue && refreshedAddresses.TryGetValue(geocodeAddressId.Value, out var addr))
                    {
                        rp.Latitude = addr.Latitude;
                        rp.Longitude = addr.Longitude;
                    }
                }
            }

            // Depot konumu — DispatchList.WarehouseId'den
            if (_depoKonumu != null)
            {
                // The depot position comes from the warehouse of the list.
                var depo = await _depoKonumu.GetAsync(liste.WarehouseId);
                DepotLatitude = depo.Latitude;
                DepotLongitude = depo.Longitude;
                DepotName = depo.Name;
            }
            else
            {
                // Without the depot service, the fixed factory coordinates are used and DepotName
                // is left as it was.
                DepotLatitude = RouteOptimizationService.FactoryLatitude;
                DepotLongitude = RouteOptimizationService.FactoryLongitude;
            }
            WarehouseId = liste.WarehouseId;
            ReturnToDepot = liste.ReturnToDepot;

            // A saved route is used when there is an encoded polyline, or when there is a positive
            // distance together with a computation time. Otherwise the route is calculated now.
            if (!string.IsNullOrWhiteSpace(liste.RouteEncodedPolyline)
                || (liste.RouteDistanceKm > 0
                    && liste.RouteComputedAt != null))
            {
                // Kaydedilmiş rota
                TotalRouteDistance = (double)(liste.RouteDistanceKm ?? 0);
                // The duration is written only when one is stored.
                if (liste.RouteDurationMinutes is { } dakika)
                    SureyiYaz(dakika);
                RouteSource = liste.RouteSource;
                RouteComputedAt = liste.RouteComputedAt;
                // An empty polyline leaves LastRoutePolyline null rather than decoding an empty
                // string.
                LastRoutePolyline = string.IsNullOrWhiteSpace(liste.RouteEncodedPolyline)
                    ? null
                    : PolylineCoz(liste.RouteEncodedPolyline);
            }
            else
            {
                // Henüz hesaplanmamış rota — otomatik hesaplanır
                await RotayiHesaplaVeYazAsync(false);
            }

            // This runs on both branches, after the route values are set.
            RotaGostergeleriniTazele();
        }
        catch (Exception ex)
        {
            SetError($"Çıkış listesi detayı yüklenemedi: {ex.Message}");
        }
        finally
        {
            // Reset on success, on the not-found return and on failure alike.
            IsLoading = false;
        }
    }
}
