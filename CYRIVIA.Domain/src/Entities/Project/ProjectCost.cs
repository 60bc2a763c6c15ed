/*
 * Records one cost entry against a project, with its type, date, amount, currency, billing flag
 * and approval data. It belongs to ProjectEntity.Costs through ProjectId and can also point to a
 * task or a resource.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje maliyeti
    /// </summary>
    public class ProjectCost : BaseEntity
    {
        public int ProjectId { get; set; }
        /// <summary>
        /// Set to null! so the non-nullable reference compiles; it stays null until the project is
        /// loaded or assigned.
        /// </summary>
        public ProjectEntity Project { get; set; } = null!;

        // İlişkili Görev
        public int? TaskId { get; set; }
        public ProjectTask? Task { get; set; }

        // Maliyet tipi
        public CostType CostType { get; set; }

        [Required]
        [MaxLength(200)]
        public string Description { get; set; } = string.Empty;

        // Maliyeti
        public DateTime CostDate { get; set; }

        // Tutar
        public decimal Amount { get; set; }
        /// <summary>
        /// Nullable, so a cost can be saved with no currency linked to its Amount.
        /// </summary>
        public int? CurrencyId { get; set; }
        public Currency? Currency { get; set; }

        // Kaynak Maliyeti
        public int? ResourceId { get; set; }
        public ProjectResource? Resource { get; set; }

        // Faturalanabilir mi?
        public bool IsBillable { get; set; } = false;

        // Onaylanmış mı?
        public bool IsApproved { get; set; } = false;

        // Onaylayan
        public int? ApprovedById { get; set; }
        public Employee? ApprovedBy { get; set; }

        [MaxLength(500)] public string? Notes { get; set; }
    }
}
