/*
 * Manages customer branches, which are business partners with a ParentCustomerId. It lists
 * branches filtered by the navigation or dropdown customer and by a search text. A new branch is
 * prefilled from its parent. Saving checks that the partner code is unique across all partners.
 * Deleting only marks the branch deleted and inactive. Edits go through a detached EditingEntity
 * with a Describe snapshot for unsaved-change detection, as on the other customer pages.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri şubeleri: the branches of the customers, business partners of customer type "SUBE"
/// under a parent customer (ParentCustomerId), added, changed and deleted in a modal form.
/// </summary>
public partial class CustomerBranchesViewModel : PageViewModel
{
    /// <summary>
    /// The CustomerType value given to every new branch.
    /// </summary>
    private const string BranchCustomerType = "SUBE";
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    /// <summary>
    /// The customer handed over by navigation. It takes precedence over SelectedCustomer until
    /// ClearFiltersAsync.
    /// </summary>
    private int? _navigationCustomerId;
    private string _original = string.Empty;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _branches = [];
    [ObservableProperty] private BusinessPartner? _selectedBranch;
    [ObservableProperty] private BusinessPartner _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _filterCustomerName;
    [ObservableProperty] private bool _hasNavigationFilter;

    public CustomerBranchesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext)
        : base("Şubeler", "Müşteri şubeleri", "SourceBranch")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        if (navigationContext.CustomerId.HasValue)
        {
            _navigationCustomerId = navigationContext.CustomerId;
            _filterCustomerName = navigationContext.CustomerName;
            _hasNavigationFilter = true;
        }
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The parent dropdown is read once, with only active top-level customers or dual-type
            // partners.
            if (Customers.Count == 0)
                Customers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && b.ParentCustomerId == null && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync());

            var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
            // Any non-deleted partner with a parent counts as a branch, including inactive ones.
            // ParentCustomer is included so the grid can show the parent.
            var query = context.BusinessPartners.AsNoTracking().Include(b => b.ParentCustomer)
                .Where(b => b.ParentCustomerId != null && !b.IsDeleted);
            // With no customer chosen, branches of all customers are listed.
            if (customerId.HasValue) query = query.Where(b => b.ParentCustomerId == customerId.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                // The search matches case-insensitively against the branch name or the partner
                // code.
                query = query.Where(b => (b.CompanyName != null && b.CompanyName.ToLower().Contains(text)) || (b.PartnerCode != null && b.PartnerCode.ToLower().Contains(text)));
            }
            // Branches of one parent group together, sorted by name within the group.
            Branches = new ObservableCollection<BusinessPartner>(await query.OrderBy(b => b.ParentCustomerId).ThenBy(b => b.CompanyName).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Şubeler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        if (!IsLoading && !HasNavigationFilter) _ = LoadDataCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Only these fields count toward unsaved changes. Other edited fields do not.
    /// </summary>
    private static string Describe(BusinessPartner b) => $"{b.ParentCustomerId}|{b.PartnerCode}|{b.CompanyName}|{b.Phone}|{b.Email}|{b.DeliveryNotes}|{b.IsActive}";

    [RelayCommand]
    private async Task NewBranchAsync()
    {
        var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
        if (customerId is null)
        {
            SetError("Lütfen önce müşteri seçin!");
            return;
        }
        await using var context = await _contextFactory.CreateDbContextAsync();
        // FirstAsync requires the parent row to exist.
        var parent = await context.BusinessPartners.AsNoTracking().FirstAsync(b => b.Id == customerId.Value);
        // A branch takes its parent's currency, tax identity and e-invoice data.
        StartEdit(new BusinessPartner
        {
            ParentCustomerId = parent.Id, PartnerType = BusinessPartnerType.Customer, CustomerType = BranchCustomerType,
            PartnerCode = $"{parent.PartnerCode}-", CurrencyId = parent.CurrencyId, TaxNumber = parent.TaxNumber, TaxOffice = parent.TaxOffice,
            IsEInvoiceUser = parent.IsEInvoiceUser, EInvoiceAlias = parent.EInvoiceAlias, IsActive = true
        }, isNew: true);
    }

    [RelayCommand]
    private async Task EditBranchAsync()
    {
        if (SelectedBranch == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The branch is read fresh and untracked, so the form edits an object apart from the grid
        // row.
        var entity = await context.BusinessPartners.AsNoTracking().FirstOrDefaultAsync(b => b.Id == SelectedBranch.Id);
        if (entity != null) StartEdit(entity, isNew: false);
    }

    private void StartEdit(BusinessPartner entity, bool isNew)
    {
        EditingEntity = entity;
        IsNewRecord = isNew;
        IsEditing = true;
        _original = Describe(entity);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Code and name are both required before any database work.
        if (string.IsNullOrWhiteSpace(EditingEntity.CompanyName) || string.IsNullOrWhiteSpace(EditingEntity.PartnerCode))
        {
            SetError("Şube kodu ve adı boş olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Uniqueness is checked against every partner, including deleted ones and top-level
            // customers. The record's own Id is excluded so an edit can keep its code.
            if (await context.BusinessPartners.AnyAsync(b => b.PartnerCode == EditingEntity.PartnerCode && b.Id != EditingEntity.Id))
            {
                SetError("Bu cari kodu zaten kullanılıyor!");
                // Returning here still runs the finally block, which resets IsLoading. The form
                // stays open, so no reload follows.
                return;
            }
            // Update attaches the detached copy and marks every property as modified.
            if (IsNewRecord) context.BusinessPartners.Add(EditingEntity);
            else context.BusinessPartners.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess(IsNewRecord ? "Şube eklendi." : "Şube güncellendi.");
            // Closing the form on success is what lets the check after the finally block reload
            // the list.
            IsEditing = false;
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A fresh instance clears the form for the next edit.
        EditingEntity = new BusinessPartner();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedBranch == null) return;
        if (MessageBox.Show($"{SelectedBranch.CompanyName} şubesi silinsin mi?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartners.FindAsync(SelectedBranch.Id);
            if (entity != null)
            {
                // Orders and delivery notes keep pointing at the branch, so it is only marked deleted.
                entity.IsDeleted = true;
                entity.IsActive = false;
                // A deleted branch drops out of the list, because the load query skips rows with
                // IsDeleted set.
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Clears the shared navigation context and this page's filters, then reloads all branches.
        _navigationContext.Clear();
        _navigationCustomerId = null;
        HasNavigationFilter = false;
        FilterCustomerName = null;
        SearchText = string.Empty;
        SelectedCustomer = null;
        await LoadDataAsync();
    }

    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _original;

    /// <summary>
    /// The pipe separators become spaces so the before and after values read as plain text.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("Şube", _original.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];
}
