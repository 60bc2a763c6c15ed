using CYRIVIA.Domain.Enums.Finance;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>
/// Banka hesabı hareketi (tahsilat, komisyon …): tutarlar, kur, yön, durum ve kaynak belge.
/// </summary>
public class BankMovement : BaseEntity
{
    public int BankAccountId { get; set; }
    public virtual BankAccount? BankAccount { get; set; }
    public BankMovementType MovementType { get; set; }
    public DateTime MovementDate { get; set; }
    public int? CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; }
    public decimal Amount { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal AmountInLocalCurrency { get; set; }
    public BankMovementDirection Direction { get; set; }
    public BankMovementStatus Status { get; set; }
    public string? Description { get; set; }
    public string? DocumentType { get; set; }
    public int? DocumentId { get; set; }
}
