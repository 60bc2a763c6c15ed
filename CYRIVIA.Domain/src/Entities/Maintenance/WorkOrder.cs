using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.Maintenance
{
    /// <summary>
    /// Work order entity for maintenance tasks
    /// </summary>
    public class WorkOrder : BaseEntity
    {
        /// <summary>
        /// Auto-generated or manual work order number
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string WorkOrderNumber { get; set; } = string.Empty;

        /// <summary>
        /// Work order title/summary
        /// </summary>
        [MaxLength(200)]
        public string? Title { get; set; }

        /// <summary>
        /// Detailed description of work
        /// </summary>
        [MaxLength(1000)]
        public string? Description { get; set; }

        /// <summary>
        /// Type of work order
        /// </summary>
        public WorkOrderType Type { get; set; }

        /// <summary>
        /// Priority level
        /// </summary>
        public WorkOrderPriority Priority { get; set; } = WorkOrderPriority.Medium;

        /// <summary>
        /// Current status
        /// </summary>
        public WorkOrderStatus Status { get; set; }

        // Equipment Reference

        /// <summary>
        /// Equipment to be maintained
        /// </summary>
        public int EquipmentId { get; set; }

        /// <summary>
        /// Navigation property to Equipment
        /// </summary>
        public Equipment Equipment { get; set; } = null!;

        // Maintenance Plan Reference (if preventive)

        /// <summary>
        /// Reference to parent maintenance plan (for preventive WOs)
        /// </summary>
        public int? MaintenancePlanId { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public MaintenancePlan? MaintenancePlan { get; set; }

        // Scheduling

        /// <summary>
        /// Date when work was requested
        /// </summary>
        public DateTime RequestedDate { get; set; }

        /// <summary>
        /// Scheduled start date
        /// </summary>
        public DateTime? ScheduledStartDate { get; set; }

        /// <summary>
        /// Scheduled end date
        /// </summary>
        public DateTime? ScheduledEndDate { get; set; }

        /// <summary>
        /// Actual start date
        /// </summary>
        public DateTime? ActualStartDate { get; set; }

        /// <summary>
        /// Actual end date
        /// </summary>
        public DateTime? ActualEndDate { get; set; }

        // Personnel

        /// <summary>
        /// Employee who requested the work
        /// </summary>
        public int? RequestedById { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public Employee? RequestedBy { get; set; }

        /// <summary>
        /// Technician/employee assigned to work
        /// </summary>
        public int? AssignedToId { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public Employee? AssignedTo { get; set; }

        /// <summary>
        /// Employee who completed the work
        /// </summary>
        public int? CompletedById { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public Employee? CompletedBy { get; set; }

        // Time Tracking

        /// <summary>
        /// Estimated duration in minutes
        /// </summary>
        public int EstimatedDurationMinutes { get; set; }

        /// <summary>
        /// Actual duration in minutes
        /// </summary>
        public int? ActualDurationMinutes { get; set; }

        // Costs

        /// <summary>
        /// Estimated labor cost
        /// </summary>
        public decimal? EstimatedLaborCost { get; set; }

        /// <summary>
        /// Estimated parts cost
        /// </summary>
        public decimal? EstimatedPartsCost { get; set; }

        /// <summary>
        /// Actual labor cost
        /// </summary>
        public decimal? ActualLaborCost { get; set; }

        /// <summary>
        /// Actual parts cost
        /// </summary>
        public decimal? ActualPartsCost { get; set; }

        /// <summary>
        /// Total cost (labor + parts + external)
        /// </summary>
        public decimal? TotalCost { get; set; }

        // Completion Details

        /// <summary>
        /// Completion notes and observations
        /// </summary>
        [MaxLength(1000)]
        public string? CompletionNotes { get; set; }

        /// <summary>
        /// Reason for failure (if status is Failed)
        /// </summary>
        [MaxLength(500)]
        public string? FailureReason { get; set; }

        /// <summary>
        /// Root cause analysis for breakdowns
        /// </summary>
        [MaxLength(500)]
        public string? RootCause { get; set; }

        /// <summary>
        /// Downtime in minutes
        /// </summary>
        public int? DowntimeMinutes { get; set; }

        // Task Details

        /// <summary>
        /// Task lines of this work order
        /// </summary>
        public ICollection<WorkOrderDetail> Details { get; set; } = new List<WorkOrderDetail>();

        // Spare Parts Usage

        /// <summary>
        /// List of spare parts used in this work order
        /// </summary>
        public ICollection<SparePartUsage> SparePartUsages { get; set; } = new List<SparePartUsage>();

        /// <summary>
        /// Equipment maintenance records from this work order
        /// </summary>
        public ICollection<EquipmentMaintenance> MaintenanceRecords { get; set; } = new List<EquipmentMaintenance>();
    }

    /// <summary>
    /// Work order detail/task line
    /// </summary>
    public class WorkOrderDetail : BaseEntity
    {
        /// <summary>
        /// Parent work order ID
        /// </summary>
        public int WorkOrderId { get; set; }

        /// <summary>
        /// Navigation property to WorkOrder
        /// </summary>
        public WorkOrder WorkOrder { get; set; } = null!;

        /// <summary>
        /// Sequence number within work order
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// Task description
        /// </summary>
        [Required]
        [MaxLength(500)]
        public string TaskDescription { get; set; } = string.Empty;

        /// <summary>
        /// Task completion status
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Completion date
        /// </summary>
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// Employee who completed the task
        /// </summary>
        public int? CompletedById { get; set; }

        /// <summary>
        /// Navigation property
        /// </summary>
        public Employee? CompletedBy { get; set; }

        /// <summary>
        /// Actual time taken in minutes
        /// </summary>
        public int? ActualMinutes { get; set; }

        /// <summary>
        /// Notes for this task
        /// </summary>
        [MaxLength(500)]
        public string? Notes { get; set; }
    }
}
