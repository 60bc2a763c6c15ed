/*
 * Assigns a person or an external resource to a project for a date range and an allocation share.
 * It carries an hourly rate and planned and actual hours, and ProjectCost can point to it through
 * ResourceId.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje kaynağı (çalışan, ekipman)
    /// </summary>
    public class ProjectResource : BaseEntity
    {
        public int ProjectId { get; set; }
        public ProjectEntity Project { get; set; } = null!;

        // Kaynak tipi
        public ResourceType ResourceType { get; set; }

        // Çalışan
        public int? EmployeeId { get; set; }
        /// <summary>
        /// Both the employee link and ExternalResourceName are optional, so a resource row can hold
        /// either one, both or neither.
        /// </summary>
        public Employee? Employee { get; set; }

        // Harici kaynak
        [MaxLength(200)]
        public string? ExternalResourceName { get; set; }

        [MaxLength(100)]
        public string? Role { get; set; }

        // Görev ataması
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int AllocationPercent { get; set; }

        // Maliyet
        public decimal? HourlyRate { get; set; }

        // Planlanan ve gerçek çalışma
        public int EstimatedHours { get; set; }
        public int? ActualHours { get; set; }

        [MaxLength(500)] public string? Notes { get; set; }
    }
}
