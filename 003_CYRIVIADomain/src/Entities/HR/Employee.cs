using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Personel kartı.</summary>
public class Employee : AuditableEntity
{
    public string EmployeeCode { get; set; } = string.Empty;
    /// <summary>PDKS cihazındaki kayıt numarası (eşleşmiş personelde).</summary>
    public int? PdksEnrollId { get; set; }
    /// <summary>Sicil numarası.</summary>
    public string? RegistrationNumber { get; set; }
    /// <summary>T.C. kimlik numarası.</summary>
    public string? IdentityNumber { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime? BirthDate { get; set; }
    /// <summary>'E' erkek, 'K' kadın.</summary>
    public char? Gender { get; set; }
    public DateTime HireDate { get; set; }
    public DateTime? TerminationDate { get; set; }
    public string? WorkEmail { get; set; }

    public int? DepartmentId { get; set; }
    public virtual Department? Department { get; set; }
    public int? PositionId { get; set; }
    public virtual Position? Position { get; set; }
    /// <summary>Bağlı olduğu yönetici.</summary>
    public int? ManagerId { get; set; }
    public virtual Employee? Manager { get; set; }

    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
