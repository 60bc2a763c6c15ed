/*
 * Builds an account statement for the selected ledger account together with every account whose
 * code starts with its code plus a dot. Posted voucher lines dated before the period are summed
 * into an opening balance. Lines inside the period are listed by date, voucher and line number,
 * with a running debit-minus-credit balance carried down. The active account list is loaded once
 * and cached. The two initialise methods pick an account by id or by trimmed code, then load the
 * statement. Export is only signalled through an event that the view handles.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>Hesap ekstresi satırı: bir fiş satırı, devir satırıyla yürüyen bakiye.</summary>
public class AccountLedgerLine
{
    public DateTime TransactionDate { get; set; }
    public int TransactionId { get; set; }
    public string? VoucherNumber { get; set; }
    public string? Description { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Balance after this line, starting from the opening balance.
    /// </summary>
    public decimal RunningBalance { get; set; }
    /// <summary>
    /// Marks the opening-balance row. It is inserted first and carries no debit or credit.
    /// </summary>
    public bool IsOpeningRow { get; set; }
}

/// <summary>
/// Hesap ekstresi (muavin): seçilen hesabın ve alt hesaplarının onaylı fiş satırları, tarih
/// aralığında; dönem öncesi devir ve yürüyen bakiye (borç − alacak).
/// </summary>
public partial class AccountLedgerStatementViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "ACC.STATEMENT.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Only active accounts, ordered by code. Loaded once per instance.
    /// </summary>
    [ObservableProperty] private List<LedgerAccount> _accounts = new();
    [ObservableProperty] private LedgerAccount? _selectedAccount;
    [ObservableProperty] private ObservableCollection<AccountLedgerLine> _lines = new();
    /// <summary>
    /// Defaults to the first day of the current year.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;
    [ObservableProperty] private decimal _closingBalance;

    public AccountLedgerStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Hesap Ekstresi", "Hesap bazında fiş satırları ve yürüyen bakiye", "BookAccount")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// When the id is not among the active accounts, SelectedAccount becomes null and the statement
    /// comes out empty.
    /// </summary>
    public async Task InitializeForAccountAsync(int accountId)
    {
        await LoadAccountsAsync();
        SelectedAccount = Accounts.FirstOrDefault(a => a.Id == accountId);
        await LoadDataAsync();
    }

    public async Task InitializeForCodeAsync(string accountCode)
    {
        await LoadAccountsAsync();
        // The code is trimmed but otherwise matched exactly.
        SelectedAccount = Accounts.FirstOrDefault(a => a.AccountCode == accountCode.Trim());
        await LoadDataAsync();
    }

    private async Task LoadAccountsAsync()
    {
        // Once filled, the list is never reloaded for this instance, so accounts added later do
        // not appear.
        if (Accounts.Count > 0) return;
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        Accounts = await ctx.LedgerAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.AccountCode).ToListAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await LoadAccountsAsync();
            // Marked initialised even when no account is selected.
            IsDataInitialized = true;
            if (SelectedAccount is null)
            {
                // With no account the grid is emptied. Totals and closing balance keep their
                // earlier values.
                Lines = new();
                return;
            }
            var code = SelectedAccount.AccountCode;
            // The dot keeps sibling codes out. For example, "120" matches "120" and "120.01" but
            // not "1200".
            var prefix = code + ".";
            var start = StartDate.Date;
            // The end bound is exclusive and falls on the next midnight, so entries timed during
            // EndDate are included.
            var end = EndDate.Date.AddDays(1);
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // This query is only composed here. It runs twice below, once for the opening balance
            // and once for the period rows, both limited to posted vouchers.
            var lines = ctx.LedgerTransactionLines.AsNoTracking()
                .Where(l => l.Transaction.Status == VoucherStatus.Posted
                    && (l.Account!.AccountCode == code || l.Account.AccountCode.StartsWith(prefix)));
            // Net of all posted lines before the start date. The sum is 0 when there are none.
            var opening = await lines.Where(l => l.Transaction.TransactionDate < start)
                .SumAsync(l => l.DebitAmount - l.CreditAmount);
            // Ordered by date, then voucher id, then line number, so lines of one voucher stay
            // together.
            var rows = await lines.Where(l => l.Transaction.TransactionDate >= start && l.Transaction.TransactionDate < end)
                .OrderBy(l => l.Transaction.TransactionDate).ThenBy(l => l.TransactionId).ThenBy(l => l.LineNumber)
                .Select(l => new AccountLedgerLine
                {
                    TransactionDate = l.Transaction.TransactionDate,
                    TransactionId = l.TransactionId,
                    VoucherNumber = l.Transaction.VoucherNumber,
                    Description = l.Description ?? l.Transaction.Description,
                    Debit = l.DebitAmount,
                    Credit = l.CreditAmount,
                }).ToListAsync();
            // Worked example: opening 100, then a line with debit 50 gives 150, then a line with
            // credit 30 gives 120.
            var balance = opening;
            foreach (var r in rows)
            {
                balance += r.Debit - r.Credit;
                r.RunningBalance = balance;
            }
            // Inserted after the running balances are computed and with zero amounts, so it
            // changes neither the balances nor the totals.
            rows.Insert(0, new AccountLedgerLine { TransactionDate = start, Description = "Devir", RunningBalance = opening, IsOpeningRow = true });
            Lines = new ObservableCollection<AccountLedgerLine>(rows);
            // Totals cover only the period lines. The opening row adds nothing.
            TotalDebit = rows.Sum(r => r.Debit);
            TotalCredit = rows.Sum(r => r.Credit);
            // Equals opening plus period debits minus period credits.
            ClosingBalance = balance;
        }
        catch (Exception ex)
        {
            SetError("Hesap ekstresi yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
