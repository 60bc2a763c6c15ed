/*
 * A plain address record for a customer branch, linked only through the CustomerBranchId number;
 * the default, billing and shipping flags are independent, so one address may carry several of
 * them.
 */
namespace CYRIVIA.Domain.Entities.BusinessPartners;

/// <summary>Müşteri şubesinin (BusinessPartner, tip Şube) adresi.</summary>
public class CustomerBranchAddress : BaseEntity
{
    public int CustomerBranchId { get; set; }
    public string? Description { get; set; }
    public string? AddressLine { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? PostalCode { get; set; }
    public bool IsDefault { get; set; }
    public bool IsBillingAddress { get; set; }
    public bool IsShippingAddress { get; set; }
}
