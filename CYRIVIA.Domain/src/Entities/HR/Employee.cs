/*
 * Holds the personnel card: identity, organisational placement, contact, employment, pay, social
 * security, tax, education, military and health data, nearly all of it optional. Department,
 * Position and Manager place the employee in the organisation, with Manager pointing to another
 * Employee row. FullName is computed on read and kept out of the mapping.
 */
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
    /// <summary>
    /// FirstName and LastName default to empty strings, so FullName never works on null parts.
    /// </summary>
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime? BirthDate { get; set; }
    /// <summary>'E' erkek, 'K' kadın.</summary>
    public char? Gender { get; set; }
    /// <summary>
    /// HireDate is required. TerminationDate, TerminationReason and TerminationCodeSGK are
    /// nullable, so a record can have no end of employment.
    /// </summary>
    public DateTime HireDate { get; set; }
    public DateTime? TerminationDate { get; set; }
    public string? WorkEmail { get; set; }

    public int? DepartmentId { get; set; }
    public virtual Department? Department { get; set; }
    public int? PositionId { get; set; }
    public virtual Position? Position { get; set; }
    /// <summary>Bağlı olduğu yönetici.</summary>
    public int? ManagerId { get; set; }
    /// <summary>
    /// Self-reference to another Employee through ManagerId. The manager of a department is held
    /// separately, on Department.ManagerEmployeeId.
    /// </summary>
    public virtual Employee? Manager { get; set; }

    // Kimlik / kişisel
    public string? FatherName { get; set; }
    public string? MotherName { get; set; }
    public string? BirthPlace { get; set; }
    public string? Nationality { get; set; }
    public string? BloodType { get; set; }
    public string? MaritalStatus { get; set; }
    public int? NumberOfChildren { get; set; }
    public string? DriverLicenseClass { get; set; }
    public DateTime? DriverLicenseDate { get; set; }
    // İletişim
    public string? PersonalEmail { get; set; }
    public string? MobilePhone { get; set; }
    public string? HomePhone { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? PostalCode { get; set; }
    // İstihdam
    public string? EmploymentType { get; set; }
    public string? ContractType { get; set; }
    public string? TerminationReason { get; set; }
    /// <summary>SGK işten çıkış kodu.</summary>
    public int? TerminationCodeSGK { get; set; }
    // Ücret ödemesi / SGK / vergi
    public string? SalaryCurrency { get; set; }
    public string? PaymentMethod { get; set; }
    public string? BankName { get; set; }
    public string? BankBranch { get; set; }
    public string? Iban { get; set; }
    public string? SgkSicilNo { get; set; }
    public string? SgkIsyeriNo { get; set; }
    public int? SgkSigortaKolu { get; set; }
    public string? SgkMeslekKodu { get; set; }
    public string? VergiDairesi { get; set; }
    public string? VergiNo { get; set; }
    // Öğrenim
    public string? EducationLevel { get; set; }
    public string? LastSchoolName { get; set; }
    public string? LastDepartmentName { get; set; }
    public int? GraduationYear { get; set; }
    // Askerlik / sağlık
    public string? MilitaryStatus { get; set; }
    public DateTime? MilitaryStartDate { get; set; }
    public DateTime? MilitaryEndDate { get; set; }
    /// <summary>
    /// Kept as text, unlike the DateTime military dates around it, so it is not parsed or checked
    /// as a date here.
    /// </summary>
    public string? MilitaryPostponementDate { get; set; }
    /// <summary>
    /// Nullable bool, so "not recorded" stays apart from false.
    /// </summary>
    public bool? IsDisabled { get; set; }
    public int? DisabilityDegree { get; set; }
    public string? DisabilityType { get; set; }
    public string? ChronicDiseases { get; set; }
    public DateTime? LastHealthCheckDate { get; set; }
    public DateTime? NextHealthCheckDate { get; set; }

    /// <summary>
    /// Not stored in the database. It joins the two names with a space and trims, so FirstName "Jo"
    /// with an empty LastName gives "Jo", and two empty names give an empty string.
    /// </summary>
    [NotMapped]
    public string FullName => $"{FirstName} {LastName}".Trim();
}
