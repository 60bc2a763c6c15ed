namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// İzin türü (yıllık, hastalık, doğum …): varsayılan/azami gün, ücret ve onay kuralları.
/// </summary>
public class LeaveType : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public LeaveCategory Category { get; set; }
    public int DefaultDays { get; set; }
    public int MaxDays { get; set; }
    public bool IsPaid { get; set; }
    public bool IsSgkPaid { get; set; }
    public bool RequiresApproval { get; set; }
    public bool RequiresDocument { get; set; }
    public string? Description { get; set; }
    public string? Color { get; set; }
}
