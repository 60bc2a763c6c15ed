namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Personele bir tarihten itibaren atanan vardiya; WorkDays JSON listesi (1=Pzt … 7=Paz), boşsa her gün.</summary>
public class ShiftAssignment : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public int ShiftDefinitionId { get; set; }
    public ShiftDefinition? ShiftDefinition { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? WorkDays { get; set; }
}
