/*
 * Backs the dispatch-list wizard's address editing and route step. The Google Maps commands open a
 * browser search for the order being edited, and they parse a pasted address into city, district,
 * postal code, neighborhood, street and building number. When the wizard moves into step 3, the
 * selected orders are grouped by shipping address into RouteCustomers, and missing coordinates are
 * geocoded in the background. Every reorder, whether a manual move or an automatic optimization,
 * recomputes distance, duration and polyline through UpdateRouteDisplayAsync. That method then
 * raises RouteUpdated so the map can redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateDispatchListViewModel : PageViewModel
{
    #region Google Maps Commands

    /// <summary>
    /// Joins customer, branch and both address lines with spaces, skipping blank ones, and returns
    /// without doing anything if all are blank. The escaped query goes into the URL path, and
    /// UseShellExecute hands the URL to the system's default browser.
    /// </summary>
    [RelayCommand]
    private void SearchGoogleMaps()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(EditingOrder?.CustomerName)) parts.Add(EditingOrder.CustomerName);
        if (!string.IsNullOrWhiteSpace(EditingOrder?.BranchName)) parts.Add(EditingOrder.BranchName);
        if (!string.IsNullOrWhiteSpace(EditAddressLine)) parts.Add(EditAddressLine);
        if (!string.IsNullOrWhiteSpace(EditAddressLine2)) parts.Add(EditAddressLine2);

        var query = string.Join(" ", parts);
        if (string.IsNullOrWhiteSpace(query)) return;

        var searchUrl = $"https://www.google.com/maps/search/{Uri.EscapeDataString(query)}";
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(searchUrl) { UseShellExecute = true });
        }
        catch { /* URL açılamazsa sessizce geç */ }
    }

    [RelayCommand]
    private async Task PasteAddressFromClipboardAsync()
    {
        // Splits the clipboard text on commas and reads the parts from the end. Example:
        // "Cumhuriyet Mah., Atatürk Cad. No 12, 34000 Kadıköy/İstanbul, Türkiye" loses its country
        // suffix. The last part yields city "İstanbul", postal code "34000" and district
        // "Kadıköy". The first part becomes the neighborhood. The second part gives street
        // "Atatürk Cad. No" and building "12".
        var clipText = Clipboard.GetText();
        if (string.IsNullOrWhiteSpace(clipText)) return;

        var cleaned = clipText.Trim().TrimEnd(',');
        if (cleaned.EndsWith("Türkiye", StringComparison.OrdinalIgnoreCase)
            || cleaned.EndsWith("Turkey", StringComparison.OrdinalIgnoreCase))
        {
            // The country is cut only when a comma precedes it; a bare "Türkiye" with no comma is
            // kept as the whole line.
            var lastComma = cleaned.LastIndexOf(',');
            if (lastComma > 0) cleaned = cleaned[..lastComma].Trim();
        }
        // The full cleaned text is stored before parsing, so it stays even when no structured
        // field can be extracted.
        EditAddressLine = cleaned;

        var parts = cleaned.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (parts.Count == 0) return;

        var last = parts.Last();
        string? parsedCity = null, parsedDistrict = null, parsedPostalCode = null;

        if (last.Contains('/'))
        {
            var slashParts = last.Split('/').Select(s => s.Trim()).ToArray();
            if (slashParts.Length >= 2)
            {
                parsedCity = slashParts.Last();
                var districtPart = slashParts[^2];
                var spaceIdx = districtPart.IndexOf(' ');
                // A district part starting with an all-digit token followed by a space is split
                // into postal code and district. Otherwise the whole text before the last slash is
                // taken as the district.
                if (spaceIdx > 0 && districtPart[..spaceIdx].All(char.IsDigit))
                {
                    parsedPostalCode = districtPart[..spaceIdx];
                    parsedDistrict = districtPart[(spaceIdx + 1)..].Trim();
                }
                else
                    parsedDistrict = districtPart;
            }
        }
        else
        {
            foreach (var part in parts)
            {
                // Without a slash, the first part that contains any city name as a substring
                // decides the city. Parts are scanned in order and cities in AllCities order.
                var matchedCity = AllCities.FirstOrDefault(c => part.Contains(c.Name, StringComparison.OrdinalIgnoreCase));
                if (matchedCity != null) { parsedCity = matchedCity.Name; break; }
            }
        }

        if (parsedPostalCode is null)
        {
            foreach (var part in parts)
            {
                // Used only when the slash form gave no postal code. It takes the first standalone
                // five-digit number in any part.
                var pcMatch = System.Text.RegularExpressions.Regex.Match(part, @"\b(\d{5})\b");
                if (pcMatch.Success) { parsedPostalCode = pcMatch.Groups[1].Value; break; }
            }
        }

        if (!string.IsNullOrEmpty(parsedCity))
        {
            // Matches the parsed text to a city entity, either by exact name or by the text
            // containing the name, for example "İstanbul Avrupa" still matches "İstanbul".
            var matchedCity = AllCities.FirstOrDefault(c => c.Name.Equals(parsedCity, StringComparison.OrdinalIgnoreCase) || parsedCity.Contains(c.Name, StringComparison.OrdinalIgnoreCase));
            if (matchedCity != null)
            {
                EditCity = matchedCity;
                if (!string.IsNullOrEmpty(parsedDistrict))
                {
                    // The city's districts must be loaded and awaited before EditDistricts can be
                    // searched for the district name.
                    await LoadDistrictsAsync(matchedCity.Id);
                    var matchedDistrict = EditDistricts.FirstOrDefault(d => d.Name.Equals(parsedDistrict, StringComparison.OrdinalIgnoreCase) || parsedDistrict.Contains(d.Name, StringComparison.OrdinalIgnoreCase));
                    if (matchedDistrict != null) EditDistrict = matchedDistrict;
                }
            }
        }

        if (!string.IsNullOrEmpty(parsedPostalCode)) EditPostalCode = parsedPostalCode;

        // Mahalle: ilk parça; sokak ve bina no: ikinci parça
        if (parts.Count >= 2) EditNeighborhood = parts[0];
        // Needs at least three parts so that the second part is a street and not the city/district
        // segment.
        if (parts.Count >= 3)
        {
            var streetPart = parts[1];
            // The lazy first group plus the anchored second group puts the last
            // whitespace-separated token that starts with a digit into the building number, such
            // as "12" or "5/A".
            var match = System.Text.RegularExpressions.Regex.Match(streetPart, @"(.+?)\s+(\d+[\w/\-]*)$");
            if (match.Success)
            {
                EditStreetName = match.Groups[1].Value.Trim();
                EditBuildingNumber = match.Groups[2].Value.Trim();
            }
            else
                EditStreetName = streetPart;
        }
    }

    [RelayCommand]
    private void CloseAddressModal() => IsAddressModalOpen = false;

    #endregion

    #region Commands

    /// <summary>
    /// Rebuilds SelectedOrders from every order flagged IsSelected, including those hidden from the
    /// step-1 table. The summary, address and hidden-count properties are computed from that
    /// selection, so their change notifications are raised here by hand. Capacity is recalculated
    /// afterwards.
    /// </summary>
    private void RefreshSelectedOrders()
    {
        SelectedOrders = new ObservableCollection<SelectableOrder>(_allOrders.Where(o => o.IsSelected));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(SummaryCustomerCount));
        OnPropertyChanged(nameof(SummaryOrderCount));
        OnPropertyChanged(nameof(SummaryLineCount));
        OnPropertyChanged(nameof(SummaryTotalAmount));
        OnPropertyChanged(nameof(IncompleteAddressCount));
        OnPropertyChanged(nameof(HasIncompleteAddresses));
        OnPropertyChanged(nameof(HiddenSelectedCount));
        OnPropertyChanged(nameof(HasHiddenSelected));
        RecalculateCapacity();
    }

    /// <summary>Seçili ama Adım 1 tablosunda şu anda GÖRÜNMEYEN sipariş sayısı
    /// (filtreli/ana tablodan düşmüş). Sevkiyata yine de girer — kullanıcı bunu
    /// bilmeli (aksi hâlde "sadece 42 sipariş geldi" kafası karıştırır).</summary>
    public int HiddenSelectedCount => _allOrders.Count(o => o.IsSelected && !AvailableOrders.Contains(o));

    /// <summary>
    /// Drives the notice that some selected orders are outside the current table view.
    /// </summary>
    public bool HasHiddenSelected => HiddenSelectedCount > 0;

    [RelayCommand]
    private async Task GoNext()
    {
        // Steps run from 1 to 4. Route customers are built before the step changes to 3, so the
        // route page opens with data already in place. PrepareRouteCustomersAsync catches its own
        // errors, so the step still advances when preparation fails.
        if (CurrentStep < 4)
        {
            var nextStep = CurrentStep + 1;
            if (nextStep == 3)
                await PrepareRouteCustomersAsync();
            CurrentStep = nextStep;
        }
    }


    [RelayCommand]
    private void GoPrevious()
    {
        // Going back never re-runs preparation; only a forward move into step 3 rebuilds the route
        // list.
        if (CurrentStep > 1) CurrentStep--;
    }

    private async Task PrepareRouteCustomersAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // Orders with a shipping address are grouped by that address id. Orders without one
            // are grouped per customer under the negated customer id, so customer 7 with no
            // address keys as -7 and does not merge with address 7. The name and id of the group
            // come from its first order.
            var customerGroups = SelectedOrders
                .GroupBy(o => o.ShippingAddressId ?? -o.CustomerId)
                .Select(g => new
                {
                    CustomerId = g.First().CustomerId,
                    CustomerName = g.First().CustomerName,
                    ShippingAddressId = g.First().ShippingAddressId,
                    OrderCount = g.Count(),
                    TotalQuantity = g.Sum(o => o.RemainingLines.Sum(l => l.RemainingQuantity))
                })
                .ToList();

            var addressIds = customerGroups
                .Where(g => g.ShippingAddressId.HasValue && g.ShippingAddressId.Value > 0)
                .Select(g => g.ShippingAddressId!.Value)
                .Distinct()
                .ToList();
            // Loads every explicit shipping address with its city in one query, keyed by id.
            var addresses = await context.Addresses
                .AsNoTracking()
                .Include(a => a.City)
                .Where(a => addressIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id);

            // Covers only groups with no shipping address. Their customers fall back to a
            // business-partner shipping address.
            var customerIdsWithoutAddress = customerGroups
                .Where(g => g.ShippingAddressId == null)
                .Select(g => g.CustomerId)
                .Distinct()
                .ToList();
            var shippingAddressesByCustomer = new Dictionary<int, Address>();
            if (customerIdsWithoutAddress.Count > 0)
            {
                // Ordering by IsDefault descending puts default addresses first. Taking First per
                // EntityId then prefers the customer's default shipping address.
                var rawAddresses = await context.Addresses
                    .AsNoTracking()
                    .Include(a => a.City)
                    .Where(a => a.EntityType == "BusinessPartner" && customerIdsWithoutAddress.Contains(a.EntityId) && a.IsShippingAddress)
                    .OrderByDescending(a => a.IsDefault ? 1 : 0)
                    .ToListAsync();
                shippingAddressesByCustomer = rawAddresses
                    .GroupBy(a => a.EntityId)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            var routeCustomers = new List<RouteCustomerItem>();
            var routeOrder = 1;

            // Stops are numbered 1, 2, 3… in customer-name order. This is the starting route order
            // before any manual or automatic change.
            foreach (var cg in customerGroups.OrderBy(g => g.CustomerName))
            {
                var routeCust = new RouteCustomerItem
                {
                    CustomerId = cg.CustomerId,
                    CustomerName = cg.CustomerName,
                    OrderCount = cg.OrderCount,
                    TotalQuantity = cg.TotalQuantity,
                    RouteOrder = routeOrder++
                };

                Address? matchedAddress = null;
                // An explicit address id that was not found (zero, negative or missing) is not
                // looked up through the fallback dictionary, because that dictionary only holds
                // customers without an address id.
                if (cg.ShippingAddressId.HasValue && addresses.TryGetValue(cg.ShippingAddressId.Value, out var specificAddr))
                    matchedAddress = specificAddr;
                else if (shippingAddressesByCustomer.TryGetValue(cg.CustomerId, out var fallbackAddr))
                    matchedAddress = fallbackAddr;

                if (matchedAddress != null)
                {
                    // TrimEnd drops the trailing ", " when Neighborhood is empty, so "Main St" +
                    // ", " + "" shows as "Main St".
                    routeCust.Address = (matchedAddress.AddressLine1 + ", " + matchedAddress.Neighborhood).TrimEnd(',', ' ');
                    routeCust.CityName = matchedAddress.City?.CityName ?? "";
                    routeCust.AddressId = matchedAddress.Id;
                    // A latitude of zero counts as missing, so such an address is left for
                    // geocoding.
                    if (matchedAddress.Latitude is not null && matchedAddress.Latitude != 0)
                    {
                        routeCust.Latitude = matchedAddress.Latitude;
                        routeCust.Longitude = matchedAddress.Longitude;
                    }
                }

                routeCustomers.Add(routeCust);
            }

            RouteCustomers = new ObservableCollection<RouteCustomerItem>(routeCustomers);

            // Koordinatı eksik olanlar için otomatik geocode
            var missingCoordinates = routeCustomers.Where(r => !r.HasCoordinates && r.AddressId.HasValue).ToList();
            if (missingCoordinates.Count > 0)
            {
                // Not awaited, so IsLoading turns off while geocoding is still running under
                // IsGeocoding. That background task draws the route when it finishes.
                _ = AutoGeocodeAndRefreshAsync();
            }
            else
            {
                UpdateRouteDisplay();
            }
        }
        catch (Exception ex)
        {
            SetError($"Rota hazırlama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Koordinat eksik müşterileri modal açmadan arka planda geocode eder.
    /// </summary>
    private async Task AutoGeocodeAndRefreshAsync()
    {
        try
        {
            IsGeocoding = true;
            // Re-reads the current RouteCustomers list, since it may have changed since the task
            // was started.
            var missing = RouteCustomers.Where(c => !c.HasCoordinates && c.AddressId.HasValue).ToList();
            if (missing.Count == 0) { UpdateRouteDisplay(); return; }

            var addressIds = missing.Select(c => c.AddressId!.Value).ToList();
            // The geocoding service is expected to store coordinates in the database. They are
            // then read back through a fresh context and copied onto the items.
            var geocodedCount = await _geocodingService.GeocodeCustomerAddressesAsync(addressIds);

            // Koordinatları yeni bir DbContext ile DB'den oku
            using var context = await _contextFactory.CreateDbContextAsync();
            var updatedAddresses = await context.Addresses.AsNoTracking()
                .Where(a => addressIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id);

            foreach (var cust in missing)
            {
                if (cust.AddressId is not null && updatedAddresses.TryGetValue(cust.AddressId.Value, out var a))
                {
                    cust.Latitude = a.Latitude;
                    cust.Longitude = a.Longitude;
                    // Raised by hand so that HasCoordinates and the map bindings refresh for items
                    // that were updated in place.
                    cust.NotifyCoordinateChanged();
                }
            }

            if (geocodedCount > 0)
            {
                // The success count is shown through the same message channel that errors use.
                SetError($"{geocodedCount} adres otomatik geocode edildi.");
            }
            UpdateRouteDisplay();
        }
        catch (Exception ex)
        {
            SetError($"Otomatik geocode hatası: {ex.Message}");
            // The route is still drawn with whatever coordinates exist when geocoding fails.
            UpdateRouteDisplay();
        }
        finally
        {
            IsGeocoding = false;
        }
    }

    /// <summary>Son hesaplanan rota geometrisi (Mapsui polyline render için). null = yok.</summary>
    public List<(double lat, double lon)>? LastRoutePolyline { get; private set; }

    /// <summary>
    /// Public entry for callers outside this view model that need the route redrawn.
    /// </summary>
    public void UpdateRouteDisplayPublic() => UpdateRouteDisplay();

    /// <summary>
    /// Fire-and-forget wrapper, so commands and property changes can trigger a redraw
    /// synchronously.
    /// </summary>
    private void UpdateRouteDisplay() => _ = UpdateRouteDisplayAsync();

    private async Task UpdateRouteDisplayAsync()
    {
        // Only stops with coordinates take part, in RouteOrder order. When there are none, the
        // values are reset and listeners are still notified.
        var mapCustomers = RouteCustomers.Where(c => c.HasCoordinates).OrderBy(c => c.RouteOrder).ToList();

        if (mapCustomers.Count == 0)
        {
            TotalRouteDistance = 0;
            EstimatedDuration = "-";
            LastRoutePolyline = null;
            RotaKaynagiUyarisi = null;
            RouteUpdated?.Invoke();
            return;
        }

        // Depo koordinatı tek noktadan: FactoryLatitude/FactoryLongitude.
        var waypoints = new List<RouteWaypoint>
        {
            new(RouteOptimizationService.FactoryLatitude, RouteOptimizationService.FactoryLongitude, "ANA DEPO")
        };
        foreach (var c in mapCustomers)
            waypoints.Add(new RouteWaypoint(c.Latitude!.Value, c.Longitude!.Value, c.CustomerName));
        // The depot is always the first waypoint and is added again as the last one only when
        // ReturnToDepot is set.
        if (ReturnToDepot)
            waypoints.Add(new RouteWaypoint(RouteOptimizationService.FactoryLatitude, RouteOptimizationService.FactoryLongitude, "ANA DEPO (Dönüş)"));

        // Gerçek yol mesafesi (seçilen sıra aynen gider).
        var osrmResult = await _geocodingService.ComputeRouteAsync(waypoints);

        if (osrmResult is not null)
        {
            TotalRouteDistance = osrmResult.DistanceKm;
            // Whole minutes, truncated: 135.7 becomes 135, shown as "2 saat 15 dk". Values under
            // an hour show only minutes.
            var durSec = (int)osrmResult.DurationMinutes;
            var durH = durSec / 60;
            var durM = durSec % 60;
            EstimatedDuration = durH > 0 ? $"{durH} saat {durM} dk" : $"{durM} dk";
            LastRoutePolyline = osrmResult.DecodedPoints;
            RotaKaynagiUyarisi = null; // gerçek yol — uyarı gösterme
        }
        else
        {
            // Kuş uçuşu son çare (UI uyarısı ile).
            var routePoints = RouteCustomers.Select(c => new RoutePoint
            {
                Latitude = c.Latitude,
                Longitude = c.Longitude,
                RouteOrder = c.RouteOrder
            }).ToList();
            TotalRouteDistance = _routeService.CalculateTotalDistance(routePoints);
            // Converts straight-line km to minutes at 40 km per hour. For example, 50 km gives 75
            // minutes, shown as "1 saat 15 dk".
            var durMsTahmini = (int)Math.Round((TotalRouteDistance / 40.0) * 60.0);
            var durH = durMsTahmini / 60;
            var durM = durMsTahmini % 60;
            EstimatedDuration = durH > 0 ? $"{durH} saat {durM} dk" : $"{durM} dk";
            LastRoutePolyline = null;
            // Sağlayıcının son uyarısı varsa mesaja eklenir.
            var saglayiciUyarisi = _geocodingService.SonSaglayiciUyarisi;
            // The route-source warning tells the UI that the figures are estimates. The provider's
            // last message is appended when it has one.
            RotaKaynagiUyarisi = "≈ Kuş uçuşu tahmin (gerçek yol alınamadı)"
                + (string.IsNullOrWhiteSpace(saglayiciUyarisi) ? "" : " — " + saglayiciUyarisi);
        }
        // Raised on both branches so the map can redraw from LastRoutePolyline, which is null on
        // the estimate branch.
        RouteUpdated?.Invoke();
    }

    [RelayCommand]
    private void MoveCustomerUp(RouteCustomerItem customer)
    {
        var index = RouteCustomers.IndexOf(customer);
        // Also returns for -1, when the item is not in the list. Positions and RouteOrder values
        // are swapped together so they stay consistent.
        if (index <= 0) return;

        var prev = RouteCustomers[index - 1];
        (customer.RouteOrder, prev.RouteOrder) = (prev.RouteOrder, customer.RouteOrder);
        RouteCustomers.Move(index, index - 1);
        UpdateRouteDisplay();
    }

    [RelayCommand]
    private void MoveCustomerDown(RouteCustomerItem customer)
    {
        var index = RouteCustomers.IndexOf(customer);
        // Returns for items not found and for the last item.
        if (index < 0 || index >= RouteCustomers.Count - 1) return;

        var next = RouteCustomers[index + 1];
        (customer.RouteOrder, next.RouteOrder) = (next.RouteOrder, customer.RouteOrder);
        RouteCustomers.Move(index, index + 1);
        UpdateRouteDisplay();
    }

    [RelayCommand]
    private void AutoOptimizeRoute()
    {
        // CustomerId is set to the list index and not the real customer, so each optimized point
        // can be mapped back to its RouteCustomerItem.
        var routePoints = RouteCustomers.Select((c, idx) => new RoutePoint
        {
            CustomerId = idx,
            CustomerName = c.CustomerName,
            Address = c.Address,
            Latitude = c.Latitude,
            Longitude = c.Longitude,
            RouteOrder = c.RouteOrder,
            OrderCount = c.OrderCount,
            TotalQuantity = c.TotalQuantity,
            AddressId = c.AddressId
        }).ToList();

        var optimized = _routeService.OptimizeRoute(routePoints);

        // The collection is rebuilt in the order the optimizer returns. Each item takes the
        // RouteOrder that the service assigned to it.
        var currentCustomers = RouteCustomers.ToList();
        var newCollection = new ObservableCollection<RouteCustomerItem>();
        foreach (var r in optimized)
        {
            var c = currentCustomers[r.CustomerId];
            c.RouteOrder = r.RouteOrder;
            newCollection.Add(c);
        }
        RouteCustomers = newCollection;
        UpdateRouteDisplay();
    }

    #endregion
}
