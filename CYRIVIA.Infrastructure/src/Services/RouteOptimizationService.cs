namespace CYRIVIA.Infrastructure.Services;

/// <summary>Rota sıralamasında bir durak (müşteri adresi).</summary>
public class RoutePoint
{
    /// <summary>Çağıranın durağı geri bulması için anahtar.</summary>
    public int Key { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public int? AddressId { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public int RouteOrder { get; set; }
    public int OrderCount { get; set; }
    public decimal TotalQuantity { get; set; }

    public bool HasCoordinates => Latitude is not null && Longitude is not null && Latitude != 0 && Longitude != 0;
}

/// <summary>
/// Kuş uçuşu (haversine) mesafeye göre durak sıralaması: depodan en yakın komşu ile başlar,
/// ardından 2-opt ile kesişen bacakları düzeltir. Koordinatsız duraklar sona eklenir.
/// Gerçek yol mesafesi için <see cref="CYRIVIA.Application.Interfaces.IGeocodingService"/> kullanılır.
/// </summary>
public class RouteOptimizationService
{
    /// <summary>Ana depo (fabrika) enlemi — rota başlangıcı.</summary>
    public const decimal FactoryLatitude = 41.0082m;

    /// <summary>Ana depo (fabrika) boylamı — rota başlangıcı.</summary>
    public const decimal FactoryLongitude = 28.9784m;

    private const double EarthRadiusKm = 6371.0;

    /// <summary>
    /// Durakları sıralar ve RouteOrder'ı 1'den başlayarak yeniden yazar. Depo verilmezse ana depo
    /// kullanılır.
    /// </summary>
    public List<RoutePoint> OptimizeRoute(List<RoutePoint> points, decimal? depotLatitude = null, decimal? depotLongitude = null)
    {
        var depot = ((double)(depotLatitude ?? FactoryLatitude), (double)(depotLongitude ?? FactoryLongitude));
        var withCoords = points.Where(p => p.HasCoordinates).ToList();
        var ordered = new List<RoutePoint>(points.Count);

        // En yakın komşu
        var current = depot;
        var remaining = new List<RoutePoint>(withCoords);
        while (remaining.Count > 0)
        {
            var next = remaining.OrderBy(p => Haversine(current, Coord(p))).First();
            ordered.Add(next);
            remaining.Remove(next);
            current = Coord(next);
        }

        // 2-opt: bir bacağı ters çevirmek toplamı kısaltıyorsa çevir
        var improved = ordered.Count > 2;
        while (improved)
        {
            improved = false;
            for (var i = 0; i < ordered.Count - 1; i++)
            {
                for (var k = i + 1; k < ordered.Count; k++)
                {
                    var before = i == 0 ? depot : Coord(ordered[i - 1]);
                    var after = k == ordered.Count - 1 ? ((double, double)?)null : Coord(ordered[k + 1]);
                    var oldLen = Haversine(before, Coord(ordered[i])) + (after is { } a1 ? Haversine(Coord(ordered[k]), a1) : 0);
                    var newLen = Haversine(before, Coord(ordered[k])) + (after is { } a2 ? Haversine(Coord(ordered[i]), a2) : 0);
                    if (newLen + 1e-9 < oldLen)
                    {
                        ordered.Reverse(i, k - i + 1);
                        improved = true;
                    }
                }
            }
        }

        ordered.AddRange(points.Where(p => !p.HasCoordinates).OrderBy(p => p.RouteOrder));
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].RouteOrder = i + 1;
        return ordered;
    }

    /// <summary>
    /// Ana depodan başlayarak RouteOrder sırasıyla koordinatlı duraklar arasındaki kuş uçuşu
    /// toplam mesafe (km).
    /// </summary>
    public double CalculateTotalDistance(List<RoutePoint> points)
    {
        var current = ((double)FactoryLatitude, (double)FactoryLongitude);
        double total = 0;
        foreach (var p in points.Where(p => p.HasCoordinates).OrderBy(p => p.RouteOrder))
        {
            total += Haversine(current, Coord(p));
            current = Coord(p);
        }
        return total;
    }

    private static (double Lat, double Lng) Coord(RoutePoint p) => ((double)p.Latitude!.Value, (double)p.Longitude!.Value);

    /// <summary>İki nokta arası büyük daire mesafesi (km).</summary>
    public static double Haversine((double Lat, double Lng) a, (double Lat, double Lng) b)
    {
        static double Rad(double d) => d * Math.PI / 180.0;
        var dLat = Rad(b.Lat - a.Lat);
        var dLng = Rad(b.Lng - a.Lng);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }
}
