/*
 * Backs a list page for checks and promissory notes: it builds the list query from its filter
 * properties, and it keeps dialog state for collecting and endorsing, selection-dependent labels
 * and edit/delete lock flags. The constructor starts initialization without waiting for it. It
 * also subscribes to its own SelectedItem changes, so each new selection refreshes the lock state
 * and, while the voucher panel is open, reloads the accounting voucher preview. Every list reload
 * runs the base load first, then the receipt-link step and the lock refresh. Database work uses a
 * short-lived context from the injected factory for each operation, and posting to the ledger goes
 * through IAccountingPostingService.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Çek ve Senet yönetimi ViewModel
    /// </summary>
    public partial class ChecksViewModel : ModernListPageViewModel<Check>
    {
        #region Success Notification

        /// <summary>
        /// Text of the transient success banner; ShowSuccess sets it and its timer clears it back
        /// to null.
        /// </summary>
        [ObservableProperty]
        private string? _successMessage;

        /// <summary>
        /// Holds only the latest banner timer so that a new message can stop the previous one
        /// before it clears the text early.
        /// </summary>
        private System.Timers.Timer? _successTimer;

        #endregion

        #region Tahsilat Dialog Properties

        /// <summary>Tahsilat akış modunda mı?</summary>
        [ObservableProperty]
        private bool _isCollectMode;

        [ObservableProperty]
        private bool _isCollectionDialogOpen;

        [ObservableProperty]
        private int? _selectedCollectionBankAccountId;

        [ObservableProperty]
        private bool _collectToCash;

        [ObservableProperty]
        private int? _selectedCollectionCashRegisterId;

        [ObservableProperty]
        private string? _collectionDescription;

        [ObservableProperty]
        private DateTime _collectionDate = DateTime.Today;

        /// <summary>
        /// Changing this also raises IsSelectedFromReceipt and DuzenleDugmeMetni, because both are
        /// computed from it and would not refresh on their own.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSelectedFromReceipt))]
        [NotifyPropertyChangedFor(nameof(DuzenleDugmeMetni))]
        private bool _seciliCekMakbuzdanDogdu;

        /// <summary>
        /// Setting this re-evaluates the edit command; SeciliCekiDuzenlenebilir ORs it with
        /// SeciliCekMakbuzaGidilebilir.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SeciliCekiDuzenleCommand))]
        private bool _canEditSelectedCheck;

        /// <summary>
        /// This is the CanExecute source of SeciliCekiSilCommand, so the delete button enables and
        /// disables as it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SeciliCekiSilCommand))]
        private bool _canDeleteSelectedCheck;

        /// <summary>
        /// Also re-evaluates the edit command, so when the check itself is locked, this flag alone
        /// can still make SeciliCekiDuzenlenebilir return true.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SeciliCekiDuzenleCommand))]
        private bool _seciliCekMakbuzaGidilebilir;

        [ObservableProperty]
        private int? _seciliCekMakbuzId;

        [ObservableProperty]
        private string? _seciliCekMakbuzNo;

        /// <summary>
        /// Permission code that MakbuzYetkisiVar passes to IAuthorizationService.CanView.
        /// </summary>
        private const string MakbuzIzinKodu = "FIN.RECEIPTS.VIEW";
        private bool _makbuzdanDonusteTazele;

        /// <summary>
        /// Default text shown while nothing is selected; changes also raise SelectedLockReason,
        /// which just returns this value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedLockReason))]
        private string _seciliCekKilitGerekcesi = "Önce listeden bir çek/senet seçiniz.";

        private readonly System.Collections.Generic.HashSet<int> _makbuzBagiOlculenler = new System.Collections.Generic.HashSet<int>();
        private readonly System.Collections.Generic.Dictionary<int, MakbuzBagi> _makbuzOzetleri = new System.Collections.Generic.Dictionary<int, MakbuzBagi>();

        #endregion

        #region Endorsement Dialog Properties

        [ObservableProperty]
        private bool _endorseToCustomer = true;

        [ObservableProperty]
        private string? _endorsedToName;

        [ObservableProperty]
        private string? _endorsedToCode;

        /// <summary>
        /// Holds either "Customer" or "Supplier"; it starts as "Customer".
        /// </summary>
        [ObservableProperty]
        private string _endorseTargetType = "Customer"; // "Customer" or "Supplier"

        #endregion

        #region Provision Dialog Properties

        [ObservableProperty]
        private int _autoCollectedCount;

        [ObservableProperty]
        private decimal _autoCollectedAmount;

        #endregion

        #region Endorse Dialog Properties

        [ObservableProperty]
        private bool _isEndorseDialogOpen;

        [ObservableProperty]
        private int? _selectedEndorseTargetId;

        [ObservableProperty]
        private string? _endorseSearchText;

        /// <summary>
        /// Typed as object so that one list can hold results of different partner types.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<object> _endorseSearchResults = new();

        [ObservableProperty]
        private string? _endorseDescription;

        [ObservableProperty]
        private string? _endorseExitReceiptNumber;

        private string _cariPickerTarget = "Drawer";

        #endregion

        #region Paylaşımlı Cari Seçici Features

        /// <summary>
        /// Created once in the constructor, with PartnerFilter.Both and the credit panel hidden;
        /// get-only, so the instance is never replaced.
        /// </summary>
        public CYRIVIA.Desktop.ViewModels.Shared.CustomerPickerViewModel CariPicker { get; }

        [ObservableProperty]
        private string _cariPickerTitle = "Cari Seç";

        [ObservableProperty]
        private bool _isCariPickerDialogOpen;

        private bool _cariPickerInitialized;
        #endregion

        #region Lookups

        [ObservableProperty]
        private ObservableCollection<Currency> _currencies = new();

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _customers = new();

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _suppliers = new();

        [ObservableProperty]
        private ObservableCollection<BankAccount> _bankAccounts = new();

        [ObservableProperty]
        private ObservableCollection<AccountOption> _bankAccountOptions = new();

        [ObservableProperty]
        private ObservableCollection<AccountOption> _cashRegisterOptions = new();

        [ObservableProperty]
        private ObservableCollection<Account> _postingAccounts = new();

        /// <summary>
        /// Placeholder company name used until a real one is assigned.
        /// </summary>
        [ObservableProperty]
        private string _ourCompanyName = "Firmamız";

        #endregion

        #region Date Range Filter

        /// <summary>Tarih filtresinin başlangıcı; NULL'sa sınır yok.</summary>
        [ObservableProperty]
        private DateTime? _dueDateFrom;

        /// <summary>Filtre aralığının sonu; NULL'sa sınır yok.</summary>
        [ObservableProperty]
        private DateTime? _dueDateTo;

        /// <summary>
        /// Only the exact value "IssueDate" switches the date filter to IssueDate; any other value
        /// filters on DueDate.
        /// </summary>
        [ObservableProperty]
        private string _dateFilterField = "DueDate";

        /// <summary>
        /// SetDatePresetAsync stores whatever preset string it receives here, including ones it
        /// does not recognise.
        /// </summary>
        [ObservableProperty]
        private string _activeDatePreset = "";

        [ObservableProperty]
        private bool _isViewMode;
        #endregion

        #region Filter Properties

        /// <summary>
        /// Matched against both CustomerId and SupplierId, so a single partner id finds checks on
        /// either side.
        /// </summary>
        [ObservableProperty]
        private int? _filterCustomerId;

        /// <summary>
        /// Inclusive lower bound on Amount; null means no lower bound.
        /// </summary>
        [ObservableProperty]
        private decimal? _minAmount;

        /// <summary>
        /// Inclusive upper bound on Amount; null means no upper bound.
        /// </summary>
        [ObservableProperty]
        private decimal? _maxAmount;

        /// <summary>
        /// The empty default makes Enum.TryParse fail in ApplyAdvancedFilters, so no type filter is
        /// applied; the same holds for direction and status.
        /// </summary>
        [ObservableProperty]
        private string _selectedCheckType = "";

        [ObservableProperty]
        private string _selectedDirection = "";

        [ObservableProperty]
        private string _selectedStatus = "";

        #endregion

        #region Statistics Properties

        [ObservableProperty]
        private int _totalReceivedCount;

        [ObservableProperty]
        private decimal _totalReceivedAmount;

        [ObservableProperty]
        private int _portfolioCount;

        [ObservableProperty]
        private decimal _portfolioAmount;

        [ObservableProperty]
        private int _inCollectionCount;

        [ObservableProperty]
        private decimal _inCollectionAmount;

        [ObservableProperty]
        private int _collectedCount;

        [ObservableProperty]
        private decimal _collectedAmount;

        [ObservableProperty]
        private int _endorsedCount;

        [ObservableProperty]
        private decimal _endorsedAmount;

        [ObservableProperty]
        private int _overdueCount;

        [ObservableProperty]
        private decimal _overdueAmount;

        [ObservableProperty]
        private int _totalIssuedCount;

        [ObservableProperty]
        private decimal _totalIssuedAmount;

        [ObservableProperty]
        private int _issuedPaidCount;

        [ObservableProperty]
        private decimal _issuedPaidAmount;

        [ObservableProperty]
        private int _totalChecks;

        [ObservableProperty]
        private decimal _collectionAmount;

        [ObservableProperty]
        private bool _canManageCheckImages;

        [ObservableProperty]
        private bool _showCheckImageSaveHint;

        [ObservableProperty]
        private bool _isVoucherPanelOpen;

        /// <summary>
        /// Null when nothing is selected or no matching ledger transaction exists; filled by
        /// LoadSelectedVoucherAsync.
        /// </summary>
        [ObservableProperty]
        private VoucherPreviewData? _selectedVoucher;

        [ObservableProperty]
        private ObservableCollection<CheckHistory> _history = new();

        /// <summary>Currently selected check's image list.</summary>
        [ObservableProperty]
        private ObservableCollection<CheckDocument> _checkImages = new();

        #endregion

        #region Page Settings

        /// <summary>
        /// Permission code checked for viewing this page.
        /// </summary>
        public override string RequiredPermissionCode => "FIN.CHECKS.VIEW";

        public override bool HasDetailsPage => true;

        #endregion

        #region Selection Texts

        /// <summary>
        /// Collect mode wins over the check/note distinction: a selected note outside collect mode
        /// shows "Tahsile Verme Tarihi", and a check shows "Takasa Gönderme Tarihi".
        /// </summary>
        public string CollectionDateLabel
        {
            get
            {
                if (IsCollectMode)
                    return "Tahsil / Sonuç Tarihi";
                return SeciliSenetMi ? "Tahsile Verme Tarihi" : "Takasa Gönderme Tarihi";
            }
        }

        /// <summary>
        /// False when nothing is selected, so every selection-dependent label falls back to the
        /// check wording.
        /// </summary>
        public bool SeciliSenetMi => SelectedItem?.CheckType == CheckType.PROMISSORY_NOTE;

        public string TakasFiiliAdi => SeciliSenetMi ? "Tahsile Ver" : "Takasa Gönder";

        public string TakasModalBasligi => SeciliSenetMi ? "Senedi Tahsile Ver" : "Çeki Takasa Gönder";

        public string TakasModalAciklamasi => SeciliSenetMi ? "Senedi bankaya tahsile verin" : "Çeki bankaya takasa gönderin";

        public string SeciliKiymetEtiketi => SeciliSenetMi ? "Seçili Senet" : "Seçili Çek";

        /// <summary>
        /// Display-only hint text; no posting logic reads these account codes.
        /// </summary>
        public string TakasMuhasebeIpucu => SeciliSenetMi
            ? "Muhasebede 121-002 Bankaya Tahsile Verilen Senetler hesabına virmanlanır."
            : "Muhasebede 101-002 Bankaya Tahsile Verilen Çekler hesabına virmanlanır.";

        #endregion

        #region Allowed Values

        /// <summary>
        /// Each get builds a new array with a leading "all" entry ahead of the enum values; the
        /// other two lists below do the same.
        /// </summary>
        public Desktop.Converters.StatusDisplayItem[] CheckTypes =>
            Converters.StatusDisplayItem.GetEnumDisplayItemsWithAll<CheckType>("Tür: Tümü");

        public Converters.StatusDisplayItem[] Directions =>
            Converters.StatusDisplayItem.GetEnumDisplayItemsWithAll<CheckDirection>("Yön: Tümü");

        public CYRIVIA.Desktop.Converters.StatusDisplayItem[] StatusOptions =>
            CYRIVIA.Desktop.Converters.StatusDisplayItem.GetEnumDisplayItemsWithAll<CheckStatus>("Durum: Tümü");

        #endregion

        #region Constructor & Initialization

        /// <summary>
        /// Work here must stay quick and non-blocking; loading is started as a background task at
        /// the end.
        /// </summary>
        public ChecksViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
            : base(contextFactory, serviceProvider, "Çek/Senet", "Çek ve senet takibi", "Checkbook")
        {
            // Both dates start null, so the first load applies no date range.
            DueDateFrom = null;
            DueDateTo = null;

            // Sets the four summary cards in order: total, portfolio, collection and overdue, each
            // with a title, an icon name and a background colour.
            ConfigureStatistics(
                "Toplam Çek", "Checkbook", "#E6F0FA",
                "Portföy", "Wallet", "#FEF3C7",
                "Tahsilat", "CashRegister", "#DCFCE7",
                "Gecikmiş", "AlertCircle", "#FEE2E2");

            // Selection-dependent work is driven from this handler rather than from a generated
            // partial method; the voucher reload only happens while the panel is open.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(SelectedItem) && IsVoucherPanelOpen)
                    _ = LoadSelectedVoucherAsync();
                if (e.PropertyName == nameof(SelectedItem))
                    _ = SeciliCekKilitDurumunuGuncelleAsync();
            };

            CariPicker = new CYRIVIA.Desktop.ViewModels.Shared.CustomerPickerViewModel(
                contextFactory, CYRIVIA.Desktop.ViewModels.Shared.PartnerFilter.Both)
            {
                ShowCreditPanel = false
            };

            // Fire-and-forget: the constructor returns before lookups and data are loaded, and any
            // exception stays inside the discarded task.
            _ = InitializeAndAutoCollectAsync();
        }

        /// <summary>
        /// Runs initialization first, then the auto-collected query. The list is loaded again only
        /// when AutoCollectedCount is positive, so that status changes show up without an extra
        /// query in the common case.
        /// </summary>
        private async Task InitializeAndAutoCollectAsync()
        {
            await InitializeAsync();
            await LoadAutoCollectedAsync();
            if (AutoCollectedCount > 0)
                await LoadDataAsync();
        }

        /// <summary>
        /// Opens the details of one check by id. It first initializes or reloads, then looks in
        /// Items. If the check is not there (for example, hidden by the current filters), it
        /// searches by check number and tries again. When the id does not exist or still is not
        /// found, it does nothing.
        /// </summary>
        public async Task InitializeAndViewCheckAsync(int checkId)
        {
            if (!IsLookupsLoaded)
                await InitializeAsync();
            else
                await LoadDataAsync();

            var found = Items.FirstOrDefault(c => c.Id == checkId);
            if (found == null)
            {
                // A separate short-lived context is used only to fetch the check number.
                await using var context = await _contextFactory.CreateDbContextAsync();
                var checkNumber = await context.Checks
                    .AsNoTracking()
                    .Where(c => c.Id == checkId)
                    .Select(c => c.CheckNumber)
                    .FirstOrDefaultAsync();

                // A null or blank number, for example when the id does not exist, skips the search
                // and leaves the current SearchText unchanged.
                if (!string.IsNullOrWhiteSpace(checkNumber))
                {
                    // This overwrites the user's search text with the check number, and the list
                    // stays filtered that way after the details open.
                    SearchText = checkNumber;
                    await SearchAsync();
                    found = Items.FirstOrDefault(c => c.Id == checkId);
                }
            }

            if (found != null)
                await ViewDetailsAsync(found);
        }

        #endregion

        #region Filter Commands

        /// <summary>
        /// Sets DueDateFrom and DueDateTo for a named range and then searches. An unrecognised
        /// preset leaves both dates unchanged but is still stored and still triggers a search.
        /// </summary>
        [RelayCommand]
        private async Task SetDatePresetAsync(string preset)
        {
            var today = DateTime.Today;
            switch (preset)
            {
                case "Today":
                    DueDateFrom = today;
                    DueDateTo = today;
                    break;
                case "ThisWeek":
                    // Week runs Monday to Sunday: DayOfWeek counts Sunday as 0, so Sunday gives
                    // (0+6)%7=6 days back to Monday, and Wednesday gives (3+6)%7=2.
                    int daysSinceMonday = ((int)today.DayOfWeek + 6) % 7;
                    DueDateFrom = today.AddDays(-daysSinceMonday);
                    DueDateTo = DueDateFrom.Value.AddDays(6);
                    break;
                case "ThisMonth":
                    DueDateFrom = new DateTime(today.Year, today.Month, 1);
                    // Last day of the month: for example, 1 February plus one month is 1 March,
                    // and minus one day gives 28 or 29 February.
                    DueDateTo = DueDateFrom.Value.AddMonths(1).AddDays(-1);
                    break;
                case "Last30":
                    // Minus 29 rather than 30 because today is included, which makes 30 days in
                    // total.
                    DueDateFrom = today.AddDays(-29);
                    DueDateTo = today;
                    break;
                case "All":
                    DueDateFrom = null;
                    DueDateTo = null;
                    break;
            }

            ActiveDatePreset = preset;
            await SearchAsync();
        }

        /// <summary>
        /// The amount bounds are read inside ApplyAdvancedFilters, so rerunning the search is all
        /// that is needed.
        /// </summary>
        [RelayCommand]
        private async Task ApplyAmountFilterAsync()
        {
            await SearchAsync();
        }

        #endregion

        #region Selected Check Lock

        public bool IsSelectedFromReceipt => SeciliCekMakbuzdanDogdu;

        public string DuzenleDugmeMetni => SeciliCekMakbuzdanDogdu ? "Makbuzu Düzenle" : "Düzenle";

        public string SelectedLockReason => SeciliCekKilitGerekcesi;

        private bool SeciliCekiDuzenlenebilir() => CanEditSelectedCheck || SeciliCekMakbuzaGidilebilir;

        [RelayCommand(CanExecute = nameof(CanDeleteSelectedCheck))]
        private Task SeciliCekiSilAsync() => DeleteSelectedAsync();

        /// <summary>
        /// Returns false when no IAuthorizationService is registered, because a null result
        /// compared with true is false.
        /// </summary>
        private bool MakbuzYetkisiVar()
            => _serviceProvider.GetService<IAuthorizationService>()?.CanView(MakbuzIzinKodu) == true;

        /// <summary>Seçime bağlı çek/senet etiketlerini tazeler.</summary>
        private void TakasEtiketleriniBildir()
        {
            // These labels are computed properties with no backing field, so they must be raised
            // by hand whenever the selection changes.
            foreach (var ad in new[] { nameof(SeciliSenetMi), nameof(CollectionDateLabel), nameof(TakasFiiliAdi), nameof(TakasModalBasligi),
                                       nameof(TakasModalAciklamasi), nameof(SeciliKiymetEtiketi), nameof(TakasMuhasebeIpucu) })
                OnPropertyChanged(ad);
        }

        #endregion

        #region List Page

        /// <summary>
        /// The receipt-link step and the lock refresh run after the base load, so that they work on
        /// the list that was just loaded.
        /// </summary>
        protected override async Task LoadDataAsync()
        {
            await base.LoadDataAsync();
            await MakbuzBagiOlculenleri();
            await SeciliCekKilitDurumunuGuncelleAsync();
        }

        /// <summary>
        /// No tracking: listed entities are read-only snapshots, and changes to them are not saved
        /// through this context.
        /// </summary>
        protected override IQueryable<Check> GetBaseQuery(CyriviaDbContext context)
            => context.Checks.AsNoTracking();

        /// <summary>
        /// Searches four columns with OR; the nullable columns are null-checked first, while
        /// CheckNumber is used directly.
        /// </summary>
        protected override IQueryable<Check> ApplySearchFilter(IQueryable<Check> query, string searchText)
            => query.Where(c => c.CheckNumber.Contains(searchText)
                             || (c.DrawerName != null && c.DrawerName.Contains(searchText))
                             || (c.BankName != null && c.BankName.Contains(searchText))
                             || (c.PortfolioNumber != null && c.PortfolioNumber.Contains(searchText)));

        /// <summary>
        /// Every active filter narrows the query with AND. Enum filters apply only when their text
        /// parses, and the date range uses the field chosen by DateFilterField.
        /// </summary>
        protected override IQueryable<Check> ApplyAdvancedFilters(IQueryable<Check> query)
        {
            if (Enum.TryParse<CheckType>(SelectedCheckType, out var tur)) query = query.Where(c => c.CheckType == tur);
            if (Enum.TryParse<CheckDirection>(SelectedDirection, out var yon)) query = query.Where(c => c.Direction == yon);
            if (Enum.TryParse<CheckStatus>(SelectedStatus, out var durum)) query = query.Where(c => c.Status == durum);
            if (FilterCustomerId.HasValue) query = query.Where(c => c.CustomerId == FilterCustomerId || c.SupplierId == FilterCustomerId);
            if (MinAmount.HasValue) query = query.Where(c => c.Amount >= MinAmount.Value);
            if (MaxAmount.HasValue) query = query.Where(c => c.Amount <= MaxAmount.Value);
            // Exclusive upper bound on the next day's midnight: with DueDateTo = 31 March, the
            // test is < 1 April 00:00, so a date of 31 March 15:00 still matches.
            var bitis = DueDateTo?.Date.AddDays(1);
            if (DateFilterField == "IssueDate")
            {
                // The start date is truncated to midnight, so a time part on DueDateFrom does not
                // drop earlier entries from the same day.
                if (DueDateFrom.HasValue) query = query.Where(c => c.IssueDate >= DueDateFrom.Value.Date);
                if (bitis.HasValue) query = query.Where(c => c.IssueDate < bitis.Value);
            }
            else
            {
                if (DueDateFrom.HasValue) query = query.Where(c => c.DueDate >= DueDateFrom.Value.Date);
                if (bitis.HasValue) query = query.Where(c => c.DueDate < bitis.Value);
            }
            return query;
        }

        /// <summary>
        /// Lists are ordered by due date unless another order is chosen.
        /// </summary>
        protected override System.Linq.Expressions.Expression<Func<Check, object>> GetDefaultOrderExpression() => c => c.DueDate;

        /// <summary>
        /// New records start as a received check in the portfolio, dated today. CurrencyId is null
        /// when Currencies is empty or has no default entry, for example before lookups load.
        /// </summary>
        protected override Check CreateNewEntity() => new()
        {
            CheckType = CheckType.CHECK,
            Direction = CheckDirection.RECEIVED,
            Status = CheckStatus.IN_PORTFOLIO,
            IssueDate = DateTime.Today,
            DueDate = DateTime.Today,
            EntryDate = DateTime.Today,
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id,
        };

        /// <summary>
        /// Copies the financial and party fields but not CheckNumber or PortfolioNumber, resets the
        /// status to IN_PORTFOLIO and stamps EntryDate as today. ValidateEntity therefore rejects
        /// the copy until a number is entered.
        /// </summary>
        protected override Check CloneEntity(Check source) => new()
        {
            CheckType = source.CheckType, Direction = source.Direction, Status = CheckStatus.IN_PORTFOLIO,
            Amount = source.Amount, CurrencyId = source.CurrencyId, IssueDate = source.IssueDate, DueDate = source.DueDate,
            EntryDate = DateTime.Today, BankName = source.BankName, BranchName = source.BranchName, AccountNumber = source.AccountNumber,
            DrawerName = source.DrawerName, CustomerId = source.CustomerId, SupplierId = source.SupplierId,
        };

        /// <summary>
        /// Reports only the first failing rule through SetError; an amount of 0 or less is rejected
        /// even when the number is present.
        /// </summary>
        protected override bool ValidateEntity(Check entity)
        {
            if (string.IsNullOrWhiteSpace(entity.CheckNumber)) { SetError("Çek/senet numarası girilmelidir."); return false; }
            if (entity.Amount <= 0) { SetError("Tutar sıfırdan büyük olmalıdır."); return false; }
            return true;
        }

        #endregion

        #region Helpers

        public static string GetStatusText(CheckStatus status) => EnumHelper.GetDescription(status);

        /// <summary>
        /// Shows the message for 4 seconds. The previous timer is stopped so that an earlier
        /// message's timer cannot clear the new one.
        /// </summary>
        private void ShowSuccess(string message)
        {
            SuccessMessage = message;
            _successTimer?.Stop();
            // AutoReset false makes the timer fire only once.
            _successTimer = new System.Timers.Timer(4000) { AutoReset = false };
            _successTimer.Elapsed += (_, _) => SuccessMessage = null;
            _successTimer.Start();
        }

        /// <summary>Muhasebe fişi sonucunu kullanıcı mesajına ekler.</summary>
        private static string GlEkle(string mesaj, AccountingPostingResult sonuc)
            => sonuc.Success ? mesaj + " Muhasebe fişi kesildi." : $"{mesaj} (Muhasebe fişi kesilemedi: {sonuc.Error})";

        /// <summary>Çekin son durum olayını muhasebeleştirir.</summary>
        private async Task<AccountingPostingResult> PostCheckGlAsync(int checkId)
        {
            // GetRequiredService throws when the posting service is not registered, while a
            // missing ICurrentUserProvider just leads to user id 0.
            var posting = _serviceProvider.GetRequiredService<IAccountingPostingService>();
            var userId = _serviceProvider.GetService<ICurrentUserProvider>()?.UserId ?? 0;
            return await posting.PostCheckEventAsync(checkId, userId);
        }

        /// <summary>Seçili çekin muhasebe fişini (Finans-Çek-*) önizleme paneline yükler.</summary>
        private async Task LoadSelectedVoucherAsync()
        {
            // The selection is captured before any await, so that the result can be checked
            // against the selection that is current when the query finishes.
            var cek = SelectedItem;
            if (cek == null) { SelectedVoucher = null; return; }
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // Picks the ledger transaction with the highest Id whose source is this check and
                // whose module starts with "Finans-Çek-". Its lines are ordered by LineNumber, and
                // lines without an account show empty code and name.
                var fis = await ctx.LedgerTransactions.AsNoTracking()
                    .Where(t => t.SourceDocumentId == cek.Id && t.SourceModule != null && t.SourceModule.StartsWith("Finans-Çek-"))
                    .OrderByDescending(t => t.Id)
                    .Select(t => new VoucherPreviewData
                    {
                        VoucherId = t.Id,
                        VoucherNumber = t.VoucherNumber,
                        VoucherDate = t.TransactionDate,
                        Description = t.Description,
                        SourceModule = t.SourceModule,
                        Rows = t.Lines.OrderBy(l => l.LineNumber).Select(l => new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow
                        {
                            AccountCode = l.Account != null ? l.Account.AccountCode : "",
                            AccountName = l.Account != null ? l.Account.AccountName : "",
                            Debit = l.DebitAmount,
                            Credit = l.CreditAmount,
                        }).ToList(),
                    })
                    .FirstOrDefaultAsync();
                // The result is dropped if the user selected another check while the query ran,
                // which keeps a slower earlier load from overwriting the current preview.
                if (SelectedItem?.Id == cek.Id) SelectedVoucher = fis;
            }
            catch (Exception ex)
            {
                // On failure the error is only reported and SelectedVoucher is not changed.
                SetError("Muhasebe fişi yüklenemedi: " + ex.Message);
            }
        }

        #endregion
    }
}
