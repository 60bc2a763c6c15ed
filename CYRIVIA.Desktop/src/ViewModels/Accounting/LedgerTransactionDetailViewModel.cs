/*
 * Loads one voucher with its lines and the active accounts. Lines of a draft voucher can be added,
 * removed and re-totalled, and are saved by replacing every stored line. Save and Post share
 * SaveCoreAsync. Posting also needs debit and credit within 0.01 of each other and a non-zero
 * debit, then marks the voucher Posted. After a successful save the voucher is reloaded through
 * InitializeAsync, which refreshes line numbers, totals and IsEditable.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Muhasebe fişi detayı: fiş başlığı ve satırları; taslak fişte tutarlar düzenlenir, borç =
/// alacak olunca kaydedilir ya da onaylanır. Onaylı fiş yalnız görüntülenir.
/// </summary>
public partial class LedgerTransactionDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "ACC.TRANSACTIONS.VIEW";

    [ObservableProperty] private LedgerTransaction? _transaction;
    [ObservableProperty] private ObservableCollection<LedgerTransactionLine> _lines = new();
    [ObservableProperty] private List<LedgerAccount> _accounts = new();
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;
    /// <summary>
    /// Computed on demand. RecalculateTotals raises its change notice because no stored property
    /// backs it.
    /// </summary>
    public decimal Difference => TotalDebit - TotalCredit;
    /// <summary>
    /// Differences under 0.01 count as balanced. For example, 100.004 against 100.00 passes.
    /// </summary>
    public bool IsBalanced => Math.Abs(Difference) < 0.01m;
    /// <summary>
    /// False when no voucher is loaded and for any status other than Draft.
    /// </summary>
    public bool IsEditable => Transaction?.Status == VoucherStatus.Draft;

    public LedgerTransactionDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Muhasebe Fişi", "Fiş başlığı ve satırları", "FileDocumentEdit")
    {
        _contextFactory = contextFactory;
    }

    public async Task InitializeAsync(int id)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Accounts = await ctx.LedgerAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.AccountCode).ToListAsync();
            // Loaded without tracking, so edits to these lines reach the database only through
            // SaveCoreAsync.
            Transaction = await ctx.LedgerTransactions.AsNoTracking().Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.Id == id);
            if (Transaction is null)
            {
                SetError("Fiş bulunamadı.");
                return;
            }
            // The voucher number is appended to both titles.
            PageTitle = Title = "Muhasebe Fişi " + Transaction.VoucherNumber;
            // Shown in LineNumber order.
            Lines = new ObservableCollection<LedgerTransactionLine>(Transaction.Lines.OrderBy(l => l.LineNumber));
            RecalculateTotals();
            // IsEditable depends on Transaction but is not raised automatically, so it is raised
            // here.
            OnPropertyChanged(nameof(IsEditable));
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Fiş yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Totals are not refreshed by editing an amount. This command, RemoveLine, or a save or post
    /// refreshes them.
    /// </summary>
    [RelayCommand]
    private void RecalculateTotals()
    {
        TotalDebit = Lines.Sum(l => l.DebitAmount);
        TotalCredit = Lines.Sum(l => l.CreditAmount);
        OnPropertyChanged(nameof(Difference));
        OnPropertyChanged(nameof(IsBalanced));
    }

    [RelayCommand]
    private void AddLine()
    {
        if (!IsEditable || Transaction is null) return;
        // The new line number is one past the highest. For example, 1, 2, 5 gives 6. The account
        // defaults to the first active account, or 0 when there is none.
        Lines.Add(new LedgerTransactionLine
        {
            TransactionId = Transaction.Id,
            LineNumber = Lines.Count == 0 ? 1 : Lines.Max(l => l.LineNumber) + 1,
            AccountId = Accounts.FirstOrDefault()?.Id ?? 0,
        });
    }

    [RelayCommand]
    private void RemoveLine(LedgerTransactionLine? line)
    {
        // Ignored for posted vouchers and null arguments.
        if (!IsEditable || line is null) return;
        Lines.Remove(line);
        RecalculateTotals();
    }

    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync(post: false);

    [RelayCommand]
    private Task PostAsync() => SaveCoreAsync(post: true);

    /// <summary>Satırları yeniden yazar; onayda borç ve alacak eşit olmalıdır.</summary>
    private async Task SaveCoreAsync(bool post)
    {
        if (Transaction is null || !IsEditable) return;
        // Recomputed first, so the balance check uses the amounts as edited.
        RecalculateTotals();
        // Balanced all-zero vouchers are also rejected: 0 = 0 passes IsBalanced but fails
        // TotalDebit == 0.
        if (post && (!IsBalanced || TotalDebit == 0))
        {
            SetError("Borç ve alacak toplamları eşit olmadan fiş onaylanamaz.");
            return;
        }
        try
        {
            IsLoading = true;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Loaded with tracking so the removals, new lines and status change are saved.
            // FirstAsync throws if the voucher no longer exists, which ends up in the error
            // message.
            var entity = await ctx.LedgerTransactions.Include(t => t.Lines).FirstAsync(t => t.Id == Transaction.Id);
            // All stored lines are deleted and copies of the displayed lines added. Line numbers
            // become 1..n in display order.
            ctx.LedgerTransactionLines.RemoveRange(entity.Lines);
            var n = 0;
            foreach (var l in Lines)
                entity.Lines.Add(new LedgerTransactionLine
                {
                    LineNumber = ++n, AccountId = l.AccountId, DebitAmount = l.DebitAmount, CreditAmount = l.CreditAmount,
                    Description = l.Description, CostCenterId = l.CostCenterId, CurrencyId = l.CurrencyId,
                    ExchangeRate = l.ExchangeRate, ForeignDebitAmount = l.ForeignDebitAmount, ForeignCreditAmount = l.ForeignCreditAmount,
                });
            // Description is the only header field copied back from the view.
            entity.Description = Transaction.Description;
            entity.TotalDebit = TotalDebit;
            entity.TotalCredit = TotalCredit;
            if (post)
            {
                entity.Status = VoucherStatus.Posted;
                // Local time.
                entity.PostedDate = DateTime.Now;
            }
            await ctx.SaveChangesAsync();
            SetSuccess(post ? "Fiş onaylandı." : "Fiş kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Fiş kaydedilemedi: " + ex.Message);
            // Returns before reloading, so the user's unsaved edits stay on screen after a
            // failure.
            return;
        }
        finally
        {
            IsLoading = false;
        }
        // Reload runs after finally, so InitializeAsync manages IsLoading itself.
        await InitializeAsync(Transaction.Id);
    }
}
