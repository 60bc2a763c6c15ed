/*
 * Holds cash registers and their signed movements, plus a cash-flow record with its own type,
 * category and status. A movement links to its register only through CashRegisterId, with no
 * navigation property.
 */
namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Kasa.</summary>
public class CashRegister : BaseEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int? CurrencyId { get; set; }
    /// <summary>
    /// CurrentBalance is stored, not computed from the movements here.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    /// <summary>Kasanın muhasebe hesabı.</summary>
    public int? AccountId { get; set; }
    public Account? Account { get; set; }
}

/// <summary>Kasa hareketi; tutar işaretlidir (giriş +, çıkış −).</summary>
public class CashTransaction : BaseEntity
{
    public int CashRegisterId { get; set; }
    public string? TransactionNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public CashTransactionType TransactionType { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceAfter { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// DocumentType, DocumentId and DocumentNumber loosely point to a source document, with no type
    /// check.
    /// </summary>
    public string? DocumentType { get; set; }
    public int? DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    /// <summary>
    /// CustomerId and SupplierId are optional, and both are plain numbers.
    /// </summary>
    public int? CustomerId { get; set; }
    public int? SupplierId { get; set; }
}

/// <summary>Nakit akış kaydı (planlanan / gerçekleşen giriş-çıkış).</summary>
public class CashFlowTransaction : BaseEntity
{
    public DateTime TransactionDate { get; set; }
    public CashFlowType FlowType { get; set; }
    public CashFlowCategory Category { get; set; }
    public CashFlowStatus Status { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public string? ReferenceType { get; set; }
    /// <summary>
    /// ReferenceType with ReferenceId is a loose link to another record.
    /// </summary>
    public int? ReferenceId { get; set; }
}
