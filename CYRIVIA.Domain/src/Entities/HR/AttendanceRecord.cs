namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Personelin bir günlük devam kaydı (giriş/çıkış, çalışma süresi, geç kalma, durum).</summary>
public class AttendanceRecord : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public DateTime Date { get; set; }
    public TimeSpan? CheckInTime { get; set; }
    public TimeSpan? CheckOutTime { get; set; }
    public DateTime? CheckInDateTime { get; set; }
    /// <summary>Gece vardiyasında ertesi güne düşebilir.</summary>
    public DateTime? CheckOutDateTime { get; set; }
    public int? ShiftDefinitionId { get; set; }
    public ShiftDefinition? ShiftDefinition { get; set; }
    public decimal WorkHours { get; set; }
    public decimal OvertimeHours { get; set; }
    public int BreakMinutes { get; set; }
    public int LateMinutes { get; set; }
    public int EarlyLeaveMinutes { get; set; }
    public AttendanceStatus Status { get; set; }
    /// <summary>Durumun gerekçesi (izin, rapor, geç kalma açıklaması).</summary>
    public string? StatusReason { get; set; }
    /// <summary>Kaydın kaynağı: "PDKS", "MOBIL", elle giriş...</summary>
    public string? Source { get; set; }
    public string? DeviceId { get; set; }
    public string? IpAddress { get; set; }
    public int? LeaveRequestId { get; set; }
    public bool IsApproved { get; set; }
    public string? Notes { get; set; }
}
