/*
 * Produces a trial balance. FinancialStatementEngine loads per-account opening, period and closing
 * debit and credit amounts for the range and consolidates them to the chosen breakdown level. Each
 * result becomes a TrialBalanceItem with a debit-minus-credit balance. With comparison on, the
 * same range one year earlier is consolidated too, and its closing balance is attached to each row
 * by account code. The full result is kept in _allItems. Search text only re-filters that list in
 * memory, while a breakdown change reruns the load. A load counter drops the results of an older
 * load that finishes after a newer one has started.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Mizan: onaylı fişlerden hesap bazında devir, dönem ve kapanış borç/alacak toplamları,
/// seçilen kırılım düzeyinde; isteğe bağlı önceki dönem bakiyesiyle karşılaştırma.
/// </summary>
public partial class TrialBalanceViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Unfiltered rows of the latest load. Items is always built from this list.
    /// </summary>
    private List<TrialBalanceItem> _allItems = new();
    /// <summary>
    /// Incremented by each load. A load only publishes results while its number is still the
    /// latest.
    /// </summary>
    private int _loadNo;

    public override string RequiredPermissionCode => "ACC.TRIALBALANCE.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    public List<TrialBalanceBreakdownOption> BreakdownOptions { get; } = new()
    {
        new() { DisplayName = "Sınıf", Value = FinancialStatementEngine.TrialBalanceBreakdown.Class1 },
        new() { DisplayName = "Grup", Value = FinancialStatementEngine.TrialBalanceBreakdown.Group2 },
        new() { DisplayName = "Ana Hesap", Value = FinancialStatementEngine.TrialBalanceBreakdown.Main3 },
        new() { DisplayName = "Alt Hesap 1", Value = FinancialStatementEngine.TrialBalanceBreakdown.Sub4 },
        new() { DisplayName = "Alt Hesap 2", Value = FinancialStatementEngine.TrialBalanceBreakdown.Sub5 },
        new() { DisplayName = "Detay", Value = FinancialStatementEngine.TrialBalanceBreakdown.Detail },
    };

    [ObservableProperty] private ObservableCollection<TrialBalanceItem> _items = new();
    [ObservableProperty] private TrialBalanceBreakdownOption? _selectedBreakdown;
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string? _searchText;
    /// <summary>
    /// Has no change handler, so toggling comparison takes effect on the next load.
    /// </summary>
    [ObservableProperty] private bool _karsilastirmaAcik;
    [ObservableProperty] private decimal _totalOpeningDebit;
    [ObservableProperty] private decimal _totalOpeningCredit;
    [ObservableProperty] private decimal _totalPeriodDebit;
    [ObservableProperty] private decimal _totalPeriodCredit;
    [ObservableProperty] private decimal _totalClosingDebit;
    [ObservableProperty] private decimal _totalClosingCredit;
    [ObservableProperty] private decimal _totalBalance;

    public string BreakdownShortName => SelectedBreakdown?.DisplayName ?? "";
    /// <summary>
    /// Raised only after a load, so it describes the loaded range rather than dates edited since.
    /// </summary>
    public string RangeText => $"{StartDate:dd.MM.yyyy} - {EndDate:dd.MM.yyyy}";

    /// <summary>Karşılaştırılan dönem: bir önceki yılın aynı aralığı.</summary>
    public string KarsilastirmaMetni => $"{StartDate.AddYears(-1):dd.MM.yyyy} - {EndDate.AddYears(-1):dd.MM.yyyy}";

    public TrialBalanceViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Mizan", "Hesap bazında borç / alacak / bakiye", "ScaleBalance")
    {
        _contextFactory = contextFactory;
        // Setting the field directly skips OnSelectedBreakdownChanged. The default is Ana Hesap.
        _selectedBreakdown = BreakdownOptions[2];
    }

    /// <summary>
    /// Reloads only after a first load. Before that, the choice just sets the level for the first
    /// load.
    /// </summary>
    partial void OnSelectedBreakdownChanged(TrialBalanceBreakdownOption? value)
    {
        OnPropertyChanged(nameof(BreakdownShortName));
        if (IsDataInitialized) LoadDataCommand.Execute(null);
    }

    /// <summary>
    /// Filters already-loaded rows without a database call.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => ApplyFilter();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // Example: load 1 starts, then load 2 starts and _loadNo becomes 2. When load 1 finishes,
        // 1 ≠ 2, so it returns before publishing and leaves IsLoading alone.
        var no = ++_loadNo;
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // With no breakdown selected, Detail is used.
            var level = SelectedBreakdown?.Value ?? FinancialStatementEngine.TrialBalanceBreakdown.Detail;
            var rows = FinancialStatementEngine.Consolidate(
                await FinancialStatementEngine.LoadAccountBalancesAsync(ctx, StartDate, EndDate), level);

            Dictionary<string, decimal> previous = new();
            if (KarsilastirmaAcik)
            {
                var prev = FinancialStatementEngine.Consolidate(
                    await FinancialStatementEngine.LoadAccountBalancesAsync(ctx, StartDate.AddYears(-1), EndDate.AddYears(-1)), level);
                // Codes are grouped, so any duplicate codes sum into one previous balance of
                // closing debit minus closing credit.
                previous = prev.GroupBy(r => r.AccountCode)
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.ClosingDebit - r.ClosingCredit));
            }
            // Checked after all awaits and before any state changes, so a stale load publishes
            // nothing.
            if (no != _loadNo) return;

            _allItems = rows.Select(r => new TrialBalanceItem
            {
                AccountId = r.AccountId,
                AccountCode = r.AccountCode,
                AccountName = r.AccountName,
                Level = r.Level,
                AccountType = r.AccountType,
                IsPostable = r.IsPostable,
                OpeningDebit = r.OpeningDebit,
                OpeningCredit = r.OpeningCredit,
                PeriodDebit = r.PeriodDebit,
                PeriodCredit = r.PeriodCredit,
                ClosingDebit = r.ClosingDebit,
                ClosingCredit = r.ClosingCredit,
                Balance = r.ClosingDebit - r.ClosingCredit,
                OncekiBakiye = previous.GetValueOrDefault(r.AccountCode),
            }).ToList();

            TotalOpeningDebit = _allItems.Sum(i => i.OpeningDebit);
            TotalOpeningCredit = _allItems.Sum(i => i.OpeningCredit);
            TotalPeriodDebit = _allItems.Sum(i => i.PeriodDebit);
            TotalPeriodCredit = _allItems.Sum(i => i.PeriodCredit);
            TotalClosingDebit = _allItems.Sum(i => i.ClosingDebit);
            TotalClosingCredit = _allItems.Sum(i => i.ClosingCredit);
            // Net closing balance over all rows, ignoring the search filter.
            TotalBalance = TotalClosingDebit - TotalClosingCredit;
            OnPropertyChanged(nameof(RangeText));
            OnPropertyChanged(nameof(KarsilastirmaMetni));
            // Re-applies the current search to the new rows.
            ApplyFilter();
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Mizan yüklenemedi: " + ex.Message);
        }
        finally
        {
            // Only the latest load clears IsLoading, so a newer load still running keeps the
            // indicator on.
            if (no == _loadNo) IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        // Matching is case-insensitive on code or name, and a null code or name counts as empty.
        // For example, "kasa" matches "Kasa". A new collection is assigned each time.
        var s = SearchText?.Trim();
        Items = new ObservableCollection<TrialBalanceItem>(string.IsNullOrEmpty(s)
            ? _allItems
            : _allItems.Where(i => (i.AccountCode ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)
                                || (i.AccountName ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)));
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
