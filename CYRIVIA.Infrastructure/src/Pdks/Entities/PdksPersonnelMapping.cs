/*
 * Plain data entity that links one employee, by id and an optional navigation, to a PDKS personnel
 * record, and keeps copies of the PDKS name and department and when the link was made.
 */
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// PDKS personeli ↔ CYRIVIA çalışanı eşleşmesi (otomatik ya da elle).
/// </summary>
public class PdksPersonnelMapping : BaseEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }
    public int PdksPersonnelId { get; set; }
    public int PdksEnrollId { get; set; }
    public string? PdksFullName { get; set; }
    public string? PdksDepartment { get; set; }
    public bool IsAutoMatched { get; set; }
    public DateTime MappedAt { get; set; }
}
