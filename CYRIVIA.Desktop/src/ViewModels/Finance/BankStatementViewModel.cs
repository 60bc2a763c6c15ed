/*
 * Builds a bank statement for the accounts ticked in the picker over a date range. LoadDataAsync
 * fills the account list once. It then works out a carry-forward balance from each picked
 * account's opening balance plus every earlier transaction, adds a "Devir" row, and walks the
 * in-range transactions in date and id order to keep a running balance. Signed sets the direction
 * of every amount, so both balances depend on it. Reconciliation state comes from payment receipts
 * linked to each transaction, and the export command only raises an event for the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Banka ekstresi: seçilen hesapların tarih aralığındaki hareketleri, devir satırı ve yürüyen
/// bakiyeyle; mutabakat durumu makbuzlardan okunur.
/// </summary>
public partial class BankStatementViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.BANKTRANS.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Filled only on the first load; later loads reuse it, so the user's ticks survive a refresh.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BankAccountPick> _accounts = new();
    [ObservableProperty] private ObservableCollection<BankStatementLine> _lines = new();
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private decimal _totalInflow;
    [ObservableProperty] private decimal _totalOutflow;
    [ObservableProperty] private decimal _closingBalance;

    public BankStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Banka Ekstresi", "Banka hareketleri, yürüyen bakiye ve mutabakat", "BankTransfer")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Bankaya para giren hareket türleri; OTHER tutarın işaretine göre.</summary>
    private static decimal Signed(BankTransactionType type, decimal amount) => type switch
    {
        BankTransactionType.DEPOSIT or BankTransactionType.TRANSFER_IN or BankTransactionType.CHECK_DEPOSIT
            or BankTransactionType.INTEREST or BankTransactionType.POS_COLLECTION or BankTransactionType.EFT_IN => Math.Abs(amount),
        BankTransactionType.OTHER => amount,
        _ => -Math.Abs(amount),
    };

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The account query runs only while the list is empty, so accounts added or
            // deactivated later do not show up on a reload of the same view model.
            if (Accounts.Count == 0)
            {
                var accounts = await ctx.BankAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.Code)
                    .Select(a => new BankAccountPick
                    {
                        Id = a.Id, Code = a.Code, Name = a.Name, BankName = a.BankName, Iban = a.IBAN,
                        OpeningBalance = a.OpeningBalance, CurrentBalance = a.CurrentBalance,
                        HasGlLink = a.GeneralLedgerAccountId != null,
                    }).ToListAsync();
                // Ticking the first account by code makes the first statement show data without a
                // click. With no active accounts nothing is picked, and the statement holds only
                // the opening row with a zero balance.
                if (accounts.Count > 0) accounts[0].IsSelected = true;
                Accounts = new ObservableCollection<BankAccountPick>(accounts);
            }
            IsDataInitialized = true;

            var picked = Accounts.Where(a => a.IsSelected).ToList();
            var ids = picked.Select(a => a.Id).ToList();
            var names = picked.ToDictionary(a => a.Id, a => a.Name);
            var start = StartDate.Date;
            // The exclusive upper bound makes the end date inclusive at any time of day. EndDate
            // 31 March gives end 1 April, so a transaction at 31 March 15:00 is kept.
            var end = EndDate.Date.AddDays(1);
            var before = await ctx.BankTransactions.AsNoTracking()
                .Where(t => t.IsActive && ids.Contains(t.BankAccountId) && t.TransactionDate < start)
                .Select(t => new { t.TransactionType, t.Amount }).ToListAsync();
            // Example: opening balances 1,000 and 500, an earlier deposit of 200 and an earlier
            // withdrawal of 50 give a carry-forward of 1,650. A deposit stored as -200 would still
            // add 200, because Signed takes its absolute value, while OTHER keeps its stored sign.
            var balance = picked.Sum(a => a.OpeningBalance) + before.Sum(t => Signed(t.TransactionType, t.Amount));

            var txs = await ctx.BankTransactions.AsNoTracking()
                .Where(t => t.IsActive && ids.Contains(t.BankAccountId) && t.TransactionDate >= start && t.TransactionDate < end)
                .OrderBy(t => t.TransactionDate).ThenBy(t => t.Id).ToListAsync();
            var txIds = txs.Select(t => t.Id).ToList();
            var reconciled = await ctx.PaymentReceipts.AsNoTracking()
                .Where(r => r.BankTransactionId != null && txIds.Contains(r.BankTransactionId.Value) && r.IsReconciled)
                .Select(r => new { Id = r.BankTransactionId!.Value, r.ReconciledAt }).ToListAsync();
            // Several reconciled receipts may point at one transaction. Grouping keeps one entry
            // per transaction id and takes the first receipt's date, so ToDictionary never sees a
            // duplicate key.
            var reconciledById = reconciled.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().ReconciledAt);

            var list = new List<BankStatementLine>
            {
                new() { TransactionDate = start, TransactionTypeText = "Devir", RunningBalance = balance, IsOpeningRow = true },
            };
            var row = 0;
            foreach (var t in txs)
            {
                var signed = Signed(t.TransactionType, t.Amount);
                // The balance accumulates in query order, so each line shows the balance after it:
                // from 1,650, a 100 deposit shows 1,750.
                balance += signed;
                list.Add(new BankStatementLine
                {
                    RowNumber = ++row,
                    TransactionId = t.Id,
                    TransactionDate = t.TransactionDate,
                    ValueDate = t.ValueDate,
                    TransactionNumber = t.TransactionNumber,
                    TransactionTypeText = t.TransactionType.ToString(),
                    AccountName = names.GetValueOrDefault(t.BankAccountId),
                    Description = t.Description,
                    ReferenceNumber = t.ReferenceNumber,
                    InflowAmount = signed > 0 ? signed : 0,
                    OutflowAmount = signed < 0 ? -signed : 0,
                    RunningBalance = balance,
                    IsReconciled = reconciledById.ContainsKey(t.Id),
                    ReconciledDate = reconciledById.GetValueOrDefault(t.Id),
                });
            }
            Lines = new ObservableCollection<BankStatementLine>(list);
            // The opening row sets no amounts, so these totals cover only the in-range movements.
            TotalInflow = list.Sum(l => l.InflowAmount);
            TotalOutflow = list.Sum(l => l.OutflowAmount);
            // This equals the carry-forward plus every in-range signed amount, which is the last
            // line's running balance.
            ClosingBalance = balance;
        }
        catch (Exception ex)
        {
            SetError("Banka ekstresi yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
