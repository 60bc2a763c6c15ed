/*
 * Holds one row of a sub-ledger listing, where Kind says whether the row is an opening, movement,
 * subtotal or grand-total row. Most values are set from outside, and the read-only properties
 * derive display text, balance side and row-type flags from them.
 */
using System.Windows;
using ClosedXML.Excel;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using MahApps.Metro.IconPacks;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

public class SubLedgerLine
{
    public SubLedgerRowKind Kind { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; }
    public int RowNumber { get; set; }
    public DateTime? TransactionDate { get; set; }
    public string? VoucherNumber { get; set; }
    public VoucherType? VoucherType { get; set; }
    /// <summary>
    /// Turns the voucher type into a Turkish display label, and gives an empty string when the type
    /// is null or unlisted.
    /// </summary>
    public string VoucherTypeText => VoucherType switch
    {
        Domain.Entities.Accounting.VoucherType.Opening => "Açılış",
        Domain.Entities.Accounting.VoucherType.Standard => "Standart",
        Domain.Entities.Accounting.VoucherType.Adjustment => "Düzeltme",
        Domain.Entities.Accounting.VoucherType.Closing => "Kapanış",
        Domain.Entities.Accounting.VoucherType.Depreciation => "Amortisman",
        Domain.Entities.Accounting.VoucherType.Provision => "Karşılık",
        Domain.Entities.Accounting.VoucherType.Integration => "Entegrasyon",
        _ => ""
    };
    public string? Description { get; set; }
    public string? CounterAccount { get; set; }
    public string? Reference { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal RunningBalance { get; set; }
    /// <summary>
    /// The running balance's sign picks the side letter. Zero or a positive balance gives "B", and
    /// a negative one gives "A"; for example, -250 shows "A" with RunningBalanceAbs 250.
    /// </summary>
    public string BalanceSide => RunningBalance >= 0 ? "B" : "A";
    public decimal RunningBalanceAbs => Math.Abs(RunningBalance);
    public string? CostCenterName { get; set; }
    public string? SourceModule { get; set; }
    public int TransactionId { get; set; }
    public HashSet<int>? OwnerAccountIds { get; set; }
    public bool IsMovement => Kind == SubLedgerRowKind.Movement;
    public bool IsOpening => Kind == SubLedgerRowKind.Opening;
    public bool IsSubtotal => Kind == SubLedgerRowKind.Subtotal;
    public bool IsGrandTotal => Kind == SubLedgerRowKind.GrandTotal;
    /// <summary>
    /// Both checks are strict, so a zero amount reports false.
    /// </summary>
    public bool HasDebit => DebitAmount > 0;
    public bool HasCredit => CreditAmount > 0;
    /// <summary>
    /// Only movement rows with a positive TransactionId can be drilled into, so an id of zero
    /// blocks it.
    /// </summary>
    public bool IsDrillable => Kind == SubLedgerRowKind.Movement && TransactionId > 0;
}
