namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Kullanıcıya atanmış rol; ValidFrom–ValidTo aralığında geçerlidir (ValidTo boşsa süresiz).
/// </summary>
public class UserRole : BaseEntity
{
    public int UserId { get; set; }
    public User? User { get; set; }
    public int RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
}
