/*
 * Compares sub-ledger totals with the general ledger up to a chosen date and shows the variances
 * as summaries and a filterable list of findings. LoadDataAsync calls SubLedgerGlReconciler four
 * times in a fixed order: the cari side with the flag true, the cari side with the flag false,
 * kasa, then banka. It tags each finding with its side, sorts the findings and keeps the full list
 * in _allFindings. ApplyFilter then builds the visible Findings from that list using the sub-kuruş
 * toggle and the active side. Export and navigation work only on the filtered list and the
 * selected finding.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting.Audit;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Alt defter mutabakatı — cari / kasa / banka toplamlarının muhasebe
/// defterindeki ilgili hesaplarla uyuşmadığı tarafları gösterir.
/// </summary>
/// <remarks>
/// Karşılaştırmalar <see cref="SubLedgerGlReconciler"/> üzerinden yapılır.
/// </remarks>
public partial class SubLedgerReconciliationViewModel : PageViewModel
{
	public override string RequiredPermissionCode => "ACC.RECON.VIEW";

	private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
	private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private ObservableCollection<MutabakatOzet> _summaries = new();
    [ObservableProperty] private ObservableCollection<AuditFinding> _findings = new();
    [ObservableProperty] private DateTime _asOfDate = DateTime.Today;
    [ObservableProperty] private bool _showSubKurus;
    [ObservableProperty] private string _activeSide;
    [ObservableProperty] private decimal _totalVariance;
    [ObservableProperty] private int _mismatchedSides;
    [ObservableProperty] private bool _allMatched;
    [ObservableProperty] private string _rangeText = string.Empty;
    [ObservableProperty] private AuditFinding _selectedFinding;

	/// <summary>Kalem filtresi sıfırlanınca elde tamamı kalsın diye asıl liste tutulur.</summary>
	private List<AuditFinding> _allFindings = new();
	/// <summary>
	/// Counts load requests. A load writes its results, error and IsLoading only if its number is
	/// still the latest, so a slow earlier load cannot overwrite the result of a newer one.
	/// </summary>
	private int _loadVersion;

	public SubLedgerReconciliationViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Alt Defter Mutabakatı", "Cari, kasa ve banka alt defterlerinin muhasebe defteriyle karşılaştırması", "ScaleBalance")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

	/// <summary>
	/// Every date change starts a fresh load through the command, and the version counter makes any
	/// earlier load still in flight drop its results.
	/// </summary>
	partial void OnAsOfDateChanged(DateTime value) => LoadDataCommand.Execute(null);

	partial void OnShowSubKurusChanged(bool value) => ApplyFilter();

    [RelayCommand]
    private void SelectSide(string side)
    {
        // Choosing the side that is already active, or passing an empty side, clears the side
        // filter, so the same button turns the filter on and off.
        ActiveSide = string.IsNullOrEmpty(side) || side == ActiveSide ? null : side;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        var version = ++_loadVersion;
        try
        {
            IsLoading = true;
            ClearError();

			// Upper bound set to midnight of the next day, so the whole as-of day is included. For
			// example, 15:30 on the 10th gives 00:00 on the 11th.
			var endExclusive = AsOfDate.Date.AddDays(1);
			RangeText = $"{AsOfDate:dd.MM.yyyy} tarihine kadar";

			await using var ctx = await _contextFactory.CreateDbContextAsync();

			var ozetler = new List<MutabakatOzet>();
			var bulgular = new List<AuditFinding>();

			var (cariAl, cariAlB) = await SubLedgerGlReconciler.CariAsync(ctx, true, endExclusive);
			ozetler.Add(cariAl);
			bulgular.AddRange(Etiketle(cariAlB, cariAl.Taraf));

			var (cariSat, cariSatB) = await SubLedgerGlReconciler.CariAsync(ctx, false, endExclusive);
			ozetler.Add(cariSat);
			bulgular.AddRange(Etiketle(cariSatB, cariSat.Taraf));

			var (kasa, kasaB) = await SubLedgerGlReconciler.KasaAsync(ctx, endExclusive);
			ozetler.Add(kasa);
			bulgular.AddRange(Etiketle(kasaB, kasa.Taraf));

			var (banka, bankaB) = await SubLedgerGlReconciler.BankaAsync(ctx, endExclusive);
			ozetler.Add(banka);
			bulgular.AddRange(Etiketle(bankaB, banka.Taraf));

			// This is checked only after all four awaits, because a newer load may have started
			// during any of them.
			if (version != _loadVersion) return;
			Summaries = new ObservableCollection<MutabakatOzet>(ozetler);
			// This is a signed sum, so differences on separate sides can cancel out. For example,
			// +5 and −5 give 0 while MismatchedSides is 2.
			TotalVariance = ozetler.Sum(o => o.Fark);
			MismatchedSides = ozetler.Count(o => !o.Tutuyor);
			AllMatched = MismatchedSides == 0;

			// Findings are sorted by ascending severity value, then by largest absolute variance.
			// A null variance counts as 0, so it sorts last within its severity.
			_allFindings = bulgular
				.OrderBy(f => f.Severity)
				.ThenByDescending(f => Math.Abs(f.Variance ?? 0))
				.ToList();
			ApplyFilter();

			IsDataInitialized = true;
        }
        catch (Exception ex)
        {
	        if (version == _loadVersion)
	            SetError("Mutabakat yapılamadı: " + ex.GetBaseException().Message);
        }
        finally
        {
	        if (version == _loadVersion)
	            IsLoading = false;
        }
    }

	/// <summary>Bulgunun taraf satırını (taraf + kod + ad) gösterecek hale getirir.</summary>
	private static IEnumerable<AuditFinding> Etiketle(IEnumerable<AuditFinding> kaynak, string taraf) =>
		kaynak.Select(f => new AuditFinding
		{
			Severity = f.Severity,
			RuleCode = f.RuleCode,
			RuleName = f.RuleName,
			Title = f.Title,
			Detail = f.Detail,
			DocumentKind = taraf,
			DocumentId = f.DocumentId,
			DocumentNumber = f.DocumentNumber,
			DocumentDate = f.DocumentDate,
			PartnerName = f.PartnerName,
			VoucherId = f.VoucherId,
			VoucherNumber = f.VoucherNumber,
			Amount = f.Amount,
			CounterAmount = f.CounterAmount,
			Variance = f.Variance,
			AccountCode = f.AccountCode,
			AccountName = f.AccountName,
			SuggestedAction = f.SuggestedAction,
			NavigationTarget = f.NavigationTarget
		});

	/// <summary>
	/// KurusAlti findings are always hidden while ShowSubKurus is off. For any other finding, a
	/// variance of 0.004 hides it unless its rule is TIP_UYUSMAZLIGI or its severity is Bilgi. A
	/// null variance keeps it.
	/// </summary>
	private void ApplyFilter()
	{
		IEnumerable<AuditFinding> goruntu = _allFindings;
		// "Kuruş altı" bulgular ve bir kuruştan küçük farklar gizlenir; tip uyuşmazlığı ve bilgi satırları kalır.
		if (!ShowSubKurus)
			goruntu = goruntu.Where(f => f.Severity != AuditSeverity.KurusAlti
				&& (!f.Variance.HasValue || Math.Abs(f.Variance.Value) >= 0.01m
				|| f.RuleCode == "TIP_UYUSMAZLIGI" || f.Severity == AuditSeverity.Bilgi));
		// DocumentKind holds the side label that Etiketle wrote, so this matches findings to a
		// side from Summaries.
		if (!string.IsNullOrEmpty(ActiveSide))
			goruntu = goruntu.Where(f => f.DocumentKind == ActiveSide);
		// A new collection is built each time, so the view rebinds to it instead of receiving
		// item-by-item changes.
		Findings = new ObservableCollection<AuditFinding>(goruntu);
	}

	/// <summary>Listeyi Excel'e aktarma isteği (View karşılar).</summary>
	public event Action? ExportToExcelRequested;

	[RelayCommand]
	private void ExportToExcel()
	{
		// The check uses the filtered list, so filters that hide every finding block the export
		// even when _allFindings is not empty.
		if (Findings.Count == 0) { SetError("Dışa aktarılacak sapma yok."); return; }
		ExportToExcelRequested?.Invoke();
	}

	/// <summary>Seçili bulgunun kaynak belgesine gider.</summary>
	[RelayCommand]
	private async Task OpenSourceAsync()
	{
		// Does nothing when no finding is selected or the selected finding has no navigation
		// target.
		if (SelectedFinding?.NavigationTarget is not { } hedef) return;
		try
		{
			await AuditNavigator.GitAsync(_serviceProvider, hedef);
		}
		catch (Exception ex)
		{
			SetError("Belgeye gidilemedi: " + ex.GetBaseException().Message);
		}
	}
}
