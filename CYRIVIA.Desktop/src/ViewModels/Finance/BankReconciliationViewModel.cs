/*
 * Holds the row and option models for a bank reconciliation screen: a filter option pairing a
 * label with a nullable flag, a selectable bank account, a statement line with inflow, outflow and
 * running balance, and a row comparing a sub-ledger balance with a general ledger balance. Display
 * texts are computed on each read from the stored fields, so they never need separate updating.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public record ReconcileFilterItem(string Text, bool? Value)
{
    public string Text { get; init; } = Text;
    public bool? Value { get; init; } = Value;
}

/// <summary>
/// Hesap seçim satır modeli.
/// </summary>
public partial class BankAccountPick : ObservableObject
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public string? Iban { get; set; }
    public string CurrencyCode { get; set; } = "TRY";
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool HasGlLink { get; set; }
    public string DisplayText => Code + " — " + Name;
    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications; the other properties are plain and raise none.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}

public class BankStatementLine
{
    public int RowNumber { get; set; }
    public int TransactionId { get; set; }
    public DateTime TransactionDate { get; set; }
    public DateTime? ValueDate { get; set; }
    public string? TransactionNumber { get; set; }
    public string TransactionTypeText { get; set; } = string.Empty;
    public string? AccountName { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? CounterpartyName { get; set; }
    public decimal InflowAmount { get; set; }
    public decimal OutflowAmount { get; set; }
    public decimal RunningBalance { get; set; }
    public bool IsReconciled { get; set; }
    public DateTime? ReconciledDate { get; set; }
    public bool IsOpeningRow { get; set; }

    /// <summary>
    /// Only amounts above zero count, so a zero or negative amount shows as no inflow or outflow.
    /// </summary>
    public bool HasInflow => InflowAmount > 0m;
    public bool HasOutflow => OutflowAmount > 0m;
    /// <summary>
    /// Opening rows show an empty status whatever IsReconciled holds.
    /// </summary>
    public string ReconciledText => IsOpeningRow ? string.Empty : (IsReconciled ? "Mutabık" : "Bekliyor");
}

public class BankGlComparisonRow
{
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string CurrencyCode { get; set; } = "TRY";
    public string? GlAccountCode { get; set; }
    public bool GlAccountFound { get; set; }
    public bool HasGlLink { get; set; }
    public decimal SubLedgerBalance { get; set; }
    public decimal GlBalance { get; set; }

    public string AccountDisplay => AccountCode + " — " + AccountName;
    public decimal Difference => SubLedgerBalance - GlBalance;
    /// <summary>
    /// A gap under one hundredth either way counts as matched: 100.004 against 100.00 leaves 0.004
    /// and matches, while a gap of exactly 0.01 does not.
    /// </summary>
    public bool IsMatched => Math.Abs(Difference) < 0.01m;
    /// <summary>
    /// GlAccountFound is checked first, so a missing ledger account shows its own text even when
    /// Difference is zero.
    /// </summary>
    public string StatusText => GlAccountFound ? (IsMatched ? "Tutuyor" : "Fark var") : "Defteri kebirde hesap yok";
    public string GlLinkText => HasGlLink ? "Bağlı" : "Bağ yok (NULL)";
}
