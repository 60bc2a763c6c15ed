namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Personelin bir tarihten itibaren geçerli brüt esas ücreti; EndDate boşsa hâlâ geçerlidir.</summary>
public class Salary : BaseEntity
{
    public int EmployeeId { get; set; }
    public virtual Employee? Employee { get; set; }
    public decimal BaseSalary { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime? EndDate { get; set; }
}
