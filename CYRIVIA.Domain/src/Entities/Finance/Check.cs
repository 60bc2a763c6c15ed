/*
 * Records cheques and notes with their endorsement entries and a status history. The history and
 * endorsement rows link back only through CheckId, with no navigation properties. Everything is
 * plain data, so status changes and history rows have to be written by the code that changes a
 * check.
 */
namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Çek / senet (alınan ya da verilen) ve portföydeki durumu.</summary>
public class Check : BaseEntity
{
    public string CheckNumber { get; set; } = "";
    public CheckType CheckType { get; set; }
    public CheckDirection Direction { get; set; }
    public CheckStatus Status { get; set; }
    public decimal Amount { get; set; }
    public int? CurrencyId { get; set; }
    public DateTime DueDate { get; set; }
    public DateTime IssueDate { get; set; }
    /// <summary>
    /// Each lifecycle step has its own nullable date, and Status is not derived from which dates
    /// are filled.
    /// </summary>
    public DateTime? EntryDate { get; set; }
    public DateTime? SentToCollectionDate { get; set; }
    public DateTime? CollectionDate { get; set; }
    public DateTime? ExitDate { get; set; }
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? PortfolioNumber { get; set; }
    public string? DrawerName { get; set; }
    public int? CustomerId { get; set; }
    public int? SupplierId { get; set; }
    public int? BankAccountId { get; set; }
    public int? CashRegisterId { get; set; }
    /// <summary>
    /// The three endorsement targets are separate nullable ids, and nothing prevents more than one
    /// from being set.
    /// </summary>
    public int? EndorsedToSupplierId { get; set; }
    public int? EndorsedToCustomerId { get; set; }
    public int? EndorsedToAccountId { get; set; }
    public string? AccountNumber { get; set; }
    public string? EntryReceiptNumber { get; set; }
    public string? ExitReceiptNumber { get; set; }
    /// <summary>
    /// IsEndorsed and EndorsementDate are stored independently of the CheckEndorsement rows.
    /// </summary>
    public bool HasSeparateDrawer { get; set; }
    public bool IsEndorsed { get; set; }
    public DateTime? EndorsementDate { get; set; }
    public string? EndorserName { get; set; }
    public string? Description { get; set; }
}

/// <summary>Çekin ciro kaydı.</summary>
public class CheckEndorsement : BaseEntity
{
    public int CheckId { get; set; }
    public string? EndorserName { get; set; }
    public int Sequence { get; set; }
}

/// <summary>Çekin durum geçmişi.</summary>
public class CheckHistory : BaseEntity
{
    public int CheckId { get; set; }
    public CheckStatus Status { get; set; }
    public DateTime ChangedAt { get; set; }
    public string? Notes { get; set; }
    public DateTime TransactionDate { get; set; }
    /// <summary>
    /// FromStatus and ToStatus are nullable and sit beside the required Status and the two date
    /// fields.
    /// </summary>
    public CheckStatus? FromStatus { get; set; }
    public CheckStatus? ToStatus { get; set; }
    public string? Description { get; set; }
    public int? EndorsedToId { get; set; }
    public string? EndorsedToName { get; set; }
    public int? BankAccountId { get; set; }
}
