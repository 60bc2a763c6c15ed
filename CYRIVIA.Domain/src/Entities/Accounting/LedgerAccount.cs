namespace CYRIVIA.Domain.Entities.Accounting;

/// <summary>Defter-i kebir hesabı (muhasebe fişlerinin işlendiği hesap planı kaydı).</summary>
public class LedgerAccount : BaseEntity
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public BalanceDirection NormalBalance { get; set; }
    public int? ParentId { get; set; }
    public virtual LedgerAccount? Parent { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>Yalnız alt kırılımı olmayan hesaplara fiş işlenir.</summary>
    public bool IsPostable { get; set; }
    public bool IsCashAccount { get; set; }
    public bool IsBankAccount { get; set; }
    public bool IsControlAccount { get; set; }
    public int? CurrencyId { get; set; }
    public string? Description { get; set; }
}
