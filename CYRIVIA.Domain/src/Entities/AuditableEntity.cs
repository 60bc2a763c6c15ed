/*
 * Base classes for stored entities: an integer Id, creation and modification stamps, active and
 * soft-delete flags, and an optional RowVersion byte array for auditable entities.
 */
namespace CYRIVIA.Domain.Entities;

public abstract class BaseEntity
{
    public int Id { get; set; }

    /// <summary>
    /// Set to the current UTC time when the object is constructed, so a freshly created entity is
    /// stamped even if nothing else assigns it.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public int? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public int? ModifiedBy { get; set; }

    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
}

public abstract class AuditableEntity : BaseEntity
{
    public byte[]? RowVersion { get; set; }
}
