/*
 * Four commands feed one ExecuteAsync, which calls one of two posting-service methods depending on
 * the periodEnd flag, with the preview flag passed through. It turns the returned result into a
 * multi-line text report in ResultText. The report lists per-category voucher counts, debit and
 * credit totals and any messages. IsBusy blocks overlapping runs, and CanRun follows it. The
 * constructor fills the year and month pickers and defaults them to the current date. Both a
 * failed result and a thrown exception set ResultIsError and still show a report.
 */
namespace CYRIVIA.Desktop.ViewModels.Accounting;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Desktop.Services;

public partial class PostingViewModel : PageViewModel
{
    private readonly IAccountingPostingService _posting;
    private readonly IAuthService? _auth;

    public override string RequiredPermissionCode => "FIN.JOURNAL.VIEW";

    [ObservableProperty] private int _selectedYear;
    [ObservableProperty] private int _selectedMonth;
    /// <summary>
    /// NotifyPropertyChangedFor raises a change for CanRun whenever IsBusy flips, because CanRun is
    /// computed and has no backing field of its own.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRun))] private bool _isBusy;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string _resultText = string.Empty;
    [ObservableProperty] private bool _resultIsError;
    /// <summary>
    /// Only the period-end path forwards this flag; the regular posting call ignores it.
    /// </summary>
    [ObservableProperty] private bool _closePeriod;

    public bool CanRun => !IsBusy;
    public ObservableCollection<int> Years { get; } = new();
    public ObservableCollection<int> Months { get; } = new();

    public PostingViewModel(
        IAccountingPostingService posting,
        IAuthService? auth = null)
        : base("Muhasebeleştir", "Dönemdeki bekleyen belgeleri toplu yevmiye fişine çevir (sevk 620/152, fatura 120/600/391, tahsilat 100|102/120)", "BookOpenVariant")
    {
        _posting = posting;
        _auth = auth;

        var now = DateTime.Now;
        // The window runs from two years back to one year ahead, so for current year Y it holds
        // Y-2, Y-1, Y and Y+1.
        for (int y = now.Year - 2; y <= now.Year + 1; y++) Years.Add(y);
        for (int m = 1; m <= 12; m++) Months.Add(m);
        // Defaults are set after both lists are filled, so the selected values already exist as
        // items.
        SelectedYear = now.Year;
        SelectedMonth = now.Month;
    }

    /// <summary>
    /// The toolkit generates a command property from each method; the four commands differ only in
    /// the two flags they pass.
    /// </summary>
    [RelayCommand]
    private Task Preview() => ExecuteAsync(preview: true, periodEnd: false);

    [RelayCommand]
    private Task Post() => ExecuteAsync(preview: false, periodEnd: false);

    [RelayCommand]
    private Task PeriodEndPreview() => ExecuteAsync(preview: true, periodEnd: true);

    [RelayCommand]
    private Task PeriodEndPost() => ExecuteAsync(preview: false, periodEnd: true);

    private async Task ExecuteAsync(bool preview, bool periodEnd)
    {
        // This is a re-entry guard: a second invocation while a run is in flight returns at once
        // instead of starting a parallel call.
        if (IsBusy) return;
        try
        {
            IsBusy = true;
            // Hiding the previous report here keeps stale text from showing while the new request
            // runs.
            HasResult = false;

            // The user id falls back to 0 when no auth service was injected or no user is signed
            // in.
            var userId = _auth?.CurrentUser?.Id ?? 0;
            var result = periodEnd
                ? await _posting.DonemSonuMahsupAsync(SelectedYear, SelectedMonth, preview, ClosePeriod, userId)
                : await _posting.MuhasebelestirAsync(SelectedYear, SelectedMonth, preview, userId);

            var sb = new System.Text.StringBuilder();
            if (!result.Success)
            {
                ResultIsError = true;
                sb.AppendLine($"Hata: {result.Error}");
            }
            else
            {
                // A successful but unbalanced result is still flagged as an error, so debit and
                // credit mismatches stand out.
                ResultIsError = !result.Balanced;
                var title = periodEnd ? "DÖNEM SONU KDV MAHSUBU" : "MUHASEBELEŞTİRME";
                sb.AppendLine(preview ? $"ÖNİZLEME ({title}) — {result.PeriodCode} (kaydedilmedi)" : $"{title} ✓ — {result.PeriodCode}");
                sb.AppendLine();
                if (!periodEnd)
                {
                    sb.AppendLine($"Üretim tüketim (151/150)     : {result.ConsumptionCount} fiş");
                    sb.AppendLine($"Paketleme (152+730/151)      : {result.PackagingCount} fiş");
                    sb.AppendLine($"Üretim dönüşümü (151|152/721+731): {result.ConversionCount} fiş");
                    sb.AppendLine($"Sevk → COGS (620|621/152|153): {result.CogsCount} fiş");
                    sb.AppendLine($"Satış iadesi (610/391/120)   : {result.ReturnCount} fiş");
                    sb.AppendLine($"Satış faturası (120/600/391) : {result.InvoiceCount} fiş");
                    sb.AppendLine($"Alış faturası (150|153/191/320): {result.PurchaseCount} fiş");
                    sb.AppendLine($"Tahsilat (100|102/120)       : {result.PaymentCount} fiş");
                    sb.AppendLine($"Tediye (320/100|102)         : {result.SupplierPaymentCount} fiş");
                    sb.AppendLine($"Virman (100|102)             : {result.TransferCount} fiş");
                    sb.AppendLine($"Banka masraf/faiz (770/642)  : {result.BankFeeCount} fiş");
                }
                else
                {
                    sb.AppendLine($"KDV mahsup fişi              : {result.MahsupCount}");
                    sb.AppendLine($"Kur farkı reval (646/656)    : {result.FxRevalCount} fiş");
                    sb.AppendLine($"Dönem sonu kapanış (690/590) : {result.ClosingCount} fiş");
                    // The wording changes with preview, and PeriodClosed comes straight from the
                    // service result in both cases.
                    sb.AppendLine(preview
                        ? "Dönem kapatılacak            : " + (result.PeriodClosed ? "EVET (önizleme)" : "hayır")
                        : "Dönem kapatıldı              : " + (result.PeriodClosed ? "EVET" : "hayır"));
                }
                sb.AppendLine($"Toplam fiş                   : {result.VoucherCount}");
                sb.AppendLine();
                sb.AppendLine($"Toplam Borç  : {result.TotalDebit:N2}");
                sb.AppendLine($"Toplam Alacak: {result.TotalCredit:N2}");
                sb.AppendLine($"Denge        : {(result.Balanced ? "TUTUYOR ✓" : "TUTMUYOR ✗")}");
                // The empty-period hint appears only on the regular path; a period-end run with
                // zero vouchers gets no such line.
                if (!periodEnd && result.VoucherCount == 0)
                    sb.AppendLine("\nBu dönemde muhasebeleştirilecek yeni belge yok (zaten işlenmiş olabilir).");
                if (result.Messages.Count > 0)
                {
                    sb.AppendLine("\nNotlar:");
                    foreach (var m in result.Messages) sb.AppendLine($"• {m}");
                }
            }

            ResultText = sb.ToString();
            HasResult = true;
        }
        catch (Exception ex)
        {
            // Exceptions from either service call become report text, so the page shows the
            // message instead of the error propagating.
            ResultIsError = true;
            ResultText = "Beklenmeyen hata: " + ex.Message;
            HasResult = true;
        }
        finally
        {
            // IsBusy is reset on success, failure and exception alike, which re-enables CanRun.
            IsBusy = false;
        }
    }
}
