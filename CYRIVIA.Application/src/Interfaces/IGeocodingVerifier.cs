/*
 * Describes the outcome of checking a geocoded address: a verdict plus coordinates, resolved city
 * and district, and distance to the nearest city; only the Dogrulandi verdict sets CanWrite.
 */
namespace CYRIVIA.Application.Interfaces;

public enum GeocodeVerdict
{
    Dogrulandi,

    Unknown,

    OutOfCity,

    TooFarFromPoint
}

/// <summary>
/// Coordinates and place fields are nullable, so a result whose verdict is not Dogrulandi can be
/// built without them.
/// </summary>
public sealed record GeocodeVerification(
    GeocodeVerdict Verdict,
    decimal? Latitude,
    decimal? Longitude,
    string? ResolvedCity,
    string? ResolvedDistrict,
    string? DisplayName,
    double? CityDistanceKm,
    string? NearestCity,
    string Message,
    string? Provider = null)
{
    /// <summary>Shipments.Coordinates'a yalnızca "Dogrulandi" sayabiliriz.</summary>
    public bool CanWrite => Verdict == GeocodeVerdict.Dogrulandi;
}
