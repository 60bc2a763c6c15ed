/*
 * Describes one attendance device: its network endpoint, mode and status. New rows default to port
 * 5005, enabled and not master.
 */
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

public class PdksDevice
{
    public int Id { get; set; }
    
    [MaxLength(100)]
    public string Name { get; set; } = "";
    
    /// <summary>
    /// 45 characters fits the longest text form of an IPv6 address.
    /// </summary>
    [MaxLength(45)]
    public string IpAddress { get; set; } = "";
    
    public int Port { get; set; } = 5005;
    
    [MaxLength(50)]
    public string? SerialNumber { get; set; }
    
    public PdksDeviceMode DeviceMode { get; set; }

    public bool IsMaster { get; set; } = false;
    
    [MaxLength(100)]
    public string? ModelName { get; set; }
    
    [MaxLength(50)]
    public string? FirmwareVersion { get; set; }
    
    public DateTime? LastSeenAt { get; set; }
    
    public bool IsEnabled { get; set; } = true;
    
    /// <summary>
    /// Uses local time from DateTime.Now, not UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
