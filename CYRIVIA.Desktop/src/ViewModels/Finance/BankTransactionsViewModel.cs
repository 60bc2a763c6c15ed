/*
 * Drives a bank-transaction list screen on top of the ModernListPageViewModel base, which builds
 * queries from GetBaseQuery and narrows them through ApplySearchFilter and ApplyAdvancedFilters.
 * Each filter property has a change handler that starts a new search or reload, and
 * LoadStatisticsAsync refills the KPI figures from separate aggregate queries. Editing, deleting
 * and reconciling each check the user's edit permission first. Edit, save and delete also refuse
 * rows that carry a source-document reference or are already reconciled. Every database step opens
 * its own short-lived context from the factory, and each write records an entry with Denetle
 * before SaveChangesAsync. ShowSuccess shows a message that clears itself after four seconds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MahApps.Metro.IconPacks;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Banka Hareketleri ViewModel - ListPageContainer hostu + IsViewMode/
    /// Statistics/IsReconciled/Date+Type filters/per-item IsReconciled gating.
    /// Bank transactions are created by receipts, transfers and expense vouchers:
    /// <see cref="NewRecord"/> is overridden to only show an error — manual bank-transaction
    /// entry from this screen is blocked. System-generated and reconciled transactions
    /// cannot be edited or deleted; for the others only the free-text fields are editable.
    /// </summary>
    public partial class BankTransactionsViewModel : ModernListPageViewModel<BankTransaction>
    {
        /// <summary>
        /// Banner text set by ShowSuccess; null hides it. It is cleared by the timer tick or by
        /// DismissSuccess.
        /// </summary>
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Keeps the latest countdown so a new message can stop the previous timer before starting
        /// its own.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _successTimer;

        /// <summary>
        /// True only while ViewDetailsAsync has opened a row read-only. EditFromView clears it, and
        /// OnPropertyChanged clears it whenever IsEditing turns false.
        /// </summary>
        [ObservableProperty]
        private bool _isViewMode;

        // Bank Accounts (for filter)
        [ObservableProperty]
        private ObservableCollection<BankAccount> _bankAccounts = new();

        /// <summary>
        /// Null means all accounts. Besides filtering the grid, this value scopes every transaction
        /// aggregate in LoadStatisticsAsync and picks which balance CurrentBalance shows.
        /// </summary>
        [ObservableProperty]
        private int? _selectedBankAccountId;

        // Transaction Type for grouped display
        [ObservableProperty]
        private string? _selectedTransactionType;

        /// <summary>
        /// Single permission code used both to open the screen and, through CanEdit, to gate save,
        /// edit, delete and reconcile.
        /// </summary>
        public override string RequiredPermissionCode => "FIN.BANKTRANS.VIEW";
        /// <summary>
        /// Resolved from the service provider on every read, so a change in the user's rights is
        /// picked up without recreating this view model.
        /// </summary>
        private bool CanUserEdit => _serviceProvider.GetRequiredService<IAuthorizationService>().CanEdit(RequiredPermissionCode);
        /// <summary>
        /// Delete has no permission of its own; anyone who may edit may also delete.
        /// </summary>
        private bool CanUserDelete => CanUserEdit;

        /// <summary>
        /// Tells the base that rows open a details form, which ViewDetailsAsync fills.
        /// </summary>
        public override bool HasDetailsPage => true;

        /// <summary>
        /// Combined with GetDefaultOrderExpression (TransactionDate), this lists the newest
        /// transactions first.
        /// </summary>
        protected override bool DefaultOrderDescending => true;

        /// <summary>
        /// Entry point: the left-nav banka hareketleri "+" button. A banka hareketi is system-generated
        /// (from tahsilat/ödeme/virman) and has no form of its own, so this routes straight to the new
        /// tahsilat-makbuzu form rather than a create flow on this screen.
        /// Stays in Finance via <see cref="MainViewModel.NavigateToCreatePaymentReceiptForm"/>.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task GoToCollectionReceiptAsync()
            => await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreatePaymentReceiptForm();

        /// <summary>Same entry as above but opens the ödeme-makbuzu (outbound payment) form. Kept a separate
        /// command so the KPI strip can carry one quick-start button per route.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task GoToPaymentReceiptAsync()
            => await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreatePaymentReceiptForm(
                CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Payment);

        /// <summary>Hesaplar arası virman (transfer) entry.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task GoToTransferAsync()
            => await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreateTransfer();

        /// <summary>Masraf fişi entry: a bank expense (a fee, a fine) is recorded through the expense voucher form.</summary>
        [CommunityToolkit.Mvvm.Input.RelayCommand]
        private async Task GoToExpenseVoucherAsync()
            => await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreateExpenseVoucherForm();
        /// <summary>
        /// Active partners of type Customer or Both, filled by LoadLookupsAsync.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _customers = new();

        /// <summary>
        /// Active partners of type Supplier or Both, so a Both partner appears here and in
        /// Customers.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _suppliers = new();

        // Date Filter
        [ObservableProperty]
        private DateTime? _filterStartDate;

        /// <summary>
        /// Treated as inclusive: ApplyAdvancedFilters keeps rows before the next day's midnight.
        /// </summary>
        [ObservableProperty]
        private DateTime? _filterEndDate;

        // Reconciled Filter - Using string for radio button binding
        [ObservableProperty]
        private string _selectedReconcileStatus = "";  // "" = All, "true" = Reconciled, "false" = Unreconciled

        // KPI fields
        [ObservableProperty] private decimal totalInflow;       // Inflow KPI
        [ObservableProperty] private decimal totalOutflow;      // Outflow KPI
        [ObservableProperty] private decimal currentBalance;     // Current Balance
        /// <summary>
        /// Also copied into Statistic4Count for the fourth statistic card.
        /// </summary>
        [ObservableProperty] private int reconciledCount;
        /// <summary>
        /// Counts all active bank accounts and ignores the selected-account filter.
        /// </summary>
        [ObservableProperty] private int totalAccounts;
        /// <summary>
        /// Counts active transactions within the selected-account filter.
        /// </summary>
        [ObservableProperty] private int totalTransactionCount;

        // Mutabakat bekleyenler KPI (open count + total amount waiting)
        [ObservableProperty] private decimal unreconciledAmount;
        /// <summary>
        /// Pairs with UnreconciledAmount, which sums absolute values, so inflows and outflows both
        /// add to the waiting total.
        /// </summary>
        [ObservableProperty] private int unreconciledCount;

        // Daily net (today's in − today's out)
        [ObservableProperty] private decimal dailyInflow;
        /// <summary>
        /// Absolute sum of today's negative amounts; DailyNet is computed from it in memory, not
        /// queried.
        /// </summary>
        [ObservableProperty] private decimal dailyOutflow;
        [ObservableProperty] private decimal dailyNet;
        [ObservableProperty] private int dailyTransactionCount;

        // Display items for filter ComboBox
        public StatusDisplayItem[] TransactionTypes => StatusDisplayItem.GetEnumDisplayItemsWithAll<BankTransactionType>("Tür: Tümü");

        /// <summary>
        /// Passes the screen title, subtitle and icon key to the base, then starts loading.
        /// </summary>
        public BankTransactionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider, "Banka Hareketleri", "Banka hesap hareketleri yönetimi", "BankTransfer")
        {
            // Four statistic cards in order: inflow, outflow, balance, reconciliation.
            // LoadStatisticsAsync fills Statistic1Count to Statistic4Count in that same order.
            ConfigureStatistics(
                "Toplam Giriş", "ArrowDown", "#DCFCE7",
                "Toplam Çıkış", "ArrowUp", "#FEE2E2",
                "Bakiye", "CashMultiple", "#E6F0FA",
                "Mutabakat", "CheckAll", "#F3E8FF");

            // Fire the load explicitly so the screen populates even if Loaded is swallowed by the
            // container transition (see ModernListPageViewModel.InitializeAsync).
            InitializeAsync();
        }

        /// <summary>
        /// Resets the pager before reloading, so a narrower account filter does not leave the grid
        /// on a page past the new result. The reload is started without being awaited, so the
        /// handler returns before it finishes.
        /// </summary>
        partial void OnSelectedBankAccountIdChanged(int? value)
        {
            CurrentPage = 1;
            LoadDataAsync();
        }

        /// <summary>
        /// The string is an enum member name, parsed in ApplyAdvancedFilters. Null or blank means
        /// all types.
        /// </summary>
        partial void OnSelectedTransactionTypeChanged(string? value)
        {
            SearchAsync();
        }

        /// <summary>
        /// Each date change starts a new search on its own; setting both dates runs two searches.
        /// </summary>
        partial void OnFilterStartDateChanged(DateTime? value)
        {
            SearchAsync();
        }

        partial void OnFilterEndDateChanged(DateTime? value)
        {
            SearchAsync();
        }

        /// <summary>
        /// Values are "" for all, "true" or "false". Any other non-blank value filters to
        /// unreconciled rows, because ApplyAdvancedFilters only compares against "true".
        /// </summary>
        partial void OnSelectedReconcileStatusChanged(string value)
        {
            SearchAsync();
        }

        /// <summary>
        /// Loads the three lookup lists, each from its own active-only query sorted by name. Bank
        /// accounts also bring their Currency. A failure is reported through SetError instead of
        /// being thrown, so the list screen stays usable without lookups.
        /// </summary>
        protected override async Task LoadLookupsAsync()
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();

                // Load bank accounts for filter
                var accounts = await context.BankAccounts.AsNoTracking().Include(ba => ba.Currency).Where(ba => ba.IsActive).OrderBy(ba => ba.Name).ToListAsync();
                // Assigning a new collection raises a single property change for the bound combo
                // box instead of one notification per added item.
                BankAccounts = new ObservableCollection<BankAccount>(accounts);

                // Load customers
                var customers = await context.BusinessPartners.AsNoTracking()

                    .Where(bp => (bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer || bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && bp.IsActive)

                    .OrderBy(bp => bp.CompanyName)

                    .ToListAsync();
                Customers = new ObservableCollection<BusinessPartner>(customers);

                // Load suppliers
                var suppliers = await context.BusinessPartners.AsNoTracking()

                    .Where(bp => (bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Supplier || bp.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both) && bp.IsActive)

                    .OrderBy(bp => bp.CompanyName)

                    .ToListAsync();
                Suppliers = new ObservableCollection<BusinessPartner>(suppliers);
            }
            catch (Exception ex)
            {
                // Any failure skips the remaining lookups. Lists assigned before the failure keep
                // their new contents.
                SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs each KPI figure as a separate awaited query on one context; the shared context does
        /// not allow parallel queries. A positive Amount counts as inflow and a negative one as
        /// outflow. Exceptions are not caught here and pass to the caller.
        /// </summary>
        protected override async Task LoadStatisticsAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Local midnight today, used for the daily window below.
            var today = DateTime.Today;

            // Base query with the selected account filter applied
            var baseQuery = context.BankTransactions.AsNoTracking().Where(t => t.IsActive);
            // Scopes all transaction counts and sums to one account. TotalAccounts and the
            // all-accounts balance ignore this filter.
            if (SelectedBankAccountId.HasValue)
                baseQuery = baseQuery.Where(t => t.BankAccountId == SelectedBankAccountId.Value);

            // Total counts & financial aggregates
            TotalAccounts = await context.BankAccounts.AsNoTracking().CountAsync(ba => ba.IsActive);
            TotalTransactionCount = await baseQuery.CountAsync();

            // Casting to decimal? lets an empty set sum to null, which ?? turns into 0. Example:
            // amounts +500, −200 and +300 give an inflow of 800 and an outflow of 200.
            TotalInflow = await baseQuery.Where(t => t.Amount > 0).SumAsync(t => (decimal?)t.Amount) ?? 0;
            // Outflow is reported as a positive number by summing absolute values of the negative
            // amounts.
            TotalOutflow = await baseQuery.Where(t => t.Amount < 0).SumAsync(t => (decimal?)Math.Abs(t.Amount)) ?? 0;

            ReconciledCount = await baseQuery.CountAsync(t => t.IsReconciled);
            // Open items only (the actionable ones): count + total amt
            UnreconciledCount = await baseQuery.CountAsync(t => !t.IsReconciled);
            // Absolute values, so unreconciled +100 and −40 give 140 rather than 60.
            UnreconciledAmount = await baseQuery.Where(t => !t.IsReconciled).SumAsync(t => (decimal?)Math.Abs(t.Amount)) ?? 0;

            // Current balance: either selected account's balance or total across active accounts
            if (SelectedBankAccountId.HasValue)
            {
                // Takes the balance stored on the account row rather than summing transactions. If
                // the account is not found, the balance shows 0. This lookup does not check
                // IsActive.
                var ba = await context.BankAccounts.AsNoTracking().FirstOrDefaultAsync(ba => ba.Id == SelectedBankAccountId.Value);
                CurrentBalance = ba?.CurrentBalance ?? 0;
            }
            else
            {
                // Sum of stored balances across active accounts; 0 when there are none.
                CurrentBalance = await context.BankAccounts.AsNoTracking().Where(ba => ba.IsActive).SumAsync(ba => (decimal?)ba.CurrentBalance) ?? 0;
            }

            // Daily stats (today window)
            var todayQuery = baseQuery.Where(t => t.TransactionDate.Date == today);
            // todayQuery keeps rows whose date part equals today, still inside the account filter.
            DailyInflow = await todayQuery.Where(t => t.Amount > 0).SumAsync(t => (decimal?)t.Amount) ?? 0;
            DailyOutflow = await todayQuery.Where(t => t.Amount < 0).SumAsync(t => (decimal?)Math.Abs(t.Amount)) ?? 0;
            // Example: 1,000 in and 250 out today gives a net of 750.
            DailyNet = DailyInflow - DailyOutflow;
            // Counts both inflow and outflow rows dated today.
            DailyTransactionCount = await todayQuery.CountAsync();

            // The casts to int drop the fraction, so 1,234.99 shows as 1,234. A value outside the
            // Int32 range makes the decimal cast throw OverflowException.
            Statistic1Count = (int)TotalInflow;
            Statistic2Count = (int)TotalOutflow;
            Statistic3Count = (int)CurrentBalance;
            Statistic4Count = ReconciledCount;
        }

        /// <summary>
        /// Each filter that is set adds one Where clause; filters that are unset add nothing, so
        /// with none set the query passes through unchanged.
        /// </summary>
        protected override IQueryable<BankTransaction> ApplyAdvancedFilters(IQueryable<BankTransaction> query)
        {
            if (SelectedBankAccountId.HasValue)
                query = query.Where(t => t.BankAccountId == SelectedBankAccountId.Value);

            if (!string.IsNullOrWhiteSpace(SelectedTransactionType))
            {
                // Enum.Parse matches case-sensitively and throws ArgumentException for a name that
                // is not a BankTransactionType member.
                var transactionType = Enum.Parse<BankTransactionType>(SelectedTransactionType);
                query = query.Where(t => t.TransactionType == transactionType);
            }

            // Compares against the full value, time included, so a midnight start keeps the whole
            // first day.
            if (FilterStartDate.HasValue)
                query = query.Where(t => t.TransactionDate >= FilterStartDate.Value);

            // Makes the end day inclusive: for an end date D, rows up to 23:59:59 on D pass and
            // rows from midnight of D+1 are dropped, whatever time the picker carried.
            if (FilterEndDate.HasValue)
                query = query.Where(t => t.TransactionDate < FilterEndDate.Value.Date.AddDays(1));

            if (!string.IsNullOrWhiteSpace(SelectedReconcileStatus))
            {
                // Any value other than "true" selects unreconciled rows.
                var isReconciled = SelectedReconcileStatus == "true";
                query = query.Where(t => t.IsReconciled == isReconciled);
            }

            return query;
        }

        /// <summary>
        /// Each assignment fires its own change handler, so clearing can start several searches
        /// before the base finishes. SelectedBankAccountId is not reset here.
        /// </summary>
        protected override async Task ClearFiltersAsync()
        {
            SelectedTransactionType = null;
            FilterStartDate = null;
            FilterEndDate = null;
            SelectedReconcileStatus = "";
            await base.ClearFiltersAsync();
        }

        /// <summary>
        /// Loads the account and partner navigations for the grid columns. Rows are untracked
        /// copies; SaveAsync and the delete and toggle methods reload the row with tracking before
        /// writing.
        /// </summary>
        protected override IQueryable<BankTransaction> GetBaseQuery(CyriviaDbContext context)
        {
            return context.BankTransactions.AsNoTracking()

                .Include(t => t.BankAccount)

                .Include(t => t.Customer)

                .Include(t => t.Supplier);
        }

        /// <summary>
        /// A row matches when the search text is a substring of any of the four reference or
        /// description fields. The null checks skip fields that are not filled.
        /// </summary>
        protected override IQueryable<BankTransaction> ApplySearchFilter(IQueryable<BankTransaction> query, string searchText)
            => query.Where(t => (t.TransactionNumber != null && t.TransactionNumber.Contains(searchText))
                             || (t.Description != null && t.Description.Contains(searchText))
                             || (t.ReferenceNumber != null && t.ReferenceNumber.Contains(searchText))
                             || (t.BankReference != null && t.BankReference.Contains(searchText)));

        /// <summary>
        /// Paired with DefaultOrderDescending, this sorts newest first.
        /// </summary>
        protected override Expression<Func<BankTransaction, object>> GetDefaultOrderExpression()
        {
            return t => t.TransactionDate;
        }

        /// <summary>
        /// Fills in the selected account, or 0 when none is selected; ValidateEntity rejects 0.
        /// </summary>
        protected override BankTransaction CreateNewEntity()
        {
            return new BankTransaction
            {
                TransactionDate = DateTime.Now,
                BankAccountId = SelectedBankAccountId ?? 0,
                Description = string.Empty,
                IsActive = true
            };
        }

        /// <summary>
        /// Copies scalar fields only. The navigation properties BankAccount, Customer and Supplier
        /// are not set on the copy. Editing the copy leaves the grid row unchanged until the grid
        /// reloads.
        /// </summary>
        protected override BankTransaction CloneEntity(BankTransaction source)
        {
            return new BankTransaction
            {
                Id = source.Id,
                BankAccountId = source.BankAccountId,
                TransactionNumber = source.TransactionNumber,
                TransactionDate = source.TransactionDate,
                ValueDate = source.ValueDate,
                TransactionType = source.TransactionType,
                Amount = source.Amount,
                BalanceAfter = source.BalanceAfter,
                ReferenceType = source.ReferenceType,
                ReferenceId = source.ReferenceId,
                ReferenceNumber = source.ReferenceNumber,
                CustomerId = source.CustomerId,
                SupplierId = source.SupplierId,
                Description = source.Description,
                IsReconciled = source.IsReconciled,
                ReconciledDate = source.ReconciledDate,
                BankReference = source.BankReference,
                IsActive = source.IsActive
            };
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so only one message is shown. A
        /// negative amount passes because it means an outflow; only zero is rejected. SaveAsync
        /// does its own description check and does not call this.
        /// </summary>
        protected override bool ValidateEntity(BankTransaction entity)
        {
            if (entity.BankAccountId <= 0)
            {
                SetError("Banka hesabı seçilmelidir!");
                return false;
            }

            if (entity.Amount == 0)
            {
                SetError("Tutar sıfır olamaz!");
                return false;
            }

            if (string.IsNullOrWhiteSpace(entity.Description))
            {
                SetError("Açıklama boş olamaz!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does not call base, so no entity is created and the form is not opened.
        /// </summary>
        protected override void NewRecord()
        {
            // Banka hareketi her zaman tahsilat/ödeme makbuzundan, virmandan ya da bir masraf fişinden doğar;
            // bu ekrandan el ile hareket yaratmak defterde sahipsiz kayıt bırakır. Kullanıcı bu ekrandaki
            // dedicated üst-şerit butonlarla (Yeni Tahsilat / Ödeme / Virman / Masraf Fişi) doğru yere gider.
            SetError("Bu ekrandan elle banka hareketi oluşturulamaz. Cari tahsilat/ödeme için 'Yeni Tahsilat Makbuzu', " +
                     "hesaplar arası aktarım için 'Hesaplar Arası Virman', banka masrafı/faizi için 'Gider Fişi' ekranını kullanın.");
        }

        /// <summary>
        /// Gates run in order: permission, new record, empty description, row still present,
        /// source-document reference, reconciled. The last three are checked against the freshly
        /// loaded database row, not the possibly stale copy being edited. Only after all of them
        /// pass are the four editable fields written.
        /// </summary>
        protected override async Task SaveAsync()
        {
            try
            {
                // Yetkiler ekranı = kabuk düzeyinde salt görüntüleme: kayıt ZORLANAMAZ.
                if (!CanUserEdit)
                {
                    SetError("Bu ekranda salt görüntüleme yetkiniz var — kayıt yapamazsınız.");
                    return;
                }
                // Also stops a create that reached this point by another path, because NewRecord
                // itself does nothing.
                if (IsNewRecord)
                {
                    SetError("Bu ekrandan elle banka hareketi oluşturulamaz — kanonik yol makbuz / virman / gider fişidir.");
                    return;
                }
                // Banka hareketi DÜZENLEME: para hareketi ASLA değiştirilmez (tutar/hareket tipi = denetim izi) —
                // yalnız serbest metin alanları (Açıklama, Referans No, Banka Referansı) ve değer tarihi güncellenir. Tutarı
                // oynatmak bakiyeyi sessizce bozar; yanlış tutar gerekirse hareket iptal edilip belgeden yeniden
                // üretilmelidir. Sistemden üretilmiş hareket ve mutabakatlı hareket bu kapıdan geçmez.
                if (string.IsNullOrWhiteSpace(EditingItem.Description))
                {
                    SetError("Açıklama boş olamaz!");
                    return;
                }
                // Set only after the in-memory gates pass. Returns between here and the write
                // still reach the finally block, which resets it.
                IsLoading = true;
                ClearError();
                using var context = await _contextFactory.CreateDbContextAsync();
                // Tracked query (no AsNoTracking), so the field assignments below are picked up by
                // SaveChangesAsync.
                var tx = await context.BankTransactions.FirstOrDefaultAsync(t => t.Id == EditingItem.Id);
                if (tx == null)
                {
                    SetError("Banka hareketi bulunamadı — başka bir kullanıcı silmiş olabilir.");
                    return;
                }
                // Checked again here even though Edit checked it, because the copy being edited
                // may be older than the row in the database.
                if (IsSystemGenerated(tx))
                {
                    SetError($"Bu hareket '{tx.ReferenceNumber ?? tx.ReferenceType}' belgesinden üretilmiş — elle düzenlenemez. " +
                             "Düzeltme kaynak belgede yapılmalı.");
                    return;
                }
                if (tx.IsReconciled)
                {
                    SetError("Mutabakat yapılmış hareket düzenlenemez. Önce mutabakatı kaldırın.");
                    return;
                }
                // Only these four fields are copied from the form. Amount, type, account, partners
                // and dates other than the value date keep their stored values, whatever the form
                // holds.
                tx.Description = EditingItem.Description;
                tx.ReferenceNumber = EditingItem.ReferenceNumber;
                tx.BankReference = EditingItem.BankReference;
                tx.ValueDate = EditingItem.ValueDate;
                context.Denetle("Finans", "Update", "BankTransaction", tx.Id,
                    $"Banka hareketi açıklama/referans güncellendi: {tx.TransactionNumber} " +
                    $"(tutar {tx.Amount:N2} DEĞİŞTİRİLMEDİ)",
                    tx.TransactionNumber);
                await context.SaveChangesAsync();
                ShowSuccess("Banka hareketi güncellendi (yalnız açıklama/referans alanları).");
                // Closing the form also clears IsViewMode through OnPropertyChanged. The reload
                // then shows the saved values.
                IsEditing = false;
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
        /// True when a transaction carries a source document reference (ReferenceId).
        /// Anything else in this grid is treated as a manual bank entry.
        /// </summary>
        private static bool IsSystemGenerated(BankTransaction t)
        {
            // System-generated = a banka hareketi produced by a source document (those set ReferenceId).
            // Everything else is a manual entry and stays editable.
            return t.ReferenceId.HasValue;
        }

        /// <summary>
        /// A null argument falls back to SelectedItem. If both are null, the reference and
        /// reconciled checks are skipped and base.Edit receives null.
        /// </summary>
        protected override void Edit(BankTransaction? item)
        {
            if (item == null) item = SelectedItem;
            // Yetkiler ekranı read-only ise satıra çift tıklayınca bile düzenleme AÇILMAMALI.
            if (!CanUserEdit)
            {
                SetError("Bu ekranda salt görüntüleme yetkiniz var — hareket düzenleyemezsiniz.");
                return;
            }
            // Checked on the grid row, which GetBaseQuery loaded from the database; SaveAsync
            // checks again against the current row.
            if (item != null && IsSystemGenerated(item))
            {
                SetError($"Bu hareket '{item.ReferenceNumber ?? item.ReferenceType}' belgesinden üretilmiş — elle düzenlenemez. " +
                         "Düzeltme kaynak belgede yapılmalı.");
                return;
            }
            // Mutabakat yapılmış hareket de elle düzenlenmez (Save'deki kapının aynı kuralı — tutarsızlık
            // yaratmamak için aynı condition).
            if (item != null && item.IsReconciled)
            {
                SetError("Mutabakat yapılmış hareket düzenlenemez. Önce mutabakatı kaldırın.");
                return;
            }
            // Opens the form only after the permission, reference and reconciled gates all pass.
            base.Edit(item);
        }

        /// <summary>
        /// Gates in order: selection, permission, reconciled, source reference, accounted, then
        /// user confirmation. The flags are read from SelectedItem, the untracked grid row, not the
        /// current database row.
        /// </summary>
        protected override async Task DeleteSelectedAsync()
        {
            if (SelectedItem == null)
            {
                SetError("Lütfen bir hareket seçiniz.");
                return;
            }

            if (!CanUserDelete)
            {
                SetError("Bu ekranda silme yetkiniz yok.");
                return;
            }

            // A reconciled movement was matched against a bank statement — removing it would silently
            // skew the posted balance; a system-generated one must be removed at its source
            // (cancel the source document), never here.
            if (SelectedItem.IsReconciled)
            {
                SetError("Mutabakat yapılmış hareket silinemez!");
                return;
            }
            if (IsSystemGenerated(SelectedItem))
            {
                SetError($"Bu hareket '{SelectedItem.ReferenceNumber ?? SelectedItem.ReferenceType}' belgesinden üretilmiş — buradan silinemez. Kaynak belgeyi iptal edin.");
                return;
            }
            // Son kontrol: hareketi muhasebeleştiren yevmiye fişi olsa, hareket gitse bile
            // defterde bağı kopmuş "sahipsiz" fiş kalırdı → banka hesabı bakiyesi sessizce dönerdi.
            if (SelectedItem.IsAccounted)
            {
                SetError("Bu hareket muhasebeleştirilmiş (yevmiye fişi var) — silinemez. Fişi stornolamadan silmek defterde sahipsiz kayıt bırakır.");
                return;
            }

            // Destructive confirmation dialog; a false result leaves everything untouched.
            if (!FinansOnay.Sor(
                    baslik: "Banka Hareketi Sil",
                    mesaj: $"'{SelectedItem.TransactionNumber}' banka hareketini kalıcı olarak silmek istediğinize emin misiniz?",
                    ayrinti: $"Tutar: {SelectedItem.Amount:N2}\nTarih: {SelectedItem.TransactionDate:dd.MM.yyyy}\n" +
                           $"Hesap bakiyesi bu tutar kadar geri alınacaktır.",
                    yikici: true))
                return;

            try
            {
                IsLoading = true;
                using var context = await _contextFactory.CreateDbContextAsync();
                // If the row is already gone, nothing is removed and no message is shown, but the
                // grid still reloads.
                var entity = await context.BankTransactions.FindAsync(SelectedItem.Id);
                if (entity != null)
                {
                    // Reverse the balance effect this transaction had on its account
                    var account = await context.BankAccounts.FindAsync(entity.BankAccountId);
                    if (account != null)
                    {
                        // Subtracting the signed amount undoes its effect. An inflow of +500 on a
                        // 2,000 balance leaves 1,500, and an outflow of −300 on 2,000 leaves
                        // 2,300. The balance change and the removal are saved by the same
                        // SaveChangesAsync call.
                        account.CurrentBalance -= entity.Amount;
                    }
                    context.BankTransactions.Remove(entity);
                    // Logged with the CRITICAL level because the row is removed permanently and
                    // the account balance changes.
                    context.Denetle("Finans", "HardDelete", "BankTransaction", entity.Id,
                        $"Banka hareketi kalıcı silindi (bakiye geri alındı): {entity.TransactionNumber}, tutar {entity.Amount:N2}",
                        entity.TransactionNumber, "CRITICAL");
                    await context.SaveChangesAsync();
                    ShowSuccess("Banka hareketi başarıyla silindi.");
                }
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
        /// Flips the flag on the current database row rather than the grid copy. There is no
        /// source-reference check, so system-generated rows can be reconciled too. Once a row is
        /// reconciled, Edit, SaveAsync and DeleteSelectedAsync refuse it.
        /// </summary>
        [RelayCommand]
        private async Task ToggleReconciledAsync()
        {
            if (SelectedItem == null)
            {
                SetError("Lütfen bir hareket seçiniz.");
                return;
            }

            // Salt görüntüleme yetkisi olanın mutabakatı açıp/kapatma hakkı yok.
            if (!CanUserEdit)
            {
                SetError("Mutabakat değiştirme yetkiniz yok (salt görüntüleme).");
                return;
            }

            try
            {
                IsLoading = true;
                using var context = await _contextFactory.CreateDbContextAsync();
                var entity = await context.BankTransactions.FindAsync(SelectedItem.Id);
                if (entity != null)
                {
                    entity.IsReconciled = !entity.IsReconciled;
                    // Local time when reconciling; cleared to null when unreconciling, so the date
                    // always matches the flag.
                    entity.ReconciledDate = entity.IsReconciled ? DateTime.Now : null;
                    context.Denetle("Finans", entity.IsReconciled ? "Reconcile" : "Unreconcile",
                        "BankTransaction", entity.Id,
                        entity.IsReconciled
                            ? $"Banka hareketi mutabakat edildi: {entity.TransactionNumber}, tutar {entity.Amount:N2}"
                            : $"Banka hareketi mutabakatı KALDIRILDI: {entity.TransactionNumber}, tutar {entity.Amount:N2}",
                        entity.TransactionNumber);
                    await context.SaveChangesAsync();
                    ShowSuccess(entity.IsReconciled ? "Hareket mutabakat edildi." : "Mutabakat kaldırıldı.");
                }
                // Reloads the grid so both the flag and the KPI counts reflect the change.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                SetError($"Mutabakat güncellenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Calls base first so normal notifications go out, then resets view mode whenever editing
        /// ends, so the next Edit opens an editable form.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName == nameof(IsEditing))
            {
                if (!IsEditing)
                {
                    IsViewMode = false;
                }
            }
        }

        /// <summary>
        /// Loads a fresh copy of the row from the database instead of trusting the grid copy. It
        /// then opens the form read-only by setting IsViewMode before IsEditing, so the form
        /// already has the read-only flag when it shows.
        /// </summary>
        protected override async Task ViewDetailsAsync(BankTransaction? item)
        {
            // Returns silently when there is neither an argument nor a selection.
            if (item == null && SelectedItem == null) return;
            var target = item ?? SelectedItem!;

            try
            {
                using var context = await _contextFactory.CreateDbContextAsync();
                var selectedEntity = await context.BankTransactions.AsNoTracking()

                    .Include(t => t.BankAccount)

                    .Include(t => t.Customer)

                    .Include(t => t.Supplier)

                    .FirstOrDefaultAsync(t => t.Id == target.Id);
                if (selectedEntity == null)
                {
                    SetError("Banka hareketi bulunamadı!");
                    return;
                }

                // Edits a copy so the grid row stays unchanged unless a later save reloads the
                // grid.
                EditingItem = CloneEntity(selectedEntity);
                IsNewRecord = false;
                IsViewMode = true;
                IsEditing = true;
            }
            catch (Exception ex)
            {
                SetError($"Detay yüklenirken hata: {ex.Message}");
            }
        }

        /// <summary>
        /// A new message replaces the old one and restarts the four-second countdown. Two saves one
        /// second apart leave the second message visible for four seconds after the second save.
        /// </summary>
        private void ShowSuccess(string message)
        {
            SuccessMessage = message;
            _successTimer?.Stop();
            _successTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _successTimer.Tick += (s, e) => { _successTimer.Stop(); SuccessMessage = null; };
            _successTimer.Start();
        }

        [RelayCommand]
        private void DismissSuccess()
        {
            // The timer keeps running; its tick later sets the message to null again, which has no
            // visible effect.
            SuccessMessage = null;
        }

        /// <summary>
        /// Görüntüleme modundayken düzenleme butonuna tıklanınca Edit moduna geçirir.
        /// </summary>
        [RelayCommand]
        private void EditFromView()
        {
            // Only lifts the read-only flag. The permission, reference and reconciled gates in
            // Edit are not run here; SaveAsync checks them again before writing.
            IsViewMode = false;
        }

        /// <summary>
        /// Turkish labels for the grid. Members not listed fall back to the enum name.
        /// </summary>
        public static string GetTransactionTypeText(BankTransactionType type) => type switch
        {
            BankTransactionType.Deposit => "Yatırma",
            BankTransactionType.Withdrawal => "Çekme",
            BankTransactionType.TRANSFER_IN => "Gelen Transfer",
            BankTransactionType.TRANSFER_OUT => "Giden Transfer",
            BankTransactionType.CHECK_DEPOSIT => "Çek Tahsilat",
            BankTransactionType.CHECK_PAYMENT => "Çek Ödeme",
            BankTransactionType.INTEREST => "Faiz",
            BankTransactionType.FEE => "Masraf",
            BankTransactionType.PosSettlement => "POS Tahsilat",
            BankTransactionType.EFT_IN => "Gelen EFT",
            BankTransactionType.EFT_OUT => "Giden EFT",
            BankTransactionType.DIRECT_DEBIT => "Otomatik Ödeme",
            _ => type.ToString()
        };

        /// <summary>
        /// Hex colours for type badges. PosSettlement, the EFT types, DIRECT_DEBIT and any unlisted
        /// member fall to the gray default.
        /// </summary>
        public static string GetTransactionTypeColor(BankTransactionType type) => type switch
        {
            BankTransactionType.Deposit => "#4CAF50",
            BankTransactionType.Withdrawal => "#F44336",
            BankTransactionType.TRANSFER_IN => "#2196F3",
            BankTransactionType.TRANSFER_OUT => "#FF9800",
            BankTransactionType.CHECK_DEPOSIT => "#4CAF50",
            BankTransactionType.CHECK_PAYMENT => "#F44336",
            BankTransactionType.INTEREST => "#00BCD4",
            BankTransactionType.FEE => "#FF5722",
            _ => "#9E9E9E"
        };
    }
}
