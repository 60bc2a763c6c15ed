/*
 * Shows the chart of accounts as a tree and lets the user add, edit and delete accounts.
 * LoadDataAsync reads the non-deleted accounts, applies an optional search and sorts them by code.
 * It then links each account to its parent node to rebuild RootAccounts. NewRecord and EditRecord
 * fill EditingAccount and open the form through IsEditing. SaveAsync inserts or updates the
 * account, and DeleteAsync removes a childless one after confirmation; both reload the tree when
 * they succeed. Every operation opens and disposes its own DbContext, so no tracked entities carry
 * over between calls.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Hesap planındaki bir hesap ve alt hesapları (ağaç düğümü).</summary>
public partial class GeneralLedgerAccountNode : ObservableObject
{
    public GeneralLedgerAccountNode(GeneralLedgerAccount account) => Account = account;

    public GeneralLedgerAccount Account { get; }
    public ObservableCollection<GeneralLedgerAccountNode> Children { get; } = new();
    /// <summary>
    /// Joins code and name, so code "100" with name "Cash" displays as "100 - Cash".
    /// </summary>
    public string DisplayName => $"{Account.AccountCode} - {Account.AccountName}";

    /// <summary>
    /// Set only when the tree is built: it is true while a search is active, so matches inside
    /// branches are visible without clicking.
    /// </summary>
    [ObservableProperty] private bool _isExpanded;
}

/// <summary>Tek Düzen Hesap Planı: hesap ağacı, hesap ekleme, düzenleme ve silme.</summary>
public partial class GeneralLedgerAccountsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<GeneralLedgerAccountNode> _rootAccounts = new();
    [ObservableProperty] private GeneralLedgerAccountNode? _selectedAccount;
    [ObservableProperty] private GeneralLedgerAccount _editingAccount = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;

    public override string RequiredPermissionCode => "MDM.ACCGROUPS.VIEW";

    public GeneralLedgerAccountsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Hesap Planı (TDHP)", "Tek düzen hesap planı", "FileTree")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The rows are only displayed. Saving goes through a new context, so tracking them
            // here would serve no purpose.
            var query = context.GeneralLedgerAccounts.AsNoTracking().Where(a => !a.IsDeleted);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both the search text and the columns are lowercased, so "KASA" and "kasa" match
                // the same accounts.
                var arama = SearchText.ToLower();
                query = query.Where(a => (a.AccountCode != null && a.AccountCode.ToLower().Contains(arama))
                    || (a.AccountName != null && a.AccountName.ToLower().Contains(arama)));
            }
            var accounts = await query.OrderBy(a => a.AccountCode).ToListAsync();
            TotalCount = accounts.Count;

            // Ağaç: üst hesabı listede olmayan hesap (arama sonucunda da) köke düşer.
            var nodes = accounts.ToDictionary(a => a.Id, a => new GeneralLedgerAccountNode(a) { IsExpanded = !string.IsNullOrWhiteSpace(SearchText) });
            var roots = new ObservableCollection<GeneralLedgerAccountNode>();
            foreach (var node in nodes.Values)
            {
                // An account goes under its parent only if the parent was loaded. A null
                // ParentAccountId, or a parent that the search filtered out, puts the account at
                // the root.
                if (node.Account.ParentAccountId is int parentId && nodes.TryGetValue(parentId, out var parent))
                    parent.Children.Add(node);
                else
                    roots.Add(node);
            }
            RootAccounts = roots;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Veri yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili hesabın altına yeni hesap (seçim yoksa ana hesap).</summary>
    [RelayCommand]
    private void NewRecord()
    {
        // With an account selected, the new one inherits its code as a prefix, plus its class,
        // group, type and nature, one level deeper. For example, a level-2 parent gives level 3.
        // With nothing selected, the account has no parent, class and group are 0 and the level is
        // 1.
        var parent = SelectedAccount?.Account;
        EditingAccount = new GeneralLedgerAccount
        {
            ParentAccountId = parent?.Id,
            AccountCode = parent?.AccountCode,
            AccountClass = parent?.AccountClass ?? 0,
            AccountGroup = parent?.AccountGroup ?? 0,
            AccountLevel = (parent?.AccountLevel ?? 0) + 1,
            AccountType = parent?.AccountType,
            AccountNature = parent?.AccountNature
        };
        IsEditing = true;
    }

    [RelayCommand]
    private void EditRecord()
    {
        if (SelectedAccount == null) return;
        // The form edits the value returned by MdmLookups.ScalarCopy instead of the node's Account
        // object, which stays as loaded until the next reload.
        EditingAccount = MdmLookups.ScalarCopy(SelectedAccount.Account);
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingAccount.AccountCode) || string.IsNullOrWhiteSpace(EditingAccount.AccountName))
        {
            SetError("Hesap kodu ve adı zorunludur.");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // An Id of 0 marks an account that was never saved, so it is inserted. Any other Id is
            // loaded and overwritten through DetachedUpdateHelper.YukleVeKopyalaAsync.
            if (EditingAccount.Id == 0)
                context.GeneralLedgerAccounts.Add(EditingAccount);
            else if (await DetachedUpdateHelper.YukleVeKopyalaAsync(context, EditingAccount) == null)
            {
                // A null result means there is no row to update. Returning here keeps the form
                // open and skips the reload, while the finally block still clears IsLoading.
                SetError("Kayıt bulunamadı (başka oturumda silinmiş olabilir).");
                return;
            }
            await context.SaveChangesAsync();
            IsEditing = false;
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
            return;
        }
        finally
        {
            IsLoading = false;
        }
        // Runs after the finally block, so IsLoading is already false. It is reached only when
        // saving succeeded, because the catch block and the not-found case both return early.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedAccount == null) return;
        // Children reflects the tree built by the last load. An account that has children in that
        // tree is refused before any confirmation is shown.
        if (SelectedAccount.Children.Count > 0)
        {
            SetError("Alt hesabı olan hesap silinemez.");
            return;
        }
        if (System.Windows.MessageBox.Show($"'{SelectedAccount.DisplayName}' hesabını silmek istediğinizden emin misiniz?", "Silme Onayı",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is removed physically, not flagged. If it is already gone, nothing is
            // deleted, but the selection is still cleared and the tree reloaded.
            var account = await context.GeneralLedgerAccounts.FindAsync(SelectedAccount.Account.Id);
            if (account != null)
            {
                context.GeneralLedgerAccounts.Remove(account);
                await context.SaveChangesAsync();
            }
            SelectedAccount = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
    }
}
