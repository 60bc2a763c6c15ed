namespace CYRIVIA.Application.Interfaces;

/// <summary>
/// Koordinat doğrulamasının gözlemi: kayıtlı il ile uyumlu, il uyuşmazlığı, kapsama dışı ya da
/// konum verisi yok.
/// </summary>
public enum CoordinateStatus
{
    Ok,
    CityMismatch,
    OutOfCoverage,
    NoLocationData
}
