namespace CYRIVIA.Desktop.Services;

/// <summary>
/// <see cref="TurkishAddressParser"/> sonucu: mahalle, cadde/sokak, bina adı, kapı no ve sondaki
/// "ilçe / il" parçaları. Bulunamayan parça null kalır.
/// </summary>
public sealed record ParsedAddressParts(
    string? Neighborhood,
    string? Street,
    string? BuildingName,
    string? DoorNo,
    string? City,
    string? District);
