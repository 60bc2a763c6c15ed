/*
 * Marks a dated checkpoint within a project, ordered by SequenceNumber. It collects the tasks that
 * point to it through ProjectTask.MilestoneId.
 */
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje milestone'u (Kilometre taşı)
    /// </summary>
    public class ProjectMilestone : BaseEntity
    {
        public int ProjectId { get; set; }
        public ProjectEntity Project { get; set; } = null!;

        [Required]
        [MaxLength(50)]
        public string MilestoneCode { get; set; } = string.Empty;

        [Required]
        [MaxLength(200)]
        public string MilestoneName { get; set; } = string.Empty;

        [MaxLength(500)]
        public string? Description { get; set; }

        // Tarihler
        public DateTime PlannedDate { get; set; }
        /// <summary>
        /// IsCompleted and ActualDate are separate fields, and nothing here updates one when the
        /// other changes, so both must be set together.
        /// </summary>
        public DateTime? ActualDate { get; set; }

        // Durum
        public bool IsCompleted { get; set; } = false;

        // Sıralama
        public int SequenceNumber { get; set; }

        // Navigation
        public ICollection<ProjectTask> Tasks { get; set; } = new List<ProjectTask>();

        [MaxLength(500)] public string? Notes { get; set; }
    }
}
