/*
 * Holds a supplier's contact person together with a computed display name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>Tedarikçinin yetkili kişisi.</summary>
public class SupplierContact : BaseEntity
{
    public int SupplierId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public bool IsPrimaryContact { get; set; }

    /// <summary>
    /// NotMapped keeps FullName out of the table. A null LastName interpolates as empty and Trim
    /// drops the trailing space, so only FirstName remains.
    /// </summary>
    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
