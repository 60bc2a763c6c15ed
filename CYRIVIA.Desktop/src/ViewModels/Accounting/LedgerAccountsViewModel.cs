/*
 * Keeps the ledger account list for one page. It loads the accounts from a fresh database context
 * for each operation, counts them, filters them in memory, and lets the user create, edit, delete
 * or open a statement for one account. Editing works on a separate EditingAccount object:
 * NewAccount or EditAccount prepares it, and SaveAccountAsync writes it back, with IsNewRecord
 * choosing insert or update. Successful saves and deletes end by calling LoadDataAsync, so the
 * list and counters follow the database. IsLoading brackets each database call, and caught
 * exceptions are shown through SetError instead of being rethrown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Kebir Hesapları ViewModel
/// </summary>
public partial class LedgerAccountsViewModel : PageViewModel
{
    public override string RequiredPermissionCode => "ACC.LEDGER.VIEW";
    
    /// <summary>
    /// A factory rather than a single context, so each command opens and disposes its own
    /// short-lived context and no tracked entities carry over between commands.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Holds the filtered view only. LoadDataAsync replaces the whole collection instead of
    /// changing the existing one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<LedgerAccount> _accounts = new();

    [ObservableProperty]
    private LedgerAccount? _selectedAccount;

    /// <summary>
    /// Working object bound to the edit form. It is kept apart from SelectedAccount, so changes
    /// reach the listed row only after a save and reload.
    /// </summary>
    [ObservableProperty]
    private LedgerAccount? _editingAccount;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private AccountType? _filterAccountType;

    [ObservableProperty]
    private bool _filterPostableOnly;

    [ObservableProperty]
    private string? _successMessage;

    // İstatistikler
    [ObservableProperty]
    private int _totalAccounts;

    [ObservableProperty]
    private int _assetAccounts;

    [ObservableProperty]
    private int _liabilityAccounts;

    [ObservableProperty]
    private int _postableAccounts;

    public IEnumerable<EnumDisplayItem<AccountType>> AccountTypes { get; } = EnumExtensions.GetDisplayItems<AccountType>();
    /// <summary>
    /// The nullable item type lets this list bind to FilterAccountType, where null means
    /// LoadDataAsync applies no type filter.
    /// </summary>
    public IEnumerable<EnumDisplayItem<AccountType?>> AccountTypesWithAll { get; } = EnumExtensions.GetDisplayItemsWithAll<AccountType>("Tümü");
    public IEnumerable<EnumDisplayItem<BalanceDirection>> BalanceDirections { get; } = EnumExtensions.GetDisplayItems<BalanceDirection>();

    public LedgerAccountsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider) : base("Kebir Hesap Kartları", "Muhasebe hesap kartlarının tanımı ve hiyerarşisi", "ChartTree")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Every account is fetched and sorted by code, and the filtering below runs in memory
            // on that list rather than in the query.
            var allAccounts = await context.LedgerAccounts
                .OrderBy(a => a.AccountCode)
                .ToListAsync();

            TotalAccounts = allAccounts.Count;
            AssetAccounts = allAccounts.Count(a => a.AccountType == AccountType.Asset);
            LiabilityAccounts = allAccounts.Count(a => a.AccountType == AccountType.Liability);
            PostableAccounts = allAccounts.Count(a => a.IsPostable);

            // Filtreleme
            var filtered = allAccounts.AsEnumerable();

            // Lowercasing both sides makes the match case-insensitive. For example, the search
            // "kasa" matches an account named "Kasa" and any code that contains that text.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var search = SearchText.ToLower();
                filtered = filtered.Where(a =>
                    a.AccountCode.ToLower().Contains(search) ||
                    a.AccountName.ToLower().Contains(search));
            }

            // The filters combine with AND. A search plus an account type keeps only the accounts
            // that satisfy both.
            if (FilterAccountType.HasValue)
            {
                filtered = filtered.Where(a => a.AccountType == FilterAccountType.Value);
            }

            if (FilterPostableOnly)
            {
                filtered = filtered.Where(a => a.IsPostable);
            }

            Accounts = new ObservableCollection<LedgerAccount>(filtered);
        }
        catch (Exception ex)
        {
            SetError("Veriler yüklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewAccount()
    {
        // Id is left unset, so SaveAccountAsync adds this object as a new row. The defaults give
        // an active, postable, debit-balance account at level 1.
        EditingAccount = new LedgerAccount
        {
            IsActive = true,
            IsPostable = true,
            NormalBalance = BalanceDirection.Debit,
            Level = 1
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditAccount()
    {
        if (SelectedAccount == null) return;

        // Builds a new object field by field from the selection, so cancelling leaves the listed
        // account unchanged. Any field added to LedgerAccount must be added both here and in the
        // update block of SaveAccountAsync.
        EditingAccount = new LedgerAccount
        {
            Id = SelectedAccount.Id,
            AccountCode = SelectedAccount.AccountCode,
            AccountName = SelectedAccount.AccountName,
            ParentId = SelectedAccount.ParentId,
            Level = SelectedAccount.Level,
            AccountType = SelectedAccount.AccountType,
            NormalBalance = SelectedAccount.NormalBalance,
            IsPostable = SelectedAccount.IsPostable,
            IsCashAccount = SelectedAccount.IsCashAccount,
            IsBankAccount = SelectedAccount.IsBankAccount,
            IsControlAccount = SelectedAccount.IsControlAccount,
            CurrencyId = SelectedAccount.CurrencyId,
            Description = SelectedAccount.Description,
            IsActive = SelectedAccount.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAccountAsync()
    {
        if (EditingAccount == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // IsNewRecord was set by NewAccount or EditAccount, and it decides between an insert
            // and an update.
            if (IsNewRecord)
            {
                context.LedgerAccounts.Add(EditingAccount);
            }
            else
            {
                // The update loads the row into this context and copies each field onto it, so
                // change tracking marks only that row as modified. When no row has this Id, no
                // field is changed.
                var existing = await context.LedgerAccounts.FindAsync(EditingAccount.Id);
                if (existing != null)
                {
                    existing.AccountCode = EditingAccount.AccountCode;
                    existing.AccountName = EditingAccount.AccountName;
                    existing.ParentId = EditingAccount.ParentId;
                    existing.Level = EditingAccount.Level;
                    existing.AccountType = EditingAccount.AccountType;
                    existing.NormalBalance = EditingAccount.NormalBalance;
                    existing.IsPostable = EditingAccount.IsPostable;
                    existing.IsCashAccount = EditingAccount.IsCashAccount;
                    existing.IsBankAccount = EditingAccount.IsBankAccount;
                    existing.IsControlAccount = EditingAccount.IsControlAccount;
                    existing.CurrencyId = EditingAccount.CurrencyId;
                    existing.Description = EditingAccount.Description;
                    existing.IsActive = EditingAccount.IsActive;
                }
            }

            await context.SaveChangesAsync();
            SuccessMessage = "Hesap başarıyla kaydedildi.";
            IsEditing = false;
            // The reload sets IsLoading to false in its own finally block, before this method's
            // finally block runs.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Clears any save error together with the form, so an old message does not stay on screen
        // after the user leaves the edit.
        ClearError();
        IsEditing = false;
        EditingAccount = null;
    }

    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        if (SelectedAccount == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Alt hesap kontrolü
            var hasChildren = await context.LedgerAccounts.AnyAsync(a => a.ParentId == SelectedAccount.Id);
            if (hasChildren)
            {
                SetError("Bu hesabın alt hesapları var. Öncelikle alt hesapları silin.");
                return;
            }

            // Hareket kontrolü
            var hasTransactions = await context.LedgerTransactionLines.AnyAsync(tl => tl.AccountId == SelectedAccount.Id);
            if (hasTransactions)
            {
                SetError("Bu hesapta hareket var. Silme işlemi yapılamaz.");
                return;
            }

            // The row is loaded again in this context by Id, because SelectedAccount belongs to
            // the list and is not tracked by this context.
            var account = await context.LedgerAccounts.FindAsync(SelectedAccount.Id);
            if (account != null)
            {
                context.LedgerAccounts.Remove(account);
                await context.SaveChangesAsync();
                SuccessMessage = "Hesap başarıyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ViewAccountStatementAsync()
    {
        // Only postable accounts open a statement; for any other account the command does nothing.
        if (SelectedAccount == null || !SelectedAccount.IsPostable) return;

        // Ana pencerede hesap ekstresi sayfasına git
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        await mainVm.NavigateToAccountLedgerStatementForAccount(SelectedAccount.Id);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Search only reloads, because LoadDataAsync reads SearchText and the filters itself.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // All three filters are reset before one single reload, so the list is rebuilt once with
        // no filtering.
        SearchText = string.Empty;
        FilterAccountType = null;
        FilterPostableOnly = false;
        await LoadDataAsync();
    }
}
