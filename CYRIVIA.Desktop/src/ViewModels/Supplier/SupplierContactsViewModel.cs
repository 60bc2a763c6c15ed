/*
 * Manages the contact persons of supplier partners in a list with an inline edit form. The
 * constructor reads the shared navigation context once: a supplier id there locks the list to that
 * supplier and overrides the supplier picker, and the source page type decides where NavigateBack
 * returns. Loading refreshes the active supplier list and a name lookup, then the contacts.
 * Editing works on a detached copy whose starting values are kept in _original, so unsaved changes
 * can be listed. Saving writes the copy in a new context and then reloads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı kontakları: the contact persons of the suppliers (of the one handed over by the
/// navigation context, when there is one), added, changed and deleted in a modal form.
/// </summary>
public partial class SupplierContactsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The page NavigateBack returns to; SuppliersViewModel is used when it is null.
    /// </summary>
    private readonly Type? _sourcePageType;
    /// <summary>
    /// Supplier id handed over by navigation; while set, it wins over SelectedSupplier both in
    /// loading and in NewContact.
    /// </summary>
    private int? _navigationSupplierId;
    /// <summary>
    /// Field values captured when editing starts, which GetChangeDetails compares against.
    /// </summary>
    private (string First, string? Last, bool Primary, int SupplierId) _original;

    [ObservableProperty] private ObservableCollection<SupplierContact> _contacts = [];
    [ObservableProperty] private SupplierContact? _selectedContact;
    /// <summary>
    /// Always a copy, never a row from Contacts, so the grid is untouched until a save and reload.
    /// </summary>
    [ObservableProperty] private SupplierContact _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _filterSupplierName;
    [ObservableProperty] private bool _hasNavigationFilter;

    public SupplierContactsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext, IServiceProvider serviceProvider)
        : base("Satıcı Kontakları", "Satıcıların yetkili kişileri", "AccountMultiple")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;
        // The backing fields are set directly, raising no change notifications, since nothing can
        // be bound to the object while it is still being constructed.
        if (navigationContext.SupplierId.HasValue)
        {
            _navigationSupplierId = navigationContext.SupplierId;
            _filterSupplierName = navigationContext.SupplierName;
            _hasNavigationFilter = true;
        }
        _sourcePageType = navigationContext.SourcePageType;
    }

    /// <summary>Supplier names by id, for the grid.</summary>
    public Dictionary<int, string> SupplierNames { get; private set; } = new();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active partners of type Supplier or Both are offered, ordered by company name.
            var suppliers = await context.BusinessPartners.AsNoTracking()
                .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                .OrderBy(b => b.CompanyName).ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);
            // Null company names map to an empty string. OnPropertyChanged is raised by hand
            // because this is a plain property.
            SupplierNames = suppliers.ToDictionary(b => b.Id, b => b.CompanyName ?? string.Empty);
            OnPropertyChanged(nameof(SupplierNames));

            // The navigation id takes precedence; with neither, the contacts of all suppliers are
            // listed.
            var supplierId = _navigationSupplierId ?? SelectedSupplier?.Id;
            var query = context.SupplierContacts.AsNoTracking().Where(c => !c.IsDeleted);
            if (supplierId.HasValue) query = query.Where(c => c.SupplierId == supplierId.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                query = query.Where(c => c.FirstName.ToLower().Contains(text) || (c.LastName != null && c.LastName.ToLower().Contains(text)));
            }
            // Grouped by supplier with the primary contact first within each (true sorts after
            // false, so descending puts it first), then by first name.
            Contacts = new ObservableCollection<SupplierContact>(
                await query.OrderBy(c => c.SupplierId).ThenByDescending(c => c.IsPrimaryContact).ThenBy(c => c.FirstName).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Kontaklar yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedSupplierChanged(BusinessPartner? value)
    {
        // Skipped while a load runs, so changes made during loading start no second load. Also
        // skipped while the list is locked to a navigation supplier, whose id would win anyway.
        if (!IsLoading && !HasNavigationFilter) _ = LoadDataCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void NewContact()
    {
        // A new contact needs a supplier, taken from navigation or the picker, and it starts as
        // active.
        var supplierId = _navigationSupplierId ?? SelectedSupplier?.Id;
        if (supplierId is null)
        {
            SetError("Lütfen önce satıcı seçin!");
            return;
        }
        StartEdit(new SupplierContact { SupplierId = supplierId.Value, IsActive = true }, isNew: true);
    }

    [RelayCommand]
    private void EditContact()
    {
        if (SelectedContact == null) return;
        var c = SelectedContact;
        // Copies the fields the form edits into a new entity, so cancelling leaves the listed row
        // as it was.
        StartEdit(new SupplierContact { Id = c.Id, SupplierId = c.SupplierId, FirstName = c.FirstName, LastName = c.LastName, IsPrimaryContact = c.IsPrimaryContact, IsActive = c.IsActive }, isNew: false);
    }

    private void StartEdit(SupplierContact entity, bool isNew)
    {
        EditingEntity = entity;
        IsNewRecord = isNew;
        IsEditing = true;
        // Taken after the form values are set, so a freshly opened form reports no changes.
        _original = (entity.FirstName, entity.LastName, entity.IsPrimaryContact, entity.SupplierId);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checked before any database work; whitespace alone counts as empty.
        if (string.IsNullOrWhiteSpace(EditingEntity.FirstName))
        {
            SetError("Ad boş olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Applies only when the edited contact is marked primary. Its own Id is excluded from
            // the query, so an edited primary contact does not unset itself.
            if (EditingEntity.IsPrimaryContact)
            {
                // One primary contact per supplier.
                var others = await context.SupplierContacts
                    .Where(c => c.SupplierId == EditingEntity.SupplierId && c.Id != EditingEntity.Id && c.IsPrimaryContact).ToListAsync();
                // These tracked changes are written by the same SaveChangesAsync as the contact
                // below, so the primary flag moves in one save.
                others.ForEach(c => c.IsPrimaryContact = false);
            }
            // A new entity is added. An existing one is attached with Update, which marks the
            // detached copy as modified so it is saved.
            if (IsNewRecord) context.SupplierContacts.Add(EditingEntity);
            else context.SupplierContacts.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess(IsNewRecord ? "Kontak eklendi." : "Kontak güncellendi.");
            // IsEditing turns false only on success, and that is also what lets the reload after
            // the finally block run; on failure the form stays open with its values.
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
        // Runs after the finally block has cleared IsLoading, since LoadDataAsync sets and clears
        // that flag itself.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A fresh entity, together with IsEditing false, leaves GetChangeDetails with nothing to
        // report.
        EditingEntity = new SupplierContact();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedContact == null) return;
        if (MessageBox.Show("Bu kontağı silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Found again by id in a new context because the listed contact is untracked; the list
            // is reloaded even when no row is found.
            var entity = await context.SupplierContacts.FindAsync(SelectedContact.Id);
            if (entity != null)
            {
                context.SupplierContacts.Remove(entity);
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
        // Clears the shared context and the locked supplier, so the list falls back to the picker
        // and the search text.
        _navigationContext.Clear();
        _navigationSupplierId = null;
        HasNavigationFilter = false;
        FilterSupplierName = null;
        SearchText = string.Empty;
        SelectedSupplier = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NavigateBack()
    {
        _navigationContext.Clear();
        // GetService returns null when MainViewModel is not registered, and then nothing happens.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
            main.GoBackToOrNavigate(_sourcePageType ?? typeof(SuppliersViewModel));
    }

    /// <summary>
    /// True only while the form is open and at least one field differs from _original.
    /// </summary>
    public bool HasUnsavedChanges() => IsEditing && GetChangeDetails().Count > 0;

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (!IsEditing) return changes;
        if (_original.First != EditingEntity.FirstName) changes.Add(new ChangeDetail("Ad", _original.First, EditingEntity.FirstName));
        // Null and empty last names count as equal, so null to "" is no change, while null to
        // "abc" is listed as "(boş)" to "abc".
        if ((_original.Last ?? "") != (EditingEntity.LastName ?? "")) changes.Add(new ChangeDetail("Soyad", _original.Last ?? "(boş)", EditingEntity.LastName ?? "(boş)"));
        if (_original.Primary != EditingEntity.IsPrimaryContact)
            changes.Add(new ChangeDetail("Birincil", _original.Primary ? "Evet" : "Hayır", EditingEntity.IsPrimaryContact ? "Evet" : "Hayır"));
        // A supplier change is shown as the two ids, not as names.
        if (_original.SupplierId != EditingEntity.SupplierId) changes.Add(new ChangeDetail("Satıcı", _original.SupplierId.ToString(), EditingEntity.SupplierId.ToString()));
        return changes;
    }
}
