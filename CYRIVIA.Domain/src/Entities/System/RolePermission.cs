namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Rolün bir izin üzerindeki hakları. Satırın olmaması erişim yok demektir.
/// </summary>
public class RolePermission : BaseEntity
{
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    public int PermissionId { get; set; }
    public Permission? Permission { get; set; }
    public bool CanCreate { get; set; }
    public bool CanRead { get; set; }
    public bool CanUpdate { get; set; }
    public bool CanDelete { get; set; }
    public bool CanApprove { get; set; }
    public bool CanExport { get; set; }
}
