/*
 * Models a project's work breakdown. Each task belongs to one project, may sit under a parent task
 * and a milestone, and may depend on other tasks through TaskDependency rows that carry a lag in
 * days. A new task starts as NotStarted with Normal priority and zero progress.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje görevi/aktivite
    /// </summary>
    public class ProjectTask : BaseEntity
    {
        public int ProjectId { get; set; }
        public ProjectEntity Project { get; set; } = null!;

        [Required]
        [MaxLength(50)]
        public string TaskCode { get; set; } = string.Empty;

        [Required]
        [MaxLength(200)]
        public string TaskName { get; set; } = string.Empty;

        [MaxLength(1000)]
        public string? Description { get; set; }

        // Üst görev (WBS hiyerarşisi)
        public int? ParentTaskId { get; set; }
        /// <summary>
        /// Self-reference: a null ParentTaskId makes this a top-level task, and SubTasks holds the
        /// tasks whose ParentTaskId points here.
        /// </summary>
        public ProjectTask? ParentTask { get; set; }
        public ICollection<ProjectTask> SubTasks { get; set; } = new List<ProjectTask>();

        // Milestone ile ilişkisi
        public int? MilestoneId { get; set; }
        public ProjectMilestone? Milestone { get; set; }

        // Atanan kişi
        public int? AssignedToId { get; set; }
        public Employee? AssignedTo { get; set; }

        // Durum ve ilerleme
        public TaskStatus Status { get; set; } = TaskStatus.NotStarted;
        public TaskPriority Priority { get; set; } = TaskPriority.Normal;
        public int ProgressPercent { get; set; } = 0;

        // Tarihler
        public DateTime PlannedStartDate { get; set; }
        public DateTime PlannedEndDate { get; set; }
        public DateTime? ActualStartDate { get; set; }
        public DateTime? ActualEndDate { get; set; }

        // Süre
        public int EstimatedHours { get; set; }
        public int? ActualHours { get; set; }

        // Bağımlılıklar
        public ICollection<TaskDependency> Dependencies { get; set; } = new List<TaskDependency>();
        /// <summary>
        /// Both collections hold TaskDependency rows, and each row carries two ProjectTask
        /// references. Each collection therefore has to be paired with either TaskId or
        /// DependsOnTaskId so the model can tell them apart.
        /// </summary>
        public ICollection<TaskDependency> Dependents { get; set; } = new List<TaskDependency>();

        // Sıralama
        public int SequenceNumber { get; set; }

        [MaxLength(500)] public string? Notes { get; set; }
    }

    /// <summary>
    /// Görev bağımlılığı (Predecessor/Successor)
    /// </summary>
    public class TaskDependency : BaseEntity
    {
        public int TaskId { get; set; }
        public ProjectTask Task { get; set; } = null!;

        /// <summary>
        /// The task in TaskId depends on the task in DependsOnTaskId. LagDays adds days to that
        /// link and defaults to 0.
        /// </summary>
        public int DependsOnTaskId { get; set; }
        public ProjectTask DependsOnTask { get; set; } = null!;

        public int LagDays { get; set; } = 0;
    }
}
