/*
 * Lists customer payment terms, optionally narrowed to one customer, and edits them through a
 * detached copy held in EditingEntity. NewTerm and EditTerm both go through StartEdit, which
 * stores the copy's Describe text as the baseline for HasUnsavedChanges and GetChangeDetails.
 * SaveAsync turns off the default flag on the customer's other terms when the edited term is the
 * default, adds or updates the term, and reloads. DeleteAsync removes a row after confirmation,
 * and changing SelectedCustomer reloads unless a load is running.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Müşteri vade koşulları: the payment terms agreed with each customer (due days, from and to
/// dates, one default per customer), added, changed and deleted in a modal form.
/// </summary>
public partial class CustomerPaymentTermsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Taken from the navigation context once. When set, it overrides SelectedCustomer in both
    /// LoadDataAsync and NewTerm, and nothing here clears it.
    /// </summary>
    private int? _navigationCustomerId;
    /// <summary>
    /// The Describe text of the term when editing started. It stays empty until the first
    /// StartEdit.
    /// </summary>
    private string _original = string.Empty;

    [ObservableProperty] private ObservableCollection<CustomerPaymentTerm> _terms = [];
    [ObservableProperty] private CustomerPaymentTerm? _selectedTerm;
    [ObservableProperty] private CustomerPaymentTerm _editingEntity = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = [];
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private ObservableCollection<PaymentTerm> _paymentTerms = [];
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;

    public CustomerPaymentTermsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, INavigationContext navigationContext)
        : base("Vade Koşulları", "Müşteri ödeme vadeleri", "CalendarClock")
    {
        _contextFactory = contextFactory;
        _navigationCustomerId = navigationContext.CustomerId;
    }

    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Customers and active payment terms are lookups loaded only on the first call, while
            // Customers is still empty.
            if (Customers.Count == 0)
            {
                Customers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Customer || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync());
                PaymentTerms = new ObservableCollection<PaymentTerm>(await context.PaymentTerms.AsNoTracking().Where(p => p.IsActive).ToListAsync());
            }
            var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
            // Customer and PaymentTerm are included so the grid can show their names without more
            // queries.
            var query = context.CustomerPaymentTerms.AsNoTracking().Include(t => t.Customer).Include(t => t.PaymentTerm).Where(t => !t.IsDeleted);
            if (customerId.HasValue) query = query.Where(t => t.CustomerId == customerId.Value);
            // Terms are grouped by customer, with the default term first, then the newest
            // effective date.
            Terms = new ObservableCollection<CustomerPaymentTerm>(await query
                .OrderBy(t => t.CustomerId).ThenByDescending(t => t.IsDefault).ThenByDescending(t => t.EffectiveDate).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Vade koşulları yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadDataAsync();

    /// <summary>
    /// The CommunityToolkit generator calls this whenever SelectedCustomer changes. The IsLoading
    /// check skips a change made while a load runs. The reload is not awaited, and its errors go to
    /// LoadDataAsync's own catch.
    /// </summary>
    partial void OnSelectedCustomerChanged(BusinessPartner? value)
    {
        if (!IsLoading) _ = LoadDataAsync();
    }

    /// <summary>
    /// The six edited fields are joined with '|', and dates use the current culture's short date
    /// format. A null expiry leaves the last segment empty. Id and IsActive are not part of the
    /// text, so changing them alone never counts as unsaved.
    /// </summary>
    private static string Describe(CustomerPaymentTerm t) => $"{t.CustomerId}|{t.PaymentTermId}|{t.DueDays}|{t.IsDefault}|{t.EffectiveDate:d}|{t.ExpiryDate:d}";

    [RelayCommand]
    private void NewTerm()
    {
        var customerId = _navigationCustomerId ?? SelectedCustomer?.Id;
        if (customerId is null)
        {
            SetError("Lütfen önce müşteri seçin!");
            return;
        }
        // A new term is active, starts today and has the default flag off. The customer comes from
        // the navigation id or the selector.
        StartEdit(new CustomerPaymentTerm { CustomerId = customerId.Value, EffectiveDate = DateTime.Today, IsActive = true }, isNew: true);
    }

    [RelayCommand]
    private void EditTerm()
    {
        if (SelectedTerm == null) return;
        var t = SelectedTerm;
        // The edit works on a copy, so the row in Terms changes only after a save reloads it. The
        // Customer and PaymentTerm navigation objects are not copied, so Update in SaveAsync
        // attaches only this row and not the related entities loaded for display.
        StartEdit(new CustomerPaymentTerm
        {
            Id = t.Id, CustomerId = t.CustomerId, PaymentTermId = t.PaymentTermId, DueDays = t.DueDays, IsDefault = t.IsDefault,
            EffectiveDate = t.EffectiveDate, ExpiryDate = t.ExpiryDate, IsActive = t.IsActive
        }, isNew: false);
    }

    private void StartEdit(CustomerPaymentTerm term, bool isNew)
    {
        EditingEntity = term;
        IsNewRecord = isNew;
        IsEditing = true;
        // The baseline is taken from the fully built term, so the form opens with
        // HasUnsavedChanges false.
        _original = Describe(term);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A null ExpiryDate makes the lifted comparison false, so open-ended terms pass. An expiry
        // earlier than the effective date is rejected.
        if (EditingEntity.DueDays < 0 || EditingEntity.ExpiryDate < EditingEntity.EffectiveDate)
        {
            SetError("Vade günü negatif, bitiş tarihi başlangıçtan önce olamaz!");
            return;
        }
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Keeps at most one default per customer. The other defaults are loaded tracked and
            // switched off in the same SaveChangesAsync as the edited term, so both writes are
            // committed together. A new term still has Id 0, so every existing default of the
            // customer matches.
            if (EditingEntity.IsDefault)
            {
                var others = await context.CustomerPaymentTerms
                    .Where(t => t.CustomerId == EditingEntity.CustomerId && t.Id != EditingEntity.Id && t.IsDefault).ToListAsync();
                others.ForEach(t => t.IsDefault = false);
            }
            // A new term is inserted. An existing one is attached with Update, which marks all its
            // properties to be written.
            if (IsNewRecord) context.CustomerPaymentTerms.Add(EditingEntity);
            else context.CustomerPaymentTerms.Update(EditingEntity);
            await context.SaveChangesAsync();
            SetSuccess("Vade koşulu kaydedildi.");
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
        // Only a successful save resets IsEditing. After an error the form stays open and no
        // reload happens.
        if (!IsEditing) await LoadDataAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A blank term replaces the copy, so the next form does not open with old values.
        EditingEntity = new CustomerPaymentTerm();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedTerm == null) return;
        if (MessageBox.Show("Bu vade koşulunu silmek istediğinize emin misiniz?", "Silme Onayı",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is removed from the table, not just marked deleted. The reload stays inside
            // the try block, so its errors are reported as a delete error.
            var entity = await context.CustomerPaymentTerms.FindAsync(SelectedTerm.Id);
            if (entity != null)
            {
                context.CustomerPaymentTerms.Remove(entity);
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sırasında hata: " + ex.Message);
        }
    }

    public bool HasUnsavedChanges() => IsEditing && Describe(EditingEntity) != _original;

    /// <summary>
    /// One change entry is built from the old and new Describe text, with '|' turned into spaces.
    /// For example, "12 3 30 True" becomes "12 3 45 True" after the due days change.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails() =>
        HasUnsavedChanges() ? [new ChangeDetail("Vade Koşulu", _original.Replace('|', ' '), Describe(EditingEntity).Replace('|', ' '))] : [];
}
