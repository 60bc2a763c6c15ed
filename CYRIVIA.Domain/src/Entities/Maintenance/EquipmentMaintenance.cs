namespace CYRIVIA.Domain.Entities.Maintenance;

/// <summary>Ekipmana yapılan bakımın kaydı; iş emrinden doğar.</summary>
public class EquipmentMaintenance : BaseEntity
{
    public int EquipmentId { get; set; }
    public Equipment Equipment { get; set; } = null!;
    public int? WorkOrderId { get; set; }
    public WorkOrder? WorkOrder { get; set; }
}
