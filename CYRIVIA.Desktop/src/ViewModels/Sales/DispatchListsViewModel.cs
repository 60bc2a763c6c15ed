/*
 * Loads dispatch lists into a grid, narrowed by an optional date window, a status and a free-text
 * search, and hands the selected list to other pages. Every load goes through LoadDataAsync, which
 * builds the query on a fresh context and replaces Items as a whole. The edit and detail commands
 * resolve a page view model, initialise it with the selected Id, and only then show it through
 * MainViewModel. Cancelling goes through IDispatchListService and then GeriDonusTazeleAsync, which
 * reloads the grid and selects the same list again by Id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Çıkış Listeleri: the dispatch lists (warehouse picking and loading), filtered by text, date
/// and status. New and changed lists are made in the dispatch workbench; a list opens in its
/// detail screen.
/// </summary>
public partial class DispatchListsViewModel : PageViewModel
{
    /// <summary>
    /// Each load opens its own context from this factory and disposes it when the query finishes.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IDispatchListService _dispatchListService;
    /// <summary>
    /// Used to resolve MainViewModel and the sub-page view models when a command needs them.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to export its grid.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>Asks the view to scroll the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    /// <summary>
    /// Replaced with a new collection on each load rather than edited in place, so the grid rebinds
    /// once.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DispatchListDto> _items = [];
    [ObservableProperty] private DispatchListDto? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The default window starts fourteen days before today. ClearFiltersAsync restores the same
    /// value, so the two must be kept in step.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddDays(-14);
    /// <summary>
    /// Null means there is no upper bound. A value includes the whole of that day.
    /// </summary>
    [ObservableProperty] private DateTime? _endDate;
    /// <summary>
    /// Null means all statuses.
    /// </summary>
    [ObservableProperty] private DispatchListStatus? _selectedStatus;
    [ObservableProperty] private int _totalCount;

    /// <summary>
    /// All enum values in declaration order, offered as the status filter choices.
    /// </summary>
    public DispatchListStatus[] Statuses { get; } = Enum.GetValues<DispatchListStatus>();

    public override string? RequiredPermissionCode => "SALES.DISPATCH.VIEW";

    public DispatchListsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IDispatchListService dispatchListService,
        IServiceProvider serviceProvider)
        : base("Çıkış Listeleri", "Depo çıkış hazırlığı", "ClipboardListOutline")
    {
        _contextFactory = contextFactory;
        _dispatchListService = dispatchListService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved on every access instead of being taken in the constructor.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            // Set inside the try so that the finally clears it even when creating the context
            // throws.
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Soft-deleted lists never appear. The rows are only projected for display, so they
            // are not tracked.
            var query = context.DispatchLists.AsNoTracking().Where(d => !d.IsDeleted);
            // Only the date part counts, so a start value at 10:30 still includes that whole day.
            if (StartDate.HasValue) query = query.Where(d => d.DispatchDate >= StartDate.Value.Date);
            if (EndDate.HasValue)
            {
                // For an end date D at any time of day, end is midnight after D, and the strict
                // comparison keeps every dispatch dated D whatever its time.
                var end = EndDate.Value.Date.AddDays(1);
                query = query.Where(d => d.DispatchDate < end);
            }
            if (SelectedStatus.HasValue) query = query.Where(d => d.Status == SelectedStatus.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The text is trimmed and lowercased once, and the searched fields are lowercased
                // in the query. Plate and driver may be null, so they are checked before use.
                var text = SearchText.Trim().ToLower();
                query = query.Where(d => d.DispatchNumber.ToLower().Contains(text)
                    || (d.VehiclePlate != null && d.VehiclePlate.ToLower().Contains(text))
                    || (d.DriverName != null && d.DriverName.ToLower().Contains(text)));
            }
            // Newest first, with Id breaking ties on the same date so the order is stable. Each
            // total counts only non-deleted items: three live items for two customers give
            // ItemCount 3 and CustomerCount 2.
            var rows = await query
                .OrderByDescending(d => d.DispatchDate).ThenByDescending(d => d.Id)
                .Select(d => new DispatchListDto
                {
                    Id = d.Id,
                    DispatchNumber = d.DispatchNumber,
                    DispatchDate = d.DispatchDate,
                    WarehouseName = d.Warehouse != null ? d.Warehouse.WarehouseName ?? "" : "",
                    VehiclePlate = d.VehiclePlate,
                    DriverName = d.DriverName,
                    Status = d.Status,
                    CustomerCount = d.Items.Where(i => !i.IsDeleted).Select(i => i.CustomerId).Distinct().Count(),
                    ItemCount = d.Items.Count(i => !i.IsDeleted),
                    TotalQuantity = d.Items.Where(i => !i.IsDeleted).Sum(i => i.OrderedQuantity),
                    PreparedQuantity = d.Items.Where(i => !i.IsDeleted).Sum(i => i.PreparedQuantity),
                    PreparedByUser = d.PreparedByUser,
                    Notes = d.Notes
                })
                .ToListAsync();
            // StatusText is filled on the loaded rows rather than inside the query projection.
            foreach (var row in rows) row.StatusText = row.Status.GetDescription();
            Items = new ObservableCollection<DispatchListDto>(rows);
            // There is no paging, so this always equals the number of rows in Items.
            TotalCount = rows.Count;
        }
        catch (Exception ex)
        {
            // Items is replaced only after the query succeeds, so on failure the previous rows
            // stay on screen.
            SetError("Çıkış listeleri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Reloads after returning from a sub page and selects the same list again.</summary>
    public async Task GeriDonusTazeleAsync()
    {
        // The Id is kept because the reload creates new row objects, so the old SelectedItem
        // reference is not in the new collection.
        var selectedId = SelectedItem?.Id;
        await LoadDataAsync();
        // If nothing was selected before, the selection is left as the reload left it.
        if (selectedId == null) return;
        // A list that no longer passes the filters is not found, so the selection becomes null and
        // no scroll is requested.
        SelectedItem = Items.FirstOrDefault(i => i.Id == selectedId);
        if (SelectedItem != null) SatiriGorunurYapIstendi?.Invoke();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Resets the filters to the same defaults as the field initialisers, then loads once.
        SearchText = string.Empty;
        SelectedStatus = null;
        StartDate = DateTime.Today.AddDays(-14);
        EndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewDispatchList() => Main.NavigateTo(typeof(DispatchWorkbenchViewModel), null, isSubPage: true);

    [RelayCommand]
    private async Task EditDispatchListAsync()
    {
        // With no selection it shows a message instead of throwing.
        if (SelectedItem == null) { SetError("Lütfen bir çıkış listesi seçiniz!"); return; }
        try
        {
            // The workbench loads the list by Id before it is shown. If either step throws, an
            // error is shown and the page is not opened.
            var workbench = _serviceProvider.GetRequiredService<DispatchWorkbenchViewModel>();
            await workbench.InitializeForEditAsync(SelectedItem.Id);
            await Main.ShowPageAsync(workbench, isSubPage: true);
        }
        catch (Exception ex)
        {
            SetError("Çıkış listesi açılamadı: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ShowDetailAsync()
    {
        if (SelectedItem == null) { SetError("Lütfen bir çıkış listesi seçiniz!"); return; }
        try
        {
            // Same order as editing: initialise the detail page with the Id, then show it.
            var detail = _serviceProvider.GetRequiredService<DispatchListDetailViewModel>();
            await detail.InitializeAsync(SelectedItem.Id);
            await Main.ShowPageAsync(detail, isSubPage: true);
        }
        catch (Exception ex)
        {
            SetError("Çıkış listesi açılamadı: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task CancelDispatchListAsync()
    {
        if (SelectedItem == null) { SetError("Lütfen bir çıkış listesi seçiniz!"); return; }
        // Only an explicit Yes goes on to cancel.
        if (MessageBox.Show($"{SelectedItem.DispatchNumber} numaralı çıkış listesi iptal edilsin mi?", "Çıkış Listesi İptali",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Falls back to user Id 0 when there is no auth service or no signed-in user.
        var userId = _serviceProvider.GetService<IAuthService>()?.CurrentUser?.Id ?? 0;
        var result = await _dispatchListService.CancelAsync(SelectedItem.Id, userId);
        // On failure the grid and the selection stay as they were.
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Çıkış listesi iptal edilemedi."); return; }
        SetSuccess($"{SelectedItem.DispatchNumber} iptal edildi.");
        // Reloads and reselects, so the cancelled list stays highlighted with its new status if it
        // still passes the status filter.
        await GeriDonusTazeleAsync();
    }

    [RelayCommand]
    private void ExportExcel() => ExportToExcelRequested?.Invoke();
}
