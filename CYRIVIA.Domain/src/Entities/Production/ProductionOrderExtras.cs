/*
 * Holds three entity types that hang off a production order through ProductionOrderId: its process
 * steps, its outputs and the lot quantities reserved for it. They carry data only, with no
 * methods, so any rule about their order or state is kept by the code that writes them.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>Üretim emrinin bir proses adımı (reçetenin üretim parametrelerinden kopyalanır).</summary>
public class ProductionOrderStep : BaseEntity
{
    public int ProductionOrderId { get; set; }
    public int Sequence { get; set; }
    public int StepType { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Each duration bound is nullable, so a step may set any of the minimum, target and maximum
    /// minutes, or none of them.
    /// </summary>
    public int? MinDurationMin { get; set; }
    public int? TargetDurationMin { get; set; }
    public int? MaxDurationMin { get; set; }
    public decimal? TempMin { get; set; }
    public decimal? TempMax { get; set; }
    /// <summary>Kritik kontrol noktası (HACCP).</summary>
    public bool IsCCP { get; set; }
    public string? Instructions { get; set; }
    /// <summary>0 bekliyor, 1 sürüyor, 2 tamamlandı.</summary>
    public int Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int? StartedBy { get; set; }
    public int? CompletedBy { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Üretim emrinin bir çıktısı (reçete çıktılarından; yan ürünler dahil).</summary>
public class ProductionOrderOutput : BaseEntity
{
    public int ProductionOrderId { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public decimal PlannedQuantity { get; set; }
    /// <summary>
    /// Null actual and scrap quantities mean no figure has been entered yet, which stays distinct
    /// from a recorded zero.
    /// </summary>
    public decimal? ActualQuantity { get; set; }
    public decimal? ScrapQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public bool IsInventoryProcessed { get; set; }
    public ProductionOutputStatus Status { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Üretim emri satırı için bir lottan ayrılan (rezerve edilen) miktar; serbest bırakılınca ReleasedDate dolar.</summary>
public class ProductionOrderReservation : BaseEntity
{
    public int ProductionOrderId { get; set; }
    /// <summary>
    /// Nullable, so a reservation may be tied to the order alone without naming one of its lines.
    /// </summary>
    public int? ProductionOrderLineId { get; set; }
    public int InventoryLotId { get; set; }
    public decimal Quantity { get; set; }
    public DateTime? ReleasedDate { get; set; }
}
