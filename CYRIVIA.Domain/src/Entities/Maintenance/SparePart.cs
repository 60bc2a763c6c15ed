using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Maintenance
{
    /// <summary>
    /// Spare part / replacement part entity
    /// </summary>
    public class SparePart : BaseEntity
    {
        /// <summary>
        /// Unique part code
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string PartCode { get; set; } = string.Empty;

        /// <summary>
        /// Part name
        /// </summary>
        [Required]
        [MaxLength(200)]
        public string PartName { get; set; } = string.Empty;

        /// <summary>
        /// Part description
        /// </summary>
        [MaxLength(500)]
        public string? Description { get; set; }

        /// <summary>
        /// Manufacturer name
        /// </summary>
        [MaxLength(100)]
        public string? Manufacturer { get; set; }

        /// <summary>
        /// Manufacturer part number
        /// </summary>
        [MaxLength(100)]
        public string? ManufacturerPartNumber { get; set; }

        // Product Reference

        /// <summary>
        /// Reference to Product master (for inventory tracking)
        /// </summary>
        public int? ProductId { get; set; }

        /// <summary>
        /// Navigation property to Product
        /// </summary>
        public Product? Product { get; set; }

        // Warehouse Location

        /// <summary>
        /// Default warehouse for this part
        /// </summary>
        public int? WarehouseId { get; set; }

        /// <summary>
        /// Navigation property to Warehouse
        /// </summary>
        public MDM.Warehouse? Warehouse { get; set; }

        /// <summary>
        /// Specific location code within warehouse
        /// </summary>
        [MaxLength(50)]
        public string? WarehouseLocationCode { get; set; }

        // Stock Management

        /// <summary>
        /// Current stock quantity
        /// </summary>
        public decimal StockQuantity { get; set; }

        /// <summary>
        /// Minimum stock level (alert threshold)
        /// </summary>
        public decimal MinimumStock { get; set; }

        /// <summary>
        /// Reorder point (trigger to create purchase request)
        /// </summary>
        public decimal ReorderPoint { get; set; }

        /// <summary>
        /// Quantity to order when reordering
        /// </summary>
        public decimal ReorderQuantity { get; set; }

        // Cost

        /// <summary>
        /// Unit price (for costing and purchasing)
        /// </summary>
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Lead time in days (for procurement planning)
        /// </summary>
        public int? LeadTimeDays { get; set; }

        /// <summary>
        /// Additional notes
        /// </summary>
        [MaxLength(500)]
        public string? Notes { get; set; }

        // Navigation Properties

        /// <summary>
        /// Maintenance plan details that require this part
        /// </summary>
        public ICollection<MaintenancePlanDetail> MaintenancePlanDetails { get; set; } = new List<MaintenancePlanDetail>();

        /// <summary>
        /// Usage history in work orders
        /// </summary>
        public ICollection<SparePartUsage> Usages { get; set; } = new List<SparePartUsage>();
    }

    /// <summary>
    /// Record of spare part usage in a work order
    /// </summary>
    public class SparePartUsage : BaseEntity
    {
        /// <summary>
        /// Reference to spare part
        /// </summary>
        public int SparePartId { get; set; }

        /// <summary>
        /// Navigation property to SparePart
        /// </summary>
        public SparePart SparePart { get; set; } = null!;

        /// <summary>
        /// Reference to work order
        /// </summary>
        public int WorkOrderId { get; set; }

        /// <summary>
        /// Navigation property to WorkOrder
        /// </summary>
        public WorkOrder WorkOrder { get; set; } = null!;

        /// <summary>
        /// Date when part was used
        /// </summary>
        public DateTime UsageDate { get; set; }

        /// <summary>
        /// Quantity used
        /// </summary>
        public decimal Quantity { get; set; }

        /// <summary>
        /// Unit price at time of usage
        /// </summary>
        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Total price (Quantity * UnitPrice)
        /// </summary>
        public decimal TotalPrice { get; set; }

        /// <summary>
        /// Employee who used/installed the part
        /// </summary>
        public int? UsedById { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public CYRIVIA.Domain.Entities.HR.Employee? UsedBy { get; set; }

        /// <summary>
        /// Additional notes about usage
        /// </summary>
        [MaxLength(500)]
        public string? Notes { get; set; }
    }
}
