namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Cihazdan okunan tek bir vuruş (giriş/çıkış).</summary>
public class TimeClockLog : BaseEntity
{
    public int DeviceId { get; set; }
    public TimeClockDevice? Device { get; set; }
    public int? EmployeeId { get; set; }
    /// <summary>Cihazdaki kayıt no (eşleşmemiş personelde de dolu).</summary>
    public string? EmployeeCode { get; set; }
    public DateTime LogDateTime { get; set; }
    /// <summary>"IN", "OUT" ya da yön bilinmiyorsa null.</summary>
    public string? LogType { get; set; }
    public string? RawData { get; set; }
    public bool IsProcessed { get; set; }
    public DateTime? ProcessedAt { get; set; }
}
