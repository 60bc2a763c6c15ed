/*
 * Records a money movement from a source to a target. Each side is described by an account-type
 * value plus two nullable ids, one for a bank account and one for a cash register, and the
 * transfer has an amount, an optional currency and a rate.
 */
namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Virman: banka/kasa hesapları arasında para aktarımı.</summary>
public class Transfer : BaseEntity
{
    public string TransferNumber { get; set; } = "";
    public DateTime TransferDate { get; set; }
    public TransferType TransferType { get; set; }
    public TransferStatus Status { get; set; }
    /// <summary>
    /// Both the bank-account id and the cash-register id are nullable. This class does not tie the
    /// account type to which of them is set; the same holds for the target side.
    /// </summary>
    public TransferAccountType SourceAccountType { get; set; }
    public int? SourceBankAccountId { get; set; }
    public int? SourceCashRegisterId { get; set; }
    public TransferAccountType TargetAccountType { get; set; }
    public int? TargetBankAccountId { get; set; }
    public int? TargetCashRegisterId { get; set; }
    public decimal Amount { get; set; }
    public int? CurrencyId { get; set; }
    /// <summary>
    /// Defaults to 1, a neutral multiplier when no rate is given.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public bool IsAccounted { get; set; }
}
