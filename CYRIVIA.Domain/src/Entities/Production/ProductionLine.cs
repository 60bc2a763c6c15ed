namespace CYRIVIA.Domain.Entities.Production;

/// <summary>Üretim hattı; ürettiğini bağlı olduğu depoya verir.</summary>
public class ProductionLine : BaseEntity
{
    public string LineCode { get; set; } = string.Empty;
    public string LineName { get; set; } = string.Empty;
    public int WarehouseId { get; set; }
    public virtual MDM.Warehouse Warehouse { get; set; } = null!;
    /// <summary>Saatlik üretim kapasitesi.</summary>
    public decimal CapacityPerHour { get; set; }
    /// <summary>Hat durumu: "IDLE", "RUNNING", "STOPPED" ...</summary>
    public string Status { get; set; } = "IDLE";
    public DateTime? DeletedAt { get; set; }
}
