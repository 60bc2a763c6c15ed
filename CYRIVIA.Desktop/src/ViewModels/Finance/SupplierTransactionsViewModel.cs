/*
 * Lists a supplier's current-account movements, filtered by supplier and an optional date range,
 * with debit, credit and net totals. It also lets manual movements be entered on an edit card, and
 * opening balances through a dialog. Nothing loads in the constructor. Once the first load sets
 * IsDataInitialized, changing the supplier reloads automatically. A new movement runs NewAsync,
 * then the user edits EditingTransaction, then SaveAsync or CancelEdit. SaveAsync computes the
 * running balance from every saved movement of that supplier before inserting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Satıcı cari hareketleri: tedarikçi seçimi ve tarih süzgeciyle liste; elle hareket (açılış,
/// düzeltme) modal kartta girilir. Belgeden gelen hareketler düzenlenmez.
/// </summary>
public partial class SupplierTransactionsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.SUPPTRANS.VIEW";

    [ObservableProperty] private ObservableCollection<CurrentAccountTransaction> _transactions = new();
    [ObservableProperty] private CurrentAccountTransaction? _selectedTransaction;
    [ObservableProperty] private List<BusinessPartner> _suppliers = new();
    [ObservableProperty] private int? _selectedSupplierId;
    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    [ObservableProperty] private CurrentAccountTransaction? _editingTransaction;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;
    public decimal NetBalance => TotalCredit - TotalDebit;
    /// <summary>
    /// These are the movement types offered on the manual entry card.
    /// </summary>
    public CurrentTransactionType[] ManualTypes { get; } =
        { CurrentTransactionType.OPENING_BALANCE, CurrentTransactionType.ADJUSTMENT, CurrentTransactionType.SUPPLIER_PAYMENT };

    public SupplierTransactionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Satıcı Cari", "Tedarikçi cari hesap hareketleri", "AccountCash")
    {
        _contextFactory = contextFactory;
    }

    partial void OnSelectedSupplierIdChanged(int? value)
    {
        // Before the first load, a supplier change does nothing, which avoids a load being
        // triggered while the page is still being set up.
        if (IsDataInitialized) LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The supplier list is queried only while empty, so it is loaded once per page
            // instance. Active partners typed Supplier or Both are included.
            if (Suppliers.Count == 0)
                Suppliers = await ctx.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync();
            var query = ctx.CurrentAccountTransactions.AsNoTracking().Where(t => t.AccountType == CurrentAccountType.SUPPLIER);
            if (SelectedSupplierId.HasValue) query = query.Where(t => t.SupplierId == SelectedSupplierId.Value);
            if (DateFrom.HasValue) query = query.Where(t => t.TransactionDate >= DateFrom.Value.Date);
            if (DateTo.HasValue)
            {
                // The upper date is exclusive on the next midnight, so the whole DateTo day is
                // included. Either date may be unset, which leaves that side open.
                var end = DateTo.Value.Date.AddDays(1);
                query = query.Where(t => t.TransactionDate < end);
            }
            // At most the 5000 newest movements are loaded. The totals below are summed over those
            // rows only, not over the supplier's full history.
            var list = await query.OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id).Take(5000).ToListAsync();
            Transactions = new ObservableCollection<CurrentAccountTransaction>(list);
            TotalDebit = list.Sum(t => t.DebitAmount);
            TotalCredit = list.Sum(t => t.CreditAmount);
            // NetBalance is computed, so it needs an explicit notice after both totals change.
            // Credit 1500 and debit 400 give 1100.
            OnPropertyChanged(nameof(NetBalance));
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Satıcı cari hareketleri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task NewAsync()
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        // The default currency is used; otherwise the first currency found; otherwise 0 when the
        // table is empty.
        var currencyId = await ctx.Currencies.Where(c => c.IsDefault).Select(c => (int?)c.Id).FirstOrDefaultAsync()
                         ?? await ctx.Currencies.Select(c => (int?)c.Id).FirstOrDefaultAsync() ?? 0;
        // The new movement takes the current supplier filter, which may be null. SaveAsync then
        // rejects it until a supplier is set.
        EditingTransaction = new CurrentAccountTransaction
        {
            TransactionNumber = $"CAT{DateTime.Now:yyyyMMddHHmmss}",
            TransactionDate = DateTime.Today,
            AccountType = CurrentAccountType.SUPPLIER,
            TransactionType = CurrentTransactionType.ADJUSTMENT,
            SupplierId = SelectedSupplierId,
            CurrencyId = currencyId,
        };
        IsEditing = true;
    }

    /// <summary>Seçili tedarikçinin açılış bakiyesini girer ya da düzeltir.</summary>
    [RelayCommand]
    private async Task OpenOpeningBalanceAsync()
    {
        var supplier = Suppliers.FirstOrDefault(s => s.Id == SelectedSupplierId);
        if (supplier == null) { SetError("Lütfen bir tedarikçi seçiniz."); return; }
        var dialog = new Views.Dialogs.OpeningBalanceDialog(_contextFactory, supplier, CurrentAccountType.SUPPLIER)
            { Owner = System.Windows.Application.Current.MainWindow };
        // Only a true dialog result counts as saved. Cancelling or closing shows nothing and does
        // not reload.
        if (dialog.ShowDialog() != true) return;
        SetSuccess("Açılış bakiyesi kaydedildi.");
        await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        EditingTransaction = null;
        IsEditing = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var t = EditingTransaction;
        if (t is null) return;
        if (t.SupplierId is null) { SetError("Tedarikçi seçilmelidir!"); return; }
        if (t.DebitAmount == 0 && t.CreditAmount == 0) { SetError("Borç veya alacak tutarı girilmelidir!"); return; }
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The prior balance is credit minus debit over all saved movements of this supplier.
            // It is not limited by the date filter or the 5000-row window.
            var previous = await ctx.CurrentAccountTransactions
                .Where(x => x.AccountType == CurrentAccountType.SUPPLIER && x.SupplierId == t.SupplierId)
                .SumAsync(x => x.CreditAmount - x.DebitAmount);
            // With a prior balance of 1000, a debit of 250 and a credit of 0, BalanceAfter is 750.
            t.BalanceAfter = previous + t.CreditAmount - t.DebitAmount;
            t.AmountInLocalCurrency = (t.DebitAmount + t.CreditAmount) * t.ExchangeRate;
            // The whole amount starts as open, whichever side carries it.
            t.OpenAmount = t.DebitAmount + t.CreditAmount;
            ctx.CurrentAccountTransactions.Add(t);
            await ctx.SaveChangesAsync();
            IsEditing = false;
            EditingTransaction = null;
            SetSuccess("Cari hareket kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Kaydedilemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }
}
