/*
 * Defines a maintenance plan for one equipment item and its spare-part detail lines. Each line
 * links back to its plan through MaintenancePlanId, and the plan holds its lines in Details.
 */
namespace CYRIVIA.Domain.Entities.Maintenance;

/// <summary>Bir ekipmanın periyodik (önleyici) bakım planı.</summary>
public class MaintenancePlan : BaseEntity
{
    public int EquipmentId { get; set; }
    /// <summary>
    /// Non-null with null!. It is filled by loading or assignment, not by this class.
    /// </summary>
    public Equipment Equipment { get; set; } = null!;
    public ICollection<MaintenancePlanDetail> Details { get; set; } = new List<MaintenancePlanDetail>();
}

/// <summary>Bakım planında kullanılacak yedek parça satırı.</summary>
public class MaintenancePlanDetail : BaseEntity
{
    public int MaintenancePlanId { get; set; }
    public MaintenancePlan MaintenancePlan { get; set; } = null!;
    /// <summary>
    /// Nullable, so a detail line can exist without a spare part.
    /// </summary>
    public int? SparePartId { get; set; }
    public SparePart? SparePart { get; set; }
}
