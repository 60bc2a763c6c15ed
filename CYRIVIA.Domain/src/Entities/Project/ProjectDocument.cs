/*
 * Describes a file attached to a project: its stored path, type, size and version, and the
 * employee who uploaded it. It belongs to ProjectEntity.Documents through ProjectId.
 */
using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.HR;

namespace CYRIVIA.Domain.Entities.Project
{
    /// <summary>
    /// Proje dökümanı
    /// </summary>
    public class ProjectDocument : BaseEntity
    {
        public int ProjectId { get; set; }
        public ProjectEntity Project { get; set; } = null!;

        // Döküman bilgisi
        [Required]
        [MaxLength(200)]
        public string DocumentName { get; set; } = string.Empty;

        [MaxLength(500)]
        public string? Description { get; set; }

        // Dosya bilgisi
        [Required]
        [MaxLength(500)]
        public string FilePath { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? FileType { get; set; }  // PDF, DOCX, XLSX, JPG

        /// <summary>
        /// Nullable, so a size that was never set is kept apart from a zero-byte file.
        /// </summary>
        public long? FileSize { get; set; }  // Bytes

        // Versiyon
        [MaxLength(50)]
        public string? Version { get; set; }

        // Yükleyen
        public int UploadedById { get; set; }
        /// <summary>
        /// The uploader is required here, because UploadedById is a non-nullable int, unlike the
        /// optional employee links on the other project entities.
        /// </summary>
        public Employee UploadedBy { get; set; } = null!;

        public DateTime UploadedDate { get; set; }
    }
}
