/*
 * Manages bank accounts on one page. LoadDataAsync lists active accounts that match the search
 * text, and New and Edit put an account into the modal card. SaveAsync inserts or updates it, and
 * DeleteAsync marks it passive. Each operation opens its own context, and every successful change
 * ends by reloading the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Banka hesapları: liste, yeni hesap, düzenleme (modal kart) ve pasife alma.
/// </summary>
public partial class BankAccountsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "FIN.BANK.VIEW";

    [ObservableProperty] private ObservableCollection<BankAccount> _accounts = new();
    [ObservableProperty] private BankAccount? _selectedAccount;
    /// <summary>Modal kartta düzenlenen hesap; vazgeçilince liste yeniden okunur.</summary>
    [ObservableProperty] private BankAccount? _editingAccount;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string? _searchText;

    public BankAccountsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Banka Hesapları", "Banka hesap tanımları ve bakiyeleri", "Bank")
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
            var query = ctx.BankAccounts.AsNoTracking().Where(a => a.IsActive);
            var s = SearchText?.Trim();
            // Search matches code, name, bank name or IBAN, with the optional fields checked for
            // null first; only active accounts are listed, ordered by code.
            if (!string.IsNullOrEmpty(s))
                query = query.Where(a => a.Code.Contains(s) || a.Name.Contains(s)
                    || (a.BankName != null && a.BankName.Contains(s)) || (a.IBAN != null && a.IBAN.Contains(s)));
            Accounts = new ObservableCollection<BankAccount>(await query.OrderBy(a => a.Code).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Banka hesapları yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void New()
    {
        EditingAccount = new BankAccount();
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit(BankAccount? account)
    {
        account ??= SelectedAccount;
        if (account is null) return;
        // The list item itself is edited rather than a copy, so unsaved changes show in the list
        // at once.
        EditingAccount = account;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task CancelEditAsync()
    {
        // For an existing account the list is reloaded to drop the unsaved edits; a new account
        // was never in the list, so no reload is needed.
        var wasExisting = EditingAccount?.Id > 0;
        EditingAccount = null;
        IsEditing = false;
        if (wasExisting) await LoadDataAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var a = EditingAccount;
        if (a is null) return;
        if (string.IsNullOrWhiteSpace(a.Code) || string.IsNullOrWhiteSpace(a.Name))
        {
            SetError("Hesap kodu ve adı zorunludur.");
            return;
        }
        try
        {
            IsLoading = true;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The code must be unique among active accounts other than this one; a new account has
            // Id 0, so every active account counts. On a clash the card stays open, and finally
            // still clears IsLoading.
            if (await ctx.BankAccounts.AnyAsync(x => x.Code == a.Code && x.Id != a.Id && x.IsActive))
            {
                SetError($"'{a.Code}' kodlu banka hesabı zaten var.");
                return;
            }
            if (a.Id == 0)
            {
                // A new account starts with current and available balances equal to its opening
                // balance.
                a.CurrentBalance = a.OpeningBalance;
                a.AvailableBalance = a.OpeningBalance;
                ctx.BankAccounts.Add(a);
            }
            else
            {
                a.ModifiedDate = DateTime.UtcNow;
                // Update attaches the detached instance and marks all of its properties as
                // modified, so the whole row is written.
                ctx.BankAccounts.Update(a);
            }
            await ctx.SaveChangesAsync();
            IsEditing = false;
            EditingAccount = null;
            SetSuccess("Banka hesabı kaydedildi.");
        }
        catch (Exception ex)
        {
            SetError("Kaydedilemedi: " + ex.Message);
            // After a failure the card stays open with the edits, and no reload runs.
            return;
        }
        finally
        {
            IsLoading = false;
        }
        // This runs after finally, so IsLoading is already false when the reload starts.
        await LoadDataAsync();
    }

    /// <summary>Hareketi olan hesap silinmez, pasife alınır.</summary>
    [RelayCommand]
    private async Task DeleteAsync(BankAccount? account)
    {
        account ??= SelectedAccount;
        if (account is null) return;
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var entity = await ctx.BankAccounts.FirstOrDefaultAsync(x => x.Id == account.Id);
            // An account that is no longer in the database is ignored without an error.
            if (entity is null) return;
            // The account is set passive rather than removed, so it drops out of the active-only
            // list on the reload.
            entity.IsActive = false;
            entity.ModifiedDate = DateTime.UtcNow;
            await ctx.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            SetError("Silinemedi: " + ex.Message);
            return;
        }
        await LoadDataAsync();
    }
}
