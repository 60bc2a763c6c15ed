/*
 * Declares geocoding inputs: a depot as a named fixed coordinate, and a request whose address
 * parts, city id and context all default to null.
 */
namespace CYRIVIA.Application.Interfaces;

public record DepotLocation(
    decimal Latitude, 
    decimal Longitude, 
    string Name);

public record GeocodeRequest(
    string? Neighborhood = null,
    string? StreetName = null,
    string? BuildingNumber = null,
    string? AddressLine1 = null,
    string? DistrictName = null,
    string? CityName = null,
    int? CityId = null,
    string? Context = null);
