/*
 * Holds one bank account of a supplier, linked through SupplierId and optionally to a Bank and a
 * Currency.
 */
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// Tedarikçinin banka hesabı; IsPrimary ödemelerde kullanılan hesabı işaretler.
/// </summary>
public class SupplierBankAccount : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    /// <summary>
    /// BankId is optional and BankName is free text, so an account can name its bank without a Bank
    /// row.
    /// </summary>
    public int? BankId { get; set; }
    public virtual Bank? Bank { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? BranchCode { get; set; }
    public string? AccountNumber { get; set; }
    public string? IBAN { get; set; }
    public string? SwiftCode { get; set; }
    public int? CurrencyId { get; set; }
    public virtual Currency? Currency { get; set; }
    /// <summary>
    /// Nothing here stops a supplier having several accounts marked IsPrimary, or none.
    /// </summary>
    public bool IsPrimary { get; set; }
}
