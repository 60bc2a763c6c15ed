/*
 * Defines a department that can point to a parent department, forming a tree, and to an employee
 * as its manager.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Departman; üst departmana bağlanarak ağaç oluşturur.</summary>
public class Department : BaseEntity
{
    public string DepartmentCode { get; set; } = string.Empty;
    public string DepartmentName { get; set; } = string.Empty;
    public int? ParentDepartmentId { get; set; }
    public virtual Department? ParentDepartment { get; set; }
    public int? ManagerEmployeeId { get; set; }
    /// <summary>
    /// The attribute names ManagerEmployeeId as the key for Manager, a pairing a name-based
    /// convention would not make on its own.
    /// </summary>
    [ForeignKey(nameof(ManagerEmployeeId))]
    public virtual Employee? Manager { get; set; }
    public int? CostCenterId { get; set; }
}
