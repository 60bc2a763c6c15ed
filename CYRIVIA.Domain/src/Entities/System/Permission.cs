namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Yetki tanımı; kod (ör. SYS.USERS.VIEW) menü ve ekranların istediği izindir.
/// </summary>
public class Permission : BaseEntity
{
    public string PermissionCode { get; set; } = string.Empty;
    public string PermissionName { get; set; } = string.Empty;
    public string? ModuleName { get; set; }
    public string? PermissionGroup { get; set; }
    public string? ResourceType { get; set; }
    public string? RiskLevel { get; set; }
    public string? Description { get; set; }
}
