/*
 * Describes one collection receipt that waits in a POS receivable account until its value date. It
 * carries gross, commission and net amounts, the remaining days, and a suggested target bank
 * account.
 */
namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>
/// Değer tarihine kadar POS alacak hesabında bekleyen tahsilat fişi.
/// </summary>
public class PendingPosReceiptDto
{
    public int ReceiptId { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// Gross amount. NetAmount is stored rather than derived, so both must be set together; for
    /// example, 1000 gross with 25 commission gives 975 net.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Komisyon tutarı (0 olabilir).</summary>
    public decimal CommissionAmount { get; set; }

    /// <summary>Brüt − komisyon.</summary>
    public decimal NetAmount { get; set; }

    public DateTime ReceiptDate { get; set; }
    public DateTime? PlannedValueDate { get; set; }
    public int DaysRemaining { get; set; }
    public bool IsOverdue { get; set; }

    public string PosAccountCode { get; set; } = string.Empty;
    public string PosAccountName { get; set; } = string.Empty;

    /// <summary>Önerilen hedef banka hesabı.</summary>
    public int? SuggestedTargetBankAccountId { get; set; }
    public string? SuggestedTargetName { get; set; }
    public string? SuggestedTargetDisplay { get; set; }
    public string? SuggestedSource { get; set; }
}
