/*
 * Holds a project's header data: code, name, customer, status, priority, planned and actual dates,
 * budget, manager, department and progress. It is the root that the task, milestone, resource,
 * cost and document entities point back to through their ProjectId. A new instance starts as
 * Planned with Normal priority and zero progress. The actual dates and ActualCost are nullable, so
 * a project with no recorded values can be told apart from one that has them.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje ana entity'si
    /// </summary>
    public class ProjectEntity : BaseEntity
    {
        [Required]
        [MaxLength(50)]
        public string ProjectCode { get; set; } = string.Empty;

        [Required]
        [MaxLength(200)]
        public string ProjectName { get; set; } = string.Empty;

        [MaxLength(2000)]
        public string? Description { get; set; }

        // Müşteri
        public int? CustomerId { get; set; }
        public BusinessPartner? Customer { get; set; }

        // Proje Durumu
        public ProjectStatus Status { get; set; } = ProjectStatus.Planned;
        public ProjectPriority Priority { get; set; } = ProjectPriority.Normal;

        // Tarihler
        public DateTime PlannedStartDate { get; set; }
        public DateTime PlannedEndDate { get; set; }
        /// <summary>
        /// The actual dates are null until they are recorded. The planned dates are non-nullable
        /// and hold DateTime.MinValue if they are never set.
        /// </summary>
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }

        // Bütçe
        public decimal? BudgetAmount { get; set; }
        public int? BudgetCurrencyId { get; set; }
        public Currency? BudgetCurrency { get; set; }

        // Gerçekleşen
        public decimal? ActualCost { get; set; }

        // Proje Yöneticisi
        public int? ProjectManagerId { get; set; }
        public Employee? ProjectManager { get; set; }

        // Departman
        public int? DepartmentId { get; set; }
        public Department? Department { get; set; }

        // İlerleme
        public int ProgressPercent { get; set; } = 0;

        // Navigation
        public ICollection<ProjectTask> Tasks { get; set; } = new List<ProjectTask>();
        /// <summary>
        /// Each child collection starts as an empty list rather than null, so callers can add to it
        /// or count it without a null check.
        /// </summary>
        public ICollection<ProjectMilestone> Milestones { get; set; } = new List<ProjectMilestone>();
        public ICollection<ProjectResource> Resources { get; set; } = new List<ProjectResource>();
        public ICollection<ProjectCost> Costs { get; set; } = new List<ProjectCost>();
        public ICollection<ProjectDocument> Documents { get; set; } = new List<ProjectDocument>();

        [MaxLength(500)] public string? Notes { get; set; }
    }
}
