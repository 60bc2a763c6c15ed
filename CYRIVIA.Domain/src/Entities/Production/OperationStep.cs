/*
 * Holds one numbered step of an operation procedure: its type, name and instructions, timing
 * fields, optional work center and equipment, process parameters such as temperature limits, and
 * quality and safety flags. Only the required-value and length annotations constrain it here, and
 * no value is computed or cross-checked within the class.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.Maintenance;

namespace CYRIVIA.Domain.Entities.Production;

public class OperationStep : AuditableEntity
{
    public int ProcedureId { get; set; }
    public OperationProcedure? Procedure { get; set; }

    public int StepNumber { get; set; }
    public ProductionStepType StepType { get; set; }

    [Required]
    [MaxLength(100)]
    public string StepName { get; set; } = string.Empty;

    [MaxLength(2000)]
    public string? Instructions { get; set; }

    /// <summary>
    /// The four time fields are independent nullable integers, and TotalTime is stored as given
    /// rather than derived here from SetupTime, ProcessTime and WaitTime.
    /// </summary>
    public int? SetupTime { get; set; }
    public int? ProcessTime { get; set; }
    public int? WaitTime { get; set; }
    public int? TotalTime { get; set; }

    public int? WorkCenterId { get; set; }
    public WorkCenter? WorkCenter { get; set; }

    public int? EquipmentId { get; set; }
    public Equipment? Equipment { get; set; }

    public decimal? Temperature { get; set; }
    public decimal? MinTemperature { get; set; }
    public decimal? MaxTemperature { get; set; }
    public decimal? Humidity { get; set; }
    public decimal? Pressure { get; set; }
    public decimal? Speed { get; set; }

    public bool IsQualityCheckpoint { get; set; }
    public bool IsCriticalControlPoint { get; set; }

    [MaxLength(1000)]
    public string? QualityCheckInstructions { get; set; }

    [MaxLength(500)]
    public string? SafetyNotes { get; set; }

    [MaxLength(500)]
    public string? Notes { get; set; }
}
