/*
 * Builds a sub-ledger report for one postable account or for a range of account codes. It lists
 * posted transaction lines with an opening balance, a running balance, a per-account subtotal and
 * a grand total. LoadDataAsync or LoadForAccountAsync first fills the account and cost-center
 * lookups. LoadReportAsync then queries each chosen account, builds the unfiltered row list, adds
 * counter-account codes and publishes the totals. ApplySearchFilter rebuilds the visible Lines
 * from that list whenever SearchText changes. The _isInitializing flag keeps
 * OnSelectedAccountIdChanged from starting a report while lookups or filters are being set in
 * code.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Shared.Extensions;
using CYRIVIA.Shared.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Muavin Defteri (yardımcı defter) — alt hesabın (ör. 120.001.003) hareket
/// dökümü, dönem başı devir bakiyesi (açılış), hesap içi yürüyen bakiye
/// (muavin-izole) ve dönem sonu kapanış bakiyesi. Hareketler tarih, fiş no
/// ve satır sırasıyla listelenir.
/// </summary>
public partial class SubLedgerReportViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Text typed into the account picker; each change re-runs FilterAccounts against Accounts.
    /// </summary>
    [ObservablePropertyAttribute] private string _accountSearchText;
    /// <summary>
    /// Active, postable accounts ordered by code, filled by LoadLookupsAsync; every report looks up
    /// its accounts here, not in the database.
    /// </summary>
    [ObservablePropertyAttribute] private ObservableCollection<LedgerAccount> _accounts = new();
    /// <summary>
    /// Picker view of Accounts, always rebuilt as a new collection by FilterAccounts.
    /// </summary>
    [ObservablePropertyAttribute] private ObservableCollection<LedgerAccount> _filteredAccounts = new();

    /// <summary>
    /// Hesap kod aralığı modu. true ise SelectedAccountId yok sayılır;
    /// aralıktaki işlenebilir hesaplar sırayla dökülür.
    /// </summary>
    [ObservablePropertyAttribute] private bool _isRangeMode;

    /// <summary>
    /// Account used when IsRangeMode is false; setting it outside initialization starts a report on
    /// its own.
    /// </summary>
    [ObservablePropertyAttribute] private int? _selectedAccountId;

    /// <summary>Aralık başlangıcı (dahil). Boşsa alt sınır yok.</summary>
    [ObservablePropertyAttribute] private string _rangeStartCode;

    /// <summary>
    /// Aralık bitişi (dahil). Koda eşit olanlarla birlikte bitiş kodunun
    /// altındaki kod segmentleri de dahil edilir (bitiş 120.300 iken
    /// 120.300.001 de aralığın içindedir).
    /// Boşsa sınır yok.
    /// </summary>
    [ObservablePropertyAttribute] private string _rangeEndCode;
    /// <summary>
    /// Inclusive start day; only its date part is used, and posted lines before it make up the
    /// opening balance.
    /// </summary>
    [ObservablePropertyAttribute] private DateTime _dateFrom;
    /// <summary>
    /// End day; LoadReportAsync turns it into an exclusive cut-off through
    /// TarihAraligi.GunSonuHaricKesim and compares with "&lt;".
    /// </summary>
    [ObservablePropertyAttribute] private DateTime _dateTo;
    [ObservablePropertyAttribute] private ObservableCollection<CostCenter> _costCenters = new();
    /// <summary>
    /// When set, it narrows both the opening sums and the movements to this cost center.
    /// </summary>
    [ObservablePropertyAttribute] private int? _selectedCostCenterId;
    /// <summary>
    /// When set, it narrows only the movements, so the opening balance still counts every voucher
    /// type.
    /// </summary>
    [ObservablePropertyAttribute] private VoucherType? _selectedVoucherType;
    /// <summary>
    /// Controls only whether the opening row is shown; the opening amount still seeds the running
    /// balance either way.
    /// </summary>
    [ObservablePropertyAttribute] private bool _includeOpening = true;
    /// <summary>
    /// Aralık modunda bakiyesi sıfır OLAN hesapları RAPORDAN GİZLER.
    /// true (varsayılan): hareketi ve açılış bakiyesi olmayan hesaplar tamamen
    /// elenir (genel toplam yalnız gösterilen hesaplardan oluşur).
    /// false: boş/sıfır hesaplar da ara toplam satırıyla rapora eklenir.
    /// Tek seçili hesap modunda etkisizdir.
    /// </summary>
    [ObservablePropertyAttribute] private bool _hideZeroBalanceAccounts = true;
    [ObservablePropertyAttribute] private string _searchText;
    [ObservablePropertyAttribute] private ObservableCollection<SubLedgerLine> _lines = new();
    [ObservablePropertyAttribute] private SubLedgerLine _selectedLine;
    /// <summary>
    /// Unfiltered rows of the last report in display order; Lines is always derived from it, so the
    /// totals rows survive any search.
    /// </summary>
    private List<SubLedgerLine> _allLines = new();
    [ObservablePropertyAttribute] private double _rowHeight = 26;
    /// <summary>
    /// Grand totals published after each report; closing always equals opening plus period debit
    /// minus period credit.
    /// </summary>
    [ObservablePropertyAttribute] private decimal _grandOpeningBalance;
    [ObservablePropertyAttribute] private decimal _grandPeriodDebit;
    [ObservablePropertyAttribute] private decimal _grandPeriodCredit;
    [ObservablePropertyAttribute] private decimal _grandClosingBalance;
    [ObservablePropertyAttribute] private int _totalMovementCount;
    [ObservablePropertyAttribute] private int _accountCount;
    [ObservablePropertyAttribute] private string _successMessage;

    /// <summary>
    /// Voucher-type choices plus one extra entry labelled "Tümü", bound to SelectedVoucherType.
    /// </summary>
    public IEnumerable<EnumDisplayItem<VoucherType?>> VoucherTypesWithAll { get; } =
        EnumExtensions.GetDisplayItemsWithAll<VoucherType>("Tümü");

    public override string RequiredPermissionCode => "ACC.SUBLEDGER.VIEW";

    /// <summary>
    /// Set while properties are assigned in code so OnSelectedAccountIdChanged does not fire a
    /// report; reset in finally blocks so an exception cannot leave it stuck.
    /// </summary>
    private bool _isInitializing;

    /// <summary>
    /// Case-insensitive substring match on code or name; prefix matches come first, then by code.
    /// For the query "12", both "120.001" and "312.12" match, and "120.001" is listed first because
    /// it starts with the query.
    /// </summary>
    private void FilterAccounts()
    {
        var searchText = AccountSearchText?.Trim();

        // An empty or blank query shows a full copy of Accounts.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            FilteredAccounts = new ObservableCollection<LedgerAccount>(Accounts);
            return;
        }

        var q = searchText.ToLowerInvariant();
        var filtered = Accounts
            .Select(a => new
            {
                a,
                code = (a.AccountCode ?? "").ToLowerInvariant(),
                name = (a.AccountName ?? "").ToLowerInvariant()
            })
            .Where(x => x.code.Contains(q) || x.name.Contains(q))
            .OrderByDescending(x => x.code.StartsWith(q) || x.name.StartsWith(q))
            .ThenBy(x => x.code)
            .Select(x => x.a);

        FilteredAccounts = new ObservableCollection<LedgerAccount>(filtered);
    }

    partial void OnAccountSearchTextChanged(string value)
    {
        FilterAccounts();
    }

    /// <summary>
    /// Backing fields are assigned directly, so the generated change hooks do not run during
    /// construction.
    /// </summary>
    public SubLedgerReportViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider) : base(
        "Muavin Defteri",
        "Yardımcı defter — hesap(lar)ın hareket dökümü ve yürüyen bakiye",
        "BookOpenPageVariant")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _dateFrom = TarihAraligi.MaliYilBasi();
        _dateTo = TarihAraligi.Bugun();
    }

    /// <summary>
    /// Muavini verilen tek hesap için (isteğe bağlı tarih aralığıyla) açar.
    /// </summary>
    public async Task LoadForAccountAsync(int accountId, DateTime? dateFrom = null, DateTime? dateTo = null)
    {
        // Suppresses the automatic reload that SelectedAccountId would trigger, so the report runs
        // once, explicitly, after all inputs are set.
        _isInitializing = true;
        try
        {
            // Lookups are loaded only the first time; later calls reuse the cached account list.
            if (Accounts.Count == 0) await LoadLookupsAsync();
            IsRangeMode = false;
            // Dates left null keep their current values.
            if (dateFrom.HasValue) DateFrom = dateFrom.Value;
            if (dateTo.HasValue) DateTo = dateTo.Value;
            SelectedAccountId = accountId;
        }
        finally
        {
            _isInitializing = false;
        }
        await LoadReportAsync();
    }

    /// <summary>
    /// Page load entry point: refreshes the lookups, then reloads the report only if there is
    /// something to report on.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            _isInitializing = true;
            await LoadLookupsAsync();
            _isInitializing = false;
            // "&&" binds tighter than "||", so this means a selected account, or range mode with a
            // non-blank start code.
            if (SelectedAccountId.HasValue || IsRangeMode && !string.IsNullOrWhiteSpace(RangeStartCode))
            {
                await LoadReportAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Veri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            _isInitializing = false;
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only postable, active accounts enter the list, so single-account mode reports "Hesap
    /// bulunamadı." for any other account id.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var accounts = await context.LedgerAccounts
            .AsNoTracking()
            .Where(a => a.IsPostable && a.IsActive)
            .OrderBy(a => a.AccountCode)
            .ToListAsync();
        Accounts = new ObservableCollection<LedgerAccount>(accounts);
        FilterAccounts();

        var centers = await context.CostCenters
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Code)
            .ToListAsync();
        CostCenters = new ObservableCollection<CostCenter>(centers);
    }

    /// <summary>
    /// Brings codes to one form by turning dashes into dots and trimming, e.g. " 120-001 " becomes
    /// "120.001"; InRange and the range grouping compare only normalized codes.
    /// </summary>
    private static string NormCode(string? s) => (s ?? "").Replace("-", ".").Trim();

    /// <summary>
    /// Compares ordinally, character by character, not numerically: with start "120", the code "13"
    /// passes because '3' sorts after '2'. Blank bounds are ignored.
    /// </summary>
    private bool InRange(string? code)
    {
        var c = NormCode(code);
        var startN = NormCode(RangeStartCode);
        var endN = NormCode(RangeEndCode);
        // With end "120.300", the code "120.300.001" sorts after the end but starts with
        // "120.300.", so it stays in range; "120.31" sorts after it without that prefix and is
        // excluded.
        if (!string.IsNullOrWhiteSpace(startN) && string.CompareOrdinal(c, startN) < 0) return false;
        // Bitiş koduna eşit kodlara ek olarak altındaki kod segmentleri de dahildir
        // (bitiş 120.300 iken 120.300.001 de aralığın içindedir)
        if (!string.IsNullOrWhiteSpace(endN) && string.CompareOrdinal(c, endN) > 0 && !c.StartsWith(endN + ".")) return false;
        return true;
    }

    /// <summary>
    /// Builds the whole report in memory and only then swaps it into _allLines and Lines, so a
    /// failure part way leaves the previous report on screen. Every exception is caught and shown
    /// as an error, which is why OnSelectedAccountIdChanged can start it without awaiting.
    /// </summary>
    [RelayCommand]
    private async Task LoadReportAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // Filter values are copied into locals once, so property changes during the awaits
            // below do not mix inputs within one report.
            var dateFrom = DateFrom.Date;
            var dateToExclusive = TarihAraligi.GunSonuHaricKesim(DateTo);
            var costCenterId = SelectedCostCenterId;
            var voucherType = SelectedVoucherType;
            bool rangeMode = IsRangeMode;
            bool includeOpening = IncludeOpening;
            bool hideZero = HideZeroBalanceAccounts;

            List<LedgerAccount> accountsToProcess;
            if (rangeMode)
            {
                // Accounts whose codes differ only by dot or dash are grouped, and the first of
                // each group is kept, so a code is never reported twice.
                accountsToProcess = Accounts
                    .Where(a => InRange(a.AccountCode))
                    .GroupBy(a => NormCode(a.AccountCode))
                    .Select(g => g.First())
                    .OrderBy(a => NormCode(a.AccountCode))
                    .ToList();
                if (accountsToProcess.Count == 0)
                {
                    SetError("Belirtilen kod aralığında işlenebilir hesap bulunamadı.");
                    return;
                }
                // Performans koruması: aşırı geniş aralık uyarısı
                if (accountsToProcess.Count > 300)
                {
                    SetError($"Aralık çok geniş ({accountsToProcess.Count} hesap). Lütfen daha dar bir kod aralığı girin.");
                    return;
                }
            }
            else
            {
                if (!SelectedAccountId.HasValue)
                {
                    SetError("Lütfen bir hesap seçiniz.");
                    return;
                }
                // The account must exist in the cached lookup list, not just in the database.
                var selectedAccount = Accounts.FirstOrDefault(a => a.Id == SelectedAccountId.Value);
                accountsToProcess = selectedAccount is null
                    ? new()
                    : new() { selectedAccount };
                if (accountsToProcess.Count == 0)
                {
                    SetError("Hesap bulunamadı.");
                    return;
                }
            }

            await using var context = await _contextFactory.CreateDbContextAsync();

            var lines = new List<SubLedgerLine>();
            decimal grandOpening = 0, grandDebit = 0, grandCredit = 0;
            int movementCount = 0;
            int processedAccountCount = 0;
            var txnIds = new HashSet<int>();

            foreach (var account in accountsToProcess)
            {
                // Aynı hesap noktalı ve tireli kodla kayıtlı olabilir
                var dotCode = NormCode(account.AccountCode);
                var dashCode = dotCode.Replace(".", "-");

                var accountIds = await context.LedgerAccounts
                    .AsNoTracking()
                    .Where(a =>
                        a.AccountCode == dotCode ||
                        a.AccountCode == dashCode)
                    .Select(a => a.Id)
                    .ToListAsync();

                // Keeps the chosen account even if its stored code is not one of the two exact
                // spellings, for example because of surrounding spaces.
                if (!accountIds.Contains(account.Id))
                    accountIds.Add(account.Id);

                // Opening balance covers posted lines dated before the start day; draft or other
                // statuses never count.
                var openingQuery = context.LedgerTransactionLines
                    .Where(l => accountIds.Contains(l.AccountId) &&
                        l.Transaction.Status == Domain.Entities.Accounting.VoucherStatus.Posted &&
                        l.Transaction.TransactionDate < dateFrom);
                if (costCenterId.HasValue)
                    openingQuery = openingQuery.Where(l => l.CostCenterId == costCenterId.Value);

                // Each sum is cast to decimal? so an empty set yields null, which becomes 0.
                var openingDebit = await openingQuery.SumAsync(l => (decimal?)l.DebitAmount) ?? 0;
                var openingCredit = await openingQuery.SumAsync(l => (decimal?)l.CreditAmount) ?? 0;
                // Opening is debit minus credit: 150 debit and 50 credit give 100.
                var opening = openingDebit - openingCredit;

                var movementQuery = context.LedgerTransactionLines
                    .Where(l => accountIds.Contains(l.AccountId) &&
                        l.Transaction.Status == Domain.Entities.Accounting.VoucherStatus.Posted &&
                        l.Transaction.TransactionDate >= dateFrom &&
                        l.Transaction.TransactionDate < dateToExclusive);
                if (costCenterId.HasValue)
                    movementQuery = movementQuery.Where(l => l.CostCenterId == costCenterId.Value);
                if (voucherType.HasValue)
                    movementQuery = movementQuery.Where(l => l.Transaction.VoucherType == voucherType.Value);

                // Ordered by calendar day, then voucher number, then line number, so lines of one
                // voucher stay together even when times of day differ.
                var fetch = await movementQuery
                    .OrderBy(l => l.Transaction.TransactionDate.Date)
                    .ThenBy(l => l.Transaction.VoucherNumber)
                    .ThenBy(l => l.LineNumber)
                    .Select(l => new
                    {
                        l.Transaction.TransactionDate,
                        l.Transaction.VoucherNumber,
                        l.Transaction.VoucherType,
                        TransactionDescription = l.Transaction.Description,
                        LineDescription = l.Description,
                        DebitAmount = l.DebitAmount,
                        CreditAmount = l.CreditAmount,
                        CostCenterName = l.CostCenterId != null
                            ? context.CostCenters
                                .Where(c => c.Id == l.CostCenterId)
                                .Select(c => c.Name)
                                .FirstOrDefault()
                            : null,
                        l.Transaction.Reference,
                        l.Transaction.SourceModule,
                        l.TransactionId
                    })
                    .ToListAsync();

                // Hareketi ve açılış bakiyesi olmayan hesaplar aralık modunda gizlenebilir
                if (rangeMode && hideZero && fetch.Count == 0 && opening == 0m)
                {
                    continue;
                }

                processedAccountCount++;
                // One set is shared by all of this account's movement rows, so the counter-account
                // step can leave out both code spellings of the account itself.
                var ownerAccountIds = new HashSet<int>(accountIds);

                // Without an opening row and without movements, an account still gets its subtotal
                // row below.
                if (includeOpening || fetch.Count > 0)
                {
                    lines.Add(new SubLedgerLine
                    {
                        Kind = SubLedgerRowKind.Opening,
                        AccountCode = account.AccountCode ?? "",
                        AccountName = account.AccountName,
                        Description = "DEVİR (Açılış Bakiyesi)",
                        DebitAmount = openingDebit,
                        CreditAmount = openingCredit,
                        RunningBalance = opening
                    });
                }

                var running = opening;
                int rowNumber = 0;
                decimal accountDebit = 0, accountCredit = 0;
                // Running balance example: opening 100, a 40 debit gives 140, then a 30 credit
                // gives 110, and the subtotal shows 110.
                foreach (var f in fetch)
                {
                    rowNumber++;
                    running += f.DebitAmount - f.CreditAmount;
                    accountDebit += f.DebitAmount;
                    accountCredit += f.CreditAmount;
                    // Collects voucher ids so all their lines can be loaded in one query after the
                    // loop.
                    txnIds.Add(f.TransactionId);

                    lines.Add(new SubLedgerLine
                    {
                        Kind = SubLedgerRowKind.Movement,
                        AccountCode = account.AccountCode ?? "",
                        AccountName = account.AccountName,
                        RowNumber = rowNumber,
                        TransactionDate = f.TransactionDate,
                        VoucherNumber = f.VoucherNumber,
                        VoucherType = f.VoucherType,
                        Description = f.LineDescription ?? f.TransactionDescription,
                        DebitAmount = f.DebitAmount,
                        CreditAmount = f.CreditAmount,
                        RunningBalance = running,
                        CostCenterName = f.CostCenterName,
                        Reference = f.Reference,
                        SourceModule = f.SourceModule,
                        TransactionId = f.TransactionId,
                        OwnerAccountIds = ownerAccountIds
                    });
                }

                // Subtotal row: period debit and credit of this account only, with its closing
                // balance as the running balance.
                lines.Add(new SubLedgerLine
                {
                    Kind = SubLedgerRowKind.Subtotal,
                    AccountCode = account.AccountCode ?? "",
                    AccountName = account.AccountName,
                    Description = account.AccountCode + " ARA TOPLAM (Kapanış Bakiye)",
                    DebitAmount = accountDebit,
                    CreditAmount = accountCredit,
                    RunningBalance = running
                });

                grandOpening += opening;
                grandDebit += accountDebit;
                grandCredit += accountCredit;
                movementCount += fetch.Count;
            }

            // Karşı hesap bilgisi: hareketin fişindeki diğer hesapların kodları
            if (txnIds.Count > 0)
            {
                // Loads every line of the touched vouchers, joined to account codes, in one round
                // trip.
                var allTxnLines = await context.LedgerTransactionLines
                    .AsNoTracking()
                    .Where(l => txnIds.Contains(l.TransactionId))
                    .Join(context.LedgerAccounts.AsNoTracking(),
                        l => l.AccountId, a => a.Id,
                        (l, a) => new { l.TransactionId, l.AccountId, a.AccountCode })
                    .ToListAsync();

                var lookup = allTxnLines
                    .GroupBy(x => x.TransactionId)
                    .ToDictionary(g => g.Key, g => g.ToList());
                foreach (var line in lines.Where(r => r.Kind == SubLedgerRowKind.Movement))
                {
                    if (lookup.TryGetValue(line.TransactionId, out var all))
                    {
                        // Counter accounts are the other accounts on the same voucher. With none
                        // the cell is empty, with one it shows that code, and with several
                        // distinct codes it shows the fixed label "Muhtelif".
                        var counter = all.Where(x =>
                            line.OwnerAccountIds == null || !line.OwnerAccountIds.Contains(x.AccountId))
                            .Select(x => x.AccountCode)
                            .Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
                        line.CounterAccount = counter.Count == 0 ? ""
                            : counter.Count == 1 ? counter[0] : "Muhtelif";
                    }
                }
            }

            // Equals the sum of the per-account closing balances, since each one is opening plus
            // debit minus credit.
            var totalClose = grandOpening + grandDebit - grandCredit;
            if (lines.Count > 0)
            {
                // The label includes the account count only when more than one account was
                // reported.
                lines.Add(new SubLedgerLine
                {
                    Kind = SubLedgerRowKind.GrandTotal,
                    Description = processedAccountCount > 1
                        ? $"GENEL TOPLAM ({processedAccountCount} hesap)"
                        : "GENEL TOPLAM",
                    DebitAmount = grandDebit,
                    CreditAmount = grandCredit,
                    RunningBalance = totalClose
                });
            }

            // Stored before filtering, so a later SearchText change can rebuild Lines without
            // another database call.
            _allLines = lines;
            ApplySearchFilter();

            GrandOpeningBalance = grandOpening;
            GrandPeriodDebit = grandDebit;
            GrandPeriodCredit = grandCredit;
            GrandClosingBalance = totalClose;
            TotalMovementCount = movementCount;
            AccountCount = processedAccountCount;

            // In single-account mode a subtotal row is always added, so this error only appears in
            // range mode when every account was hidden.
            if (lines.Count == 0)
            {
                SetError("Seçilen kriterlerde hareket bulunamadı.");
            }
        }
        catch (Exception ex)
        {
            SetError($"Muavin yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplySearchFilter();
    }

    /// <summary>
    /// Non-movement rows always pass, so opening, subtotal and grand-total rows stay visible with
    /// their unfiltered amounts even when no movement matches.
    /// </summary>
    private void ApplySearchFilter()
    {
        if (_allLines.Count == 0)
        {
            Lines = new ObservableCollection<SubLedgerLine>();
            return;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Lines = new ObservableCollection<SubLedgerLine>(_allLines);
            return;
        }

        // The query is normalized once, and each field is matched with
        // TurkishSearch.NormalizedContains; null fields never match.
        var q = TurkishSearch.Normalize(SearchText);
        var filtered = _allLines
            .Where(l =>
                l.Kind != SubLedgerRowKind.Movement ||
                (l.VoucherNumber != null && TurkishSearch.NormalizedContains(l.VoucherNumber, q)) ||
                (l.Description != null && TurkishSearch.NormalizedContains(l.Description, q)) ||
                (l.CounterAccount != null && TurkishSearch.NormalizedContains(l.CounterAccount, q)) ||
                (l.Reference != null && TurkishSearch.NormalizedContains(l.Reference, q)) ||
                (l.CostCenterName != null && TurkishSearch.NormalizedContains(l.CostCenterName, q))
            )
            .ToList();

        Lines = new ObservableCollection<SubLedgerLine>(filtered);
    }

    /// <summary>
    /// Resets dates, cost center, voucher type and search text, while the account, range and the
    /// opening and hide-zero options stay as they are.
    /// </summary>
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Raised while the filters are reset so no report starts mid-change; at most one reload
        // follows, under the same condition as page load.
        _isInitializing = true;
        DateFrom = TarihAraligi.MaliYilBasi();
        DateTo = TarihAraligi.Bugun();
        SelectedCostCenterId = null;
        SelectedVoucherType = null;
        SearchText = null;
        _isInitializing = false;

        if (SelectedAccountId.HasValue || IsRangeMode && !string.IsNullOrWhiteSpace(RangeStartCode))
        {
            await LoadReportAsync();
        }
    }

    /// <summary>
    /// Auto-reload runs only in single-account mode and only for a non-null id; it is not awaited.
    /// </summary>
    partial void OnSelectedAccountIdChanged(int? value)
    {
        if (_isInitializing) return;
        if (!IsRangeMode && value.HasValue) _ = LoadReportAsync();
    }

    public event Action ExportToExcelRequested;

    /// <summary>
    /// Checks the visible, filtered Lines, then raises ExportToExcelRequested; nothing happens if
    /// no handler is attached.
    /// </summary>
    [RelayCommand]
    private void ExportToExcel()
    {
        if (Lines.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı!");
            return;
        }

        ExportToExcelRequested?.Invoke();
    }

    /// <summary>
    /// Uses the row passed by the command or, if null, the selected row. Only movement rows with a
    /// positive TransactionId open a voucher.
    /// </summary>
    [RelayCommand]
    private async Task ViewTransactionDetailAsync(SubLedgerLine line)
    {
        var target = line ?? SelectedLine;
        if (target == null || target.Kind != SubLedgerRowKind.Movement || target.TransactionId <= 0)
            return;

        try
        {
            // MainViewModel is resolved from the service provider when the command runs, and
            // navigation errors are shown as page errors.
            var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
            await mainVm.NavigateToEditLedgerTransaction(target.TransactionId);
        }
        catch (Exception ex)
        {
            SetError($"Fiş detayı açılırken hata: {ex.Message}");
        }
    }
}
