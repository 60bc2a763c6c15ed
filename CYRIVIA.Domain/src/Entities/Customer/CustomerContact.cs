/*
 * A plain contact record for a customer, linked only by CustomerId; FirstName is a required
 * non-null string, and nothing here limits how many contacts are flagged primary.
 */
namespace CYRIVIA.Domain.Entities.Customer;

/// <summary>Müşteri yetkilisi (kontak kişi).</summary>
public class CustomerContact : BaseEntity
{
    public int CustomerId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Phone { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsDecisionMaker { get; set; }
}
