namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Onay zinciri adımı: bir modülde rolün talebini üst rol (ParentRoleId) onaylar.
/// </summary>
public class ApprovalChain : BaseEntity
{
    public string Module { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public int? ParentRoleId { get; set; }
    public int ApprovalOrder { get; set; }
}
