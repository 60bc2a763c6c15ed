/*
 * Describes a time clock device with its code and name, network address and port, connection type,
 * and last known online state and sync time.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Kart/parmak izi okuyucu (PDKS cihazı).</summary>
public class TimeClockDevice : BaseEntity
{
    public string DeviceCode { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string? IpAddress { get; set; }
    /// <summary>
    /// A plain int with no range check. It is 0 unless set.
    /// </summary>
    public int Port { get; set; }
    public string? ConnectionType { get; set; }
    public bool IsOnline { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string? Description { get; set; }
}
