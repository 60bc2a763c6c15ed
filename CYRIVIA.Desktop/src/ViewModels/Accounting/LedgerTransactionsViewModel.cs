/*
 * Lists voucher headers dated within the chosen range, newest first, optionally narrowed by a
 * search term matched against voucher number, description or source module. It also sums the
 * stored debit and credit totals of the listed vouchers. The start date defaults to the first day
 * of the current month.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Muhasebe fişleri listesi: tarih aralığındaki yevmiye fişleri, fiş no / açıklama / kaynak
/// aramasıyla.
/// </summary>
public partial class LedgerTransactionsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "ACC.TRANSACTIONS.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    [ObservableProperty] private ObservableCollection<LedgerTransaction> _transactions = new();
    [ObservableProperty] private LedgerTransaction? _selectedTransaction;
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;

    public LedgerTransactionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Muhasebe Fişleri", "Yevmiye fişleri listesi", "FileDocumentMultiple")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The end bound is exclusive and falls on the next midnight, so vouchers timed during
            // EndDate are included.
            var end = EndDate.Date.AddDays(1);
            var query = ctx.LedgerTransactions.AsNoTracking()
                .Where(t => t.TransactionDate >= StartDate.Date && t.TransactionDate < end);
            // A null, empty or whitespace-only search turns filtering off.
            var s = SearchText?.Trim();
            if (!string.IsNullOrEmpty(s))
                query = query.Where(t => t.VoucherNumber.Contains(s)
                    || (t.Description != null && t.Description.Contains(s))
                    || (t.SourceModule != null && t.SourceModule.Contains(s)));
            var list = await query.OrderByDescending(t => t.TransactionDate)
                .ThenByDescending(t => t.Id).ToListAsync();
            Transactions = new ObservableCollection<LedgerTransaction>(list);
            // Header totals of every listed voucher, whatever its status.
            TotalDebit = list.Sum(t => t.TotalDebit);
            TotalCredit = list.Sum(t => t.TotalCredit);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Fişler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
