/*
 * Builds a period VAT report from two sources: source documents (sales, purchase and expense lines
 * plus manual ledger entries) and ledger balances on 190, 191 and 391 accounts. The constructor
 * and the preset buttons set StartDate and EndDate while _isSettingDatePreset is raised, so only
 * one load follows. A manual date change reloads through LoadDataCommand. LoadDataAsync opens one
 * context and fills the account table first (balances, the monthly carry chain, notes) and then
 * the document grid. Both tables are replaced as whole collections on each load, and ExportToExcel
 * only hands them to the view through an event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Dönem KDV analiz raporu — iki tablo:
///   - Evrak bazlı grid: Satış / Alış / Gider faturaları, iadeler ve kaynaksız
///     muhasebe fişlerinin KDV'si oran bazında gruplanır; en altta satış
///     (hesaplanan, 391) ve alış (indirilecek, 191) toplamları.
///   - Muhasebe hesapları: 191 / 391 hesap bakiyeleri, önceki dönemden devreden
///     KDV (190) ve dönem sonucu:
///       ödenecek = hesaplanan(391) − indirilecek(191) − devreden;
///       ödenecek &lt; 0 → bakiye sonraki döneme devreder (190).
/// Ekran açıldığında tarih aralığı bu ayın başı → ay sonu olarak gelir.
/// </summary>
public partial class VatSummaryViewModel : PageViewModel
{
    /// <summary>
    /// Each load creates its own context from this factory and disposes it at the end of
    /// LoadDataAsync, so no context lives between loads.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Dönem butonları iki tarihi birlikte set ederken her tarih değişiminin
    /// ayrı bir yükleme tetiklememesi için yardımcı field.
    /// </summary>
    private bool _isSettingDatePreset;

    public VatSummaryViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("KDV Özeti", "Dönem KDV Analiz Raporu — Evrak Türü + Muhasebe Analiz", "Percent")
    {
        _contextFactory = contextFactory;
        // The flag is raised before the two assignments because each generated setter calls its
        // On...Changed hook, which would otherwise start a load for every date.
        _isSettingDatePreset = true;
        var today = DateTime.Now;
        StartDate = DateRangeHelper.GetStartOfMonth(today);
        EndDate = DateRangeHelper.GetEndOfMonth(today);
        _isSettingDatePreset = false;
    }

    /// <summary>
    /// Hangi dönem pili görsel olarak aktif olduğunu UI tarafına iletir.
    /// Bugün hangi ayın/çeyreğin/yılın KDV raporunda gösterildiğini belli eder.
    /// </summary>
    public string ActiveDatePreset
    {
        // Recomputed from DateTime.Now on every read and compared by date only. It returns an
        // empty string when the range matches no preset, so no pill shows as active for custom
        // ranges.
        get
        {
            var today = DateTime.Now;
            var sd = StartDate.Date;
            var ed = EndDate.Date;
            if (sd == DateRangeHelper.GetStartOfMonth(today) && ed == DateRangeHelper.GetEndOfMonth(today))
                return "BuAy";
            var lastMonth = today.AddMonths(-1);
            if (sd == DateRangeHelper.GetStartOfMonth(lastMonth) && ed == DateRangeHelper.GetEndOfMonth(lastMonth))
                return "GecenAy";
            // The quarter index is the zero-based month divided by three. For 15 May 2026: (5 − 1)
            // / 3 = 1, so the quarter starts on 1 April and ends on 30 June.
            var q = (today.Month - 1) / 3;
            var qs = new DateTime(today.Year, q * 3 + 1, 1);
            if (sd == qs && ed == qs.AddMonths(3).AddDays(-1)) return "BuCeyrek";
            if (sd == new DateTime(today.Year, 1, 1) && ed == new DateTime(today.Year, 12, 31)) return "BuYil";
            return "";
        }
    }

    [RelayCommand]
    private async Task SetDatePresetAsync(string preset)
    {
        // Both dates change here, so the flag keeps their change hooks from loading. The single
        // load runs at the end, after the flag is lowered.
        _isSettingDatePreset = true;
        var today = DateTime.Now;
        // A preset string outside these four cases leaves both dates unchanged, but the method
        // still refreshes the active pill and reloads.
        switch (preset)
        {
            case "BuAy":
                StartDate = DateRangeHelper.GetStartOfMonth(today);
                EndDate = DateRangeHelper.GetEndOfMonth(today);
                break;
            case "GecenAy":
                var lastMonth = today.AddMonths(-1);
                StartDate = DateRangeHelper.GetStartOfMonth(lastMonth);
                EndDate = DateRangeHelper.GetEndOfMonth(lastMonth);
                break;
            case "BuCeyrek":
                var q = (today.Month - 1) / 3;
                StartDate = new DateTime(today.Year, q * 3 + 1, 1);
                // Built from the already assigned StartDate. Adding three months and stepping back
                // one day gives the last day of the quarter, for example 1 July → 30 September.
                EndDate = StartDate.AddMonths(3).AddDays(-1);
                break;
            case "BuYil":
                StartDate = new DateTime(today.Year, 1, 1);
                EndDate = new DateTime(today.Year, 12, 31);
                break;
        }
        _isSettingDatePreset = false;
        // Raised explicitly because the date hooks fired while the flag was set, before both dates
        // held their final values.
        OnPropertyChanged(nameof(ActiveDatePreset));
        await LoadDataAsync();
    }

    public override string RequiredPermissionCode => "ACC.VAT.VIEW";


    /// <summary>
    /// The generated StartDate and EndDate properties call OnStartDateChanged and OnEndDateChanged
    /// below, and those hooks drive the automatic reloads.
    /// </summary>
    [ObservableProperty] private DateTime _startDate;
    [ObservableProperty] private DateTime _endDate;

    [ObservableProperty] private ObservableCollection<VatDocumentRow> _documentRows = new();
    [ObservableProperty] private ObservableCollection<VatAccountRow> _accountRows = new();

    /// <summary>
    /// Set only by BuildAccountSection from ledger balances. The document grid keeps its own
    /// separate totals in its rows.
    /// </summary>
    [ObservableProperty] private decimal _outputVat;
    [ObservableProperty] private decimal _inputVat;
    [ObservableProperty] private decimal _carriedVat;
    [ObservableProperty] private decimal _payableVat;
    /// <summary>
    /// The part of the chained carry that has no matching posted movement on 190 before the period
    /// start.
    /// </summary>
    [ObservableProperty] private decimal _unpostedCarriedVat;

    /// <summary>
    /// Holds all warning sentences joined into one line. HasCarriedVatNote is true exactly when
    /// this text is non-empty.
    /// </summary>
    [ObservableProperty] private string _carriedVatNote = string.Empty;
    [ObservableProperty] private bool _hasCarriedVatNote;

    partial void OnStartDateChanged(DateTime value)
    {
        // Tarih elle değiştirilince aktif dönem pili güncellenir. Dönem butonu
        // tarihleri set ederken (_isSettingDatePreset) yükleme burada ATLANIR;
        // SetDatePresetAsync kendi LoadDataAsync çağrısını yapar.
        OnPropertyChanged(nameof(ActiveDatePreset));
        // The command is executed without awaiting, so the load runs in the background while the
        // setter returns.
        if (!_isSettingDatePreset)
            LoadDataCommand.Execute(null);
    }
    partial void OnEndDateChanged(DateTime value)
    {
        // Mirrors OnStartDateChanged so that editing either end of the range updates the pill and
        // reloads.
        OnPropertyChanged(nameof(ActiveDatePreset));
        if (!_isSettingDatePreset)
            LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Time parts are dropped. For EndDate 31.05.2026, endExclusive is 01.06.2026 00:00 and
            // endInclusive is the last tick of 31 May. The balance engine gets the inclusive
            // bound, while the queries in this class use `<` with the exclusive bound.
            var start = StartDate.Date;
            var endExclusive = EndDate.Date.AddDays(1);
            var endInclusive = endExclusive.AddTicks(-1);

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // 1) Muhasebe hesapları (191/391) + aylık devreden KDV zinciri
            var balances = await FinancialStatementEngine.LoadAccountBalancesAsync(ctx, start, endInclusive);
            // Called with the exclusive bound so that every posting on the last day is part of the
            // chain.
            var devir = await LoadCarriedVatChainAsync(ctx, start, endExclusive);
            BuildAccountSection(balances, devir);

            // 2) Ana grid (tüm evraklar) — tüm KDV oranları AYNI kolonda, grup başlıklarıyla.
            await BuildDocumentSectionAsync(ctx, start, endExclusive);
        }
        catch (Exception ex)
        {
            // Any failure from either section ends up here, so a document-section error can leave
            // a freshly built account table next to the previous grid.
            SetError("KDV özeti yüklenirken hata: " + ex.Message);
        }
        finally
        {
            // Runs on both success and failure, so the loading state is always cleared.
            IsDataInitialized = true;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Aylık KDV zinciri: 190 / 191 / 391 hesaplarındaki onaylı hareketler aya göre
    /// gruplanır; her ay hesaplanan − indirilecek − devreden pozitifse ödenecek KDV'ye,
    /// aksi halde bakiye sonraki aya devreder.
    ///
    /// DÖNDÜRÜLEN:
    ///   (PrevCarry)          — dönem başına kadar zincirle devreden KDV.
    ///   (UnpostedCarried)    — bu devredenin 190 hesabına yazılmamış kısmı.
    ///   (PriorResidue)       — önceki aylarda doğan ödenecek KDV toplamı.
    ///   (AccumulatedCarried) — dönem sonu itibarıyla zincirle devreden KDV.
    ///   (AccumulatedPayable) — dönem içinde doğan ödenecek KDV.
    /// </summary>
    private static async Task<(decimal PrevCarry, decimal UnpostedCarried, decimal PriorResidue,
                               decimal AccumulatedCarried, decimal AccumulatedPayable)>
        LoadCarriedVatChainAsync(CyriviaDbContext ctx, DateTime start, DateTime endExclusive, CancellationToken ct = default)
    {
        // There is no lower date bound: every posted line on active 190/191/391 accounts before
        // the period end is loaded, so the chain is rebuilt from the earliest posting. Both
        // cut-offs below reuse this one list in memory.
        var satirlar = await (from l in ctx.LedgerTransactionLines
                              join a in ctx.LedgerAccounts on l.AccountId equals a.Id
                              where a.IsActive
                                    && (a.AccountCode.StartsWith("190") || a.AccountCode.StartsWith("191") || a.AccountCode.StartsWith("391"))
                                    && l.Transaction.Status == VoucherStatus.Posted
                                    && l.Transaction.TransactionDate < endExclusive
                              select new { a.AccountCode, l.DebitAmount, l.CreditAmount, l.Transaction.TransactionDate })
                             .ToListAsync(ct);

        (decimal Carry, decimal Posted190, decimal Payable) Zincir(DateTime kesimExclusive)
        {
            decimal carry = 0, posted190 = 0, payable = 0;
            // Months with no postings produce no group, so the carry passes through them
            // unchanged.
            var aylar = satirlar
                .Where(x => x.TransactionDate < kesimExclusive)
                .GroupBy(x => new DateTime(x.TransactionDate.Year, x.TransactionDate.Month, 1))
                .OrderBy(g => g.Key);
            foreach (var ay in aylar)
            {
                var hesaplanan = ay.Where(x => FinancialStatementEngine.StartsWithAny(x.AccountCode, new[] { "391" })).Sum(x => x.CreditAmount - x.DebitAmount);
                var indirilecek = ay.Where(x => FinancialStatementEngine.StartsWithAny(x.AccountCode, new[] { "191" })).Sum(x => x.DebitAmount - x.CreditAmount);
                var devreden190 = ay.Where(x => FinancialStatementEngine.StartsWithAny(x.AccountCode, new[] { "190" })).Sum(x => x.DebitAmount - x.CreditAmount);
                // Worked example, starting with carry 0. Month 1: output 100, input 150, so net is
                // −50, nothing is payable, and carry becomes max(0, 0 + 150 − 100) = 50. Month 2:
                // output 200, input 80, so net is 70, payable grows by 70, and carry becomes
                // max(0, 50 + 80 − 200) = 0.
                var net = hesaplanan - indirilecek - carry;
                if (net > 0m) payable += net;
                posted190 += devreden190;
                // Posted 190 movements are added into the carry as well. Clamping at zero keeps a
                // month with excess output VAT from creating a negative carry.
                carry = Math.Max(0m, carry + indirilecek - hesaplanan + devreden190);
            }
            return (carry, posted190, payable);
        }

        // The chain runs twice over the same list. One run stops before the period start and the
        // other stops before the period end, so in-period values are the differences between the
        // two.
        var once = Zincir(start);
        var son = Zincir(endExclusive);
        // An empty ledger gives zero for all five values. The unposted carry is the chained carry
        // minus what was actually posted to 190 before the start.
        return (once.Carry, once.Carry - once.Posted190, once.Payable, son.Carry, son.Payable - once.Payable);
    }

    /// <summary>
    /// Muhasebe hesapları tablosu: 191 / 391 alt hesap bölümleri, önceki dönemden
    /// devreden KDV (190) ve dönem sonucu (ödenecek 360 ya da sonraki döneme
    /// devreden 190). Zincirde hesaplara yazılmamış tutarlar varsa altta not gösterilir.
    /// </summary>
    private void BuildAccountSection(
        List<AccountBalanceRow> bal,
        (decimal PrevCarry, decimal UnpostedCarried, decimal PriorResidue, decimal AccumulatedCarried, decimal AccumulatedPayable) devir)
    {
        // Output VAT is net credit on 391 accounts and input VAT is net debit on 191 accounts,
        // both taken from period movements only.
        var outputVat = bal.Where(r => FinancialStatementEngine.StartsWithAny(r.AccountCode, new[] { "391" })).Sum(r => r.PeriodCredit - r.PeriodDebit);
        var inputVat  = bal.Where(r => FinancialStatementEngine.StartsWithAny(r.AccountCode, new[] { "191" })).Sum(r => r.PeriodDebit - r.PeriodCredit);
        var prevCarry = devir.PrevCarry;
        // Example: output 1000, input 700, carry 500 gives payable −200. The final row then reads
        // as carried to the next period and shows 200.
        var payable = outputVat - inputVat - prevCarry;

        OutputVat = outputVat;
        InputVat = inputVat;
        CarriedVat = prevCarry;
        PayableVat = payable;
        UnpostedCarriedVat = devir.UnpostedCarried;

        var notes = new List<string>();
        // Amounts are rounded to two decimals before the check, so residues below one kuruş add no
        // note.
        if (Math.Round(devir.UnpostedCarried, 2) != 0m)
            notes.Add($"Devredenin {devir.UnpostedCarried:N2} ₺'si 190'a YAZILMAMIŞ.");
        if (Math.Round(devir.PriorResidue, 2) != 0m)
            notes.Add($"Önceki dönemlerde doğan {devir.PriorResidue:N2} ₺ ÖDENECEK KDV 360'a YAZILMAMIŞ; " + "bu borç devreden zincirinden DÜŞÜLMEZ.");
        // The check compares the first day of each end's month, so any range that crosses a month
        // boundary adds the monthly-chain figures to the note.
        if (new DateTime(StartDate.Year, StartDate.Month, 1) != new DateTime(EndDate.Year, EndDate.Month, 1))
            notes.Add($"Pencere birden çok AY kapsıyor, KDV dönemi ise AYLIKTIR — aylık zincirle dönem sonu " + $"devreden {devir.AccumulatedCarried:N2} ₺, dönem içinde doğan ödenecek KDV {devir.AccumulatedPayable:N2} ₺.");
        HasCarriedVatNote = notes.Count > 0;
        CarriedVatNote = HasCarriedVatNote
            ? string.Join("  ", notes) + "  (Muhasebe ▸ Muhasebeleştir ▸ KDV Mahsubu / Dönem Sonu)"
            : string.Empty;

        var rows = new List<VatAccountRow>();
        // Section order sets the row order. The catch-all 391 and 191 sections at the end exclude
        // the prefixes already listed above them, so each account lands in exactly one section.
        KdvSection("ALIŞLAR (İNDİRİLECEK KDV — 191-052)", debitSide: true, "ALIS", new[] { "191.052" });
        KdvSection("SATIŞLAR (HESAPLANAN KDV — 391-044)", debitSide: false, "SATIS", new[] { "391.044", "391.011" });
        KdvSection("SATIŞ İADELERİ (191-053)", debitSide: true, "SATIS", new[] { "191.053" });
        KdvSection("ALIŞ İADELERİ (391-046)", debitSide: false, "ALIS", new[] { "391.046" });
        KdvSection("DİĞER HESAPLANAN KDV (391 — sabit kıymet satışı / ilave edilecek)", debitSide: false, "SATIS", new[] { "391" },
            new[] { "391.044", "391.011", "391.046" });
        KdvSection("DİĞER İNDİRİLECEK KDV (191 — iade ve vazgeçilen vb.)", debitSide: true, "ALIS", new[] { "191" },
            new[] { "191.052", "191.053" });

        rows.Add(new VatAccountRow { GroupLabel = "ÖNCEKİ DÖNEMDEN DEVREDEN KDV (190)", Kdv = prevCarry, KdvOnlyRow = true, Family = "DEVIR", Kind = StatementRowKind.Subtotal });
        // The label depends on the sign of payable, and Math.Abs keeps the displayed amount
        // positive in both cases.
        rows.Add(new VatAccountRow { GroupLabel = payable >= 0m ? "ÖDENECEK KDV (360)" : "SONRAKİ DÖNEME DEVREDEN KDV (190)", Kdv = Math.Abs(payable), KdvOnlyRow = true, Family = "DEVIR", Kind = StatementRowKind.GrandTotal });

        // The collection is replaced instead of cleared, so the view sees a single property
        // change.
        AccountRows = new ObservableCollection<VatAccountRow>(rows);

        // Bir yan (alış/satış) bölümünü başlık + hesap satırları olarak ekler,
        // altta "TOPLAMI" satırıyla kapatır. Hareketi olmayan bölüm eklenmez.
        void KdvSection(string title, bool debitSide, string family, string[] dotPrefixes, string[]? haricPrefixes = null)
        {
            // Accounts with zero period debit and zero period credit are dropped. When nothing is
            // left, the section, including its header, is skipped.
            var sourced = bal
                .Where(r => FinancialStatementEngine.StartsWithAny(r.AccountCode, dotPrefixes)
                            && (haricPrefixes == null || !FinancialStatementEngine.StartsWithAny(r.AccountCode, haricPrefixes))
                            && (r.PeriodDebit != 0 || r.PeriodCredit != 0))
                .OrderBy(r => r.AccountCode).ToList();
            if (sourced.Count == 0) return;

            rows.Add(new VatAccountRow { GroupLabel = title, Family = family, Kind = StatementRowKind.Header });
            decimal tot = 0, totDb = 0, totCr = 0;
            foreach (var r in sourced)
            {
                // The VAT column follows the section side, but Bakiye is always debit minus
                // credit. Example: debit 20 and credit 500 on a credit-side account gives Kdv 480
                // and Bakiye −480.
                var w  = debitSide ? r.PeriodDebit - r.PeriodCredit : r.PeriodCredit - r.PeriodDebit;
                rows.Add(new VatAccountRow
                {
                    RateText    = RateTextFromCode(r.AccountCode),
                    Kdv = w,
                    AccountNo   = r.AccountCode,
                    AccountName = r.AccountName,
                    Borc        = r.PeriodDebit,
                    Alacak      = r.PeriodCredit,
                    Bakiye      = r.PeriodDebit - r.PeriodCredit,
                    Family      = family,
                    Kind        = StatementRowKind.Line
                });
                tot += w; totDb += r.PeriodDebit; totCr += r.PeriodCredit;
            }
            rows.Add(new VatAccountRow { GroupLabel = $"{title} TOPLAMI", Kdv = tot, Borc = totDb, Alacak = totCr, Bakiye = totDb - totCr, Family = family, Kind = StatementRowKind.Subtotal });
        }
    }

    /// <summary>
    /// Ana grid (tüm evraklar) KDV satır bazı analizi. Yalnızca muhasebeleştirilmiş
    /// (onaylı fişi olan) evraklar sayılır.
    ///
    /// DİKEY SÜTUN (Toplam / İskonto / Matrah / KDV / Yekun) —
    /// tüm oranlar AYNI kolonda grup başlığıyla ayrılır.
    /// </summary>
    private async Task BuildDocumentSectionAsync(CyriviaDbContext ctx, DateTime start, DateTime endExclusive)
    {
        // These sets hold source document ids that have a posted ledger transaction of any date.
        // Documents without one are excluded from the grid further down.
        var postedSales = (await ctx.LedgerTransactions.Where(t => t.SourceModule == "Satış-Fatura" && t.Status == VoucherStatus.Posted && t.SourceDocumentId != null).Select(t => t.SourceDocumentId!.Value).Distinct().ToListAsync()).ToHashSet();
        var postedPurchase = (await ctx.LedgerTransactions.Where(t => t.SourceModule == "Alış-Fatura" && t.Status == VoucherStatus.Posted && t.SourceDocumentId != null).Select(t => t.SourceDocumentId!.Value).Distinct().ToListAsync()).ToHashSet();
        var postedExpense = (await ctx.LedgerTransactions.Where(t => t.SourceModule == "Gider-Fişi" && t.Status == VoucherStatus.Posted && t.SourceDocumentId != null).Select(t => t.SourceDocumentId!.Value).Distinct().ToListAsync()).ToHashSet();

        var taxRateById = await ctx.Taxes.Select(t => new { t.Id, t.Rate }).ToDictionaryAsync(t => t.Id, t => t.Rate);
        // A missing tax id, or one not found in the tax table, counts as a 0% rate.
        decimal RateOf(int? taxId) => taxId.HasValue && taxRateById.TryGetValue(taxId.Value, out var r) ? r : 0m;

        // The date window and the draft/cancelled filter run in the database. The posted-document
        // check runs in memory on the returned list.
        var satisDetay = (await ctx.SalesInvoiceDetails
                .Where(d => d.SalesInvoice.InvoiceDate >= start && d.SalesInvoice.InvoiceDate < endExclusive && d.SalesInvoice.Status != InvoiceStatus.Draft && d.SalesInvoice.Status != InvoiceStatus.Cancelled)
                .Select(d => new { InvoiceId = d.SalesInvoiceId, Type = d.SalesInvoice.InvoiceTypeCode, d.TaxRate, d.LineTotal, d.DiscountAmount, d.TaxAmount })
                .ToListAsync())
            .Where(d => postedSales.Contains(d.InvoiceId)).ToList();
        // Toplam is the amount before discount. For LineTotal 90 and DiscountAmount 10, the row
        // gets Toplam 100, Iskonto 10 and Matrah 90.
        var satisSatirlar = satisDetay.Where(d => d.Type != "IADE").Select(d => (Oran: d.TaxRate, Toplam: d.LineTotal + d.DiscountAmount, Iskonto: d.DiscountAmount, Matrah: d.LineTotal, Kdv: d.TaxAmount)).ToList();
        var iadeler = satisDetay.Where(d => d.Type == "IADE").Select(d => (Oran: d.TaxRate, Toplam: d.LineTotal + d.DiscountAmount, Iskonto: d.DiscountAmount, Matrah: d.LineTotal, Kdv: d.TaxAmount)).ToList();

        var alisDetay = (await ctx.PurchaseInvoiceDetails
                .Where(d => d.Invoice.InvoiceDate >= start && d.Invoice.InvoiceDate < endExclusive && d.Invoice.Status != PurchaseInvoiceStatus.Draft && d.Invoice.Status != PurchaseInvoiceStatus.Cancelled)
                .Select(d => new { d.InvoiceId, Type = d.Invoice.InvoiceTypeCode, d.LineType, d.TaxId, d.LineTotal, d.DiscountAmount, d.TaxAmount })
                .ToListAsync())
            .Where(d => postedPurchase.Contains(d.InvoiceId)).ToList();
        // Purchase lines take their rate from the tax record through RateOf, not from a stored
        // rate. Expense-type lines are split off into the expenses group.
        var alislar = alisDetay.Where(d => d.Type != "IADE" && d.LineType != "Expense").Select(d => (Oran: RateOf(d.TaxId), Toplam: d.LineTotal + d.DiscountAmount, Iskonto: d.DiscountAmount, Matrah: d.LineTotal, Kdv: d.TaxAmount)).ToList();
        var giderFaturalari = alisDetay.Where(d => d.Type != "IADE" && d.LineType == "Expense").Select(d => (Oran: RateOf(d.TaxId), Toplam: d.LineTotal + d.DiscountAmount, Iskonto: d.DiscountAmount, Matrah: d.LineTotal, Kdv: d.TaxAmount)).ToList();
        var alisIadeleri = alisDetay.Where(d => d.Type == "IADE").Select(d => (Oran: RateOf(d.TaxId), Toplam: d.LineTotal + d.DiscountAmount, Iskonto: d.DiscountAmount, Matrah: d.LineTotal, Kdv: d.TaxAmount)).ToList();

        var expObjs = await ctx.ExpenseVoucherLines.Where(l => l.ExpenseVoucher.VoucherDate >= start && l.ExpenseVoucher.VoucherDate < endExclusive && l.ExpenseVoucher.Status == ExpenseVoucherStatus.Confirmed).Select(l => new { l.ExpenseVoucherId, l.TaxRate, l.Amount, l.TaxAmount }).ToListAsync();
        // For expense vouchers, Toplam is the amount plus tax and the discount is always zero,
        // unlike invoice lines, where Toplam is the amount plus discount.
        var giderFisleri = expObjs.Where(l => postedExpense.Contains(l.ExpenseVoucherId)).Select(l => (Oran: l.TaxRate, Toplam: l.Amount + l.TaxAmount, Iskonto: 0m, Matrah: l.Amount, Kdv: l.TaxAmount)).ToList();
        var giderler = giderFaturalari.Concat(giderFisleri).ToList();

        // Kaynak evrağı olmayan (elle girilmiş) onaylı muhasebe fişlerindeki
        // hesaplanan (391) / indirilecek (191) KDV hareketleri.
        var records = await ctx.LedgerTransactionLines
            .Where(l => l.Transaction.SourceModule == null && l.Transaction.Status == VoucherStatus.Posted && l.Transaction.TransactionDate >= start && l.Transaction.TransactionDate < endExclusive)
            .Select(l => new { Code = l.Account!.AccountCode, l.DebitAmount, l.CreditAmount })
            .ToListAsync();
        // These rows carry only VAT, with no base amount. The rate comes from the last code
        // segment, so a line on 391.044.20 falls into the %20 group.
        var satisKdvKaydi = records.Where(x => FinancialStatementEngine.StartsWithAny(x.Code, new[] { "391.044", "391.046", "391.011" })).Select(x => (Oran: (decimal)RateIntFromCode(x.Code), Toplam: 0m, Iskonto: 0m, Matrah: 0m, Kdv: x.CreditAmount - x.DebitAmount)).ToList();
        var alisKdvKaydi = records.Where(x => FinancialStatementEngine.StartsWithAny(x.Code, new[] { "191.052", "191.053" })).Select(x => (Oran: (decimal)RateIntFromCode(x.Code), Toplam: 0m, Iskonto: 0m, Matrah: 0m, Kdv: x.DebitAmount - x.CreditAmount)).ToList();

        var rows = new List<VatDocumentRow>();
        decimal satisKdvTotal = 0, satisMatrahTotal = 0, satisToplamTotal = 0, satisIskontoTotal = 0;
        decimal alisKdvTotal = 0, alisMatrahTotal = 0, alisToplamTotal = 0, alisIskontoTotal = 0;

        void GroupSection(string title, List<(decimal Oran, decimal Toplam, decimal Iskonto, decimal Matrah, decimal Kdv)> lines, bool kdvOnly, string side, string family)
        {
            // Rates are rounded to whole percents before grouping, using decimal Math.Round's
            // to-even rule. An empty list adds nothing, not even a header.
            var groups = lines.GroupBy(l => (int)Math.Round(l.Oran)).OrderBy(g => g.Key).ToList();
            if (groups.Count == 0) return;
            rows.Add(new VatDocumentRow { GroupLabel = title, Family = family, Kind = StatementRowKind.Header });
            decimal tTot = 0, tIsk = 0, tMat = 0, tKdv = 0;
            foreach (var g in groups)
            {
                var oran = $"%{g.Key}";
                var gToplam = g.Sum(x => x.Toplam); var gIskonto = g.Sum(x => x.Iskonto); var gMatrah = g.Sum(x => x.Matrah); var gKdv = g.Sum(x => x.Kdv);
                // Yekun is the base plus VAT, not Toplam plus VAT, so discounts are left out of
                // it.
                rows.Add(new VatDocumentRow { RateText = oran, Toplam = gToplam, Iskonto = gIskonto, Matrah = gMatrah, Kdv = gKdv, Yekun = gMatrah + gKdv, IsKdvOnly = kdvOnly, Family = family, Kind = StatementRowKind.Line });
                tTot += gToplam; tIsk += gIskonto; tMat += gMatrah; tKdv += gKdv;
            }
            rows.Add(new VatDocumentRow { GroupLabel = $"{title} TOPLAMI", Toplam = tTot, Iskonto = tIsk, Matrah = tMat, Kdv = tKdv, Yekun = tMat + tKdv, IsKdvOnly = kdvOnly, Family = family, Kind = StatementRowKind.Subtotal });
            // The side argument decides which grand total a section feeds. It can differ from the
            // family used for display.
            if (side == "SATIS")       { satisKdvTotal += tKdv; satisMatrahTotal += tMat; satisToplamTotal += tTot; satisIskontoTotal += tIsk; }
            else if (side == "ALIS")    { alisKdvTotal  += tKdv; alisMatrahTotal  += tMat; alisToplamTotal  += tTot; alisIskontoTotal  += tIsk; }
        }

        GroupSection("SATIŞ FATURALARI",            satisSatirlar, kdvOnly: false, side: "SATIS", family: "SATIS");
        // Sales returns are shown under the sales family but added to the input-VAT total,
        // matching the 191.053 section in the account table. Purchase returns below go the
        // opposite way.
        GroupSection("SATIŞ İADELERİ",              iadeler,  kdvOnly: false, side: "ALIS",  family: "SATIS");
        GroupSection("ALIŞ FATURALARI",             alislar, kdvOnly: false, side: "ALIS",  family: "ALIS");
        GroupSection("GİDERLER",                    giderler, kdvOnly: false, side: "ALIS", family: "ALIS");
        GroupSection("ALIŞ İADELERİ",               alisIadeleri,  kdvOnly: false, side: "SATIS", family: "ALIS");

        GroupSection("MUHASEBE FİŞLERİ (SATIŞ KDV)", satisKdvKaydi, kdvOnly: true, side: "SATIS", family: "SATIS");
        GroupSection("MUHASEBE FİŞLERİ (ALIŞ KDV)",  alisKdvKaydi, kdvOnly: true, side: "ALIS", family: "ALIS");

        // En altta dönemin KDV toplamları.
        rows.Add(new VatDocumentRow { GroupLabel = "SATIŞLAR TOPLAMI (HESAPLANAN KDV — 391)", Toplam = satisToplamTotal, Iskonto = satisIskontoTotal, Matrah = satisMatrahTotal, Kdv = satisKdvTotal, Yekun = satisMatrahTotal + satisKdvTotal, Family = "SATIS", Kind = StatementRowKind.GrandTotal });
        rows.Add(new VatDocumentRow { GroupLabel = "ALIŞLAR TOPLAMI (İNDİRİLECEK KDV — 191)",  Toplam = alisToplamTotal,  Iskonto = alisIskontoTotal,  Matrah = alisMatrahTotal,  Kdv = alisKdvTotal,  Yekun = alisMatrahTotal + alisKdvTotal, Family = "ALIS", Kind = StatementRowKind.GrandTotal });

        DocumentRows = new ObservableCollection<VatDocumentRow>(rows);
    }

    /// <summary>Hesap kodunun son segmentini oran olarak okur; sayı değilse 0.</summary>
    private static int RateIntFromCode(string? code)
    {
        // The code is split on both '-' and '.', and the last segment is parsed. A null code, or a
        // last segment that is not a number, gives 0.
        if (!int.TryParse((code ?? "").Split('-', '.').LastOrDefault() ?? "", out var r))
            return 0;
        return r;
    }

    /// <summary>
    /// Produces the same "%n" form that GroupSection uses for rate labels.
    /// </summary>
    private static string RateTextFromCode(string? code) => $"%{RateIntFromCode(code)}";

    /// <summary>
    /// Excel'e aktarma isteğini görünüm tarafına iletir.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // The export is refused only when both tables are empty. In that case the message is set
        // directly and the event is not raised.
        if (DocumentRows.Count == 0 && AccountRows.Count == 0)
        {
            ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
            return;
        }

        // The view that subscribes does the actual file export. With no subscriber, nothing
        // happens.
        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Reruns the full load with the dates already set, without touching the preset or the
        // flag.
        await LoadDataAsync();
    }
}
