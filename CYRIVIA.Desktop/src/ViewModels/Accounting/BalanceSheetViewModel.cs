/*
 * Builds a balance sheet for the chosen date as a flat list of statement rows. Account balances
 * are loaded from the start of that date's year up to the date. Classes 1–2 become assets and
 * classes 3–5 become liabilities and equity, each grouped by two-digit code. Profit from classes 6
 * and 7 is added to equity, and the two grand totals are compared. Changing the date reruns the
 * load, and a load counter stops an older load from overwriting a newer one; export only raises an
 * event for the view to handle.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Bilanço — normal bakiye: aktifte borç-alacak, pasifte alacak-borç. Geçmiş dönem bakiyeleri aktarıldığı için
/// Hesap Planı toplamları = bilanço. Toplamlar eşit değilse IsBalanced false olur.
/// </summary>
public partial class BalanceSheetViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Each load takes the next value of this counter. A load whose number is no longer current
    /// after an await returns without publishing anything.
    /// </summary>
    private int _yuklemeNo;

    public override string RequiredPermissionCode => "ACC.BALANCESHEET.VIEW";

    [ObservableProperty] private ObservableCollection<StatementRow> _rows = new();
    /// <summary>
    /// Only the date part is used when loading, so the time of day has no effect.
    /// </summary>
    [ObservableProperty] private DateTime _asOfDate = DateTime.Now;
    [ObservableProperty] private decimal _totalAssets;
    [ObservableProperty] private decimal _totalLiabilitiesEquity;
    [ObservableProperty] private bool _isBalanced;
    [ObservableProperty] private decimal _periodProfit; // 6*+7* dönem sonu alacak-borç bakiyesi (pozitif = net kâr)

    public event Action? ExportToExcelRequested;

    public BalanceSheetViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Bilanço", "Aktif / Pasif mali durum tablosu (TDHP)", "ScaleBalance")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Every date change starts a new load through the command, so loads can overlap; the counter
    /// in the load method keeps only the latest result.
    /// </summary>
    partial void OnAsOfDateChanged(DateTime value) => LoadDataCommand.Execute(null);

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The number is captured before any await so that it can be compared after the
            // database call.
            var no = ++_yuklemeNo;

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            var tarih          = AsOfDate.Date;
            // Because the range starts on 1 January, the 6/7 balances behind PeriodProfit cover
            // only the current year up to the chosen date.
            var donemBasi      = new DateTime(tarih.Year, 1, 1);            // dönem kâr/zararı için yıl başı
            var bal    = await FinancialStatementEngine.LoadAccountBalancesAsync(ctx, donemBasi, tarih);
            var rows   = new List<StatementRow>();

            // This first stale check comes right after the only awaited call and skips work whose
            // result would be thrown away.
            if (no != _yuklemeNo) return;
            // Credit minus debit makes income positive. For example, credit 1000 and debit 600
            // across classes 6 and 7 give a profit of 400.
            PeriodProfit = bal.Where(r => FinancialStatementEngine.ClassOf(r.AccountCode) is 6 or 7)
                              .Sum(r => r.ClosingCredit - r.ClosingDebit);

            // ───── AKTİF ─────
            decimal AddSection(string title, int[] classes, bool assetSide)  // assetSide: varlıkta borç pozitif
            {
                // The local function writes a header, then one line per nonzero two-digit group,
                // and returns the sum of those lines. On the liability side ClosingBalance is
                // negated, so liabilities get the opposite sign convention from assets.
                rows.Add(Row(title, null, StatementRowKind.Header));
                decimal total = 0;
                // For the group key, dashes become dots and the first two characters are taken.
                // For example, "120-01" becomes "120.01" and then "12"; codes shorter than two
                // characters are used whole. Groups whose absolute value is 0.005 or less are
                // dropped and left out of the total.
                foreach (var g in bal.Where(r => classes.Contains(FinancialStatementEngine.ClassOf(r.AccountCode)))
                                     .GroupBy(r => r.AccountCode.Replace("-", ".").Length >= 2 ? r.AccountCode.Replace("-", ".")[..2] : r.AccountCode)
                                     .Select(g => (Code: g.Key, Bal: g.Sum(x => assetSide ? x.ClosingBalance : -x.ClosingBalance))) // 2 haneli grup, net bakiye
                                     .Where(g => Math.Abs(g.Bal) > 0.005m)
                                     .OrderBy(g => g.Code))
                {
                    // Groups missing from GroupNames get the label "Grup " plus the code.
                    var ad = GroupNames.TryGetValue(g.Code, out var n) ? n : "Grup " + g.Code;
                    rows.Add(Row($"{g.Code} {ad}", g.Bal, StatementRowKind.Line, indent: 1, code: g.Code));
                    total += g.Bal;

                    // 3 haneli altgrup satırları (ör. 100 Kasa, 102 Bankalar, 120 Alıcılar) — yalnızca grupta ters işaretli altgrup varsa gösterilir
                    var altgruplar = bal.Where(r => classes.Contains(FinancialStatementEngine.ClassOf(r.AccountCode)) &&
                                                    r.AccountCode.Replace("-", ".").StartsWith(g.Code))
                                        .GroupBy(r => r.AccountCode.Replace("-", ".").Length >= 3 ? r.AccountCode.Replace("-", ".")[..3] : r.AccountCode)
                                        .Select(g => (Code: g.Key, Ad: g.OrderBy(x => x.AccountCode.Length).First().AccountName,
                                                      Bal: g.Sum(x => assetSide ? x.ClosingBalance : -x.ClosingBalance)))
                                        .Where(g => Math.Abs(g.Bal) > 0.005m).OrderBy(g => g.Code).ToList();
                    // Three-digit subgroups are listed only if there is more than one nonzero
                    // subgroup and at least one has the opposite sign to the group. For example,
                    // group 12 = 500 with 120 = 700 and 121 = -200 shows both subgroups. Each
                    // subgroup is named after its account with the shortest code.
                    if (altgruplar.Count > 1 && altgruplar.Any(c => Math.Sign(c.Bal) != Math.Sign(g.Bal)))
                        foreach (var c in altgruplar) rows.Add(Row($"{c.Code} {c.Ad}".TrimEnd(), c.Bal, StatementRowKind.Line, indent: 2, code: c.Code));
                }
                return total;
            }

            // Class 1 forms current assets and class 2 forms non-current assets.
            var donenVarliklar = AddSection("I. DÖNEN VARLIKLAR", new[] { 1 }, assetSide: true);
            rows.Add(Row("DÖNEN VARLIKLAR TOPLAMI", donenVarliklar, StatementRowKind.Subtotal));

            var duranVarliklar = AddSection("II. DURAN VARLIKLAR", new[] { 2 }, assetSide: true);
            rows.Add(Row("DURAN VARLIKLAR TOPLAMI", duranVarliklar, StatementRowKind.Subtotal));

            var aktifToplam = donenVarliklar + duranVarliklar;
            rows.Add(Row("AKTİF (VARLIKLAR) TOPLAMI", aktifToplam, StatementRowKind.GrandTotal));
            rows.Add(Row("", null, StatementRowKind.Spacer));

            // ───── PASİF ─────
            var kvyk = AddSection("III. KISA VADELİ YABANCI KAYNAKLAR", new[] { 3 }, assetSide: false);
            rows.Add(Row("KISA VADELİ YAB. KAYNAKLAR TOPLAMI", kvyk, StatementRowKind.Subtotal));

            var uvyk = AddSection("IV. UZUN VADELİ YABANCI KAYNAKLAR", new[] { 4 }, assetSide: false);
            rows.Add(Row("UZUN VADELİ YAB. KAYNAKLAR TOPLAMI", uvyk, StatementRowKind.Subtotal));

            var ozkaynak = AddSection("V. ÖZKAYNAKLAR", new[] { 5 }, assetSide: false);
            // Dönem Net Kârı — 6* gelir / 7* gider bakiyesinden hesaplanıp özkaynaklara eklenir.
            if (Math.Abs(PeriodProfit) > 0.005m)
                rows.Add(Row($"Dönem Net Kârı / Zararı (hesaplanan)", PeriodProfit, StatementRowKind.Line, indent: 1, code: "690"));
            // PeriodProfit is always added to the equity total, even when it is too small to get
            // its own row above.
            var ozkaynakToplam = ozkaynak + PeriodProfit;
            rows.Add(Row("ÖZKAYNAKLAR TOPLAMI", ozkaynakToplam, StatementRowKind.Subtotal));

            var pasifToplam = kvyk + uvyk + ozkaynakToplam;
            rows.Add(Row("PASİF (KAYNAKLAR) TOPLAMI", pasifToplam, StatementRowKind.GrandTotal));

            // This is checked again before publishing, so an overlapping newer load's results are
            // never overwritten.
            if (no != _yuklemeNo) return;
            Rows              = new ObservableCollection<StatementRow>(rows);
            TotalAssets       = aktifToplam;
            TotalLiabilitiesEquity = pasifToplam;
            // The sides count as balanced when they differ by less than 0.01.
            IsBalanced        = Math.Abs(aktifToplam - pasifToplam) < 0.01m;
        }
        catch (Exception ex)
        {
            // On failure the previously published rows and totals stay as they were.
            SetError($"Bilanço yüklenirken hata: {ex.Message}");
        }
        finally
        {
            // This runs for every exit path, including the early stale returns.
            IsDataInitialized = true;
            IsLoading         = false;
        }
    }

    /// <summary>
    /// Indent sets the nesting level: 0 for headers and totals, 1 for groups, 2 for subgroups.
    /// </summary>
    private static StatementRow Row(string label, decimal? amount, StatementRowKind kind, int indent = 0, string? code = null)
        => new StatementRow { Label = label, Amount = amount, Kind = kind, Indent = indent, Code = code };

    [RelayCommand]
    private void ExportToExcel()
    {
        // The guard stops an export of an empty or never-loaded statement.
        if (Rows.Count == 0)
        {
            ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
            return;
        }
        // The view performs the actual export; if nothing is subscribed, nothing happens.
        ExportToExcelRequested?.Invoke();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh follows the same path as a date change, including the stale-load checks.
        await LoadDataAsync();
    }

    /// <summary>
    /// Names are keyed by two-digit group code; codes not listed here fall back to a generic label.
    /// </summary>
    private static readonly Dictionary<string, string> GroupNames = new()
    {
        ["10"] = "Hazır Değerler",
        ["11"] = "Menkul Kıymetler",
        ["12"] = "Ticari Alacaklar",
        ["13"] = "Diğer Alacaklar",
        ["15"] = "Stoklar",
        ["17"] = "Yıllara Yaygın İnşaat",
        ["18"] = "Gelecek Aylara Ait Giderler",
        ["19"] = "Diğer Dönen Varlıklar",
        ["20"] = "Uzun Vadeli Ticari Alacaklar",
        ["22"] = "Uzun Vadeli Diğer Alacaklar",
        ["23"] = "Uzun Vadeli Finansal Duran Varlıklar",
        ["24"] = "Mali Duran Varlıklar",
        ["25"] = "Maddi Duran Varlıklar",
        ["26"] = "Maddi Olmayan Duran Varlıklar",
        ["27"] = "Özel Tükenmeye Tabi Varlıklar",
        ["28"] = "Gelecek Yıllara Ait Giderler",
        ["29"] = "Diğer Duran Varlıklar",
        ["30"] = "Mali Borçlar",
        ["32"] = "Ticari Borçlar",
        ["33"] = "Diğer Borçlar",
        ["34"] = "Alınan Avanslar",
        ["35"] = "Yıllara Yaygın İnşaat Hakedişleri",
        ["36"] = "Ödenecek Vergi ve Diğer Yükümlülükler",
        ["37"] = "Borç ve Gider Karşılıkları",
        ["38"] = "Gelecek Aylara Ait Gelirler",
        ["39"] = "Diğer Kısa Vadeli Yab. Kaynaklar",
        ["40"] = "Uzun Vadeli Mali Borçlar",
        ["42"] = "Uzun Vadeli Ticari Borçlar",
        ["43"] = "Uzun Vadeli Diğer Borçlar",
        ["44"] = "Uzun Vadeli Alınan Avanslar",
        ["47"] = "Uzun Vadeli Borç ve Gider Karşılıkları",
        ["48"] = "Gelecek Yıllara Ait Gelirler",
        ["50"] = "Ödenmiş Sermaye",
        ["52"] = "Sermaye Yedekleri",
        ["54"] = "Kâr Yedekleri",
        ["57"] = "Geçmiş Yıllar Kârları",
        ["58"] = "Geçmiş Yıllar Zararları (−)",
        ["59"] = "Dönem Net Kârı (Zararı)",
    };
}
