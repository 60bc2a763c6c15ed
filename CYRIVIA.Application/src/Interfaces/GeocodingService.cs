using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Koordinat doğrulama sonucu: kayıtlı ilçe/il merkezine uzaklık,
/// en yakın yerleşim ve kullanıcıya gösterilecek mesaj.
/// Status bir gözlemdir; akışı engellemez, şüpheli kaydı görünür kılar.
/// </summary>
public record CoordinateVerification(
    CoordinateStatus Status,
    double? CityDistanceKm,
    string? RegisteredCity,
    string? NearestCity,
    double? NearestCityKm,
    string Message)
{
    /// <summary>
    /// Only mismatch, out-of-coverage and missing-location count as suspect; any other status,
    /// including one added later, is not flagged unless listed here.
    /// </summary>
    public bool IsSuspect => Status is CoordinateStatus.CityMismatch
                                    or CoordinateStatus.OutOfCoverage
                                    or CoordinateStatus.NoLocationData;
}

/// <summary>
/// Toplu geocode raporu.
/// </summary>
public record GeocodeBatchReport(
    int Total,
    int Written,
    int Rejected,
    int NotFound,
    int Cleared,
    List<string> Warnings
);
