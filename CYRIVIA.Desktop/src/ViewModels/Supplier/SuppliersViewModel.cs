/*
 * Lists suppliers, meaning non-deleted business partners whose type is Supplier or Both, filtered
 * by a passive switch and a search text, and drives the pages that work on the selected one.
 * LoadDataAsync rebuilds the whole collection from a fresh context each time and tries to keep the
 * earlier selection by Id. It runs again after a delete and whenever the user comes back to this
 * page. Add and edit open SupplierEditViewModel as a sub page. The contacts, addresses, notes and
 * bank accounts commands first write the selected supplier into the shared INavigationContext, so
 * the target page can filter on it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcılar: the supplier list (business partners of type Supplier or Both), searched by code,
/// name or tax number, with new, edit, detail, delete and the supplier's sub pages.
/// </summary>
public partial class SuppliersViewModel : PageViewModel
{
    /// <summary>
    /// Each load and each delete creates and disposes its own context, so no tracked entity
    /// outlives a call.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to scroll the selected row into sight.</summary>
    public event Action? SatiriGorunurYapIstendi;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _showPassive;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _activeCount;

    public override string? RequiredPermissionCode => "SUPP.SUPPLIERS.VIEW";

    public SuppliersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IServiceProvider serviceProvider)
        : base("Satıcılar", "Satıcı listesi ve bilgileri", "TruckDelivery")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved on every use rather than stored, so the MainViewModel is fetched from the provider
    /// at the moment of navigation.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The Id is taken before the collection is replaced, because the old objects are
            // discarded and the selection is found again by Id below.
            var selectedId = SelectedSupplier?.Id;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.BusinessPartners.AsNoTracking()
                .Where(b => !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both));
            // With the switch off only active partners load, so TotalCount and ActiveCount are
            // equal. With it on, passive ones are included and ActiveCount counts only the active
            // subset.
            if (!ShowPassive) query = query.Where(b => b.IsActive);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Code and name are compared lowercased against the trimmed, lowercased text, so "
                // ACME " becomes "acme". The tax number is matched against that same text as is.
                var text = SearchText.Trim().ToLower();
                query = query.Where(b => (b.PartnerCode != null && b.PartnerCode.ToLower().Contains(text))
                                         || (b.CompanyName != null && b.CompanyName.ToLower().Contains(text))
                                         || (b.TaxNumber != null && b.TaxNumber.Contains(text)));
            }
            var list = await query.OrderBy(b => b.CompanyName).ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(list);
            TotalCount = list.Count;
            ActiveCount = list.Count(b => b.IsActive);
            // If the earlier supplier is no longer in the filtered list, the selection becomes
            // null.
            SelectedSupplier = selectedId is null ? null : list.FirstOrDefault(b => b.Id == selectedId);
            IsDataInitialized = true;
            // The scroll request is raised only when a selection survived the reload.
            if (SelectedSupplier != null) SatiriGorunurYapIstendi?.Invoke();
        }
        catch (Exception ex)
        {
            SetError("Satıcılar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public override void OnNavigatedBack()
    {
        base.OnNavigatedBack();
        // The task is discarded; errors of the reload end up in SetError inside LoadDataAsync.
        _ = LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task AddSupplierAsync() => await OpenEditAsync(0);

    [RelayCommand]
    private async Task EditSupplierAsync()
    {
        if (SelectedSupplier != null) await OpenEditAsync(SelectedSupplier.Id);
    }

    private async Task OpenEditAsync(int id)
    {
        var vm = _serviceProvider.GetRequiredService<SupplierEditViewModel>();
        // The edit page is initialized before it is shown, so it opens with its data loaded.
        await vm.InitializeAsync(id);
        await Main.ShowPageAsync(vm, isSubPage: true);
    }

    [RelayCommand]
    private async Task ShowDetailAsync()
    {
        if (SelectedSupplier != null) await Main.NavigateToSupplierDetail(SelectedSupplier.Id);
    }

    [RelayCommand]
    private async Task DeleteSupplierAsync()
    {
        if (SelectedSupplier == null) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show($"{SelectedSupplier.CompanyName} silinsin mi?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedSupplier.Id);
            if (entity != null)
            {
                // Soft delete: the row stays in the table, but these two flags keep it out of
                // every list query on this page.
                entity.IsDeleted = true;
                entity.IsActive = false;
                await context.SaveChangesAsync();
            }
            // Cleared before the reload so LoadDataAsync does not try to reselect the deleted
            // supplier; this also happens when the row was not found.
            SelectedSupplier = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private void OpenContacts() => OpenSubPage(typeof(SupplierContactsViewModel));

    [RelayCommand]
    private void OpenAddresses() => OpenSubPage(typeof(SupplierAddressesViewModel));

    [RelayCommand]
    private void OpenNotes() => OpenSubPage(typeof(SupplierNotesViewModel));

    [RelayCommand]
    private void OpenBankAccounts() => OpenSubPage(typeof(SupplierBankAccountsViewModel));

    private void OpenSubPage(Type pageType)
    {
        if (SelectedSupplier == null)
        {
            SetError("Lütfen bir satıcı seçin!");
            return;
        }
        // The filter, source page type and title must be set before NavigateTo, because the sub
        // page reads them from the shared context.
        _navigationContext.SetSupplierFilter(SelectedSupplier.Id, SelectedSupplier.CompanyName ?? string.Empty);
        _navigationContext.SourcePageType = GetType();
        _navigationContext.SourcePageTitle = PageTitle;
        // The breadcrumb ends with the company name, which may be empty.
        Main.NavigateTo(pageType, $"Ana Sayfa / Satıcılar / {SelectedSupplier.CompanyName}", true);
    }
}
