/*
 * Builds a read-only reconciliation of revenue against cost for a chosen year or month. It reads
 * posted sales cost-of-goods ledger entries, delivery notes shipped in the period, and sales
 * invoices that are neither returns nor cancelled. Each delivery note is then classed as cost
 * without invoice, invoice without cost, or matched, and invoices tied to no delivery note are
 * added as info rows. Changing the year or month reruns LoadDataAsync, while toggling ShowMatched
 * only refilters the stored list. A load counter shared with HesaplaKarAsync lets only the newest
 * load publish totals, errors and the loading flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting.Audit;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Gelir–Maliyet eşleşmesi: "sevk edilip faturalanmamış" ve "faturalanıp
/// maliyeti yazılmamış" belgeler.
/// Salt okunur.
/// </summary>
public partial class RevenueCostMatchViewModel : PageViewModel
{
    /// <summary>
    /// Each load opens and disposes its own short-lived context from this factory, so overlapping
    /// loads never share a DbContext.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used only to resolve navigation to a finding's source document.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public override string RequiredPermissionCode => "ACC.RECON.VIEW";

    /// <summary>
    /// Always replaced as a whole by ApplyFilter rather than edited in place, so bindings see a new
    /// collection on each refresh.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AuditFinding> _findings = new();
    [ObservableProperty] private int _selectedYear = DateTime.Today.Year;
    /// <summary>
    /// Zero means the whole year; 1 to 12 select a single month.
    /// </summary>
    [ObservableProperty] private int _selectedMonth;
    /// <summary>
    /// When false, matched rows are hidden from Findings but are still kept in _allFindings.
    /// </summary>
    [ObservableProperty] private bool _showMatched;

    [ObservableProperty] private decimal _totalCogs;
    [ObservableProperty] private decimal _totalRevenue;
    /// <summary>
    /// Sum of cost amounts on delivery notes that have cost but no invoice.
    /// </summary>
    [ObservableProperty] private decimal _unmatchedCogs;
    [ObservableProperty] private decimal _grossProfit;
    /// <summary>
    /// GrossProfit with the unmatched cost added back, showing profit as if uninvoiced shipments
    /// carried no cost.
    /// </summary>
    [ObservableProperty] private decimal _adjustedGrossProfit;
    [ObservableProperty] private int _cogsWithoutInvoice;
    [ObservableProperty] private int _invoiceWithoutCogs;
    [ObservableProperty] private string _rangeText = string.Empty;

    /// <summary>
    /// Full sorted result of the last completed load; ApplyFilter reads from it, so toggling the
    /// filter needs no database access.
    /// </summary>
    private List<AuditFinding> _allFindings = new();
    /// <summary>
    /// Incremented at the start of every load; a load whose captured value no longer equals this
    /// has been superseded and must not write state.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<int> Years { get; } = new();
    public ObservableCollection<int> Months { get; } = new();

    public RevenueCostMatchViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Gelir–Maliyet Eşleşmesi", "Sevk edilip faturalanmamış ve faturalanıp maliyeti yazılmamış belgeler", "SwapHorizontal")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;

        // Offers seven years, from next year back to five years ago, newest first.
        for (var y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--)
            Years.Add(y);
        // Zero is included first as the whole-year option.
        for (var m = 0; m <= 12; m++)
            Months.Add(m);
    }

    /// <summary>
    /// Both period setters start a fresh load; rapid changes can start overlapping loads, which the
    /// version check resolves.
    /// </summary>
    partial void OnSelectedYearChanged(int value) => LoadDataCommand.Execute(null);

    partial void OnSelectedMonthChanged(int value) => LoadDataCommand.Execute(null);

    /// <summary>
    /// Refilters in memory only; no reload is needed.
    /// </summary>
    partial void OnShowMatchedChanged(bool value) => ApplyFilter();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // Captures this load's version for all later staleness checks, including inside
        // HesaplaKarAsync.
        var version = ++_loadVersion;
        IsLoading = true;
        ClearError();

        try
        {
            // Half-open range [start, endExclusive). For example, month 12 of 2024 gives 1 Dec
            // 2024 to 1 Jan 2025, and month 0 gives 1 Jan to the next 1 Jan, so dates with a time
            // part on the last day still fall inside.
            var (start, endExclusive) = SelectedMonth == 0
                ? (new DateTime(SelectedYear, 1, 1), new DateTime(SelectedYear, 1, 1).AddYears(1))
                : (new DateTime(SelectedYear, SelectedMonth, 1), new DateTime(SelectedYear, SelectedMonth, 1).AddMonths(1));
            // The month name is formatted with the current culture.
            RangeText = SelectedMonth == 0 ? $"{SelectedYear} yılı" : $"{start:MMMM yyyy}";

            // One context serves all queries of this load, including the profit query in
            // HesaplaKarAsync.
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            // 1. Dönemin muhasebeleşmiş COGS hareketleri, kaynak irsaliye id'si ile.
            var cogsRaw = await ctx.LedgerTransactions.AsNoTracking()
                .Where(t => t.SourceModule == "Satış-COGS" && !t.IsDeleted
                         && t.Status == Domain.Entities.Accounting.VoucherStatus.Posted
                         && t.TransactionDate >= start && t.TransactionDate < endExclusive
                         && t.SourceDocumentId != null)
                .Select(t => new
                {
                    NoteId = t.SourceDocumentId!.Value,
                    t.TotalDebit,
                    t.VoucherNumber,
                    t.Id,
                })
                .ToListAsync();

            // İrsaliye başına tek satır: aynı SourceDocumentId'yi paylaşan kayıtların
            // tutarları toplanır, fiş numarası ve id ilk kayıttan alınır.
            var cogsByNote = cogsRaw
                .GroupBy(x => x.NoteId)
                .ToDictionary(g => g.Key, g => (Tutar: g.Sum(x => x.TotalDebit), g.First().VoucherNumber, g.First().Id));

            // 2. Dönemde sevk edilmiş irsaliyeler (sevk tarihi = irsaliye tarihi).
            var notes = await ctx.DeliveryNotes.AsNoTracking()
                .Where(d => !d.IsDeleted
                         && d.DeliveryDate >= start && d.DeliveryDate < endExclusive)
                .Select(d => new { d.Id, d.DeliveryNoteNumber, d.DeliveryDate, d.CustomerId, d.Status })
                .ToListAsync();

            // 3. Satış faturaları (iade ve iptal edilmişler hariç).
            var invoices = await ctx.SalesInvoices.AsNoTracking()
                .Where(i => !i.IsDeleted && i.InvoiceTypeCode != "IADE" && i.Status != InvoiceStatus.Cancelled)
                .Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate, i.Subtotal, i.DeliveryNoteId, i.DeliveryNoteIds })
                .ToListAsync();

            // Maps each delivery note id to the numbers of every invoice referencing it. Invoices
            // are not filtered by date, so a note shipped in this period still matches an invoice
            // issued in another period.
            var invoiceByNote = new Dictionary<int, List<string>>();
            foreach (var inv in invoices)
            {
                // An invoice can reference notes through both the single id and the comma list;
                // IrsaliyeIdleri yields each id once, so one invoice adds its number to a note
                // only once.
                foreach (var noteId in IrsaliyeIdleri(inv.DeliveryNoteId, inv.DeliveryNoteIds))
                {
                    if (!invoiceByNote.TryGetValue(noteId, out var list))
                        invoiceByNote[noteId] = list = new List<string>();
                    // Invoices without a number are shown by id, such as "#42".
                    list.Add(inv.InvoiceNumber ?? $"#{inv.Id}");
                }
            }

            // Cari adları — düz bir sorgu + bellek içi sözlük.
            var custIds = notes.Select(d => d.CustomerId).Distinct().ToList();
            // Only partners referenced by the period's notes are fetched; missing partners fall
            // back to "#id" below.
            var custNames = await ctx.BusinessPartners.AsNoTracking()
                .Where(b => custIds.Contains(b.Id))
                .ToDictionaryAsync(b => b.Id, b => b.CompanyName ?? $"#{b.Id}");

            // ── Bulgular ────────────────────────────────────────────────────
            var findings = new List<AuditFinding>();
            // Accumulates cost on uninvoiced notes; it later feeds UnmatchedCogs and
            // AdjustedGrossProfit.
            decimal unmatched = 0;
            int cogsWithoutInvoice = 0, invoiceWithoutCogs = 0;

            foreach (var d in notes)
            {
                // A missing key leaves cost as the default tuple, with Tutar 0 and a null voucher
                // number, which reads as no cost below.
                cogsByNote.TryGetValue(d.Id, out var cost);
                invoiceByNote.TryGetValue(d.Id, out var numbers);
                var partner = custNames.GetValueOrDefault(d.CustomerId, $"#{d.CustomerId}");

                // Presence of cost is judged by a non-zero sum, so entries for a note that net to
                // zero count as no cost.
                var hasCogs = cost.Tutar != 0;
                // Null when no invoice references the note.
                var hasInvoice = numbers is { Count: > 0 };

                // Notes with neither cost nor invoice fall through all three branches and produce
                // no finding.
                if (hasCogs && !hasInvoice)
                {
                    cogsWithoutInvoice++;
                    unmatched += cost.Tutar;
                    findings.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "COGS_VAR_FATURA_YOK",
                        RuleName = "Maliyet var, gelir yok",
                        Title = $"{d.DeliveryNoteNumber} sevk edildi, maliyeti yazıldı ({cost.Tutar:N2} ₺) ama FATURALANMADI",
                        Detail = "Satılan malın maliyeti gidere yazıldı, karşılığındaki gelir hiç doğmadı. " +
                                 "Dönem kârı bu tutar kadar OLDUĞUNDAN DÜŞÜK görünür. İrsaliye faturalanmalı ya da " +
                                 "(sevk gerçekleşmediyse) iptal edilip maliyet stornolanmalı.",
                        DocumentKind = "İrsaliye",
                        DocumentId = d.Id,
                        DocumentNumber = d.DeliveryNoteNumber,
                        DocumentDate = d.DeliveryDate,
                        PartnerName = partner,
                        VoucherNumber = cost.VoucherNumber,
                        VoucherId = cost.Id,
                        Amount = cost.Tutar,
                        CounterAmount = 0,
                        Variance = cost.Tutar,
                        SuggestedAction = "İrsaliyeyi faturalayın",
                        NavigationTarget = new AuditNavigationTarget(AuditNavigationKind.Irsaliye, d.Id),
                    });
                }
                else if (!hasCogs && hasInvoice)
                {
                    // No amount is set on this finding because no cost exists to report.
                    invoiceWithoutCogs++;
                    findings.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Kritik,
                        RuleCode = "FATURA_VAR_COGS_YOK",
                        RuleName = "Gelir var, maliyet yok",
                        Title = $"{d.DeliveryNoteNumber} faturalandı ({string.Join(", ", numbers!)}) ama MALİYETİ YAZILMADI",
                        Detail = "Gelir kaydedildi, satılan malın maliyeti gidere hiç yazılmadı. Dönem kârı bu tutar kadar " +
                                 "OLDUĞUNDAN YÜKSEK görünür. Sebebi genelde stok hareketinin maliyetsiz olması ya da toplu " +
                                 "muhasebeleştirmenin çalıştırılmamasıdır.",
                        DocumentKind = "İrsaliye",
                        DocumentId = d.Id,
                        DocumentNumber = d.DeliveryNoteNumber,
                        DocumentDate = d.DeliveryDate,
                        PartnerName = partner,
                        SuggestedAction = "Muhasebeleştir ekranından dönemi işleyin",
                        NavigationTarget = new AuditNavigationTarget(AuditNavigationKind.Irsaliye, d.Id),
                    });
                }
                else if (hasCogs && hasInvoice)
                {
                    // Matched rows use the info severity so they can be hidden by ShowMatched and
                    // are sorted apart from critical rows.
                    findings.Add(new AuditFinding
                    {
                        Severity = AuditSeverity.Bilgi,
                        RuleCode = "ESLESTI",
                        RuleName = "Eşleşti",
                        Title = $"{d.DeliveryNoteNumber} → {string.Join(", ", numbers!)} " +
                                $"(maliyet {cost.Tutar:N2} ₺)",
                        DocumentKind = "İrsaliye",
                        DocumentId = d.Id,
                        DocumentNumber = d.DeliveryNoteNumber,
                        DocumentDate = d.DeliveryDate,
                        PartnerName = partner,
                        Amount = cost.Tutar,
                        VoucherNumber = cost.VoucherNumber,
                        VoucherId = cost.Id,
                        NavigationTarget = new AuditNavigationTarget(AuditNavigationKind.Irsaliye, d.Id),
                    });
                }
            }

            // Dönemde kesilmiş, hiçbir irsaliyeye bağlı olmayan faturalar bilgi satırı olarak eklenir.
            foreach (var inv in invoices.Where(i => i.InvoiceDate >= start && i.InvoiceDate < endExclusive
                     && !IrsaliyeIdleri(i.DeliveryNoteId, i.DeliveryNoteIds).Any()))
            {
                // These rows come only from invoices dated inside the period, unlike the note
                // matching above, which ignores invoice dates.
                findings.Add(new AuditFinding
                {
                    Severity = AuditSeverity.Bilgi,
                    RuleCode = "IRSALIYESIZ_FATURA",
                    RuleName = "İrsaliyesiz fatura",
                    Title = $"{inv.InvoiceNumber} irsaliyeye bağlı değil ({inv.Subtotal:N2} ₺)",
                    Detail = "Doğrudan kesilen fatura. Maliyeti irsaliye üzerinden doğmadığı için bu eşleştirmeye " +
                             "girmez; hizmet faturası ya da irsaliyesiz satış olabilir.",
                    DocumentKind = "Satış Faturası",
                    DocumentId = inv.Id,
                    DocumentNumber = inv.InvoiceNumber,
                    DocumentDate = inv.InvoiceDate,
                    Amount = inv.Subtotal,
                    NavigationTarget = new AuditNavigationTarget(AuditNavigationKind.SatisFaturasi, inv.Id),
                });
            }

            // ── Dönem kârı ──────────────────────────────────────────────────
            await HesaplaKarAsync(ctx, start, endExclusive, version);
            // The profit query may finish after a newer load has started, so this load stops here
            // without touching any totals.
            if (version != _loadVersion) return;

            // Includes cost for notes not shipped in this period, since cogsByNote is keyed by
            // ledger date, not delivery date.
            TotalCogs = cogsByNote.Values.Sum(x => x.Tutar);
            UnmatchedCogs = unmatched;
            // Example: GrossProfit 1,000 and unmatched cost 250 give 1,250. GrossProfit must
            // already be set by HesaplaKarAsync, which is why it runs first.
            AdjustedGrossProfit = GrossProfit + unmatched;
            CogsWithoutInvoice = cogsWithoutInvoice;
            InvoiceWithoutCogs = invoiceWithoutCogs;

            // Sorted by the enum's underlying order of Severity, then by document date.
            _allFindings = findings
                .OrderBy(f => f.Severity)
                .ThenBy(f => f.DocumentDate)
                .ToList();
            // Applies the current ShowMatched setting to the new result.
            ApplyFilter();

            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped so they cannot overwrite the state of the
            // newer load.
            if (version == _loadVersion)
                SetError($"Gelir–maliyet eşleşmesi yapılamadı: {ex.GetBaseException().Message}");
        }
        finally
        {
            // Only the newest load clears the flag; an older load finishing first leaves the
            // indicator on.
            if (version == _loadVersion)
                IsLoading = false;
        }
    }

    /// <summary>
    /// Merges the single delivery note id and the comma-separated id list into distinct ids. Tokens
    /// that are not integers are skipped. Example: 5 with "5, 7,x,7" yields 5 then 7.
    /// </summary>
    private static IEnumerable<int> IrsaliyeIdleri(int? tekil, string? csv)
    {
        var gorulen = new HashSet<int>();
        // The set also guards the single id, so the comma list cannot repeat it.
        if (tekil is { } id && gorulen.Add(id))
            yield return id;
        if (string.IsNullOrWhiteSpace(csv))
            yield break;
        // Spaces around tokens are trimmed, and empty tokens such as those from ",," are dropped
        // before parsing.
        foreach (var p in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(p, out var n) && gorulen.Add(n))
                yield return n;
    }

    /// <summary>
    /// Sets TotalRevenue and GrossProfit from posted ledger lines of the period. It takes the
    /// caller's version so a stale load can bail out before writing.
    /// </summary>
    private async Task HesaplaKarAsync(CyriviaDbContext ctx, DateTime start, DateTime endExclusive, int version)
    {
        // 60 brüt satışlar, 61 satış iadeleri, 62 satışların maliyeti.
        var pl = await ctx.LedgerTransactionLines.AsNoTracking()
            .Where(l => !l.IsDeleted && !l.Transaction.IsDeleted
                     && l.Transaction.Status == Domain.Entities.Accounting.VoucherStatus.Posted
                     && l.Transaction.TransactionDate >= start && l.Transaction.TransactionDate < endExclusive
                     && (l.Account.AccountCode.StartsWith("60") || l.Account.AccountCode.StartsWith("61") || l.Account.AccountCode.StartsWith("62")))
            .GroupBy(l => l.Account.AccountCode.Substring(0, 2))
            .Select(g => new
            {
                Grup = g.Key,
                Borc = g.Sum(x => x.DebitAmount),
                Alacak = g.Sum(x => x.CreditAmount)
            })
            .ToListAsync();
        // Stale results leave the totals untouched.
        if (version != _loadVersion) return;

        // Revenue accounts carry credit balances, so credit minus debit gives a positive figure;
        // the return and cost groups are debit-balanced and use debit minus credit.
        var brutSatis = pl.Where(x => x.Grup == "60").Sum(x => x.Alacak - x.Borc);
        var satisIadeleri = pl.Where(x => x.Grup == "61").Sum(x => x.Borc - x.Alacak);
        var satilanMaliyet = pl.Where(x => x.Grup == "62").Sum(x => x.Borc - x.Alacak);

        TotalRevenue = brutSatis;
        // Example: sales 10,000, returns 500 and cost 6,000 give 3,500.
        GrossProfit = brutSatis - satisIadeleri - satilanMaliyet;
    }

    /// <summary>
    /// Rebuilds Findings from the stored full list, keeping the sort order set at load time.
    /// </summary>
    private void ApplyFilter()
    {
        var view = _allFindings.AsEnumerable();
        if (!ShowMatched)
            view = view.Where(f => f.RuleCode != "ESLESTI");
        Findings = new ObservableCollection<AuditFinding>(view);
    }

    /// <summary>Excel'e aktarım isteği.</summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // Checks the filtered list, so hiding matched rows can leave nothing to export even when
        // _allFindings has rows.
        if (Findings.Count == 0)
        {
            SetError("Dışa aktarılacak satır yok.");
            return;
        }
        // The export itself is left to whatever subscribes; with no subscriber nothing happens.
        ExportToExcelRequested?.Invoke();
    }

    /// <summary>Seçili bulgu; kaynak belgesine gitmek için kullanılır.</summary>
    [ObservableProperty] private AuditFinding? _selectedFinding;

    [RelayCommand]
    private async Task OpenSourceAsync()
    {
        // Does nothing when nothing is selected or the finding has no navigation target.
        if (SelectedFinding?.NavigationTarget is not { } target) return;
        try
        {
            // Any failure during navigation is shown through SetError instead of being raised to
            // the UI.
            await AuditNavigator.GitAsync(_serviceProvider, target);
        }
        catch (Exception ex)
        {
            SetError("Belgeye gidilemedi: " + ex.GetBaseException().Message);
        }
    }
}
