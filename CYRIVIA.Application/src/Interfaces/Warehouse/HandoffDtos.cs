/*
 * Plain data carriers for the production-to-warehouse handoff: a handoff record as it is read
 * back, the request the warehouse side sends to accept it, and a candidate putaway location
 * together with the reason it was picked. None of the types hold logic. Status and quality status
 * travel as text, so a record can be shown without the domain enums.
 */
namespace CYRIVIA.Application.Interfaces.Warehouse
{
    /// <summary>
    /// Üretimden depoya teslim kaydı. Durum ve kalite durumu enum adlarıyla metin olarak taşınır.
    /// </summary>
    public class HandoffDto
    {
        public int Id { get; set; }
        public string HandoffNumber { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public int SourceId { get; set; }
        /// <summary>
        /// The batch link and the packaging-order link are both nullable, each paired with its
        /// display number, so a record can carry either, both or neither. SourceType and SourceId
        /// are not nullable.
        /// </summary>
        public int? ProductionBatchId { get; set; }
        public string? BatchNumber { get; set; }
        public int? PackagingOrderId { get; set; }
        public string? PackagingOrderNumber { get; set; }
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string LotNumber { get; set; } = string.Empty;
        public decimal ProducedQuantity { get; set; }
        /// <summary>
        /// Received and variance quantities are nullable, unlike ProducedQuantity. By the rule on
        /// AcceptHandoffRequest, producing 100 and receiving 98 gives a variance of 2.
        /// </summary>
        public decimal? ReceivedQuantity { get; set; }
        public decimal? VarianceQuantity { get; set; }
        public string? VarianceReason { get; set; }
        public int UnitId { get; set; }
        public string UnitCode { get; set; } = string.Empty;
        public DateTime? ExpiryDate { get; set; }
        public DateTime? ManufacturingDate { get; set; }
        public int TargetWarehouseId { get; set; }
        public string TargetWarehouseName { get; set; } = string.Empty;
        public int? TargetLocationId { get; set; }
        public string? TargetLocationCode { get; set; }
        /// <summary>
        /// The target and suggested locations are held apart, so the suggested cell can differ from
        /// the one actually used.
        /// </summary>
        public int? SuggestedLocationId { get; set; }
        public string? SuggestedLocationCode { get; set; }
        public bool QcRequired { get; set; }
        public string QualityStatus { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// StatusDisplay sits beside Status so a screen can show a readable label while Status
        /// keeps the enum name for comparisons.
        /// </summary>
        public string StatusDisplay { get; set; } = string.Empty;
        public int? HandedOverBy { get; set; }
        public DateTime? HandedOverDate { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int? ConfirmedBy { get; set; }
        public DateTime? ConfirmedDate { get; set; }
        /// <summary>
        /// The flag and the nullable lot id are separate fields, and this type does not enforce any
        /// pairing between them, so read InventoryLotId as optional.
        /// </summary>
        public bool IsInventoryCreated { get; set; }
        public int? InventoryLotId { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Depo tarafında teslimi kabul isteği. Varyans, üretilen miktar eksi teslim alınan miktardır.
    /// </summary>
    public class AcceptHandoffRequest
    {
        /// <summary>
        /// LocationId is a plain int here, so an accept request always names a location, whereas
        /// TargetLocationId on the record is nullable.
        /// </summary>
        public int LocationId { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public string? VarianceReason { get; set; }
        public int ReceivedBy { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// This is the accepting side's choice, kept separate from QcRequired on HandoffDto.
        /// </summary>
        public bool RequireQualityCheck { get; set; }
    }

    /// <summary>Yerleştirme için önerilen lokasyon ve öneri gerekçesi.</summary>
    public class LocationSuggestionDto
    {
        public int LocationId { get; set; }
        public string LocationCode { get; set; } = string.Empty;
        public string ZoneName { get; set; } = string.Empty;
        public decimal AvailableCapacity { get; set; }
        public decimal CurrentUtilization { get; set; }
        public string Reason { get; set; } = string.Empty;
        /// <summary>
        /// Marks a location that already holds the same product.
        /// </summary>
        public bool HasSameProduct { get; set; }
    }
}
