namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Hesap planı kaydı (cari, kasa, banka ... hesapları); üst hesaba bağlanarak ağaç oluşturur.</summary>
public class Account : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? ParentAccountId { get; set; }
    public virtual Account? ParentAccount { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>Kök hesaptan bu hesaba kadar olan kod yolu.</summary>
    public string? FullPath { get; set; }
    public bool HasChildren { get; set; }
    public AccountType AccountType { get; set; }
    public AccountNature Nature { get; set; }
    public AccountCategory Category { get; set; }
    /// <summary>Yalnız kayıt kabul eden (yaprak) hesaplara hareket işlenir.</summary>
    public bool AllowPosting { get; set; }
    public int? CurrencyId { get; set; }
    public virtual MDM.Currency? Currency { get; set; }
    public bool IsMultiCurrency { get; set; }
    public bool RequiresCostCenter { get; set; }
    /// <summary>Devir (açılış) bakiyeleri; Debit/CreditBalance bunları da içerir.</summary>
    public decimal OpeningDebit { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal DebitBalance { get; set; }
    public decimal CreditBalance { get; set; }
    public decimal Balance { get; set; }
    public string? Description { get; set; }
}
