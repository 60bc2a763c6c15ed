namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Vardiya tanımı; bitiş başlangıçtan küçükse vardiya gece yarısını aşar.</summary>
public class ShiftDefinition : BaseEntity
{
    public string ShiftCode { get; set; } = string.Empty;
    public string ShiftName { get; set; } = string.Empty;
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public decimal WorkingHours { get; set; }
    public int BreakDurationMinutes { get; set; }
    /// <summary>Lot numarasında kullanılan vardiya harfi (A, B, C).</summary>
    public char ShiftLetter { get; set; }
    public int SortOrder { get; set; }
    public string? Description { get; set; }
}
