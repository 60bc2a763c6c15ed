/*
 * Same flow as the outgoing despatch page, but for e-invoices. LoadDataAsync pages the outgoing
 * invoices for the date range into _tumu, sorted by invoice date. Filtrele builds Invoices,
 * TotalCount and TotalAmount from that list on every load and on every search change. The status
 * and PDF commands act on the given invoice, or on the selected one when none is given.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>Giden e-fatura kutusu: Gartevia'ya gönderilmiş faturalar, durum sorgusu ve PDF.</summary>
public partial class OutboxEInvoicesViewModel : PageViewModel
{
    private readonly IEInvoiceService _eInvoiceService;
    /// <summary>
    /// Unfiltered fetch result; searching filters this list in memory.
    /// </summary>
    private List<EInvoiceSummary> _tumu = new();

    [ObservableProperty] private ObservableCollection<EInvoiceSummary> _invoices = new();
    [ObservableProperty] private EInvoiceSummary? _selectedInvoice;
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// Sum of the rows currently shown, not of everything fetched, so it shrinks as the search
    /// narrows the list.
    /// </summary>
    [ObservableProperty] private decimal _totalAmount;

    public override string RequiredPermissionCode => "INT.EINVOICE.VIEW";

    public OutboxEInvoicesViewModel(IEInvoiceService eInvoiceService)
        : base("Giden E-Faturalar", "Giden e-fatura kutusu ve gönderim", "InvoiceSend")
    {
        _eInvoiceService = eInvoiceService;
    }

    partial void OnSearchTextChanged(string value) => Filtrele();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var liste = new List<EInvoiceSummary>();
            // A total of exactly 100 needs one page only: page 0 returns 100 rows, the count
            // already equals the total, and no empty page 1 is requested.
            for (var sayfa = 0; liste.Count < 3000; sayfa++)
            {
                // EndDate is widened to the last tick of its day, so invoices dated any time on
                // the end day are included.
                var r = await _eInvoiceService.GetOutboxInvoicesPagedAsync(StartDate, EndDate.Date.AddDays(1).AddTicks(-1), sayfa, 100);
                // On failure the previous _tumu and grid stay as they were.
                if (!r.IsSuccess || r.Data == null) { SetError($"Gartevia bağlantı hatası: {r.Message}"); return; }
                liste.AddRange(r.Data.Items);
                if (r.Data.Items.Count < 100 || liste.Count >= r.Data.TotalCount) break;
            }
            // Newest first; the search filter keeps this order.
            _tumu = liste.OrderByDescending(i => i.InvoiceDate).ToList();
            Filtrele();
        }
        catch (Exception ex)
        {
            SetError($"Giden faturalar alınamadı: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void Filtrele()
    {
        var q = _tumu.AsEnumerable();
        if (!string.IsNullOrWhiteSpace(SearchText))
            q = q.Where(i => (i.InvoiceNumber?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetTitle?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
                || (i.TargetVknTckn?.Contains(SearchText) ?? false));
        Invoices = new(q);
        TotalCount = Invoices.Count;
        // Each row counts its payable amount, else its total, else zero: a row with payable 120
        // and total 100 plus a row with only total 50 give 170.
        TotalAmount = Invoices.Sum(i => i.PayableAmount ?? i.TotalAmount ?? 0m);
    }

    [RelayCommand]
    private async Task QueryStatusAsync(EInvoiceSummary? invoice)
    {
        invoice ??= SelectedInvoice;
        // Rows without a Uuid are skipped silently, since both remote calls need it.
        if (string.IsNullOrEmpty(invoice?.Uuid)) return;
        var r = await _eInvoiceService.QueryOutboxStatusAsync(invoice.Uuid);
        if (r.IsSuccess && r.Data != null) SetSuccess($"{invoice.InvoiceNumber}: {r.Data.Status} {r.Data.StatusDescription}");
        else SetError($"Durum sorgulanamadı: {r.Message}");
    }

    [RelayCommand]
    private async Task OpenPdfAsync(EInvoiceSummary? invoice)
    {
        invoice ??= SelectedInvoice;
        if (string.IsNullOrEmpty(invoice?.Uuid)) return;
        var r = await _eInvoiceService.GetInvoicePdfAsync(invoice.Uuid, isInbox: false);
        if (!r.IsSuccess || r.Data == null) { SetError($"PDF alınamadı: {r.Message}"); return; }
        // The EFatura_ prefix plus the Uuid names the temp file; opening the same invoice again
        // rewrites it.
        var yol = Path.Combine(Path.GetTempPath(), $"EFatura_{invoice.Uuid}.pdf");
        await File.WriteAllBytesAsync(yol, r.Data);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = yol, UseShellExecute = true });
    }
}
