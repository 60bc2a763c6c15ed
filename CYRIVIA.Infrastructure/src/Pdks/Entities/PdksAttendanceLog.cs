using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

public class PdksAttendanceLog
{
    /// <summary>
    /// The key is long to allow for high row counts.
    /// </summary>
    public long Id { get; set; }
    
    /// <summary>Cihaz ID referansı</summary>
    public int DeviceId { get; set; }
    
    /// <summary>SDK'dan gelen Enroll ID</summary>
    public int EnrollId { get; set; }
    
    /// <summary>Personel ID referansı (opsiyonel, eşleştirilemiyorsa null)</summary>
    public int? PersonnelId { get; set; }
    
    /// <summary>Personel adı (cache için)</summary>
    [MaxLength(200)]
    public string? PersonnelName { get; set; }
    
    /// <summary>Doğrulama modu (1=Parmak, 2=Kart, 15=Face, vs.)</summary>
    public int VerifyMode { get; set; }
    
    /// <summary>Event zamanı (cihazdan gelen)</summary>
    public DateTime EventTime { get; set; }
    
    /// <summary>Kayıt zamanı (server'a geliş)</summary>
    public DateTime ReceivedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// This defaults to Both when the source does not set a mode. EventTime comes from the device
    /// clock, while ReceivedAt is the server's local time at construction, so the two can differ.
    /// PersonnelId stays null when no personnel match the EnrollId.
    /// </summary>
    public PdksDeviceMode DeviceMode { get; set; } = PdksDeviceMode.Both;
    
    /// <summary>Cihaz adı (cache için)</summary>
    [MaxLength(100)]
    public string? DeviceName { get; set; }
    
    /// <summary>Kaynak (realtime, poll, batch)</summary>
    [MaxLength(20)]
    public string Source { get; set; } = "realtime";
}
