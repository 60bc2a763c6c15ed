/*
 * Lists production groups, filtered by the search text and sorted by name, and lets the user
 * create, edit or delete a group or ask for an Excel export. Each load and each delete opens its
 * own database context from the factory. Create, edit and delete first check the
 * PROD.GROUPS.MANAGE permission through an authorization service taken from the optional service
 * provider. If the provider or the service is missing, those actions are refused. To open a page,
 * the code gets the edit view model and the main view model from the same provider, initializes
 * the edit page, pushes this page onto history and then switches the current view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Production;

public partial class ProductionGroupsViewModel : PageViewModel
{
    /// <summary>
    /// Each method creates a short-lived context from this factory and disposes it when the method
    /// ends.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string? RequiredPermissionCode => "PROD.GROUPS.VIEW";

    [ObservableProperty]
    private ObservableCollection<ProductionGroup> _items = new();

    [ObservableProperty]
    private ProductionGroup? _selectedItem;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _successMessage = string.Empty;

    /// <summary>
    /// This is optional; when it is null, YetkiVar returns false and the navigation commands report
    /// an error.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    public ProductionGroupsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Üretim Grupları", "Ürün ailelerine göre üretim grupları tanımlama", "ProductionGroup")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Grup üretim yönetim yetkisi (PROD.GROUPS.MANAGE); servis yoksa false (güvenli varsayılan).</summary>
    private bool YetkiVar()
    {
        var auth = _serviceProvider?.GetService(typeof(Services.IAuthorizationService)) as Services.IAuthorizationService;
        return auth?.HasPermission("PROD.GROUPS.MANAGE") ?? false;
    }

    public override void OnNavigatedBack()
    {
        // The task is not awaited, but GeriDonusTazeleAsync catches its own exceptions and reports
        // them through SetError.
        _ = GeriDonusTazeleAsync();
    }

    private async Task GeriDonusTazeleAsync()
    {
        // Nothing is refreshed if this page never loaded its data.
        if (!IsDataInitialized) return;
        try
        {
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Liste tazelenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // No tracking is used because the rows are only displayed; the product category is loaded
        // with each group.
        var query = context.ProductionGroups
            .AsNoTracking()
            .Include(g => g.ProductCategory)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // Blank search text returns every group; otherwise a group matches when either its
            // name or its code contains the text.
            query = query.Where(g =>
                g.GroupName.Contains(SearchText) ||
                g.GroupCode.Contains(SearchText));
        }

        var list = await query.OrderBy(g => g.GroupName).ToListAsync();
        Items = new ObservableCollection<ProductionGroup>(list);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewRecordAsync()
    {
        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (Üretim Grubu Yönet).");
            return;
        }

        var vm = _serviceProvider?.GetService(typeof(CreateEditProductionGroupViewModel))
                 as CreateEditProductionGroupViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null)
        {
            SetError("Sayfa açılamadı (servis kaydı eksik).");
            return;
        }

        // A new record passes id 0, while EditRecordAsync passes the chosen group's id.
        await vm.InitializeAsync(0);

        // History is pushed before the view changes so that back navigation can return to this
        // list.
        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    private async Task EditRecordAsync(ProductionGroup? item)
    {
        // A null argument falls back to the current selection; if both are null, the command does
        // nothing.
        var target = item ?? SelectedItem;
        if (target == null) return;

        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (Üretim Grubu Yönet).");
            return;
        }

        // Satır butonu ile çağrıldığında seçimi eşitle
        if (item != null) SelectedItem = item;

        var vm = _serviceProvider?.GetService(typeof(CreateEditProductionGroupViewModel))
                 as CreateEditProductionGroupViewModel;
        var mainVm = _serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel;
        if (vm == null || mainVm == null)
        {
            SetError("Sayfa açılamadı (servis kaydı eksik).");
            return;
        }

        await vm.InitializeAsync(target.Id);

        mainVm.PushCurrentToHistory();
        mainVm.CurrentViewModel = vm;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        if (!YetkiVar())
        {
            SetError("Bu işlem için yetkiniz yok (Üretim Grubu Yönet).");
            return;
        }

        await using var context = await _contextFactory.CreateDbContextAsync();

        // Üretim emirlerinde grup kullanılıyor mu kontrolü (FK constraint hatasını önlemek için)
        var usedInOrders = await context.ProductionOrders.AnyAsync(po => po.ProductionGroupId == SelectedItem.Id);
        // Groups used by any production order are refused before the confirmation dialog is shown.
        if (usedInOrders)
        {
            SetError("Bu grup üretim emirlerinde kullanımda, silinemez!");
            return;
        }

        var result = System.Windows.MessageBox.Show(
            $"'{SelectedItem.GroupName}' üretim grubunu silmek istediğinizden emin misiniz?",
            "Silme Onayı",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            // The selected item came from a no-tracking query, so the group is looked up again by
            // id in this context before it is removed.
            var group = await context.ProductionGroups.FindAsync(SelectedItem.Id);
            if (group != null)
            {
                context.ProductionGroups.Remove(group);
                await context.SaveChangesAsync();
                SuccessMessage = "Üretim grubu başarıyla silindi.";
            }
            // The list is reloaded even when FindAsync finds nothing, so a group that was already
            // deleted disappears from the view.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// The view subscribes to this event and does the actual export; the view model only checks
    /// that there is data.
    /// </summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportToExcel()
    {
        // An empty list, including one emptied by a search filter, reports an error instead of
        // raising the event.
        if (Items.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı!");
            return;
        }
        ExportToExcelRequested?.Invoke();
    }
}
