/*
 * Manages suppliers' e-invoice settings and their e-document profiles. LoadDataAsync fills the
 * supplier list, optionally narrowed to the navigation supplier and a search, and restores the
 * selection; every selection change reloads that supplier's profiles in the background. The
 * settings form and the profile form each edit a detached copy, snapshot it with a Describe
 * overload, and save by writing back through a fresh context, after which the matching list
 * reloads. The unsaved-change methods compare the current copy's Describe string with its
 * snapshot.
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

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı e-fatura: each supplier's e-invoice / e-despatch settings (taxpayer flags, default
/// scenario, alias) and its e-document profiles (aliases of the GİB user list).
/// </summary>
public partial class SupplierEInvoiceViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    /// <summary>
    /// Read once from the navigation context at construction; while it is set, only that supplier
    /// is listed and it is selected automatically.
    /// </summary>
    private int? _navigationSupplierId;
    /// <summary>
    /// Describe strings taken when editing starts; a form counts as changed when its current
    /// Describe string differs from these.
    /// </summary>
    private string _originalSettings = string.Empty;
    private string _originalProfile = string.Empty;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    /// <summary>
    /// Never null, so SaveAsync reads its Id without a check; Edit replaces it with a copy of the
    /// selected supplier.
    /// </summary>
    [ObservableProperty] private BusinessPartner _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartnerEInvoiceProfile> _profiles = [];
    [ObservableProperty] private BusinessPartnerEInvoiceProfile? _selectedProfile;
    [ObservableProperty] private BusinessPartnerEInvoiceProfile _editingProfile = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isEditingProfile;
    [ObservableProperty] private bool _isNewProfile;
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>
    /// Every value of EInvoiceScenario and EDocumentType, exposed for the view to offer as choices.
    /// </summary>
    public Array EInvoiceScenarios { get; } = Enum.GetValues(typeof(EInvoiceScenario));
    public Array DocumentTypes { get; } = Enum.GetValues(typeof(EDocumentType));

    public SupplierEInvoiceViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext)
        : base("Satıcı E-Fatura", "Satıcıların e-fatura ayarları ve etiketleri", "FileDocumentOutline")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _navigationSupplierId = navigationContext.SupplierId;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // Remembered before the list is replaced, so the same supplier can be selected again;
            // matching is by Id because the reloaded objects are new instances.
            var selectedId = SelectedSupplier?.Id;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.BusinessPartners.AsNoTracking()
                .Where(b => !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both));
            if (_navigationSupplierId.HasValue) query = query.Where(b => b.Id == _navigationSupplierId.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var text = SearchText.Trim().ToLower();
                // The name match ignores case through lowercasing, but the tax number is compared
                // as entered.
                query = query.Where(b => (b.CompanyName != null && b.CompanyName.ToLower().Contains(text)) || (b.TaxNumber != null && b.TaxNumber.Contains(text)));
            }
            var list = await query.OrderBy(b => b.CompanyName).ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(list);
            // Keeps the previous selection when it is still listed. Otherwise it selects the first
            // row only when the page is tied to a navigation supplier, and clears the selection in
            // all other cases. Assigning a different object runs OnSelectedSupplierChanged, which
            // reloads the profiles.
            SelectedSupplier = list.FirstOrDefault(b => b.Id == selectedId) ?? (_navigationSupplierId.HasValue ? list.FirstOrDefault() : null);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("E-fatura bilgileri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The profile load is started without awaiting. Its errors are caught inside LoadProfilesAsync
    /// and shown with SetError, so none escape the property setter.
    /// </summary>
    partial void OnSelectedSupplierChanged(BusinessPartner? value) => _ = LoadProfilesAsync();

    private async Task LoadProfilesAsync()
    {
        // With no supplier selected, the profile list is emptied rather than left showing the
        // previous supplier's profiles.
        if (SelectedSupplier == null)
        {
            Profiles = [];
            return;
        }
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var id = SelectedSupplier.Id;
            // Default profiles come first, then the rest ordered by alias.
            Profiles = new ObservableCollection<BusinessPartnerEInvoiceProfile>(await context.BusinessPartnerEInvoiceProfiles.AsNoTracking()
                .Where(p => p.BusinessPartnerId == id && !p.IsDeleted).OrderByDescending(p => p.IsDefault).ThenBy(p => p.Alias).ToListAsync());
        }
        catch (Exception ex)
        {
            SetError("Etiketler yüklenemedi: " + ex.Message);
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        _navigationContext.Clear();
        _navigationSupplierId = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    // ----- Settings of the supplier -----

    private static string Describe(BusinessPartner b) => $"{b.IsEInvoiceUser}|{b.IsEDespatchUser}|{b.DefaultEInvoiceScenario}|{b.EInvoiceAlias}|{b.EInvoiceStartDate:d}";

    /// <summary>
    /// Describe joins the five settings with '|' and formats the start date with "d", so only the
    /// date part counts as a change. Edit copies only Id, name and these fields, so editing never
    /// touches the row shown in the list.
    /// </summary>
    [RelayCommand]
    private void Edit()
    {
        if (SelectedSupplier == null) return;
        var s = SelectedSupplier;
        EditingEntity = new BusinessPartner
        {
            Id = s.Id, CompanyName = s.CompanyName, IsEInvoiceUser = s.IsEInvoiceUser, IsEDespatchUser = s.IsEDespatchUser,
            DefaultEInvoiceScenario = s.DefaultEInvoiceScenario, EInvoiceAlias = s.EInvoiceAlias, EInvoiceStartDate = s.EInvoiceStartDate
        };
        _originalSettings = Describe(EditingEntity);
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync yields a tracked row and only the five e-invoice fields are copied onto
            // it, so the supplier's other columns are not overwritten by the partial copy.
            var entity = await context.BusinessPartners.FindAsync(EditingEntity.Id);
            if (entity != null)
            {
                entity.IsEInvoiceUser = EditingEntity.IsEInvoiceUser;
                entity.IsEDespatchUser = EditingEntity.IsEDespatchUser;
                entity.DefaultEInvoiceScenario = EditingEntity.DefaultEInvoiceScenario;
                entity.EInvoiceAlias = EditingEntity.EInvoiceAlias;
                entity.EInvoiceStartDate = EditingEntity.EInvoiceStartDate;
                await context.SaveChangesAsync();
            }
            SetSuccess("E-fatura ayarları güncellendi.");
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
        // Runs after finally and only on success, since IsEditing is cleared only when
        // SaveChangesAsync completed.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        ClearError();
    }

    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _originalSettings;

    /// <summary>
    /// Produces at most one entry, with '|' turned into spaces. Toggling only IsEDespatchUser from
    /// False to True changes just the second word of the new value.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("E-Fatura Ayarları", _originalSettings.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];

    // ----- E-document profiles (aliases) -----

    private static string Describe(BusinessPartnerEInvoiceProfile p) => $"{p.Alias}|{p.AliasType}|{p.DocumentType}|{p.IsDefault}|{p.RegisterDate:d}";

    /// <summary>
    /// The profile Describe joins five fields with '|' and formats the register date by day. A
    /// supplier must be selected because the new profile takes its BusinessPartnerId; it starts
    /// active, with today as its register date.
    /// </summary>
    [RelayCommand]
    private void NewProfile()
    {
        if (SelectedSupplier == null)
        {
            SetError("Lütfen önce satıcı seçin!");
            return;
        }
        StartProfileEdit(new BusinessPartnerEInvoiceProfile { BusinessPartnerId = SelectedSupplier.Id, RegisterDate = DateTime.Today, IsActive = true }, isNew: true);
    }

    [RelayCommand]
    private void EditProfile()
    {
        if (SelectedProfile == null) return;
        var p = SelectedProfile;
        // A scalar copy, so editing the form leaves the list item unchanged, and the kept Id makes
        // Update target the existing row.
        StartProfileEdit(new BusinessPartnerEInvoiceProfile
        {
            Id = p.Id, BusinessPartnerId = p.BusinessPartnerId, Alias = p.Alias, AliasType = p.AliasType, IntegratorName = p.IntegratorName,
            RegisterDate = p.RegisterDate, DeleteDate = p.DeleteDate, IsDefault = p.IsDefault, DocumentType = p.DocumentType, IsActive = p.IsActive
        }, isNew: false);
    }

    private void StartProfileEdit(BusinessPartnerEInvoiceProfile profile, bool isNew)
    {
        EditingProfile = profile;
        IsNewProfile = isNew;
        // The snapshot is taken as editing starts, so a new profile closed without any input
        // counts as unchanged.
        _originalProfile = Describe(profile);
        IsEditingProfile = true;
    }

    [RelayCommand]
    private async Task SaveProfileAsync()
    {
        // An empty or whitespace-only alias is rejected before any database work, and the form
        // stays open.
        if (string.IsNullOrWhiteSpace(EditingProfile.Alias))
        {
            SetError("Etiket boş olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only one default per supplier and document type: the other defaults of that supplier
            // and type are loaded as tracked entities and cleared, so they are saved in the same
            // SaveChangesAsync as this profile.
            if (EditingProfile.IsDefault)
            {
                var others = await context.BusinessPartnerEInvoiceProfiles.Where(p => p.BusinessPartnerId == EditingProfile.BusinessPartnerId
                    && p.DocumentType == EditingProfile.DocumentType && p.Id != EditingProfile.Id && p.IsDefault).ToListAsync();
                others.ForEach(p => p.IsDefault = false);
            }
            // Add inserts a new row; Update attaches the detached copy and marks all its
            // properties modified.
            if (IsNewProfile) context.BusinessPartnerEInvoiceProfiles.Add(EditingProfile);
            else context.BusinessPartnerEInvoiceProfiles.Update(EditingProfile);
            await context.SaveChangesAsync();
            SetSuccess("Etiket kaydedildi.");
            IsEditingProfile = false;
        }
        catch (Exception ex)
        {
            SetError("Kayıt sırasında hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
        // Only the profile list is reloaded; the supplier list stays as it is.
        if (!IsEditingProfile) await LoadProfilesAsync();
    }

    [RelayCommand]
    private void CancelProfileEdit()
    {
        IsEditingProfile = false;
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteProfileAsync()
    {
        if (SelectedProfile == null) return;
        // Nothing is deleted unless the user answers Yes.
        if (MessageBox.Show("Bu etiketi silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.BusinessPartnerEInvoiceProfiles.FindAsync(SelectedProfile.Id);
            if (entity != null)
            {
                // The row is looked up again by Id and removed through the context. A row that is
                // already gone is skipped, and the list still reloads.
                context.BusinessPartnerEInvoiceProfiles.Remove(entity);
                await context.SaveChangesAsync();
            }
            await LoadProfilesAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    public bool HasUnsavedProfileChanges() => IsEditingProfile && Describe(EditingProfile) != _originalProfile;

    public List<ChangeDetail> GetProfileChangeDetails() =>
        HasUnsavedProfileChanges() ? [new ChangeDetail("Etiket", _originalProfile.Replace('|', ' '), Describe(EditingProfile).Replace('|', ' '))] : [];
}
