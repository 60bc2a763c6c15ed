/*
 * Pairs a display label with a trial-balance breakdown value, and ToString returns that label.
 */
using CYRIVIA.Desktop.Services.Accounting;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

public class TrialBalanceBreakdownOption
{
    public string DisplayName { get; init; } = "";
    public FinancialStatementEngine.TrialBalanceBreakdown Value { get; init; }
    public override string ToString() => DisplayName;
}
