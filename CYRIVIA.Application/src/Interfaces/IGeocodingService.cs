namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Adres → koordinat (Google Geocoding, anahtar yoksa OpenStreetMap Nominatim) ve duraklar arası
/// gerçek yol rotası (Google Routes). Rota alınamazsa null döner; çağıran kuş uçuşu hesaplar.
/// </summary>
public interface IGeocodingService
{
    /// <summary>Koordinatı olmayan müşteri adreslerini bulur, Addresses tablosuna yazar; yazılan adres sayısı.</summary>
    Task<int> GeocodeCustomerAddressesAsync(IReadOnlyCollection<int> addressIds, CancellationToken ct = default);

    /// <summary>Verilen sırayla duraklar arası yol rotası; alınamazsa null.</summary>
    Task<RoadRoute?> ComputeRouteAsync(IReadOnlyList<RouteWaypoint> waypoints, CancellationToken ct = default);

    /// <summary>Sağlayıcının son uyarısı (anahtar yok, kota, red...); yoksa null.</summary>
    string? SonSaglayiciUyarisi { get; }
}

/// <summary>Rotanın tek durağı.</summary>
public sealed record RouteWaypoint(decimal Latitude, decimal Longitude, string? Name = null);

/// <summary>Gerçek yol rotası: mesafe (km), süre (dakika), çözülmüş çizgi noktaları ve kodlanmış çizgi.</summary>
public sealed record RoadRoute(double DistanceKm, double DurationMinutes, List<(double Lat, double Lng)> DecodedPoints,
    string? EncodedPolyline = null);
