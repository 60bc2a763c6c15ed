/*
 * Lists suppliers (partner type Supplier or Both, not deleted) with their credit limit, used
 * credit and payment due days, and lets one supplier's limit and due days be changed.
 * LoadDataAsync builds the list and two totals from a fresh context on every call. Edit copies the
 * selected row's values into the edit fields and snapshots them in _original, and SaveAsync writes
 * only those two fields back and reloads on success. HasUnsavedChanges and GetChangeDetails
 * compare the edit fields with that snapshot, so Edit must run before either gives a meaningful
 * answer.
 */
using System.Collections.ObjectModel;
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
/// Satıcı kredi/vade: each supplier's credit limit, used credit and payment due days, changed in
/// a modal form.
/// </summary>
public partial class SupplierCreditViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    /// <summary>
    /// Read once from the navigation context at construction; while it is set, the list holds only
    /// that supplier, until ClearFiltersAsync resets it.
    /// </summary>
    private int? _navigationSupplierId;
    /// <summary>
    /// The two edit values as they were when Edit ran; this is the baseline for change detection.
    /// </summary>
    private (decimal? Limit, int? DueDays) _original;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = [];
    [ObservableProperty] private BusinessPartner? _selectedSupplier;
    [ObservableProperty] private BusinessPartner? _editingEntity;
    [ObservableProperty] private decimal? _editCreditLimit;
    [ObservableProperty] private int? _editPaymentDueDays;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private decimal _totalCreditLimit;
    [ObservableProperty] private decimal _totalCreditUsed;

    public SupplierCreditViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext)
        : base("Satıcı Kredi/Vade", "Satıcı kredi limitleri ve vade günleri", "CreditCardOutline")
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
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.BusinessPartners.AsNoTracking()
                .Where(b => !b.IsDeleted && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both));
            if (_navigationSupplierId.HasValue) query = query.Where(b => b.Id == _navigationSupplierId.Value);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Matches the trimmed, lowercased text against the lowercased company name or
                // partner code, so "  abc " finds a name "ABC Ltd".
                var text = SearchText.Trim().ToLower();
                query = query.Where(b => (b.CompanyName != null && b.CompanyName.ToLower().Contains(text)) || (b.PartnerCode != null && b.PartnerCode.ToLower().Contains(text)));
            }
            var list = await query.OrderBy(b => b.CompanyName).ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(list);
            // A supplier with no credit limit counts as 0, so limits 5000, none and 2000 give a
            // total of 7000.
            TotalCreditLimit = list.Sum(b => b.CreditLimit ?? 0);
            TotalCreditUsed = list.Sum(b => b.CreditUsed);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Kredi bilgileri yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Clears the shared navigation context as well as the local copy, then empties the search
        // text, so the reload lists every supplier.
        _navigationContext.Clear();
        _navigationSupplierId = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void Edit()
    {
        if (SelectedSupplier == null) return;
        // EditingEntity is the same instance as the selected row, and the save uses only its Id;
        // the values are edited in the separate fields.
        EditingEntity = SelectedSupplier;
        EditCreditLimit = SelectedSupplier.CreditLimit;
        EditPaymentDueDays = SelectedSupplier.PaymentDueDays;
        _original = (EditCreditLimit, EditPaymentDueDays);
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (EditingEntity == null) return;
        // A null limit or null due days compares as false against 0, so empty values pass and are
        // stored as null. Only negative numbers are rejected, and the form stays open.
        if (EditCreditLimit < 0 || EditPaymentDueDays < 0)
        {
            SetError("Kredi limiti ve vade günü negatif olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync returns a tracked entity, so setting the two properties and calling
            // SaveChangesAsync writes only those changed columns.
            var entity = await context.BusinessPartners.FindAsync(EditingEntity.Id);
            if (entity != null)
            {
                entity.CreditLimit = EditCreditLimit;
                entity.PaymentDueDays = EditPaymentDueDays;
                await context.SaveChangesAsync();
            }
            SetSuccess("Kredi bilgileri güncellendi.");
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
        // Runs after finally, once IsLoading is false, and only when the save succeeded, because
        // IsEditing is cleared only on success.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingEntity = null;
        ClearError();
    }

    /// <summary>
    /// Comparing nullables treats two nulls as equal, so an empty field left empty is not a change.
    /// </summary>
    public bool HasUnsavedChanges() => IsEditing && (_original.Limit != EditCreditLimit || _original.DueDays != EditPaymentDueDays);

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (!IsEditing) return changes;
        // Values use N2 in the current culture and a null shows as "(boş)"; changing the limit
        // from null to 1500 gives old "(boş)" and new 1500 with two decimals.
        if (_original.Limit != EditCreditLimit)
            changes.Add(new ChangeDetail("Kredi Limiti", _original.Limit?.ToString("N2") ?? "(boş)", EditCreditLimit?.ToString("N2") ?? "(boş)"));
        if (_original.DueDays != EditPaymentDueDays)
            changes.Add(new ChangeDetail("Vade Günü", _original.DueDays?.ToString() ?? "(boş)", EditPaymentDueDays?.ToString() ?? "(boş)"));
        return changes;
    }
}
