/*
 * Describes a person enrolled on the attendance devices, tied to them by EnrollId. It holds name,
 * department, position, employee type and an active flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

public class PdksPersonnel
{
    public int Id { get; set; }
    
    /// <summary>SDK'dan gelen Enroll ID (benzersiz)</summary>
    public int EnrollId { get; set; }
    
    [MaxLength(100)]
    public string FirstName { get; set; } = "";
    
    [MaxLength(100)]
    public string LastName { get; set; } = "";
    
    /// <summary>
    /// Joins the names with a space and trims. A FirstName of "A" with an empty LastName gives "A",
    /// and two empty names give "". It is not stored.
    /// </summary>
    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();
    
    [MaxLength(100)]
    public string? Department { get; set; }
    
    [MaxLength(100)]
    public string? Position { get; set; }
    
    /// <summary>Çalışan tipi (İşçi/Memur/Sürekli İşçi)</summary>
    public PdksEmployeeType EmployeeType { get; set; }
    
    public int AdminLevel { get; set; } = 0;

    public bool IsActive { get; set; } = true;
    
    /// <summary>
    /// Local time; UpdatedAt stays null until something sets it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? UpdatedAt { get; set; }
}
