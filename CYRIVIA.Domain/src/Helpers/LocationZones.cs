/*
 * Holds uppercase string codes for location zones as const fields.
 */
namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Lokasyon bölge sabitleri: STORAGE/RECEIVING/SHIPPING/QC/QUARANTINE/PRODUCTION/STAGING.
/// </summary>
public static class LocationZones
{
    public const string Storage = "STORAGE";
    /// <summary>
    /// Receiving, Shipping and Qc use the same strings as the LocationTypes constants, so a bare
    /// value does not show whether it is a type or a zone.
    /// </summary>
    public const string Receiving = "RECEIVING";
    public const string Shipping = "SHIPPING";
    public const string Qc = "QC";
    public const string Quarantine = "QUARANTINE";
    public const string Production = "PRODUCTION";
    public const string Staging = "STAGING";
}
