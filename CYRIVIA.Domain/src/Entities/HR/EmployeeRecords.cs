/*
 * Defines four kinds of child records of an employee: education rows, family members, emergency
 * contacts and required-document checklist rows. Each is tied to one Employee by a required
 * EmployeeId with an optional navigation. An employee can have any number of each, and nothing
 * here enforces uniqueness.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Personel öğrenim geçmişi satırı.</summary>
public class EmployeeEducation : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public string? EducationLevel { get; set; }
    /// <summary>
    /// SchoolName defaults to an empty string; every other education field is optional.
    /// </summary>
    public string SchoolName { get; set; } = string.Empty;
    public string? DepartmentName { get; set; }
    public int? StartYear { get; set; }
    public int? GraduationYear { get; set; }
}

/// <summary>Personelin aile bireyi (eş/çocuk; AGİ ve SGK bakmakla yükümlü bilgisi).</summary>
public class EmployeeFamilyMember : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Relationship { get; set; }
    public string? IdentityNumber { get; set; }
    public DateTime? BirthDate { get; set; }
    /// <summary>
    /// A plain flag per member. Counting dependents is not done in this class.
    /// </summary>
    public bool IsDependent { get; set; }
}

/// <summary>Acil durumda aranacak kişi.</summary>
public class EmployeeEmergencyContact : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Relationship { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// This class does not limit how many of one employee's contacts are marked primary.
    /// </summary>
    public bool IsPrimary { get; set; }
}

/// <summary>Özlük dosyası zorunlu belge kontrol listesi satırı.</summary>
public class EmployeeDocumentChecklist : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    /// <summary>
    /// IsCollected and CollectedDate are set independently. The date is nullable, so a row not yet
    /// collected can leave it empty.
    /// </summary>
    public bool IsCollected { get; set; }
    public DateTime? CollectedDate { get; set; }
    /// <summary>Belge yönetimindeki kaydı (versiyonlar buradan okunur).</summary>
    public int? DocumentId { get; set; }
    public string? Notes { get; set; }
}
