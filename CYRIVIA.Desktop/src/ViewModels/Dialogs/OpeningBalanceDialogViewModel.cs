/*
 * Edits the single opening-balance movement of one customer or supplier. On construction it loads
 * active currencies, preselects the default one and, if an opening row exists, fills the form from
 * it. OpeningQuery gives loading and saving the same filter, and both take the lowest-Id row.
 * SaveAsync validates the form, then inside one database transaction it inserts or updates that
 * row, saves, recalculates the account balance for the chosen currency and saves again before
 * committing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Cari açılış bakiyesi: müşteri ya da satıcının tek açılış hareketi (OPENING_BALANCE, belge türü
/// "OPENING"). Cari için açılış hareketi varsa o güncellenir, yoksa eklenir; ardından cari bakiye
/// yeniden hesaplanır. Kaydedilince pencere true ile kapanır.
/// </summary>
public partial class OpeningBalanceDialogViewModel : ObservableObject
{
    private readonly Window _window;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly BusinessPartner _partner;
    private readonly CurrentAccountType _accountType;

    public string PartnerName => _partner.CariGosterimi;
    public string AccountTypeText => _accountType == CurrentAccountType.Customer ? "Müşteri cari hesabı" : "Satıcı cari hesabı";

    [ObservableProperty] private decimal _amount;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredit))]
    private bool _isDebit;
    [ObservableProperty] private DateTime _transactionDate = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    [ObservableProperty] private int _currencyId;
    [ObservableProperty] private decimal _exchangeRate = 1m;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Borç seçeneğinin karşıtı (iki seçenekli yön).</summary>
    public bool IsCredit
    {
        // Reading and writing both go through IsDebit, so the two options can never both be true;
        // NotifyPropertyChangedFor on IsDebit raises the change for IsCredit as well.
        get => !IsDebit;
        set => IsDebit = !value;
    }

    public OpeningBalanceDialogViewModel(Window window, IDbContextFactory<CyriviaDbContext> contextFactory,
        BusinessPartner partner, CurrentAccountType accountType)
    {
        _window = window;
        _contextFactory = contextFactory;
        _partner = partner;
        _accountType = accountType;
        // Müşteri açılışı çoğunlukla borç, satıcı açılışı alacak bakiyesidir.
        _isDebit = accountType == CurrentAccountType.Customer;
        // Loading starts without being awaited; any failure lands in ErrorMessage through the
        // catch in LoadAsync instead of escaping the constructor.
        _ = LoadAsync();
    }

    private IQueryable<CurrentAccountTransaction> OpeningQuery(CyriviaDbContext ctx)
    {
        // Restricts to opening-balance rows of this account type, then matches CustomerId for
        // customers and SupplierId otherwise.
        var q = ctx.CurrentAccountTransactions.Where(t => t.AccountType == _accountType
            && t.TransactionType == CurrentTransactionType.OPENING_BALANCE);
        return _accountType == CurrentAccountType.Customer
            ? q.Where(t => t.CustomerId == _partner.Id)
            : q.Where(t => t.SupplierId == _partner.Id);
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Currencies = new(await ctx.Currencies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.CurrencyCode).ToListAsync());
            // Prefers the currency flagged IsDefault, else the first one by code, else 0 when no
            // active currency exists, which SaveAsync later refuses.
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0;

            // Read untracked because the form only copies values; SaveAsync queries the row again
            // in its own context.
            var existing = await OpeningQuery(ctx).AsNoTracking().OrderBy(t => t.Id).FirstOrDefaultAsync();
            if (existing == null) return;
            // The side comes from the larger amount and Amount from the difference. For example,
            // debit 0 and credit 1500 gives IsDebit false and Amount 1500. Equal amounts read as
            // debit.
            IsDebit = existing.DebitAmount >= existing.CreditAmount;
            Amount = Math.Abs(existing.DebitAmount - existing.CreditAmount);
            TransactionDate = existing.TransactionDate;
            CurrencyId = existing.CurrencyId;
            ExchangeRate = existing.ExchangeRate > 0 ? existing.ExchangeRate : 1m;
            Description = existing.Description;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Açılış bakiyesi yüklenemedi: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation stops at the first failing rule and leaves the dialog open with the message.
        // Amount must be positive because the side is chosen by IsDebit, not by sign.
        if (Amount <= 0) { ErrorMessage = "Tutar girilmelidir!"; return; }
        if (CurrencyId <= 0) { ErrorMessage = "Para birimi seçilmelidir!"; return; }
        if (ExchangeRate <= 0) { ErrorMessage = "Kur sıfırdan büyük olmalıdır!"; return; }
        try
        {
            ErrorMessage = null;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Every step up to CommitAsync runs in one transaction. If any step throws, the
            // transaction is disposed uncommitted and the catch shows the error, so the row and
            // the recalculated balance are stored together or not at all.
            await using var tx = await ctx.Database.BeginTransactionAsync();

            // Queried tracked this time so that changes to an existing row are picked up by
            // SaveChangesAsync.
            var row = await OpeningQuery(ctx).OrderBy(t => t.Id).FirstOrDefaultAsync();
            var isNew = row == null;
            if (row == null)
            {
                // Without a partner code the number falls back to the partner id, so id 42 gives
                // DVR-42. The same value serves as both transaction number and document number.
                var number = $"DVR-{_partner.PartnerCode ?? _partner.Id.ToString()}";
                row = new CurrentAccountTransaction
                {
                    TransactionNumber = number,
                    AccountType = _accountType,
                    CustomerId = _accountType == CurrentAccountType.Customer ? _partner.Id : null,
                    SupplierId = _accountType == CurrentAccountType.Customer ? null : _partner.Id,
                    TransactionType = CurrentTransactionType.OPENING_BALANCE,
                    DocumentType = "OPENING",
                    DocumentNumber = number,
                };
                ctx.CurrentAccountTransactions.Add(row);
            }
            else
            {
                row.ModifiedDate = DateTime.UtcNow;
            }

            row.TransactionDate = TransactionDate;
            // Exactly one side carries the amount, and BalanceAfter is then the signed amount; for
            // example, a credit of 1500 gives -1500.
            row.DebitAmount = IsDebit ? Amount : 0m;
            row.CreditAmount = IsDebit ? 0m : Amount;
            row.BalanceAfter = row.DebitAmount - row.CreditAmount;
            row.CurrencyId = CurrencyId;
            row.ExchangeRate = ExchangeRate;
            // The local amount is Amount times the rate, so 100 at 32.5 gives 3250; OpenAmount
            // starts at the full amount.
            row.AmountInLocalCurrency = Amount * ExchangeRate;
            row.OpenAmount = Amount;
            row.Description = Description;
            row.IsActive = true;

            // A new row has no id before the first save, so null is passed in its place; the text
            // shows debit and credit with two decimals.
            ctx.Denetle("Finans", isNew ? "Create" : "Update", "CurrentAccountTransaction", isNew ? null : row.Id,
                $"Cari açılış bakiyesi {(isNew ? "girildi" : "güncellendi")}: {_partner.CompanyName}, " +
                $"borç {row.DebitAmount:N2} / alacak {row.CreditAmount:N2}", row.TransactionNumber, "INFO");
            await ctx.SaveChangesAsync();

            // Bakiye kaydedilmiş hareketlerden toplandığı için ilk kayıttan sonra hesaplanır.
            await CurrentAccountBalanceUpdater.RecalculateAsync(ctx, _accountType, _partner.Id, CurrencyId);
            // This second save stores what RecalculateAsync changed on the context, before the
            // commit.
            await ctx.SaveChangesAsync();
            await tx.CommitAsync();

            _window.DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Kaydedilemedi: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => _window.DialogResult = false;
}
