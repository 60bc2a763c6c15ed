/*
 * Defines bank data: account records, signed movements on them, and the bank list. A movement
 * refers to its account through BankAccountId and may carry a customer or supplier link, a source
 * reference, and reconciliation and accounting flags. Balances are plain stored values, and
 * nothing here recalculates them.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Banka hesabı (POS hesapları 108 kodludur).</summary>
public class BankAccount : BaseEntity
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The BankName text and BankId are both kept, and nothing here keeps the name in sync with the
    /// Bank record.
    /// </summary>
    public string? BankName { get; set; }
    public int? BankId { get; set; }
    public string? BranchName { get; set; }
    public string? BranchCode { get; set; }
    public string? AccountNumber { get; set; }
    public string? IBAN { get; set; }
    public string? SwiftCode { get; set; }
    public string? Description { get; set; }
    public decimal OpeningBalance { get; set; }
    /// <summary>Hesap planındaki karşılığı (Account ağacı).</summary>
    public int? AccountId { get; set; }
    public BankAccountType AccountType { get; set; }
    public int? CurrencyId { get; set; }
    public Currency? Currency { get; set; }
    /// <summary>
    /// The opening, current and available balances are separate stored fields.
    /// </summary>
    public decimal CurrentBalance { get; set; }
    public decimal AvailableBalance { get; set; }
    public decimal PosCommissionAmount { get; set; }
    /// <summary>
    /// GeneralLedgerAccountId is a second ledger link beside AccountId and the only one with a
    /// navigation property.
    /// </summary>
    public int? GeneralLedgerAccountId { get; set; }
    public GeneralLedgerAccount? GeneralLedgerAccount { get; set; }
    /// <summary>POS hesabında valörde paranın geçtiği banka hesabı.</summary>
    public int? SettlementTargetBankAccountId { get; set; }
}

/// <summary>Banka hareketi; tutar işaretlidir (giriş +, çıkış −).</summary>
public class BankTransaction : BaseEntity
{
    public int BankAccountId { get; set; }
    public BankAccount? BankAccount { get; set; }
    public string? TransactionNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime? ValueDate { get; set; }
    public BankTransactionType TransactionType { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// BalanceAfter is a stored value, and nothing here computes it from Amount.
    /// </summary>
    public decimal BalanceAfter { get; set; }
    public string? Description { get; set; }
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? ReferenceNumber { get; set; }
    public int? CustomerId { get; set; }
    public BusinessPartner? Customer { get; set; }
    public int? SupplierId { get; set; }
    public BusinessPartner? Supplier { get; set; }
    /// <summary>Banka ekstresindeki referans; mutabakatta yazılır.</summary>
    public string? BankReference { get; set; }
    /// <summary>
    /// IsReconciled and ReconciledDate are set independently of each other.
    /// </summary>
    public bool IsReconciled { get; set; }
    public DateTime? ReconciledDate { get; set; }
    public bool IsAccounted { get; set; }
}

/// <summary>Banka tanımı (kod, kısa ad, logo baş harfleri, SWIFT).</summary>
public class Bank : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    /// <summary>
    /// LogoInitials and Color are optional strings, so a bank may have neither.
    /// </summary>
    public string? LogoInitials { get; set; }
    public string? Color { get; set; }
    public string? SwiftCode { get; set; }
    public string? Country { get; set; }
    public int SortOrder { get; set; }
}
