/*
 * Defines a position with code and name that may belong to a department through a nullable
 * DepartmentId.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Kadro / pozisyon; bir departmana bağlıdır.</summary>
public class Position : BaseEntity
{
    public string PositionCode { get; set; } = string.Empty;
    public string PositionName { get; set; } = string.Empty;
    public int? DepartmentId { get; set; }
    public virtual Department? Department { get; set; }
}
