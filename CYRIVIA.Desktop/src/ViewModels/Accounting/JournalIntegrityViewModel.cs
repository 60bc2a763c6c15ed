/*
 * Audits the voucher ledger for a selected year or month and shows the findings grouped by rule.
 * LoadDataAsync reads a compact summary of the vouchers in the range once and shares it with the
 * rules that work in memory; the other rules run their own queries on the same DbContext, one
 * after another. Each rule appends its findings to one shared list. The list is sorted and stored
 * in _allFindings, per-rule counts are built from it, and ApplyFilter then narrows it by the
 * critical-only switch and the selected rule. Changing the year or month starts a new load, and
 * older loads that finish late are thrown away.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting.Audit;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting
{

    /// <summary>
    /// Yevmiye Bütünlük Denetimi — defterin kendi içindeki tutarlılığını
    /// (numara sürekliliği, tarih sırası, denge, hesap ve kaynak belge bağı)
    /// seçilen yıl ya da ay için denetler ve bulguları kural bazında listeler.
    /// </summary>
    public partial class JournalIntegrityViewModel : PageViewModel
    {
        /// <summary>
        /// Each load creates its own short-lived DbContext from this factory and disposes it when
        /// the load ends, so no context is kept between audits.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// This is not used for queries here; it is passed to AuditNavigator so a selected finding
        /// can open its source voucher or screen.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// The permission code the base page checks before showing this audit.
        /// </summary>
        public override string RequiredPermissionCode => "ACC.JOURNALAUDIT.VIEW";

        /// <summary>
        /// The filtered view of _allFindings that is bound to the grid. ApplyFilter replaces the
        /// whole collection rather than editing it in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AuditFinding> _findings = new();

        /// <summary>
        /// One row per distinct (RuleCode, RuleName, Severity), rebuilt by BuildSummaries after
        /// each load.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<RuleSummary> _ruleSummaries = new();


        /// <summary>
        /// Changing this starts a new audit through OnSelectedYearChanged.
        /// </summary>
        [ObservableProperty]
        private int _selectedYear = DateTime.Today.Year;

        /// <summary>
        /// Any value from 1 to 12 limits the audit to that month; 0 widens the range to the whole
        /// year in LoadDataAsync.
        /// </summary>
        [ObservableProperty]
        private int _selectedMonth = 0;   // 0 = tüm yıl

        /// <summary>
        /// A display filter only: toggling it runs ApplyFilter and does not query again.
        /// </summary>
        [ObservableProperty]
        private bool _onlyCritical;

        /// <summary>
        /// Null means no rule filter. SelectRule sets it and clears it again when the same code is
        /// chosen a second time.
        /// </summary>
        [ObservableProperty]
        private string? _activeRuleCode;

        /// <summary>
        /// The totals below are counted over all findings, not over the filtered Findings view.
        /// </summary>
        [ObservableProperty]
        private int _criticalCount;

        [ObservableProperty]
        private int _warningCount;

        [ObservableProperty]
        private int _infoCount;

        /// <summary>
        /// True when there are no critical and no warning findings; info-level findings do not
        /// affect it.
        /// </summary>
        [ObservableProperty]
        private bool _isClean;

        /// <summary>
        /// A readable label for the audited range, such as a year or a month name with its year.
        /// </summary>
        [ObservableProperty]
        private string _rangeText = string.Empty;

        /// <summary>
        /// Filled once in the constructor; the view binds to these for the year and month pickers.
        /// </summary>
        public ObservableCollection<int> Years { get; } = new();
        public ObservableCollection<int> Months { get; } = new();

        /// <summary>
        /// The full sorted result of the last load that finished and was not superseded. Filtering
        /// always starts again from this list.
        /// </summary>
        private List<AuditFinding> _allFindings = new();
        /// <summary>
        /// Counts the loads that have started. A load keeps its own number and writes results only
        /// if it is still the newest one.
        /// </summary>
        private int _loadVersion;



        /// <summary>
        /// Read by OpenSourceAsync to find where to navigate.
        /// </summary>
        [ObservableProperty]
        private AuditFinding? _selectedFinding;

        /// <summary>
        /// The base constructor receives the page title, its description and an icon name.
        /// </summary>
        public JournalIntegrityViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider)
            : base("Yevmiye Bütünlük Denetimi",
                   "Defterin kendi içinde tutarlılığı: numara sürekliliği, tarih sırası, denge, hesap ve kaynak bağı",
                   "ShieldCheck")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;

            // Seven years, newest first: for example, with today in 2025 the list runs 2026, 2025,
            // ... 2020.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--)
                Years.Add(y);
            // Thirteen entries, where 0 is the whole-year choice and 1–12 are the months.
            for (int m = 0; m <= 12; m++)
                Months.Add(m);
        }

        /// <summary>
        /// Used by the rule summary rows. Clicking the active rule again, or passing an empty code,
        /// clears the filter.
        /// </summary>
        [RelayCommand]
        private void SelectRule(string ruleCode)
        {
            // Example: with ActiveRuleCode "DENGESIZ_FIS", calling with "DENGESIZ_FIS" sets it to
            // null, while calling with "TASLAK_FIS" switches the filter to that rule.
            ActiveRuleCode = string.IsNullOrEmpty(ruleCode) || ruleCode == ActiveRuleCode ? null : ruleCode;
            ApplyFilter();
        }

        /// <summary>
        /// Executing the command starts the async load without awaiting it, so several loads can
        /// overlap; _loadVersion decides which of them may publish results.
        /// </summary>
        partial void OnSelectedYearChanged(int value) => LoadDataCommand.Execute(null);
        partial void OnSelectedMonthChanged(int value) => LoadDataCommand.Execute(null);
        /// <summary>
        /// Only the in-memory filter changes; the data stays as it was loaded.
        /// </summary>
        partial void OnOnlyCriticalChanged(bool value) => ApplyFilter();

        /// <summary>
        /// Works out the date range, loads the voucher summaries, runs every rule in turn on one
        /// context, then publishes the sorted findings if no newer load has started.
        /// </summary>
        [RelayCommand]
        private async Task LoadDataAsync()
        {
            // Taking the number before any await is what lets a later call mark this one as stale.
            var version = ++_loadVersion;
            IsLoading = true;
            ClearError();

            // The range is half-open, from start up to but not including endExclusive. Example:
            // year 2024 and month 2 give 2024-02-01 up to 2024-03-01, so every time on 29 February
            // is still included.
            var start = SelectedMonth == 0
                ? new DateTime(SelectedYear, 1, 1)
                : new DateTime(SelectedYear, SelectedMonth, 1);
            var endExclusive = SelectedMonth == 0 ? start.AddYears(1) : start.AddMonths(1);
            // Month names come from the current culture's "MMMM" format.
            RangeText = SelectedMonth == 0
                ? $"{SelectedYear} yılı"
                : $"{start:MMMM yyyy}";

            // The rules are awaited one by one, never in parallel, because they all share ctx.
            try
            {
                // Fişler bir kez çekilip kurallar arasında paylaşılır; aynı
                // DbContext eşzamanlı kullanılamadığı için kurallar sırayla çalışır.
                await using var ctx = await _contextFactory.CreateDbContextAsync();

                // Soft-deleted vouchers are left out here. NumaraKurallari, OksuzFisAsync,
                // TaslakVeIptalKurallari and DonemDisiTarihAsync all work from this list, so none
                // of them sees deleted vouchers.
                var fisler = await ctx.LedgerTransactions.AsNoTracking()
                    .Where(t => !t.IsDeleted
                        && t.TransactionDate >= start
                        && t.TransactionDate < endExclusive)
                    .Select(t => new FisBasi(
                        t.Id, t.VoucherNumber, t.TransactionDate, t.Status,
                        t.SourceModule, t.SourceDocumentId,
                        t.TotalDebit, t.TotalCredit, t.Description))
                    .ToListAsync();

                // A shared sink: each rule only appends to it, and findings are sorted only after
                // every rule has run.
                var cikti = new List<AuditFinding>();

                NumaraKurallari(fisler, cikti);
                // This rule and the account rule run their own queries on lines, because the
                // summary list carries no line data.
                await DengeKurallariAsync(ctx, start, endExclusive, cikti);
                await HesapKurallariAsync(ctx, start, endExclusive, cikti);
                await OksuzFisAsync(ctx, fisler, cikti);
                TaslakVeIptalKurallari(fisler, cikti);
                // Unlike the other rules, this one does not use the selected range; it checks the
                // whole ledger.
                await AcilisFisiAsync(ctx, cikti);
                await DonemDisiTarihAsync(ctx, fisler, cikti);
                // This needs a query of its own because fisler excludes the soft-deleted vouchers
                // that this rule looks for.
                await SilinmisAmaPostedAsync(ctx, start, endExclusive, cikti);

                // Stale load: a newer load began while this one was awaiting, so its results are
                // dropped and the screen is left to the newer load.
                if (version != _loadVersion) return;
                // Sorted by the enum order of Severity, then by rule name, then by voucher date,
                // so findings from the same rule stay together.
                _allFindings = cikti
                    .OrderBy(f => f.Severity)
                    .ThenBy(f => f.RuleName)
                    .ThenBy(f => f.DocumentDate)
                    .ToList();

                // Summaries are built from the full list before filtering, so the counts stay the
                // same whatever filter is active.
                BuildSummaries();
                ApplyFilter();
                IsDataInitialized = true;
            }
            catch (Exception ex)
            {
                // Errors from a superseded load are not shown, so they cannot overwrite the state
                // of the current one.
                if (version == _loadVersion)
                    SetError("Bütünlük denetimi yapılamadı: " + ex.GetBaseException().Message);
            }
            finally
            {
                // Only the newest load clears the busy flag; otherwise an older load finishing
                // first would hide the spinner while the newest is still running.
                if (version == _loadVersion)
                    IsLoading = false;
            }
        }

        // ═════════════════════════════════════════════════════════════
        // KURALLAR
        //   Her biri tek bir finding değil, sorunlu FİŞLERİN tamamını
        //   döndürür.
        // ═════════════════════════════════════════════════════════════

        /// <summary>
        /// Numara serisi kuralları: aynı seride tekrarlanan numara, seride
        /// atlanan numara ve numara ilerlerken geriye giden fiş tarihi.
        /// İptal edilen fiş numarasını korur ama tarih sırası kontrolüne katılmaz.
        /// </summary>
        private static void NumaraKurallari(List<FisBasi> fisler, List<AuditFinding> cikti)
        {
            // Vouchers whose number cannot be split into a series and a sequence are left out of
            // all three number checks. The rest are grouped by series, so each series is numbered
            // on its own.
            foreach (var grup in fisler
                         .Select(f => new { Fis = f, Parca = NumaraParcala(f.VoucherNumber) })
                         .Where(x => x.Parca != null)
                         .GroupBy(x => x.Parca!.Value.Dizi))
            {
                // Sorted by sequence number. OrderBy is stable, so vouchers with equal numbers
                // keep the order they had in fisler.
                var siralilar = grup.OrderBy(x => x.Parca!.Value.Sira).ToList();

                // Numara kesin olmak zorunda: aynı dizide aynı numara iki fişte.
                foreach (var dx in siralilar.GroupBy(x => x.Parca!.Value.Sira)
                             .Where(g => g.Count() > 1))
                {
                    // Every voucher that shares the number gets a finding of its own, not only the
                    // second one.
                    foreach (var x in dx)
                    {
                        cikti.Add(new AuditFinding
                        {
                            Severity = AuditSeverity.Kritik,
                            RuleCode = "NUMARA_TEKRARI",
                            RuleName = "Numara tekrarı",
                            Title = $"{x.Fis.VoucherNumber} numarası {dx.Count()} fişte kullanılmış",
                            Detail = "Yevmiye numarası tekil olmalıdır. Aynı numaralı fişlerden hangisinin geçerli olduğu belirsiz; biri iptal edilip yeniden numaralandırılmalı.",
                            VoucherId = x.Fis.Id,
                            VoucherNumber = x.Fis.VoucherNumber,
                            DocumentDate = x.Fis.TransactionDate,
                            Amount = x.Fis.TotalDebit,
                            SuggestedAction = "Fişleri karşılaştırıp mükerrer olanı iptal edin",
                            NavigationTarget = new AuditNavigationTarget(
                                AuditNavigationKind.YevmiyeFisi, x.Fis.Id),
                        });
                    }
                }

                // Seride atlanan numaralar.
                var numaralar = siralilar
                    .Select(x => x.Parca!.Value.Sira)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                // A series with a single distinct number cannot have a gap.
                if (numaralar.Count > 1)
                {
                    for (int k = 1; k < numaralar.Count; k++)
                    {
                        // The difference between neighbouring numbers after Distinct. Example:
                        // numbers 3, 4, 7 give a difference of 3 at 4→7, and the title reads "5–6
                        // ... (2 adet)".
                        var eksik = numaralar[k] - numaralar[k - 1];
                        if (eksik <= 1) continue;

                        // A gap has no single voucher behind it, so this finding has no VoucherId
                        // and no NavigationTarget, and OpenSource does nothing for it.
                        cikti.Add(new AuditFinding
                        {
                            Severity = AuditSeverity.Kritik,
                            RuleCode = "NUMARA_BOSLUGU",
                            RuleName = "Numara boşluğu",
                            Title = $"{grup.Key} serisinde {numaralar[k - 1] + 1}–{numaralar[k] - 1} numaraları yok " +
                                    $"({eksik - 1} adet)",
                            Detail = "Yevmiye numaraları kesintisiz olmalıdır. Eksik numara, fişin kalıcı silindiğine işaret eder (iptal edilen fiş numarasını korur).",
                            SuggestedAction = "Eksik numaraların kalıcı silinip silinmediğini denetim izinden doğrulayın",
                        });
                    }
                }

                // Numara sırası tarih sırasıyla uyuşmalı; iptal edilen fişler hariç.
                var aktifler = siralilar.Where(x => x.Fis.Status != VoucherStatus.Cancelled).ToList();
                // Cancelled vouchers still count for the gap check above, but they are skipped
                // here, so each active voucher is compared with the previous active one in number
                // order.
                for (int k = 1; k < aktifler.Count; k++)
                {
                    var onceki = aktifler[k - 1].Fis;
                    var sonraki = aktifler[k].Fis;
                    // Only calendar dates are compared, so a later number on the same day with an
                    // earlier time is not reported. Equal dates pass.
                    if (sonraki.TransactionDate.Date >= onceki.TransactionDate.Date) continue;

                    // Example: the previous voucher is on 15.03 and the next on 10.03, which gives
                    // gun = 5, and the finding is attached to the later-numbered voucher.
                    var gun = (onceki.TransactionDate.Date - sonraki.TransactionDate.Date).Days;
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "TARIH_NUMARA_TERSLIGI",
                        RuleName = "Tarih–numara tersliği",
                        Title = $"{sonraki.VoucherNumber} ({sonraki.TransactionDate:dd.MM.yyyy}) " +
                                $"bir öncekinden {gun} gün ÖNCE",
                        Detail = $"Önceki fiş {onceki.VoucherNumber} → {onceki.TransactionDate:dd.MM.yyyy}. " +
                                 "Yevmiye defteri tarih sırasına göre tutulur; numara ilerlerken tarih geriye gidemez. " +
                                 "KÖK NEDEN: toplu muhasebeleştirme fişi BELGE tarihine keser ama numarayı ÜRETİM anına göre verir " +
                                 "(COGS fişleri ay başına, fatura fişleri gerçek tarihe düşer).",
                        VoucherId = sonraki.Id,
                        VoucherNumber = sonraki.VoucherNumber,
                        DocumentDate = sonraki.TransactionDate,
                        Amount = sonraki.TotalDebit,
                        SuggestedAction = "Dönem kapanışında tarih sırasına göre yeniden numaralandırma değerlendirilmeli (SMMM kararı)",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, sonraki.Id),
                    });
                }
            }
        }

        /// <summary>
        /// Yevmiye numarasını son "-" ayracından seri ve sıra numarasına ayırır:
        /// "ABC-0012" → ("ABC", 12). Ayraç yoksa ya da kuyruk sayı değilse null.
        /// </summary>
        private static (string Dizi, int Sira)? NumaraParcala(string voucherNumber)
        {
            // A null number is treated as empty and becomes null through the separator check
            // below.
            var num = (voucherNumber ?? string.Empty).Trim();
            var ayrac = num.LastIndexOf('-');
            // Rejects a number with no '-', one that starts with '-' (index 0) and one that ends
            // with '-'. Example: "-12" and "ABC-" both give null.
            if (ayrac <= 0 || ayrac == num.Length - 1) return null;

            // Only the part after the last '-' is parsed, so "A-B-7" becomes ("A-B", 7). A tail
            // that is not numeric or overflows int gives null.
            if (!int.TryParse(num[(ayrac + 1)..], out var sira)) return null;

            return (num[..ayrac], sira);
        }

        /// <summary>
        /// Denge kuralları: satırsız fiş, borç ≠ alacak olan fiş ve başlık
        /// toplamlarının satır toplamlarından sapması.
        /// </summary>
        private static async Task DengeKurallariAsync(
            CyriviaDbContext ctx, DateTime start, DateTime endExclusive, List<AuditFinding> cikti)
        {
            // Line totals per voucher, worked out in the database. Deleted lines and lines of
            // deleted vouchers are left out, and the date filter matches the voucher query below.
            var toplamlar = await ctx.LedgerTransactionLines.AsNoTracking()
                .Where(l => !l.IsDeleted && !l.Transaction.IsDeleted
                    && l.Transaction.TransactionDate >= start
                    && l.Transaction.TransactionDate < endExclusive)
                .GroupBy(l => l.TransactionId)
                .Select(g => new
                {
                    TransactionId = g.Key,
                    Borc = g.Sum(x => x.DebitAmount),
                    Alacak = g.Sum(x => x.CreditAmount),
                    Satir = g.Count()
                })
                .ToListAsync();

            // Uses the same range and deletion filter as fisler, but is read again here with only
            // the header columns this rule needs.
            var fislerArkiv = await ctx.LedgerTransactions.AsNoTracking()
                .Where(t => t.TransactionDate >= start
                    && t.TransactionDate < endExclusive
                    && !t.IsDeleted)
                .Select(t => new
                {
                    t.Id, t.VoucherNumber, t.TransactionDate, t.Status, t.TotalDebit, t.TotalCredit
                })
                .ToListAsync();

            // Keyed by TransactionId. A voucher with no live lines is simply missing from this
            // dictionary.
            var toplamDict = toplamlar.ToDictionary(x => x.TransactionId);

            foreach (var t in fislerArkiv)
            {
                // Missing from the dictionary means the voucher has no non-deleted lines. Such a
                // voucher goes only to the line-less rule, because the balance and drift checks
                // below need line totals.
                if (!toplamDict.TryGetValue(t.Id, out var s) || s.Satir == 0)
                {
                    // Satırsız fiş defter dengesini bozmaz ama yevmiyede tutar
                    // varmış gibi görünür — dengesizden ayrı kural.
                    if (t.Status != VoucherStatus.Cancelled)
                        cikti.Add(new AuditFinding
                        {
                            Severity = AuditSeverity.Kritik,
                            RuleCode = "SATIRSIZ_FIS",
                            RuleName = "Satırsız fiş",
                            Title = $"{t.VoucherNumber} fişinin hiç satırı yok (başlık {t.TotalDebit:N2} ₺)",
                            Detail = "Başlık kaydedilmiş ama hesap satırları yazılamamış. Mizana hiç yansımaz, buna karşılık yevmiyede tutar varmış gibi görünür.",
                            VoucherId = t.Id,
                            VoucherNumber = t.VoucherNumber,
                            DocumentDate = t.TransactionDate,
                            Amount = t.TotalDebit,
                            SuggestedAction = "Fişi iptal edip kaynak belgeden yeniden muhasebeleştirin",
                            NavigationTarget = new AuditNavigationTarget(
                                AuditNavigationKind.YevmiyeFisi, t.Id),
                        });
                    // Reached for cancelled line-less vouchers too, which are skipped without a
                    // finding.
                    continue;
                }

                // The match is exact, with no rounding tolerance. Example: borç 100.0050 and
                // alacak 100.0000 give fark 0.0050 and still produce a finding; the title shows
                // four decimals so such small amounts stay visible.
                var fark = s.Borc - s.Alacak;
                // A voucher can receive both this finding and the drift finding below, since the
                // two checks are independent.
                if (fark != 0m)
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "DENGESIZ_FIS",
                        RuleName = "Dengesiz fiş",
                        Title = $"{t.VoucherNumber}: borç {s.Borc:N4} ≠ alacak {s.Alacak:N4} (fark {fark:N4} ₺)",
                        Detail = "Çift taraflı kayıt ilkesi ihlali. Kuruş altı farklar yuvarlama artığından olabilir; büyük farklar gerçek veri hatasıdır.",
                        VoucherId = t.Id,
                        VoucherNumber = t.VoucherNumber,
                        DocumentDate = t.TransactionDate,
                        Amount = s.Borc,
                        CounterAmount = s.Alacak,
                        Variance = fark,
                        SuggestedAction = "Fişi iptal edip kaynak belgeden yeniden kesin",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, t.Id),
                    });

                // Başlık toplamı satırlardan farklıysa raporlar hangi kaynağı
                // okuduğuna göre farklı sonuç verir.
                if (t.TotalDebit != s.Borc || t.TotalCredit != s.Alacak)
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "BASLIK_SATIR_DRIFTI",
                        RuleName = "Başlık–satır sapması",
                        Title = $"{t.VoucherNumber}: başlık {t.TotalDebit:N2}/{t.TotalCredit:N2}, " +
                                $"satırlar {s.Borc:N2}/{s.Alacak:N2}",
                        Detail = "Fiş başlığındaki özet tutar, satır toplamlarıyla uyuşmuyor. Raporlar hangi kaynağı okuduğuna göre farklı sonuç verir.",
                        VoucherId = t.Id,
                        VoucherNumber = t.VoucherNumber,
                        DocumentDate = t.TransactionDate,
                        Amount = t.TotalDebit,
                        CounterAmount = s.Borc,
                        Variance = t.TotalDebit - s.Borc,
                        SuggestedAction = "Başlık toplamlarını satırlardan yeniden hesaplayın",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, t.Id),
                    });
            }
        }

        /// <summary>
        /// Onaylı fişlerde pasif hesaba ya da postlanamaz (kök) hesaba
        /// yazılmış satırlar.
        /// </summary>
        private static async Task HesapKurallariAsync(
            CyriviaDbContext ctx, DateTime start, DateTime endExclusive, List<AuditFinding> cikti)
        {
            // Only lines of posted, non-deleted vouchers in the range whose account is inactive or
            // cannot take postings. Drafts and cancelled vouchers are not checked.
            var satirlar = await ctx.LedgerTransactionLines.AsNoTracking()
                .Where(l => !l.IsDeleted && !l.Transaction.IsDeleted
                    && l.Transaction.Status == VoucherStatus.Posted
                    && l.Transaction.TransactionDate >= start
                    && l.Transaction.TransactionDate < endExclusive
                    && (!l.Account.IsActive || !l.Account.IsPostable))
                .Select(l => new
                {
                    l.Transaction.Id,
                    l.Transaction.VoucherNumber,
                    l.Transaction.TransactionDate,
                    l.Account.AccountCode,
                    l.Account.AccountName,
                    l.Account.IsActive,
                    l.Account.IsPostable,
                    l.DebitAmount,
                    l.CreditAmount
                })
                .ToListAsync();

            foreach (var s in satirlar)
            {
                // The line amount is the debit, or the credit when the debit is zero. Example:
                // debit 0 and credit 250 gives 250.
                var tutar = s.DebitAmount != 0m ? s.DebitAmount : s.CreditAmount;

                // A line that is both inactive and non-postable is reported only once, as the
                // critical inactive case; the non-postable warning is not added.
                if (!s.IsActive)
                {
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "PASIF_HESABA_YAZIM",
                        RuleName = "Pasif hesaba yazım",
                        Title = $"{s.VoucherNumber} → {s.AccountCode} (pasif hesap), {tutar:N2} ₺",
                        Detail = "Mali tablo motoru yalnız AKTİF hesapları toplar; bu satır mizanda ve bilançoda HİÇ GÖRÜNMEZ ama defterde durur. Mizanın denk çıkması bu satırın doğru olduğu anlamına gelmez.",
                        VoucherId = s.Id,
                        VoucherNumber = s.VoucherNumber,
                        DocumentDate = s.TransactionDate,
                        AccountCode = s.AccountCode,
                        AccountName = s.AccountName,
                        Amount = tutar,
                        SuggestedAction = "Satırı aktif (kanonik) hesaba taşıyın",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, s.Id),
                    });
                }
                else
                {
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Uyari,
                        RuleCode = "KOK_HESABA_YAZIM",
                        RuleName = "Kök hesaba yazım",
                        Title = $"{s.VoucherNumber} → {s.AccountCode} postlanabilir değil, {tutar:N2} ₺",
                        Detail = "Fiş yalnız leaf (postlanabilir) hesaba yazılmalıdır. Kök hesaba yazım mizanda kök ile alt hesapları karıştırır ve muhasebe programına aktarımda reddedilir. Kaynağı genelde ürün muhasebe grubunda kök kod tanımlı olmasıdır.",
                        VoucherId = s.Id,
                        VoucherNumber = s.VoucherNumber,
                        DocumentDate = s.TransactionDate,
                        AccountCode = s.AccountCode,
                        AccountName = s.AccountName,
                        Amount = tutar,
                        SuggestedAction = "Ana Veri → Muhasebe Grupları'nda ilgili hesabı alt (leaf) koda alın",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, s.Id),
                    });
                }
            }
        }

        /// <summary>
        /// Öksüz fiş: kaynak belgesi bulunamayan fiş. Hangi tabloya
        /// bakılacağı <see cref="PostingSourceMap"/>'ten gelir.
        /// </summary>
        private static async Task OksuzFisAsync(
            CyriviaDbContext ctx, List<FisBasi> fisler, List<AuditFinding> cikti)
        {
            // Candidates are non-cancelled vouchers that carry a source document id and whose
            // module PostingSourceMap accepts for this check.
            var adaylar = fisler
                .Where(f => f.Status != VoucherStatus.Cancelled
                    && f.SourceDocumentId.HasValue
                    && PostingSourceMap.OksuzTaramasinaGirer(f.SourceModule))
                .ToList();
            if (adaylar.Count == 0) return;

            // Grouped per source module so that each module's document table is queried once with
            // all its ids.
            foreach (var grup in adaylar.GroupBy(f => f.SourceModule))
            {
                var bilgi = PostingSourceMap.Bul(grup.Key);
                // Modules that PostingSourceMap cannot describe are skipped, and none of their
                // vouchers is reported.
                if (bilgi == null) continue;

                // Distinct, because several vouchers can point to the same document.
                var idler = grup.Select(f => f.SourceDocumentId!.Value).Distinct().ToList();

                HashSet<int> mevcut;
                // bilgi.Kimlik picks the table that holds the source id: current-account
                // movements, accounting periods, or a lookup by module name for every other case.
                switch (bilgi.Kimlik)
                {
                    case KaynakBelgeKimligi.CariHareketId:
                        mevcut = (await ctx.Set<CurrentAccountTransaction>().AsNoTracking()
                            .Where(c => idler.Contains(c.Id))
                            .Select(c => c.Id)
                            .ToListAsync()).ToHashSet();
                        break;
                    case KaynakBelgeKimligi.DonemId:
                        mevcut = (await ctx.Set<AccountingPeriod>().AsNoTracking()
                            .Where(p => idler.Contains(p.Id))
                            .Select(p => p.Id)
                            .ToListAsync()).ToHashSet();
                        break;
                    default:
                        mevcut = await KaynakIdleriniCozAsync(ctx, grup.Key, idler);
                        break;
                }

                // Any voucher whose source id was not found in the chosen table is reported, one
                // finding per voucher.
                foreach (var fis in grup.Where(f => !mevcut.Contains(f.SourceDocumentId!.Value)))
                {
                    cikti.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "OKSUZ_FIS",
                        RuleName = "Öksüz fiş",
                        Title = $"{fis.VoucherNumber}: kaynak belge bulunamadı ({PostingSourceMap.Ad(fis.SourceModule)} #{fis.SourceDocumentId})",
                        Detail = "Fişin dayandığı belge silinmiş. Fiş mizanda tutar üretmeye devam eder ama hiçbir belgeyle doğrulanamaz — denetimde açıklanamayan bakiye demektir.",
                        VoucherId = fis.Id,
                        VoucherNumber = fis.VoucherNumber,
                        DocumentDate = fis.TransactionDate,
                        Amount = fis.TotalDebit,
                        DocumentKind = PostingSourceMap.Ad(fis.SourceModule),
                        DocumentId = fis.SourceDocumentId,
                        SuggestedAction = "Fişi iptal edin (silmeyin — VUK izi korunmalı)",
                        NavigationTarget = new AuditNavigationTarget(
                            AuditNavigationKind.YevmiyeFisi, fis.Id),
                    });
                }
            }
        }

        /// <summary>
        /// Kaynak modüle göre belge tablosunda var olan id'leri döndürür.
        /// Tanınmayan modülde hiçbir şey bulunamazsa tüm id'ler mevcut sayılır.
        /// </summary>
        private static async Task<HashSet<int>> KaynakIdleriniCozAsync(
            CyriviaDbContext ctx, string? sourceModule, List<int> idler)
        {
            // Looks up the ids in the document table that matches the module name. The two COGS
            // module names share the delivery-note table, and the return module uses the sales
            // invoice table.
            List<int> bulunan;
            switch (sourceModule)
            {
                case "Satış-Fatura":
                    bulunan = await ctx.SalesInvoices.AsNoTracking()
                        .Where(x => idler.Contains(x.Id))
                        .Select(x => x.Id)
                        .ToListAsync();
                    break;
                case "Alış-Fatura":
                    bulunan = await ctx.PurchaseInvoices.AsNoTracking()
                        .Where(x => idler.Contains(x.Id))
                        .Select(x => x.Id)
                        .ToListAsync();
                    break;
                case "Satış-COGS":
                case "İrsaliyeİptal-COGS":
                    bulunan = await ctx.DeliveryNotes.AsNoTracking()
                        .Where(x => idler.Contains(x.Id))
                        .Select(x => x.Id)
                        .ToListAsync();
                    break;
                case "İade-Fatura-COGS":
                    bulunan = await ctx.SalesInvoices.AsNoTracking()
                        .Where(x => idler.Contains(x.Id))
                        .Select(x => x.Id)
                        .ToListAsync();
                    break;
                default:
                    // An unknown module queries nothing and returns an empty list.
                    bulunan = new List<int>();
                    break;
            }

            // Only an unknown module with nothing found is treated as having all ids present, so
            // its vouchers are never reported. For a known module an empty result stays empty, so
            // every voucher in that group is reported as orphaned.
            return bulunan.Count == 0 && !TaninanModul(sourceModule)
                ? idler.ToHashSet()
                : bulunan.ToHashSet();
        }

        /// <summary>
        /// Must list the same module names as the cases in KaynakIdleriniCozAsync; a name added to
        /// only one of the two changes the fallback above.
        /// </summary>
        private static bool TaninanModul(string? m)
            => m == "Satış-Fatura" || m == "Alış-Fatura" || m == "Satış-COGS"
               || m == "İrsaliyeİptal-COGS" || m == "İade-Fatura-COGS";

        /// <summary>
        /// Taslakta kalmış fişler mizana girmez; dönem kapanmadan önce
        /// onaylanmalı ya da iptal edilmelidir.
        /// </summary>
        private static void TaslakVeIptalKurallari(List<FisBasi> fisler, List<AuditFinding> cikti)
        {
            // One warning for each draft voucher in the range. Cancelled vouchers produce nothing
            // here.
            foreach (var taslak in fisler.Where(f => f.Status == VoucherStatus.Draft))
            {
                cikti.Add(new AuditFinding
                {
                    Severity = AuditSeverity.Uyari,
                    RuleCode = "TASLAK_FIS",
                    RuleName = "Taslakta kalmış fiş",
                    Title = $"{taslak.VoucherNumber} taslak durumda ({taslak.TotalDebit:N2} ₺)",
                    Detail = "Taslak fişler mizan, bilanço ve gelir tablosuna GİRMEZ. Dönem kapatılmadan önce onaylanmalı ya da silinmeli.",
                    VoucherId = taslak.Id,
                    VoucherNumber = taslak.VoucherNumber,
                    DocumentDate = taslak.TransactionDate,
                    Amount = taslak.TotalDebit,
                    SuggestedAction = "Fişi inceleyip onaylayın veya iptal edin",
                    NavigationTarget = new AuditNavigationTarget(
                        AuditNavigationKind.YevmiyeFisi, taslak.Id),
                });
            }
        }

        /// <summary>
        /// Silinmiş işaretli ama hâlâ onaylı duran fişler.
        /// </summary>
        private static async Task SilinmisAmaPostedAsync(
            CyriviaDbContext ctx, DateTime start, DateTime endExclusive, List<AuditFinding> cikti)
        {
            // Only the deleted-and-posted combination is read. Deleted vouchers that are draft or
            // cancelled are not reported.
            var liste = await ctx.LedgerTransactions.AsNoTracking()
                .Where(t => t.IsDeleted
                    && t.Status == VoucherStatus.Posted
                    && t.TransactionDate >= start
                    && t.TransactionDate < endExclusive)
                .Select(t => new { t.Id, t.VoucherNumber, t.TransactionDate, t.TotalDebit, t.Description })
                .ToListAsync();

            // Each match produces one critical finding.
            foreach (var t in liste)
                cikti.Add(new AuditFinding
                {
                    Severity = AuditSeverity.Kritik,
                    RuleCode = "SILINMIS_AMA_POSTED",
                    RuleName = "Silinmiş ama onaylı fiş",
                    Title = $"{t.VoucherNumber} silinmiş işaretli ama hâlâ onaylı ({t.TotalDebit:N2} ₺)",
                    Detail = "Fiş IsDeleted=true olduğu hâlde Status=Posted. Mali tablo motoru yalnız Posted süzdüğü ve yevmiye için soft-delete filtresi bulunmadığı için bu fiş MİZANA GİRER, ama fiş listelerinde ve diğer denetim kurallarında GÖRÜNMEZ. Doğrusu: silinen fiş Cancelled yapılır, tutarları defterden düşer.",
                    VoucherId = t.Id,
                    VoucherNumber = t.VoucherNumber,
                    DocumentDate = t.TransactionDate,
                    Amount = t.TotalDebit,
                    SuggestedAction = "Fişi Cancelled yapın veya silme işaretini kaldırın",
                    NavigationTarget = new AuditNavigationTarget(
                        AuditNavigationKind.YevmiyeFisi, t.Id),
                });
        }

        /// <summary>
        /// Defterde açılış/devir fişi yoksa tek bir bulgu üretir; özkaynak (5xx)
        /// ve duran varlık (2xx) hesaplarında onaylı hareket olup olmadığına
        /// göre açıklama değişir.
        /// </summary>
        private async Task AcilisFisiAsync(CyriviaDbContext ctx, List<AuditFinding> cikti)
        {
            // One non-cancelled, non-deleted voucher of type Opening, or one whose source module
            // starts with the given prefix, anywhere in the ledger, is enough to skip this rule.
            var devirFisiDizili = await ctx.LedgerTransactions.AsNoTracking()
                .AnyAsync(t => !t.IsDeleted && t.Status != VoucherStatus.Cancelled &&
                               (t.VoucherType == VoucherType.Opening ||
                                (t.SourceModule != null && t.SourceModule.StartsWith("VALRETOR2013-Devir"))));
            if (devirFisiDizili) return;

            // This only decides the Detail text. The finding is raised either way, checking posted
            // lines on accounts whose code starts with "5" or "2" across the whole ledger.
            var hesapHareketi = await ctx.LedgerTransactionLines.AsNoTracking()
                .Where(l => !l.IsDeleted && !l.Transaction.IsDeleted
                    && l.Transaction.Status == VoucherStatus.Posted
                    && (l.Account.AccountCode.StartsWith("5") ||
                        l.Account.AccountCode.StartsWith("2")))
                .AnyAsync();

            // There is at most one finding per load. Its target points to the periods screen with
            // id 0 instead of to a voucher.
            cikti.Add(new AuditFinding
            {
                Severity = AuditSeverity.Kritik,
                RuleCode = "ACILIS_FISI_YOK",
                RuleName = "Açılış/devir fişi yok",
                Title = "Defterde açılış (devir) fişi bulunmuyor",
                Detail = (hesapHareketi
                    ? "Açılış fişi yok ama 2xx/5xx hesaplarında hareket var — devir başka yoldan girilmiş olabilir."
                    : "Özkaynak (5xx) ve duran varlık (2xx) hesaplarında TEK HAREKET YOK. Bilanço ekranı çalışır ama özkaynaksızdır; üretilen tablo mali açıdan anlamlı değildir. Açılış bakiyeleri eski sistemden devredilmelidir."),
                SuggestedAction = "Muhasebe → Dönemler ekranından açılış/devir fişini oluşturun",
                NavigationTarget = new AuditNavigationTarget(
                    AuditNavigationKind.MuhasebeDonemleri, 0),
            });
        }

        /// <summary>
        /// Reports non-cancelled vouchers whose date falls outside the start and end dates of the
        /// accounting period they are linked to.
        /// </summary>
        private static async Task DonemDisiTarihAsync(
            CyriviaDbContext ctx, List<FisBasi> fisler, List<AuditFinding> cikti)
        {
            // Every period is loaded with no filter, so a voucher can be checked against any
            // period it refers to.
            var ayKapanminca = await ctx.Set<AccountingPeriod>().AsNoTracking()
                .Select(p => new { p.Id, p.Code, p.StartDate, p.EndDate, p.Status })
                .ToListAsync();

            var periodDict = ayKapanminca.ToDictionary(p => p.Id);

            // FisBasi has no PeriodId, so the period links are read separately, limited to the
            // vouchers in fisler.
            var fisDonem = await ctx.LedgerTransactions.AsNoTracking()
                .Where(t => fisler.Select(f => f.Id).Contains(t.Id))
                .Select(t => new { t.Id, t.PeriodId })
                .ToListAsync();

            var fisDonemDict = fisDonem.ToDictionary(x => x.Id, x => x.PeriodId);

            foreach (var t in fisler.Where(f => f.Status != VoucherStatus.Cancelled))
            {
                // A voucher whose period id is missing from the period table is skipped and not
                // reported.
                if (!fisDonemDict.TryGetValue(t.Id, out var pid) ||
                    !periodDict.TryGetValue(pid, out var d)) continue;

                // Both ends are inclusive and only dates are compared. Example: a period from
                // 01.03 to 31.03 accepts a voucher on 31.03 and reports one dated 01.04.
                if (t.TransactionDate.Date >= d.StartDate.Date &&
                    t.TransactionDate.Date <= d.EndDate.Date) continue;

                cikti.Add(new AuditFinding
                {
                    Severity = AuditSeverity.Kritik,
                    RuleCode = "DONEM_DISI_TARIH",
                    RuleName = "Dönem dışı tarih",
                    Title = $"{t.VoucherNumber} tarihi {t.TransactionDate:dd.MM.yyyy}, " +
                            $"dönemi {d.Code} ({d.StartDate:dd.MM.yyyy}–{d.EndDate:dd.MM.yyyy})",
                    Detail = "Fişin tarihi bağlı olduğu muhasebe döneminin dışında. Dönem kapatma, KDV mahsubu ve dönemsel raporlar yanlış aya düşer.",
                    VoucherId = t.Id,
                    VoucherNumber = t.VoucherNumber,
                    DocumentDate = t.TransactionDate,
                    Amount = t.TotalDebit,
                    SuggestedAction = "Fişin dönemini veya tarihini düzeltin",
                    NavigationTarget = new AuditNavigationTarget(
                        AuditNavigationKind.YevmiyeFisi, t.Id),
                });
            }
        }

        /// <summary>
        /// Must run after _allFindings is set and before ApplyFilter. It updates the severity
        /// counters and the rule summary list.
        /// </summary>
        private void BuildSummaries()
        {
            CriticalCount = _allFindings.Count(f => f.Severity == AuditSeverity.Kritik);
            WarningCount = _allFindings.Count(f => f.Severity == AuditSeverity.Uyari);
            // Both of these severity values count as info.
            InfoCount = _allFindings.Count(f =>
                f.Severity == AuditSeverity.InfoEri || f.Severity == AuditSeverity.Bilgi);
            IsClean = CriticalCount == 0 && WarningCount == 0;

            // Rows are ordered by the enum order of Severity, then by the rule with the most
            // findings.
            RuleSummaries = new ObservableCollection<RuleSummary>(
                _allFindings
                    .GroupBy(f => (f.RuleCode, f.RuleName, f.Severity))
                    .Select(g => new RuleSummary(g.Key.RuleCode, g.Key.RuleName, g.Count(), g.Key.Severity))
                    .OrderBy(r => r.Severity)
                    .ThenByDescending(r => r.Count));
        }

        /// <summary>
        /// Rebuilds Findings from _allFindings. The critical switch and the rule code are applied
        /// together, so both must match.
        /// </summary>
        private void ApplyFilter()
        {
            IEnumerable<AuditFinding> q = _allFindings;
            if (OnlyCritical) q = q.Where(f => f.Severity == AuditSeverity.Kritik);
            if (!string.IsNullOrEmpty(ActiveRuleCode)) q = q.Where(f => f.RuleCode == ActiveRuleCode);
            // A new collection is assigned each time, so a binding kept to the old instance does
            // not see later filters.
            Findings = new ObservableCollection<AuditFinding>(q);
        }


        /// <summary>
        /// Excel'e aktarma görünüm tarafında yapılır; ViewModel yalnız isteği bildirir.
        /// </summary>
        public event Action? ExportToExcelRequested;

        /// <summary>
        /// Checks the filtered Findings, not _allFindings, so the export follows what the grid
        /// shows.
        /// </summary>
        [RelayCommand]
        private void ExportToExcel()
        {
            if (Findings.Count == 0)
            {
                SetError("Dışa aktarılacak bulgu yok.");
                return;
            }
            // When no handler is attached, nothing happens and no error is shown.
            ExportToExcelRequested?.Invoke();
        }

        /// <summary>
        /// Opens the voucher or screen of the selected finding through AuditNavigator. Findings
        /// without a target, such as number gaps, do nothing.
        /// </summary>
        [RelayCommand]
        private async Task OpenSourceAsync()
        {
            var target = SelectedFinding?.NavigationTarget;
            if (target == null) return;
            try
            {
                await AuditNavigator.GitAsync(_serviceProvider, target);
            }
            catch (Exception ex)
            {
                // Navigation errors are shown on the page instead of being thrown.
                SetError("Belgeye gidilemedi: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Kuralların ortak kullandığı fiş özeti.
        /// </summary>
        private readonly record struct FisBasi(
            int Id,
            string VoucherNumber,
            DateTime TransactionDate,
            VoucherStatus Status,
            string? SourceModule,
            int? SourceDocumentId,
            decimal TotalDebit,
            decimal TotalCredit,
            string? Description);
    }
}
