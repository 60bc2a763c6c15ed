/*
 * A view model for the chart-of-accounts list page: it loads accounts through the list-page base
 * class, filters them, keeps four counters and edits or deletes single accounts. After the base
 * loads a page, debit and credit totals from posted ledger lines are written onto each account,
 * and non-posting accounts get the sum over their descendant codes. Saving derives Level and
 * FullPath from the parent and marks that parent as a group account. After each save or delete,
 * lookups and data are reloaded, so a parent that has just become a group account shows up in the
 * parent list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// ModernListPageViewModel - Hesap Planı yönetimi
    /// </summary>
    public partial class ChartOfAccountsViewModel : ModernListPageViewModel<Account>
    {
        #region Observable Properties

        /// <summary>
        /// Message shown after a successful create, update or delete; it is set but never cleared
        /// here.
        /// </summary>
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Parent candidates for the edit form, filled by LoadLookupsAsync with active accounts
        /// that do not allow posting.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Account> _parentAccounts = new();

        [ObservableProperty]
        private ObservableCollection<Currency> _currencies = new();

        [ObservableProperty]
        private EnumDisplayItem<AccountType>? _selectedAccountTypeItem;

        [ObservableProperty]
        private EnumDisplayItem<AccountCategory>? _selectedCategoryItem;

        /// <summary>
        /// Tri-state filter: null shows all accounts, true only posting accounts, false only group
        /// accounts.
        /// </summary>
        [ObservableProperty]
        private bool? _isPostingFilter;

        // Statistics
        [ObservableProperty]
        private int _totalAccounts;

        [ObservableProperty]
        private int _postingAccounts;

        [ObservableProperty]
        private int _groupAccounts;

        [ObservableProperty]
        private int _activeAccounts;

        /// <summary>
        /// RBAC: Bu sayfa için gerekli izin kodu
        /// </summary>
        public override string RequiredPermissionCode => "FIN.CHARTACC.VIEW";

        #endregion

        #region Backward Compatibility Properties

        /// <summary>
        /// Hesap türü seçenekleri (Enum-based)
        /// </summary>
        public List<EnumDisplayItem<AccountType>> AccountTypeItems => EnumHelper.GetDisplayItems<AccountType>();

        /// <summary>
        /// Kategori seçenekleri (Enum-based)
        /// </summary>
        public List<EnumDisplayItem<AccountCategory>> CategoryItems => EnumHelper.GetDisplayItems<AccountCategory>();

        /// <summary>
        /// Bakiye niteliği seçenekleri (Enum-based)
        /// </summary>
        public List<EnumDisplayItem<AccountNature>> NatureItems => EnumHelper.GetDisplayItems<AccountNature>();

        #endregion

        #region Constructor

        /// <summary>
        /// Title, subtitle and icon are handed to the base, and the four statistic tiles are set up
        /// before initialisation starts.
        /// </summary>
        public ChartOfAccountsViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider, "Hesap Planı", "Muhasebe hesap planı", "FileTree")
        {
            // A large page size keeps most of the account tree on one page, so parent and child
            // rows can be seen together with their rolled-up balances.
            PageSize = 500;

            // Statistics bar konfigürasyonu
            ConfigureStatistics(
                stat1Title: "Toplam Hesap", stat1Icon: "FileTree", stat1Color: "#E6F0FA",
                stat2Title: "Alt Hesap", stat2Icon: "FileDocument", stat2Color: "#DCFCE7",
                stat3Title: "Grup Hesap", stat3Icon: "FolderMultiple", stat3Color: "#FEF3C7",
                stat4Title: "Aktif", stat4Icon: "CheckCircle", stat4Color: "#F3E8FF"
            );

            // Initialisation is started but not awaited, so the constructor returns before lookups
            // and data have loaded.
            _ = InitializeAsync();
        }

        #endregion

        #region Lookup Data & Statistics

        /// <summary>
        /// Each call replaces both lookup collections with new instances, so bindings see a
        /// property change rather than item changes.
        /// </summary>
        protected override async Task LoadLookupsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Üst hesaplar (hesap seçimi için)
                var parents = await context.Accounts
                    .AsNoTracking()
                    .Where(a => a.IsActive && !a.AllowPosting)
                    .OrderBy(a => a.Code)
                    .ToListAsync();

                ParentAccounts = new ObservableCollection<Account>(parents);

                // Currencies
                var currencies = await context.Currencies
                    .AsNoTracking()
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.CurrencyCode)
                    .ToListAsync();

                Currencies = new ObservableCollection<Currency>(currencies);
            }
            catch (Exception ex)
            {
                // A failure is reported through SetError; collections from an earlier successful
                // load stay as they were.
                SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Four separate count queries run on the same untracked query; posting and group counts
        /// split the total by AllowPosting, so they add up to it as long as the data does not
        /// change between queries.
        /// </summary>
        protected override async Task LoadStatisticsAsync()
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                var allAccounts = context.Accounts.AsNoTracking();

                TotalAccounts = await allAccounts.CountAsync();
                PostingAccounts = await allAccounts.CountAsync(a => a.AllowPosting);
                GroupAccounts = await allAccounts.CountAsync(a => !a.AllowPosting);
                ActiveAccounts = await allAccounts.CountAsync(a => a.IsActive);

                // Legacy
                Statistic1Count = TotalAccounts;
                // The base statistics bar binds to Statistic1Count to Statistic4Count, so the
                // named counters are copied into them in tile order.
                Statistic2Count = PostingAccounts;
                Statistic3Count = GroupAccounts;
                Statistic4Count = ActiveAccounts;
            }
            catch
            {
                // Non-critical error
            }
        }

        #endregion

        #region Advanced Filters

        /// <summary>
        /// Filters are combined with AND; a null selection adds no condition.
        /// </summary>
        protected override IQueryable<Account> ApplyAdvancedFilters(IQueryable<Account> query)
        {
            // EnumDisplayItem filters
            if (SelectedAccountTypeItem != null)
            {
                // The enum value is copied to a local first, so the expression captures a fixed
                // value instead of reading the property when the query runs.
                var accountType = SelectedAccountTypeItem.Value;
                query = query.Where(a => a.AccountType == accountType);
            }

            if (SelectedCategoryItem != null)
            {
                var category = SelectedCategoryItem.Value;
                query = query.Where(a => a.Category == category);
            }

            // Nullable bool filters
            if (IsPostingFilter.HasValue)
            {
                query = query.Where(a => a.AllowPosting == IsPostingFilter.Value);
            }

            return query;
        }

        /// <summary>
        /// Setting each filter to null fires its change handler (when the value actually changes),
        /// which starts a search before the base clear runs.
        /// </summary>
        protected override async Task ClearFiltersAsync()
        {
            SelectedAccountTypeItem = null;
            SelectedCategoryItem = null;
            IsPostingFilter = null;

            await base.ClearFiltersAsync();
        }

        #endregion

        #region Base Query & Data Loading

        /// <summary>
        /// Matches the search text anywhere in the code or the name.
        /// </summary>
        protected override IQueryable<Account> ApplySearchFilter(IQueryable<Account> query, string searchText)
            => query.Where(a => a.Code.Contains(searchText) || a.Name.Contains(searchText));

        /// <summary>
        /// Parent and currency are loaded eagerly for display, and the rows are untracked, so edits
        /// must go through a fresh context and Update.
        /// </summary>
        protected override IQueryable<Account> GetBaseQuery(CyriviaDbContext context)
        {
            return context.Accounts
                .Include(a => a.ParentAccount)
                .Include(a => a.Currency)
                .AsNoTracking();
        }

        /// <summary>
        /// Balances are not stored on the rows, so they are worked out from ledger lines after
        /// every load.
        /// </summary>
        protected override async Task LoadDataAsync()
        {
            await base.LoadDataAsync();
            await ApplyLedgerBalancesAsync();
        }

        /// <summary>
        /// Cari Hesap Özeti ile birebir aynı kaynak: LedgerTransactionLines + Gönderilmiş (Status=1) fiş.
        /// Tevkifat düzeltme fişi gibi satırlar Open/Transaction filtresiyle katılıyordu; yalnızca onaylanmış satırlar sayılır.
        /// Analitik hesaplar için yaprak hesapların bakiyelerini üst hesaplara toplar (App Total = Parent Balance).
        /// </summary>
        private async Task ApplyLedgerBalancesAsync()
        {
            // An empty page skips the ledger query completely.
            if (Items.Count == 0) return;

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Debit and credit are summed per ledger account code on the database side,
                // counting only lines whose transaction has Posted status.
                var exactBalances = await context.Set<CYRIVIA.Domain.Entities.Accounting.LedgerTransactionLine>()
                    .AsNoTracking()
                    .Where(l => l.Transaction.Status == CYRIVIA.Domain.Entities.Accounting.VoucherStatus.Posted)
                    .GroupBy(l => l.Account.AccountCode)
                    .Select(g => new
                    {
                        Code = g.Key,
                        Debit = g.Sum(x => x.DebitAmount),
                        Credit = g.Sum(x => x.CreditAmount)
                    })
                    .ToListAsync();

                // Lines with an empty or null code are dropped, and the remaining grouped sums are
                // keyed by code for lookup.
                var balanceDict = exactBalances
                    .Where(s => !string.IsNullOrEmpty(s.Code))
                    .ToDictionary(s => s.Code!, s => (Debit: s.Debit, Credit: s.Credit));

                foreach (var account in Items)
                {
                    // Ledger codes use '-' as separator while account codes use '.', so for
                    // example 120.01 is looked up as 120-01.
                    var formattedCode = (account.Code ?? "").Replace('.', '-');

                    decimal debit = 0;
                    decimal credit = 0;

                    // A posting account with an exact ledger key takes that key's totals alone;
                    // any other account, including a posting account with no exact key, sums over
                    // the prefix loop below.
                    if (account.AllowPosting && balanceDict.TryGetValue(formattedCode, out var exact))
                    {
                        debit = exact.Debit;
                        credit = exact.Credit;
                    }
                    else
                    {
                        // Each ledger key is tested for an exact match or for starting with the
                        // code plus '-'. For 120-01, keys 120-01-001 (debit 100) and 120-01-002
                        // (debit 50, credit 30) give debit 150, credit 30 and balance 120, while
                        // 120-010 is skipped because no '-' follows the prefix.
                        foreach (var group in balanceDict)
                        {
                            // Bu mantık üst hesapların 'Toplam Borç/Alacak' bakiyelerini çocuklarından toplamak içindir
                            if (group.Key == formattedCode || group.Key.StartsWith(formattedCode + "-"))
                            {
                                debit += group.Value.Debit;
                                credit += group.Value.Credit;
                            }
                        }
                    }

                    // Balance is debit minus credit, so a credit-heavy account shows a negative
                    // value.
                    account.DebitBalance = debit;
                    account.CreditBalance = credit;
                    account.Balance = debit - credit;
                }

                // Rebuilding the list with the same items in the same order, then raising a change
                // for Items, gives bound views a reason to re-read the balances written above.
                var sortedList = Items.ToList();
                Items.Clear();
                foreach (var item in sortedList)
                {
                    Items.Add(item);
                }
                OnPropertyChanged(nameof(Items));
            }
            catch (Exception) { }
        }
        #endregion

        #region Ordering

        /// <summary>
        /// Rows are sorted by account code by default, which puts each parent before its children
        /// when their codes share a prefix.
        /// </summary>
        protected override System.Linq.Expressions.Expression<Func<Account, object>> GetDefaultOrderExpression()
        {
            return a => a.Code;
        }

        #endregion

        #region CRUD Operations

        /// <summary>
        /// Defaults for a new account; Level is replaced in SaveAsync from the chosen parent.
        /// </summary>
        protected override Account CreateNewEntity()
        {
            return new Account
            {
                Code = string.Empty,
                Name = string.Empty,
                AccountType = AccountType.ASSET,
                Nature = AccountNature.DEBIT,
                Category = AccountCategory.CURRENT_ASSETS,
                Level = 1,
                AllowPosting = true,
                IsActive = true
            };
        }

        /// <summary>
        /// Copies only the listed scalar fields, keeping Id so that SaveAsync can update the right
        /// row; navigation properties and the computed balance fields keep their defaults.
        /// </summary>
        protected override Account CloneEntity(Account source)
        {
            return new Account
            {
                Id = source.Id,
                Code = source.Code,
                Name = source.Name,
                ParentAccountId = source.ParentAccountId,
                Level = source.Level,
                FullPath = source.FullPath,
                AccountType = source.AccountType,
                Nature = source.Nature,
                Category = source.Category,
                AllowPosting = source.AllowPosting,
                HasChildren = source.HasChildren,
                CurrencyId = source.CurrencyId,
                IsMultiCurrency = source.IsMultiCurrency,
                RequiresCostCenter = source.RequiresCostCenter,
                Description = source.Description,
                IsActive = source.IsActive
            };
        }

        /// <summary>
        /// Only code and name are required; the first failing check sets the error and stops.
        /// </summary>
        protected override bool ValidateEntity(Account entity)
        {
            if (string.IsNullOrWhiteSpace(entity.Code))
            {
                SetError("Hesap kodu boş olamaz!");
                return false;
            }
            if (string.IsNullOrWhiteSpace(entity.Name))
            {
                SetError("Hesap adı boş olamaz!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Steps run in order: validate, derive Level and FullPath, check for a duplicate code, add
        /// or update, flag the parent, then save once and reload.
        /// </summary>
        protected override async Task SaveAsync()
        {
            try
            {
                // Validation fails before IsLoading is set, and the finally block still resets it.
                if (!ValidateEntity(EditingItem)) return;
                IsLoading = true;
                ClearError();

                await using var context = await _contextFactory.CreateDbContextAsync();

                // FullPath otomatik hesapla
                if (EditingItem.ParentAccountId.HasValue)
                {
                    // If the parent id does not resolve to a row, Level and FullPath keep their
                    // current values.
                    var parent = await context.Accounts.FindAsync(EditingItem.ParentAccountId.Value);
                    if (parent != null)
                    {
                        EditingItem.Level = parent.Level + 1;
                        // The path appends the full code to the parent's path; a parent at level 1
                        // with path 100 and code 100.01 gives level 2 and path 100.100.01.
                        EditingItem.FullPath = $"{parent.FullPath}.{EditingItem.Code}";
                    }
                }
                else
                {
                    EditingItem.Level = 1;
                    EditingItem.FullPath = EditingItem.Code;
                }

                if (IsNewRecord)
                {
                    // A new record may not reuse any existing code.
                    var exists = await context.Accounts.AnyAsync(a => a.Code == EditingItem.Code);
                    if (exists)
                    {
                        SetError("Bu hesap kodu zaten kullanılmaktadır!");
                        return;
                    }

                    context.Accounts.Add(EditingItem);
                    SuccessMessage = "Hesap başarıyla oluşturuldu.";
                }
                else
                {
                    // An updated record may keep its own code, so its own Id is excluded from the
                    // check.
                    var exists = await context.Accounts.AnyAsync(a => a.Code == EditingItem.Code && a.Id != EditingItem.Id);
                    if (exists)
                    {
                        SetError("Bu hesap kodu başka bir kayıt tarafından kullanılmaktadır!");
                        return;
                    }

                    // The edited copy is untracked, so Update attaches it and marks every property
                    // as modified.
                    context.Accounts.Update(EditingItem);
                    SuccessMessage = "Hesap başarıyla güncellendi.";
                }

                if (EditingItem.ParentAccountId.HasValue)
                {
                    // This lookup runs on the same context as the one above, so FindAsync can
                    // return the already tracked parent, and the flags below are saved with the
                    // account in one SaveChangesAsync.
                    var parent = await context.Accounts.FindAsync(EditingItem.ParentAccountId.Value);
                    if (parent != null && !parent.HasChildren)
                    {
                        // The parent becomes a group account and stops allowing posting; a parent
                        // that already has HasChildren set is left unchanged, even if it still
                        // allows posting.
                        parent.HasChildren = true;
                        parent.AllowPosting = false;
                    }
                }

                await context.SaveChangesAsync();

                // Lookups are reloaded before data so that a parent just turned into a group
                // account appears among the parent candidates.
                IsEditing = false;
                await LoadLookupsAsync();
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Kayıt sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Both blocking checks run before the confirmation dialog, so the user is never asked to
        /// confirm a deletion that would be refused.
        /// </summary>
        protected override async Task DeleteSelectedAsync()
        {
            if (SelectedItem == null) return;

            await using var checkContext = await _contextFactory.CreateDbContextAsync();

            // Checks for child rows in the database instead of trusting the row's HasChildren
            // flag.
            var hasChildren = await checkContext.Accounts.AnyAsync(a => a.ParentAccountId == SelectedItem.Id);
            if (hasChildren)
            {
                SetError("Alt hesapları olan hesaplar silinemez!");
                return;
            }

            // Any journal entry detail that uses the account blocks deletion.
            var hasTransactions = await checkContext.JournalEntryDetails.AnyAsync(d => d.AccountId == SelectedItem.Id);
            if (hasTransactions)
            {
                SetError("Muhasebe kaydı bulunan hesaplar silinemez!");
                return;
            }

            var confirmed = CYRIVIA.Desktop.Views.Dialogs.FinansOnay.Sor(
                $"'{SelectedItem.Name}' hesabı hesap planından kalıcı olarak silinecek. Onaylıyor musunuz?",
                "Silme Onayı",
                $"Hesap kodu: {SelectedItem.Code}",
                true);
            if (!confirmed)
                return;

            try
            {
                IsLoading = true;

                await using var context = await _contextFactory.CreateDbContextAsync();
                // The row is read again in a new context; if it has already gone, nothing is
                // removed and no success message is set.
                var entity = await context.Accounts.FindAsync(SelectedItem.Id);
                if (entity != null)
                {
                    context.Accounts.Remove(entity);
                    await context.SaveChangesAsync();
                    SuccessMessage = "Hesap başarıyla silindi.";
                }

                await LoadLookupsAsync();
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Silme sırasında hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Generates OpenAccountLedgerCommand; a null command parameter falls back to the selected
        /// row.
        /// </summary>
        [RelayCommand]
        private void OpenAccountLedger(Account? account)
        {
            account ??= SelectedItem;
            if (account is null || string.IsNullOrWhiteSpace(account.Code))
                return;

            // Navigation goes through MainViewModel taken from the service provider, passing the
            // account code.
            _serviceProvider.GetRequiredService<MainViewModel>()
                .NavigateToAccountLedgerStatementForCode(account.Code);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Hesap türü metni
        /// </summary>
        public static string GetAccountTypeText(AccountType type)
        {
            // Turkish label for an account type; values not listed fall back to the enum name.
            return type switch
            {
                AccountType.ASSET => "Varlık",
                AccountType.LIABILITY => "Borç",
                AccountType.EQUITY => "Özsermaye",
                AccountType.REVENUE => "Gelir",
                AccountType.EXPENSE => "Gider",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Kategori metni
        /// </summary>
        public static string GetCategoryText(AccountCategory category)
        {
            // Turkish label for a category; values not listed fall back to the enum name.
            return category switch
            {
                AccountCategory.CURRENT_ASSETS => "Dönen Varlıklar",
                AccountCategory.NON_CURRENT_ASSETS => "Duran Varlıklar",
                AccountCategory.CURRENT_LIABILITIES => "Kısa Vadeli Borçlar",
                AccountCategory.NON_CURRENT_LIABILITIES => "Uzun Vadeli Borçlar",
                AccountCategory.EQUITY => "Özsermaye",
                AccountCategory.REVENUE => "Gelirler",
                AccountCategory.COST_OF_SALES => "Satışların Maliyeti",
                AccountCategory.OTHER_EXPENSES => "Giderler",
                AccountCategory.OFF_BALANCE_SHEET => "Nazım Hesaplar",
                _ => category.ToString()
            };
        }

        /// <summary>
        /// Bakiye niteliği metni
        /// </summary>
        public static string GetNatureText(AccountNature nature)
        {
            // Turkish label for a balance nature; values not listed fall back to the enum name.
            return nature switch
            {
                AccountNature.DEBIT => "Borç",
                AccountNature.CREDIT => "Alacak",
                _ => nature.ToString()
            };
        }

        #endregion

        #region Property Changes

        /// <summary>
        /// Each filter change starts a new search without awaiting it.
        /// </summary>
        partial void OnSelectedAccountTypeItemChanged(EnumDisplayItem<AccountType>? value)
        {
            _ = SearchAsync();
        }

        partial void OnSelectedCategoryItemChanged(EnumDisplayItem<AccountCategory>? value)
        {
            _ = SearchAsync();
        }

        partial void OnIsPostingFilterChanged(bool? value)
        {
            _ = SearchAsync();
        }

        #endregion
    }
}
