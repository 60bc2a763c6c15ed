namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Kullanıcı rolü. RoleLevel küçüldükçe rol önceliklidir; DepartmentId rolün bağlı olduğu departmandır.
/// </summary>
public class Role : BaseEntity
{
    public string RoleCode { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public string? RoleDescription { get; set; }
    public int RoleLevel { get; set; }
    public bool IsSystemRole { get; set; }
    public int? DepartmentId { get; set; }
}
