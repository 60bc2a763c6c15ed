/*
 * Loads cash-flow transactions and summary totals for a date range into bindable properties for a
 * finance report page. LoadDataAsync is the one loading path: it opens a single context, refreshes
 * the active bank account list, then fills the report rows and the totals in sequence with that
 * same context. ApplyFiltersAsync and ClearFiltersAsync both end by calling it. The filter
 * properties are read only when a load runs, so changing them has no effect until the next load.
 * Export checks that rows are loaded and then only raises an event for the view to handle.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Reports
{
    public partial class FinanceReportsViewModel : PageViewModel
    {
        /// <summary>
        /// Each load creates its own short-lived context from this factory instead of keeping one
        /// open for the lifetime of the view model.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        public override string RequiredPermissionCode => "RPT.FINANCE.VIEW";

        public FinanceReportsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Finans Raporlari", "Mali tablolar ve analizi", "Finance")
        {
            _contextFactory = contextFactory;
        }

        [ObservableProperty]
        private ObservableCollection<FinanceReportItem> _reportData = new();

        [ObservableProperty]
        private FinanceReportItem? _selectedItem;

        [ObservableProperty]
        private DateTime _startDate = TarihAraligi.MaliYilBasi();

        [ObservableProperty]
        private DateTime _endDate = TarihAraligi.Bugun();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private int? _selectedAccountId;

        [ObservableProperty]
        private CashFlowType? _selectedTransactionType;

        [ObservableProperty]
        private ObservableCollection<AccountLookup> _accounts = new();

        [ObservableProperty]
        private decimal _totalIncome;

        [ObservableProperty]
        private decimal _totalExpense;

        [ObservableProperty]
        private decimal _netProfit;

        [ObservableProperty]
        private decimal _openBalance;

        public Array TransactionTypeOptions => Enum.GetValues(typeof(CashFlowType));

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();

                // The context is disposed after both loads finish; the awaits below must stay
                // sequential because a single DbContext does not support concurrent operations.
                await using var context = await _contextFactory.CreateDbContextAsync();

                var accountOptions = await context.BankAccounts
                    .Where(a => a.IsActive)
                    .OrderBy(a => a.Name)
                    .Select(a => new AccountLookup
                    {
                        Id = a.Id,
                        Name = a.Name,
                        AccountNumber = a.AccountNumber
                    })
                    .AsNoTracking()
                    .ToListAsync();
                // The account list is refreshed using Id as the key, and the last argument lets
                // the helper replace Accounts with a new collection.
                AcilirListe.Tazele(Accounts, accountOptions,
                    x => x.Id,
                    yeni => Accounts = yeni);

                // If loading the report rows throws, the statistics are skipped and the totals
                // keep their previous values while the error is shown.
                await LoadReportDataAsync(context);
                await LoadStatisticsAsync(context);
            }
            catch (Exception ex)
            {
                SetError($"Veriler yuklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadReportDataAsync(CyriviaDbContext context)
        {
            // Both date bounds are inclusive, and this list includes every status, so it can show
            // rows that the totals below leave out.
            var q = context.CashFlowTransactions.AsNoTracking()
                .Where(cf => cf.IsActive && cf.TransactionDate >= StartDate && cf.TransactionDate <= EndDate);
            // A null type means both inflows and outflows are listed.
            if (SelectedTransactionType.HasValue) q = q.Where(cf => cf.FlowType == SelectedTransactionType.Value);
            // Whitespace-only search text is ignored; when a search applies, rows with a null
            // Description are excluded.
            if (!string.IsNullOrWhiteSpace(SearchText)) q = q.Where(cf => cf.Description != null && cf.Description.Contains(SearchText));
            ReportData = new ObservableCollection<FinanceReportItem>(await q.OrderByDescending(cf => cf.TransactionDate)
                .Select(cf => new FinanceReportItem
                {
                    Id = cf.Id, TransactionDate = cf.TransactionDate, FlowType = cf.FlowType, Category = cf.Category,
                    Status = cf.Status, Amount = cf.Amount, Description = cf.Description, ReferenceType = cf.ReferenceType
                }).ToListAsync());
        }

        private async Task LoadStatisticsAsync(CyriviaDbContext context)
        {
            // Only Completed transactions count here, so pending rows that appear in the grid do
            // not change the totals.
            var query = context.CashFlowTransactions
                .Where(cf => cf.IsActive && cf.Status == CashFlowStatus.Completed &&
                             cf.TransactionDate >= StartDate && cf.TransactionDate <= EndDate);

            // Income and expense sum the same filtered query, so both use identical date bounds
            // and status rules; an empty range gives 0 rather
            // than failing.
            TotalIncome = await query.Where(cf => cf.FlowType == CashFlowType.Inflow).SumAsync(cf => cf.Amount);
            TotalExpense = await query.Where(cf => cf.FlowType == CashFlowType.Outflow).SumAsync(cf => cf.Amount);
            // For example, 1500 of income and 2000 of expense give a NetProfit of -500.
            NetProfit = TotalIncome - TotalExpense;

            // This ignores the date range: it is the sum of the current balances of active
            // accounts, so balances of 1000 and 250 give 1250.
            OpenBalance = await context.BankAccounts.Where(ba => ba.IsActive).SumAsync(ba => ba.CurrentBalance);
        }

        [RelayCommand]
        public async Task ApplyFiltersAsync()
        {
            await LoadDataAsync();
        }

        [RelayCommand]
        public async Task ClearFiltersAsync()
        {
            // These are the same defaults the field initializers use, so clearing returns the page
            // to its initial state before reloading.
            StartDate = TarihAraligi.MaliYilBasi();
            EndDate = TarihAraligi.Bugun();
            SelectedAccountId = null;
            SelectedTransactionType = null;
            SearchText = string.Empty;
            await LoadDataAsync();
        }

        /// <summary>
        /// ViewModel saf veri; Excel, View listeyi aldıktan sonra kurar (MVVM + hizalama).
        /// </summary>
        public event Action? ExportToExcelRequested;

        [RelayCommand]
        public async Task ExportToExcelAsync()
        {
            // An empty list sets an error message instead of raising the event, so the view is
            // never asked to export zero rows.
            if (ReportData.Count == 0)
            {
                SetError("Dışa aktarılacak veri yok — önce raporu listeleyin.");
                return;
            }

            // With no subscriber this does nothing and reports no error; the awaited completed
            // task only keeps the async command signature.
            ExportToExcelRequested?.Invoke();
            await Task.CompletedTask;
        }
    }
}
