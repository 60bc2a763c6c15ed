/*
 * Builds an income statement for the period from 1 January of the selected year to the chosen end
 * date. It reads each account's period debits and credits through FinancialStatementEngine and
 * sums them by account-code prefix. LoadDataAsync computes each line and running subtotal,
 * publishes them as StatementRow entries and sets four headline totals. Changing the year or end
 * date reloads automatically, and the _yuklemeNo counter lets only the most recently started load
 * publish its results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting
{
    public partial class IncomeStatementViewModel : PageViewModel
    {
        /// <summary>
        /// Each load creates and disposes its own context from this factory, so overlapping loads
        /// never share a context.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        public override string RequiredPermissionCode => "ACC.INCOMESTATEMENT.VIEW";

        /// <summary>
        /// Yarış koruması: LoadData çok kez tetiklenince (filtre/refresh) önceki
        /// veri sonrakinin üzerine YAZILAMAZ — sadece son isteğin sonucu uygulanır.
        /// </summary>
        private int _yuklemeNo;

        [ObservableProperty] private ObservableCollection<StatementRow> _rows = new();
        [ObservableProperty] private int _selectedYear = DateTime.Now.Year;
        [ObservableProperty] private DateTime _endDate = DateTime.Now;
        [ObservableProperty] private decimal _netSales;
        [ObservableProperty] private decimal _grossProfit;
        [ObservableProperty] private decimal _operatingProfit;
        [ObservableProperty] private decimal _netProfit;
        [ObservableProperty] private string? _successMessage;

        public IncomeStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
            : base("Gelir Tablosu", "Kâr / Zarar tablosu (TDHP dönem)", "ChartLine")
        {
            _contextFactory = contextFactory;
        }

        [RelayCommand]
        private async Task LoadDataAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                SuccessMessage = null;

                // The number is taken before the first await, so a load started later always holds
                // a higher number than this one.
                var no = ++_yuklemeNo;

                await using var ctx = await _contextFactory.CreateDbContextAsync();
                var start = new DateTime(SelectedYear, 1, 1);
                var end = EndDate.Date;

                var bal = await FinancialStatementEngine.LoadAccountBalancesAsync(ctx, start, end);

                // Kr sums credit minus debit over accounts whose code starts with any given
                // prefix, for income lines. Bs sums debit minus credit, for expense and deduction
                // lines, so both give positive figures for accounts with their usual balance.
                decimal Kr(params string[] p) => bal.Where(r => FinancialStatementEngine.StartsWithAny(r.AccountCode, p))
                                                     .Sum(r => r.PeriodCredit - r.PeriodDebit);
                decimal Bs(params string[] p) => bal.Where(r => FinancialStatementEngine.StartsWithAny(r.AccountCode, p))
                                                     .Sum(r => r.PeriodDebit - r.PeriodCredit);

                // Each subtotal subtracts from the one above. For example, gross sales 1000 and
                // discounts 100 give net 900; cost 500 then gives gross profit 400; operating
                // expenses 150 give operating profit 250.
                var gelir   = Kr("60");
                var indirim = Bs("61");
                var net     = gelir - indirim;
                var maliyet = Bs("62");
                var brut    = net - maliyet;
                // Operating expenses take codes starting with "63" and also every code starting
                // with "7", though the row shows only "63".
                var faalGid = Bs("63", "7");
                var faal    = brut - faalGid;
                var digerG  = Kr("64");
                var digerGi = Bs("65");
                var finGid  = Bs("66");
                var olagan  = faal + digerG - digerGi - finGid;
                var olagansiG = Kr("67");
                var olagansiGi = Bs("68");
                var donemK  = olagan + olagansiG - olagansiGi;
                var vergi   = Bs("691");
                var netKar  = donemK - vergi;

                // Deductions are displayed negated, with zero kept as a plain 0. The header row
                // has no amount, and subtotal rows carry no code or indent.
                var list = new List<StatementRow>
                {
                    Row($"{SelectedYear} DÖNEMİ  ({start:dd.MM.yyyy} – {end:dd.MM.yyyy})", null, StatementRowKind.Header),
                    Row("A. BRÜT SATIŞLAR", gelir, StatementRowKind.Line, 0, "60"),
                    Row("B. SATIŞ İNDİRİMLERİ (−)", indirim == 0 ? 0 : -indirim, StatementRowKind.Line, 1, "61"),
                    Row("NET SATIŞLAR", net, StatementRowKind.Subtotal),
                    Row("C. SATIŞLARIN MALİYETİ (−)", maliyet == 0 ? 0 : -maliyet, StatementRowKind.Line, 1, "62"),
                    Row("BRÜT SATIŞ KÂRI / ZARARI", brut, StatementRowKind.Subtotal),
                    Row("D. FAALİYET GİDERLERİ (−)", faalGid == 0 ? 0 : -faalGid, StatementRowKind.Line, 1, "63"),
                    Row("FAALİYET KÂRI / ZARARI", faal, StatementRowKind.Subtotal),
                    Row("E. DİĞER FAAL. OLAĞAN GELİR VE KÂRLAR", digerG, StatementRowKind.Line, 1, "64"),
                    Row("F. DİĞER FAAL. OLAĞAN GİDER VE ZARARLAR (−)", digerGi == 0 ? 0 : -digerGi, StatementRowKind.Line, 1, "65"),
                    Row("G. FİNANSMAN GİDERLERİ (−)", finGid == 0 ? 0 : -finGid, StatementRowKind.Line, 1, "66"),
                    Row("OLAĞAN KÂR / ZARAR", olagan, StatementRowKind.Subtotal),
                    Row("H. OLAĞANDIŞI GELİR VE KÂRLAR", olagansiG, StatementRowKind.Line, 1, "67"),
                    Row("I. OLAĞANDIŞI GİDER VE ZARARLAR (−)", olagansiGi == 0 ? 0 : -olagansiGi, StatementRowKind.Line, 1, "68"),
                    Row("DÖNEM KÂRI / ZARARI", donemK, StatementRowKind.Subtotal),
                    Row("J. DÖNEM KÂRI VERGİ VE YASAL YÜK. KARŞ. (−)", vergi == 0 ? 0 : -vergi, StatementRowKind.Line, 1, "691"),
                    Row("DÖNEM NET KÂRI / ZARARI", netKar, StatementRowKind.GrandTotal),
                };

                // yalnızca bu, en son başlayan yükleme tamamlanınca uygula
                if (no != _yuklemeNo) return;
                // Only the newest load reaches this point. The four totals repeat the net sales,
                // gross, operating and net profit figures from the rows.
                Rows = new ObservableCollection<StatementRow>(list);
                NetSales = net;
                GrossProfit = brut;
                OperatingProfit = faal;
                NetProfit = netKar;
            }
            catch (Exception ex)
            {
                // Rows and totals from the previous successful load stay as they were.
                SetError("Gelir tablosu yüklenirken hata: " + ex.Message);
            }
            finally
            {
                // Runs for every load, including failed ones and ones whose results were
                // discarded.
                IsDataInitialized = true;
                IsLoading = false;
            }
        }

        /// <summary>
        /// Indent defaults to 0 and Code to null, which the header and subtotal rows rely on.
        /// </summary>
        private static StatementRow Row(string label, decimal? amount, StatementRowKind kind, int indent = 0, string? code = null)
            => new() { Label = label, Amount = amount, Kind = kind, Indent = indent, Code = code };

        public event System.Action? ExportToExcelRequested;

        [RelayCommand]
        private void ExportToExcel()
        {
            // Rows is empty before any successful load, so this stops the event from being raised
            // with nothing to export.
            if (Rows.Count == 0)
            {
                ErrorMessage = "Dışa aktarılacak veri bulunamadı!";
                return;
            }
            ExportToExcelRequested?.Invoke();
        }

        [RelayCommand]
        private async Task RefreshAsync() => await LoadDataAsync();

        partial void OnSelectedYearChanged(int value)
        {
            // Resets the end date to 31 December of the new year. If EndDate already equals that
            // date, assigning it raises no change notification, so the load is started here
            // directly; otherwise OnEndDateChanged starts it.
            var nd = new DateTime(value, 12, 31);
            if (EndDate == nd) LoadDataCommand.Execute(null);
            else EndDate = nd;
        }
        /// <summary>
        /// Every end-date change, including one made by a year change, starts a load through the
        /// command.
        /// </summary>
        partial void OnEndDateChanged(DateTime value) => LoadDataCommand.Execute(null);
    }
}
