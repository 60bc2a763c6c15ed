/*
 * Lists sales invoices for the screen and runs the invoice actions on the selected row. Every load
 * builds a filter from the bound fields (text, date range, status and an optional customer id) and
 * replaces the whole Invoices collection, so any row reference held from before a reload goes
 * stale. Actions that change an invoice go through the service, report the result through SetError
 * or SetSuccess, then reload while keeping the same invoice selected. Navigation actions hand the
 * invoice id to MainViewModel. Export and scrolling are left to the view through the two events.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Faturalar: the sales invoice list (returns included), filtered by text, date and status, with
/// the invoice's next steps (new, edit, detail, issue, e-invoice, cancel, delete, export).
/// </summary>
public partial class SalesInvoicesViewModel : PageViewModel, ICariyeGoreSuzulebilir
{
    private readonly ISalesInvoiceService _salesInvoiceService;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to export its grid.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>Asks the view to scroll the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    /// <summary>
    /// Replaced as a whole on each load rather than edited in place, so the view rebinds to the new
    /// collection.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SalesInvoiceDto> _invoices = [];
    [ObservableProperty] private SalesInvoiceDto? _selectedInvoice;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Opens on the last month; a null start date means no lower bound.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddMonths(-1);
    /// <summary>
    /// A null end date means no upper bound.
    /// </summary>
    [ObservableProperty] private DateTime? _endDate;
    /// <summary>
    /// Null means all statuses.
    /// </summary>
    [ObservableProperty] private InvoiceStatus? _selectedStatus;
    /// <summary>
    /// Set by CariyeGoreSuzAsync and cleared by ClearFiltersAsync.
    /// </summary>
    [ObservableProperty] private int? _customerId;
    [ObservableProperty] private int _totalCount;
    /// <summary>
    /// Sum of TotalAmount over the rows actually returned, which may be fewer than TotalCount when
    /// the service holds more than one page.
    /// </summary>
    [ObservableProperty] private decimal _totalAmount;

    /// <summary>
    /// The statuses offered by the status filter, in this display order.
    /// </summary>
    public InvoiceStatus[] Statuses { get; } = [InvoiceStatus.Draft, InvoiceStatus.Approved, InvoiceStatus.Sent,
        InvoiceStatus.PartiallyPaid, InvoiceStatus.Paid, InvoiceStatus.Cancelled, InvoiceStatus.Reversed];

    public override string? RequiredPermissionCode => "SALES.INVOICES.VIEW";

    public SalesInvoicesViewModel(ISalesInvoiceService salesInvoiceService, IServiceProvider serviceProvider)
        : base("Faturalar", "Fatura oluşturma ve ödeme takibi (İade dahil)", "FileDocumentOutline")
    {
        _salesInvoiceService = salesInvoiceService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved from the service provider on every use rather than held in a field.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    /// <summary>The first load of the screen.</summary>
    public Task InitializeAsync() => LoadDataAsync();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The end date is moved to the last tick of that day so the whole day counts: 15 March
            // becomes 15 March 23:59:59.9999999. Blank search text is sent as null, and PageSize
            // 1000 brings up to that many rows back in a single page.
            var filter = new InvoiceFilterDto
            {
                StartDate = StartDate,
                EndDate = EndDate?.Date.AddDays(1).AddTicks(-1),
                CustomerId = CustomerId,
                CustomerSearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                Status = SelectedStatus,
                PageSize = 1000
            };
            var page = await _salesInvoiceService.GetInvoicesAsync(filter);
            Invoices = new ObservableCollection<SalesInvoiceDto>(page.Items);
            TotalCount = page.TotalCount;
            TotalAmount = page.Items.Sum(i => i.TotalAmount);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user, and the list keeps its previous contents.
            SetError("Faturalar yüklenemedi: " + ex.Message);
        }
        finally
        {
            // Runs on both success and failure, so the busy state is always cleared.
            IsLoading = false;
        }
    }

    /// <summary>Reloads after returning from a sub page and selects the same invoice again.</summary>
    public async Task GeriDonusTazeleAsync()
    {
        // The id is read before reloading because the reload replaces every row object, so the old
        // SelectedInvoice is not in the new collection and has to be found again by id.
        var selectedId = SelectedInvoice?.Id;
        await LoadDataAsync();
        if (selectedId == null) return;
        // Becomes null when the invoice no longer appears under the current filters; the scroll
        // request is raised only when it was found.
        SelectedInvoice = Invoices.FirstOrDefault(i => i.Id == selectedId);
        if (SelectedInvoice != null) SatiriGorunurYapIstendi?.Invoke();
    }

    /// <summary>
    /// Narrows the list to one partner: text search is cleared and the start date removed, so all
    /// of that partner's invoices show regardless of age, while the status and end date filters
    /// stay as they were.
    /// </summary>
    public async Task CariyeGoreSuzAsync(int partnerId, string ad)
    {
        CustomerId = partnerId;
        SearchText = string.Empty;
        StartDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        CustomerId = null;
        // Restores the same one-month default the field starts with.
        StartDate = DateTime.Today.AddMonths(-1);
        EndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewInvoiceAsync() => await Main.NavigateToCreateSalesInvoice("MANUEL", null, null);

    [RelayCommand]
    private async Task EditInvoiceAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        await Main.NavigateToEditSalesInvoice(SelectedInvoice.Id);
    }

    [RelayCommand]
    private async Task ShowDetailAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        await Main.NavigateToSalesInvoiceDetail(SelectedInvoice.Id);
    }

    [RelayCommand]
    private async Task IssueInvoiceAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        var result = await _salesInvoiceService.IssueInvoiceAsync(SelectedInvoice.Id);
        // A failed result shows the service's message, or the fallback text, and leaves the list
        // unreloaded.
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Fatura onaylanamadı."); return; }
        // The message reads SelectedInvoice before the reload replaces it.
        SetSuccess($"{SelectedInvoice.InvoiceNumber} onaylandı.");
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private async Task SendEInvoiceAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        var result = await _salesInvoiceService.GenerateEInvoiceAsync(SelectedInvoice.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "E-fatura gönderilemedi."); return; }
        SetSuccess($"{SelectedInvoice.InvoiceNumber} e-fatura olarak gönderildi.");
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private async Task CancelInvoiceAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        // Any answer but Yes, including closing the box, stops before the service is called.
        if (MessageBox.Show($"{SelectedInvoice.InvoiceNumber} numaralı fatura iptal edilsin mi?", "Fatura İptali",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _salesInvoiceService.CancelInvoiceAsync(SelectedInvoice.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Fatura iptal edilemedi."); return; }
        SetSuccess($"{SelectedInvoice.InvoiceNumber} iptal edildi.");
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private async Task DeleteInvoiceAsync()
    {
        if (SelectedInvoice == null) { SetError("Lütfen bir fatura seçiniz!"); return; }
        if (MessageBox.Show($"{SelectedInvoice.InvoiceNumber} numaralı fatura silinsin mi?", "Fatura Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var result = await _salesInvoiceService.DeleteInvoiceAsync(SelectedInvoice.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Fatura silinemedi."); return; }
        SetSuccess($"{SelectedInvoice.InvoiceNumber} silindi.");
        // After a delete the list is reloaded without trying to reselect the invoice.
        await LoadDataAsync();
    }

    [RelayCommand]
    private void ExportExcel() => ExportToExcelRequested?.Invoke();
}
