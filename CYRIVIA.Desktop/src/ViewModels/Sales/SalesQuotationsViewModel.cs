/*
 * Lists sales quotations straight from the database context rather than through a service, and
 * opens the quotation form for new and existing ones. Each load or delete uses its own short-lived
 * context from the factory. The listed entities are untracked, so a delete reads the quotation
 * again in a fresh context before changing it. Filters are added to the query only when set, and
 * the list reloads whenever the page is navigated back to, which picks up changes saved in the
 * form.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Teklifler: the sales quotation list, filtered by text, date and status; new and existing
/// quotations open in the quotation form.
/// </summary>
public partial class SalesQuotationsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to export its grid.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Holds untracked entities with Customer loaded, replaced whole on each load.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SalesQuotation> _quotations = [];
    [ObservableProperty] private SalesQuotation? _selectedQuotation;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Starts three months back, unlike the one-month default of the order and invoice lists.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddMonths(-3);
    [ObservableProperty] private DateTime? _endDate;
    [ObservableProperty] private QuotationStatus? _selectedStatus;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// Every value of the enum is offered, in declaration order.
    /// </summary>
    public QuotationStatus[] Statuses { get; } = Enum.GetValues<QuotationStatus>();

    public override string? RequiredPermissionCode => "SALES.QUOTATIONS.VIEW";

    public SalesQuotationsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Teklifler", "Müşteri tekliflerini yönet", "FileDocumentEditOutline")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Quotations flagged IsDeleted are always left out; Customer is included for the
            // search and the grid.
            var query = context.SalesQuotations.AsNoTracking().Include(q => q.Customer).Where(q => !q.IsDeleted);
            // Compares against the start of the chosen day, so the whole first day counts.
            if (StartDate.HasValue) query = query.Where(q => q.QuotationDate >= StartDate.Value.Date);
            if (EndDate.HasValue)
            {
                // The end is exclusive at midnight after the chosen day: 15 March gives
                // QuotationDate < 16 March 00:00, which keeps all of 15 March.
                var end = EndDate.Value.Date.AddDays(1);
                query = query.Where(q => q.QuotationDate < end);
            }
            if (SelectedStatus.HasValue) query = query.Where(q => q.Status == SelectedStatus.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both sides are lowercased for a case-insensitive match on quotation number,
                // company name or partner code; a null customer or a null field is skipped rather
                // than matched.
                var text = SearchText.Trim().ToLower();
                query = query.Where(q => q.QuotationNumber.ToLower().Contains(text)
                    || (q.Customer != null && q.Customer.CompanyName != null && q.Customer.CompanyName.ToLower().Contains(text))
                    || (q.Customer != null && q.Customer.PartnerCode != null && q.Customer.PartnerCode.ToLower().Contains(text)));
            }
            // Id breaks ties between quotations of the same date, with the higher Id first.
            // TotalCount is the count of this unpaged list.
            var list = await query.OrderByDescending(q => q.QuotationDate).ThenByDescending(q => q.Id).ToListAsync();
            Quotations = new ObservableCollection<SalesQuotation>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Teklifler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public override void OnNavigatedBack()
    {
        base.OnNavigatedBack();
        // Not awaited; LoadDataAsync catches its own exceptions and reports them through SetError.
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        StartDate = DateTime.Today.AddMonths(-3);
        EndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewQuotationAsync() => await OpenFormAsync(null);

    [RelayCommand]
    private async Task EditQuotationAsync()
    {
        if (SelectedQuotation == null) { SetError("Lütfen bir teklif seçiniz!"); return; }
        await OpenFormAsync(SelectedQuotation.Id);
    }

    /// <summary>
    /// A null id opens an empty form, otherwise the quotation with that id. The form is initialized
    /// before it is shown, and a failure in either step is shown as an error.
    /// </summary>
    private async Task OpenFormAsync(int? quotationId)
    {
        try
        {
            var form = _serviceProvider.GetRequiredService<CreateSalesQuotationViewModel>();
            await form.InitializeAsync(quotationId);
            await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(form, isSubPage: true);
        }
        catch (Exception ex)
        {
            SetError("Teklif formu açılamadı: " + ex.Message);
        }
    }

    /// <summary>An accepted quotation opens in a new sales invoice.</summary>
    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        if (SelectedQuotation == null) { SetError("Lütfen bir teklif seçiniz!"); return; }
        // The status is checked on the listed copy, as it stood when the list last loaded.
        if (SelectedQuotation.Status != QuotationStatus.Accepted) { SetError("Yalnızca kabul edilmiş teklifler faturalanabilir."); return; }
        await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreateSalesInvoiceFromQuotation(SelectedQuotation.Id);
    }

    /// <summary>Only a draft quotation is deleted (marked deleted, with its lines).</summary>
    [RelayCommand]
    private async Task DeleteQuotationAsync()
    {
        if (SelectedQuotation == null) { SetError("Lütfen bir teklif seçiniz!"); return; }
        if (SelectedQuotation.Status != QuotationStatus.Draft) { SetError("Yalnızca taslak teklifler silinebilir."); return; }
        if (MessageBox.Show($"{SelectedQuotation.QuotationNumber} numaralı teklif silinsin mi?", "Teklif Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Fetched tracked, with its Details, so the IsDeleted flags set below are saved; the
            // listed SelectedQuotation is untracked and came from a disposed context.
            var quotation = await context.SalesQuotations.Include(q => q.Details).FirstOrDefaultAsync(q => q.Id == SelectedQuotation.Id);
            if (quotation == null) { SetError("Teklif bulunamadı."); return; }
            // The quotation and its lines are flagged rather than removed, and LoadDataAsync then
            // hides the quotation through its IsDeleted filter.
            quotation.IsDeleted = true;
            foreach (var detail in quotation.Details) detail.IsDeleted = true;
            await context.SaveChangesAsync();
            SetSuccess($"{quotation.QuotationNumber} silindi.");
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Teklif silinemedi: " + ex.Message);
        }
    }

    [RelayCommand]
    private void ExportExcel() => ExportToExcelRequested?.Invoke();
}
