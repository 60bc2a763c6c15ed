/*
 * Loads stock movements into a bindable list and opens the page for recording a new one. The list
 * is filtered by a whole-day date range and an optional search text matched against product code,
 * product name and lot number. It is sorted newest first and capped at 5000 rows. Each load opens
 * its own short-lived context and reads without change tracking, so the list is a read-only
 * snapshot. When the user comes back from the create page, the list reloads so the new movement
 * appears.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Stok hareketleri: tarih aralığı ve metinle süzülen giriş/çıkış/transfer kayıtları; yeni hareket.</summary>
public partial class InventoryTransactionsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    public InventoryTransactionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Stok Hareketleri", "Giriş/çıkış/transfer hareket kaydı", "Warehouse")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    public override string RequiredPermissionCode => "WH.TRANSACTIONS.VIEW";

    [ObservableProperty] private ObservableCollection<InventoryTransaction> _items = new();
    [ObservableProperty] private InventoryTransaction? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The default range covers the last 30 days up to today. LoadDataAsync treats both ends as
    /// whole days.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private int _totalCount;

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The upper bound is midnight after EndDate, compared with <, so movements at any time
            // on EndDate are included. For example, an EndDate in the afternoon becomes the next
            // day's 00:00. StartDate is also cut to its date.
            var end = EndDate.Date.AddDays(1);
            var query = context.InventoryTransactions.AsNoTracking()
                .Include(t => t.Product).Include(t => t.Warehouse).Include(t => t.Unit)
                .Where(t => t.TransactionDate >= StartDate.Date && t.TransactionDate < end);
            // Whitespace-only search text applies no text filter.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var s = SearchText.Trim();
                // Null fields become empty strings, which never contain the trimmed, non-empty
                // term. A movement therefore matches only when one of the three fields actually
                // contains it.
                query = query.Where(t => (t.Product.ProductCode ?? "").Contains(s) || (t.Product.ProductName ?? "").Contains(s)
                                         || (t.LotNumber ?? "").Contains(s));
            }
            // Id breaks ties between movements with the same timestamp, so the order is stable.
            // TotalCount reports the loaded rows, at most 5000, not the full number of matches.
            var list = await query.OrderByDescending(t => t.TransactionDate).ThenByDescending(t => t.Id).Take(5000).ToListAsync();
            Items = new ObservableCollection<InventoryTransaction>(list);
            TotalCount = list.Count;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            // On failure the previous Items and TotalCount stay as they were.
            ErrorMessage = "Stok hareketleri yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task NewTransactionAsync()
    {
        // The create page is resolved from the container and initialised before it is shown as a
        // sub-page.
        var vm = _serviceProvider.GetRequiredService<CreateInventoryTransactionViewModel>();
        await vm.InitializeAsync();
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(vm, isSubPage: true);
    }

    /// <summary>
    /// The reload is started without being awaited. LoadDataAsync catches its own exceptions into
    /// ErrorMessage.
    /// </summary>
    public override void OnNavigatedBack() => _ = LoadDataAsync();
}
