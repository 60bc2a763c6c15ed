using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Operasyon Standart Prosedürü (Step Sheet / Job Instruction Sheet)
/// Günlük artı ürün hazırlık operasyonları (Yumurtala şeker/kakao karıştırma gibi)
/// </summary>
public class OperationProcedure : AuditableEntity
{
    [Required]
    [MaxLength(50)]
    public string ProcedureCode { get; set; } = string.Empty;
    [Required]
    [MaxLength(200)]
    public string ProcedureName { get; set; } = string.Empty;
    public int ProductId { get; set; }
    /// <summary>
    /// Starts at 1; nothing here increments it or stops two rows from sharing a code and version.
    /// </summary>
    public int Version { get; set; } = 1;
    [MaxLength(2000)]
    public string? Description { get; set; }
    /// <summary>
    /// EffectiveDate and ExpiryDate bound when the procedure applies; a null ExpiryDate means no
    /// end date.
    /// </summary>
    public DateTime EffectiveDate { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public ProcedureStatus Status { get; set; }
    /// <summary>
    /// ApprovedById and ApprovedDate are optional and are not tied to Status here.
    /// </summary>
    public int? ApprovedById { get; set; }
    public DateTime? ApprovedDate { get; set; }

    // Navigation
    public Product? Product { get; set; }
    public virtual ICollection<OperationStep> Steps { get; set; } = new List<OperationStep>();
}
