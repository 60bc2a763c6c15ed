using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Muayene emri: bir mal kabul satırı, üretim teslimi veya partisi için açılan kalite kontrolü.
/// Parametreleri (Details) muayene planından kopyalanır.
/// </summary>
public class InspectionOrder : BaseEntity
{
    public string OrderNumber { get; set; } = string.Empty;
    public InspectionOrderType Type { get; set; }
    public InspectionOrderStatus Status { get; set; } = InspectionOrderStatus.Planned;
    public InspectionResult Result { get; set; } = InspectionResult.Pending;

    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public string? LotNumber { get; set; }
    public string? BatchNumber { get; set; }
    public decimal OrderQuantity { get; set; }
    public decimal? AcceptedQuantity { get; set; }
    public decimal? RejectedQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }

    /// <summary>Mal kabulden açıldıysa belge ve satırı; üretimden açıldıysa null.</summary>
    public int? GoodsReceiptId { get; set; }
    public int? GoodsReceiptDetailId { get; set; }

    public DateTime OrderDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }
    public int? InspectorId { get; set; }

    /// <summary>Açılıştaki bilgi (ör. depo tespiti damgası).</summary>
    public string? Description { get; set; }
    public string? Notes { get; set; }

    public virtual ICollection<InspectionOrderDetail> Details { get; set; } = new List<InspectionOrderDetail>();
}

/// <summary>Muayene emrinin bir ölçüm parametresi ve sonucu.</summary>
public class InspectionOrderDetail : BaseEntity
{
    public int InspectionOrderId { get; set; }
    public virtual InspectionOrder? InspectionOrder { get; set; }
    public int Sequence { get; set; }
    public string? ParameterCode { get; set; }
    public string? ParameterName { get; set; }
    public string? TestMethod { get; set; }
    public decimal? TargetValue { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public decimal? ActualValue { get; set; }
    public string? UnitOfMeasure { get; set; }
    public bool IsCriticalControl { get; set; }
    public bool IsRequired { get; set; } = true;
    public InspectionResult Result { get; set; } = InspectionResult.Pending;
    /// <summary>Ölçülen değerin hedeften sapması ve yüzdesi; ölçüm girildiğinde yazılır.</summary>
    public decimal? Deviation { get; set; }
    public decimal? DeviationPercent { get; set; }
    public DateTime? TestedAt { get; set; }
    public int? TestedById { get; set; }
}
