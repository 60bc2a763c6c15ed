using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.Maintenance;

/// <summary>
/// Equipment category for grouping equipment (e.g., Production Machines, Packaging Machines)
/// </summary>
public class EquipmentCategory : BaseEntity
{
    /// <summary>
    /// CategoryCode is required and capped at 50 characters.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string CategoryCode { get; set; } = string.Empty;

    /// <summary>
    /// CategoryName is required and capped at 100 characters.
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string CategoryName { get; set; } = string.Empty;

    /// <summary>
    /// Optional description, capped at 500 characters.
    /// </summary>
    [MaxLength(500)]
    public string? Description { get; set; }

    /// <summary>
    /// Null for a top-level category; categories form a tree through ParentCategoryId.
    /// </summary>
    public int? ParentCategoryId { get; set; }
    /// <summary>
    /// Nothing in this class prevents a category from being its own ancestor.
    /// </summary>
    public EquipmentCategory? ParentCategory { get; set; }

    /// <summary>
    /// Sub-categories under this category (e.g., Mixers, Heater, Cooling Machine under Production Machines)
    /// </summary>
    public ICollection<EquipmentCategory> SubCategories { get; set; } = new List<EquipmentCategory>();

    /// <summary>
    /// The equipment assigned directly to this category.
    /// </summary>
    public ICollection<Equipment> Equipment { get; set; } = new List<Equipment>();
}
