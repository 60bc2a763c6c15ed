/*
 * Lists outgoing e-despatch notes from the remote e-document service for a date range, with
 * search, a status query and PDF viewing. LoadDataAsync pages the service into the private full
 * list _tumu, newest first. Filtrele then builds the visible Despatches and TotalCount from that
 * list, and reruns on every SearchText change, so searching never calls the service again. The
 * status and PDF commands act on the row passed by the view, or fall back to SelectedDespatch.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>Giden e-irsaliye kutusu: Gartevia'ya gönderilmiş irsaliyeler, durum sorgusu ve PDF.</summary>
public partial class OutboxEDespatchesViewModel : PageViewModel
{
    private readonly IEDespatchService _eDespatchService;
    /// <summary>
    /// Complete, unfiltered fetch result; Despatches is always rebuilt from it.
    /// </summary>
    private List<EDespatchSummary> _tumu = new();

    [ObservableProperty] private ObservableCollection<EDespatchSummary> _despatches = new();
    [ObservableProperty] private EDespatchSummary? _selectedDespatch;
    /// <summary>
    /// The default range is the last 30 days up to today.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _totalCount;

    public override string RequiredPermissionCode => "INT.EDELIVERY.VIEW";

    public OutboxEDespatchesViewModel(IEDespatchService eDespatchService)
        : base("Giden E-İrsaliyeler", "Giden e-irsaliye kutusu ve gönderim", "TruckDelivery")
    {
        _eDespatchService = eDespatchService;
    }

    /// <summary>
    /// Generated change hook: each keystroke refilters the in-memory list.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Filtrele();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var liste = new List<EDespatchSummary>();
            // Pages of 100 are fetched until one comes back short, the running count reaches the
            // reported total, or 3000 rows are held; a total of 250 stops after pages 0, 1 and 2
            // (100 + 100 + 50).
            for (var sayfa = 0; liste.Count < 3000; sayfa++)
            {
                // The end is moved to the last tick of EndDate's day, so despatches issued at any
                // time on that day are included.
                var r = await _eDespatchService.GetOutboxDespatchesPagedAsync(StartDate, EndDate.Date.AddDays(1).AddTicks(-1), sayfa, 100);
                // A failed page aborts the whole load before _tumu is replaced, so the previous
                // list stays shown; finally still clears IsLoading.
                if (!r.IsSuccess || r.Data == null) { SetError($"Gartevia bağlantı hatası: {r.Message}"); return; }
                liste.AddRange(r.Data.Items);
                if (r.Data.Items.Count < 100 || liste.Count >= r.Data.TotalCount) break;
            }
            _tumu = liste.OrderByDescending(i => i.DespatchDate).ToList();
            Filtrele();
        }
        catch (Exception ex)
        {
            SetError($"Giden irsaliyeler alınamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Filtrele()
    {
        var q = _tumu.AsEnumerable();
        // Number and title match ignoring case, the tax number matches by plain substring, and
        // null fields never match.
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(i => (i.DespatchNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetTitle?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetVknTckn?.Contains(SearchText) ?? false));
        // A new collection is assigned, which raises the property change so the grid rebinds.
        Despatches = new(q);
        TotalCount = Despatches.Count;
    }

    [RelayCommand]
    private async Task QueryStatusAsync(EDespatchSummary? despatch)
    {
        // The command parameter wins; with none, the selected row is used, and a row without a
        // Uuid does nothing.
        despatch ??= SelectedDespatch;
        if (string.IsNullOrEmpty(despatch?.Uuid)) return;
        var r = await _eDespatchService.QueryOutboxStatusAsync(despatch.Uuid);
        if (r.IsSuccess && r.Data != null) SetSuccess($"{despatch.DespatchNumber}: {r.Data.Status} {r.Data.StatusDescription}");
        else SetError($"Durum sorgulanamadı: {r.Message}");
    }

    [RelayCommand]
    private async Task OpenPdfAsync(EDespatchSummary? despatch)
    {
        despatch ??= SelectedDespatch;
        if (string.IsNullOrEmpty(despatch?.Uuid)) return;
        var r = await _eDespatchService.GetDespatchPdfAsync(despatch.Uuid, isInbox: false);
        if (!r.IsSuccess || r.Data == null) { SetError($"PDF alınamadı: {r.Message}"); return; }
        // The temp file name is keyed by Uuid, so opening the same despatch again overwrites the
        // earlier copy.
        var yol = Path.Combine(Path.GetTempPath(), $"EIrsaliye_{despatch.Uuid}.pdf");
        await File.WriteAllBytesAsync(yol, r.Data);
        // UseShellExecute hands the file to the operating system, which opens it in the user's
        // default PDF viewer.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = yol, UseShellExecute = true });
    }
}
