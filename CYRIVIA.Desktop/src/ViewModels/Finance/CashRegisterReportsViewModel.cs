/*
 * Defines three row types for cash-register reports: a selectable register entry, one line of a
 * cash statement carrying a running balance, and a row comparing a register's sub-ledger balance
 * with its general-ledger balance. The statement and comparison rows hold values filled in
 * elsewhere and derive display flags and status text from them. Only the register pick raises
 * change notifications, and only for its selection state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>Kasa listesi için seçenek satırı.</summary>
public partial class CashRegisterPick : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "TRY";
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public string? GlAccountCode { get; set; }

    public string DisplayText => $"{Code} — {Name}";
}

/// <summary>Mutemet defteri tablo satırı.</summary>
public class CashStatementLine
{
    public int RowNumber { get; set; }
    public DateTime TransactionDate { get; set; }
    public string? TransactionNumber { get; set; }
    public string? DocumentNumber { get; set; }
    public CashTransactionType? TransactionType { get; set; }
    public string TransactionTypeText { get; set; } = string.Empty;
    public string? RegisterName { get; set; }
    public string? Description { get; set; }
    public string? CounterpartyName { get; set; }
    public decimal InflowAmount { get; set; }
    public decimal OutflowAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public bool IsOpeningRow { get; set; }

    /// <summary>
    /// An amount of zero or less counts as no inflow or outflow.
    /// </summary>
    public bool HasInflow => InflowAmount > 0;
    public bool HasOutflow => OutflowAmount > 0;
    public bool IsNegativeBalance => RunningBalance < 0;
}

/// <summary>GL karşılaştırma tablo satırı.</summary>
public class CashGlComparisonRow
{
    public string RegisterCode { get; set; } = string.Empty;
    public string RegisterName { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "TRY";
    public string? GlAccountCode { get; set; }
    public decimal SubLedgerBalance { get; set; }
    public bool GlAccountLinked { get; set; }
    public decimal GlBalance { get; set; }

    public string RegisterDisplay => $"{RegisterCode} — {RegisterName}";

    /// <summary>
    /// A positive result means the sub-ledger exceeds the GL. For example, 100.00 − 99.995 = 0.005,
    /// which IsMatched treats as matched because it is under 0.01.
    /// </summary>
    public decimal Difference => SubLedgerBalance - GlBalance;

    public bool IsMatched => Math.Abs(Difference) < 0.01m;

    /// <summary>
    /// The checks run in order, so a null GL code outranks GlAccountLinked. "Fark var" appears only
    /// when both linkage checks pass.
    /// </summary>
    public string StatusText =>
        GlAccountCode == null ? "GL hesabı bağlı değil"
        : !GlAccountLinked ? "Defteri kebirde hesap yok"
        : IsMatched ? "Tutuyor"
        : "Fark var";
}
