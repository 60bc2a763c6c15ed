/*
 * Holds company master data (names, tax and registry numbers, contact details, a default bank
 * account and a currency code) and owns its Branch rows through Branches.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Firma kartı: unvan, vergi/MERSİS bilgileri, iletişim ve varsayılan banka hesabı.
/// IsDefault olan firma belgelerde kullanılır.
/// </summary>
public class Company : BaseEntity
{
    /// <summary>
    /// Only CompanyCode and CompanyName default to empty strings; every other text field may be
    /// null.
    /// </summary>
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }
    public string? MersisNo { get; set; }
    public string? TradeRegistryNo { get; set; }
    public string? Address { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? PostalCode { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    /// <summary>
    /// The default bank data is kept as plain text rather than as a link to a bank account row.
    /// </summary>
    public string? DefaultBankName { get; set; }
    public string? DefaultBankBranch { get; set; }
    public string? DefaultIBAN { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Nothing in this class keeps IsDefault true on only one company.
    /// </summary>
    public bool IsDefault { get; set; }
    /// <summary>
    /// Starts as an empty list, so branches can be added without a null check.
    /// </summary>
    public virtual ICollection<Branch> Branches { get; set; } = new List<Branch>();
}
