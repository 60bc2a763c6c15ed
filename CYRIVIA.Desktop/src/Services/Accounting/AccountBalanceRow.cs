using CYRIVIA.Domain.Entities.Accounting;

namespace CYRIVIA.Desktop.Services.Accounting;

/// <summary>
/// Hesap Bazlı Mizan ekranında tek bir hesap/grup satırı: açılış, dönem ve
/// kapanış borç/alacak tutarları ile bir satırın temsil ettiği hesap sayısı
/// (<see cref="MemberCount"/>).
/// </summary>
public class AccountBalanceRow
{
    public int AccountId { get; set; }
    public string AccountCode { get; set; } = "";
    public string AccountName { get; set; } = "";
    public int Level { get; set; }
    public AccountType AccountType { get; set; }
    public bool IsPostable { get; set; }

    /// <summary>
    /// Opening plus period amounts are kept as separate fields; nothing here recomputes the closing
    /// pair, so whoever fills the row must keep them consistent.
    /// </summary>
    public decimal OpeningDebit { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal PeriodDebit { get; set; }
    public decimal PeriodCredit { get; set; }
    public decimal ClosingDebit { get; set; }
    public decimal ClosingCredit { get; set; }

    /// <summary>
    /// Kapanış borcu eksi kapanış alacağı: pozitif → borçlu bakiye, negatif →
    /// alacaklı bakiye.
    /// </summary>
    public decimal ClosingBalance => ClosingDebit - ClosingCredit;
    /// <summary>
    /// Positive means the period's debits exceeded its credits; for example 1,500 debit and 400
    /// credit give 1,100, and the sign carries the same meaning as ClosingBalance.
    /// </summary>
    public decimal PeriodNet => PeriodDebit - PeriodCredit;

    /// <summary>
    /// Tek bir satırda kaç hesabın toplandığı; varsayılan 1.
    /// </summary>
    public int MemberCount { get; set; } = 1;
}
