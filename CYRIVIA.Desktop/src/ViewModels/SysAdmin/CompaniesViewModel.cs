/*
 * Lists, searches, edits and saves companies, and manages each selected company's branches, on top
 * of a generic CRUD base view model. Each database operation opens its own short-lived context
 * from the injected factory, writes, and then reloads the list through LoadDataAsync, which also
 * recomputes the summary counts. NewRecord and EditRecord take a snapshot of the edit buffer that
 * HasUnsavedChanges and GetChangeDetails later compare against. Selecting a company rebuilds the
 * branch list, and each branch save or delete reselects the fresh copy of that company so its
 * branches refresh. Saving keeps at most one default company and at most one headquarters branch
 * per company.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Firma Yönetimi ViewModel - CRUD ile Branch desteği
/// </summary>
public partial class CompaniesViewModel : CrudViewModel<Company>
{
    #region Properties

    /// <summary>
    /// Branches of the selected company, rebuilt from its loaded Branches collection whenever the
    /// selected company changes. Only active branches are included.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Branch> _branches = [];

    [ObservableProperty]
    private Branch? _selectedBranch;

    /// <summary>
    /// Edit buffer for the branch form. It is always a separate object from the list entry, so
    /// edits are not visible in the list until a save and reload.
    /// </summary>
    [ObservableProperty]
    private Branch _editingBranch = new();

    [ObservableProperty]
    private bool _isEditingBranch;

    /// <summary>
    /// Decides whether SaveBranchAsync inserts EditingBranch or copies it onto the stored row.
    /// </summary>
    [ObservableProperty]
    private bool _isNewBranch;

    /// <summary>
    /// Summary counts, recomputed by UpdateStatistics after every load.
    /// </summary>
    [ObservableProperty]
    private int _activeCompanyCount;

    [ObservableProperty]
    private int _totalBranchCount;

    [ObservableProperty]
    private int _defaultCompanyCount;

    /// <summary>
    /// Must hold one of the StatusFilterOptions strings, because GetBaseQuery compares against
    /// those literals. Any value other than "Aktif" or "Pasif" applies no status filter.
    /// </summary>
    [ObservableProperty]
    private string _selectedStatusFilter = "Tumu";

    /// <summary>Orijinal firma verileri (IsDirty kontrolü için)</summary>
    private Company? _originalSnapshot;

    #endregion

    #region Abstract Property Implementations

    /// <summary>
    /// Permission code and duplicate support, returned to the base class through its abstract
    /// members.
    /// </summary>
    public override string RequiredPermissionCode => "SYS.COMPANIES.VIEW";
    public override bool SupportsDuplicate => true;

    /// <summary>
    /// The first entry matches neither branch in GetBaseQuery, so choosing it shows both active and
    /// inactive companies.
    /// </summary>
    public ObservableCollection<string> StatusFilterOptions { get; } = ["Tumu", "Aktif", "Pasif"];

    #endregion

    #region Constructor

    public CompaniesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Firmalar", "Firma tanimlari", "Domain")
    {
        // The returned task is discarded, so the constructor returns before initialization
        // finishes.
        _ = InitializeAsync();
    }

    #endregion

    /// <summary>
    /// Hook generated by ObservableProperty. It runs only when the filter value actually changes,
    /// and it starts a search without awaiting it.
    /// </summary>
    partial void OnSelectedStatusFilterChanged(string value)
    {
        _ = SearchAsync();
    }

    #region CrudViewModel Overrides

    protected override IQueryable<Company> GetBaseQuery(CyriviaDbContext context)
    {
        // Branches are eagerly included so that code reading Company.Branches on loaded items,
        // such as UpdateStatistics and OnSelectedItemChangedVirtual, needs no further query.
        var query = context.Set<Company>()
            .Include(c => c.Branches)
            .AsQueryable();

        if (SelectedStatusFilter == "Aktif")
            query = query.Where(c => c.IsActive);
        else if (SelectedStatusFilter == "Pasif")
            query = query.Where(c => !c.IsActive);

        return query;
    }

    /// <summary>
    /// A company matches if the text appears in its code, its name or its tax number. The null
    /// check keeps companies without a tax number from being evaluated against Contains.
    /// </summary>
    protected override IQueryable<Company> ApplySearchFilter(IQueryable<Company> query, string searchText)
        => query.Where(c => c.CompanyCode.Contains(searchText) || c.CompanyName.Contains(searchText)
            || (c.TaxNumber != null && c.TaxNumber.Contains(searchText)));

    protected override System.Linq.Expressions.Expression<Func<Company, object>> GetDefaultOrderExpression()
    {
        return c => c.CompanyCode;
    }

    protected override async Task LoadDataAsync()
    {
        await base.LoadDataAsync();
        // Runs after the base load so the counts reflect the newly loaded Items.
        UpdateStatistics();
    }

    /// <summary>
    /// Counts only what is in Items, not the whole table. For example, if Items came from the query
    /// with the "Pasif" filter, every item is inactive and ActiveCompanyCount becomes 0. A company
    /// whose Branches is null counts as zero branches.
    /// </summary>
    private void UpdateStatistics()
    {
        ActiveCompanyCount = Items.Count(c => c.IsActive);
        TotalBranchCount = Items.Sum(c => c.Branches?.Count ?? 0);
        DefaultCompanyCount = Items.Count(c => c.IsDefault);
    }

    protected override void NewRecord()
    {
        base.NewRecord();
        // The snapshot is taken after the base fills EditingItem, so it includes the defaults from
        // CreateNewEntity. An untouched new form therefore reports no unsaved changes.
        _originalSnapshot = CloneEntity(EditingItem);
    }

    protected override void EditRecord()
    {
        // Returns before the base call when nothing is selected, so no stale snapshot from an
        // earlier edit is replaced.
        if (SelectedItem == null) return;
        base.EditRecord();
        _originalSnapshot = CloneEntity(EditingItem);
    }

    /// <summary>
    /// Returns false when no edit has started. Null and empty strings count as equal, so a tax
    /// number that was null, typed and then cleared back to "" is not a change. Only the listed
    /// scalar fields are compared; Branches and Id are not.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        if (_originalSnapshot == null) return false;
        return (EditingItem.CompanyCode ?? "") != (_originalSnapshot.CompanyCode ?? "")
            || (EditingItem.CompanyName ?? "") != (_originalSnapshot.CompanyName ?? "")
            || (EditingItem.TaxNumber ?? "") != (_originalSnapshot.TaxNumber ?? "")
            || (EditingItem.TaxOffice ?? "") != (_originalSnapshot.TaxOffice ?? "")
            || (EditingItem.TradeRegistryNo ?? "") != (_originalSnapshot.TradeRegistryNo ?? "")
            || (EditingItem.MersisNo ?? "") != (_originalSnapshot.MersisNo ?? "")
            || (EditingItem.Address ?? "") != (_originalSnapshot.Address ?? "")
            || (EditingItem.City ?? "") != (_originalSnapshot.City ?? "")
            || (EditingItem.District ?? "") != (_originalSnapshot.District ?? "")
            || (EditingItem.PostalCode ?? "") != (_originalSnapshot.PostalCode ?? "")
            || (EditingItem.Country ?? "") != (_originalSnapshot.Country ?? "")
            || (EditingItem.Phone ?? "") != (_originalSnapshot.Phone ?? "")
            || (EditingItem.Fax ?? "") != (_originalSnapshot.Fax ?? "")
            || (EditingItem.Email ?? "") != (_originalSnapshot.Email ?? "")
            || (EditingItem.Website ?? "") != (_originalSnapshot.Website ?? "")
            || (EditingItem.DefaultBankName ?? "") != (_originalSnapshot.DefaultBankName ?? "")
            || (EditingItem.DefaultBankBranch ?? "") != (_originalSnapshot.DefaultBankBranch ?? "")
            || (EditingItem.DefaultIBAN ?? "") != (_originalSnapshot.DefaultIBAN ?? "")
            || EditingItem.IsDefault != _originalSnapshot.IsDefault
            || EditingItem.IsActive != _originalSnapshot.IsActive;
    }

    /// <summary>
    /// Builds one ChangeDetail per differing field, in the same field order and with the same
    /// null-as-empty rule as HasUnsavedChanges. The list is empty when there is no snapshot.
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;
        void chk(string field, string? oldVal, string? newVal)
        {
            var o = oldVal ?? ""; var n = newVal ?? "";
            // Only the old value is replaced with "(bos)" when empty; the new value is passed raw
            // and may be empty. For example, City null changed to "Ankara" yields ("Sehir",
            // "(bos)", "Ankara").
            if (o != n) changes.Add(new ChangeDetail(field, string.IsNullOrEmpty(o) ? "(bos)" : o, n));
        }
        chk("Firma Kodu", _originalSnapshot.CompanyCode, EditingItem.CompanyCode);
        chk("Firma Adi", _originalSnapshot.CompanyName, EditingItem.CompanyName);
        chk("Vergi No", _originalSnapshot.TaxNumber, EditingItem.TaxNumber);
        chk("Vergi Dairesi", _originalSnapshot.TaxOffice, EditingItem.TaxOffice);
        chk("Ticaret Sicil No", _originalSnapshot.TradeRegistryNo, EditingItem.TradeRegistryNo);
        chk("Mersis No", _originalSnapshot.MersisNo, EditingItem.MersisNo);
        chk("Adres", _originalSnapshot.Address, EditingItem.Address);
        chk("Sehir", _originalSnapshot.City, EditingItem.City);
        chk("Ilce", _originalSnapshot.District, EditingItem.District);
        chk("Posta Kodu", _originalSnapshot.PostalCode, EditingItem.PostalCode);
        chk("Ulke", _originalSnapshot.Country, EditingItem.Country);
        chk("Telefon", _originalSnapshot.Phone, EditingItem.Phone);
        chk("Faks", _originalSnapshot.Fax, EditingItem.Fax);
        chk("E-posta", _originalSnapshot.Email, EditingItem.Email);
        chk("Website", _originalSnapshot.Website, EditingItem.Website);
        chk("Banka Adi", _originalSnapshot.DefaultBankName, EditingItem.DefaultBankName);
        chk("Banka Sube", _originalSnapshot.DefaultBankBranch, EditingItem.DefaultBankBranch);
        chk("IBAN", _originalSnapshot.DefaultIBAN, EditingItem.DefaultIBAN);
        // Boolean fields are written as display words rather than true or false.
        if (EditingItem.IsDefault != _originalSnapshot.IsDefault)
            changes.Add(new ChangeDetail("Varsayilan", _originalSnapshot.IsDefault ? "Evet" : "Hayir", EditingItem.IsDefault ? "Evet" : "Hayir"));
        if (EditingItem.IsActive != _originalSnapshot.IsActive)
            changes.Add(new ChangeDetail("Durum", _originalSnapshot.IsActive ? "Aktif" : "Pasif", EditingItem.IsActive ? "Aktif" : "Pasif"));
        return changes;
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // If the filter was not already "Tumu", this assignment also starts SearchAsync through
        // the change hook, in addition to the explicit load below.
        SelectedStatusFilter = "Tumu";
        SearchText = string.Empty;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    /// <summary>
    /// Mevcut firmayi varsayilan yapar
    /// </summary>
    [RelayCommand]
    private async Task SetDefaultAsync()
    {
        // Makes the selected company the only default in one database round trip. It clears every
        // current default and sets the chosen one, then saves all of these changes with a single
        // SaveChangesAsync.
        if (SelectedItem == null) return;

        if (SelectedItem.IsDefault)
        {
            MessageBox.Show("Bu firma zaten varsayilan.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"'{SelectedItem.CompanyName}' firmasini varsayilan yapmak istediginizden emin misiniz?",
            "Varsayilan Firma", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Once diger tum firmalarin IsDefault'unu false yap
            var otherDefaults = await context.Set<Company>()
                .Where(c => c.IsDefault)
                .ToListAsync();
            // These entities are tracked by the same context, so the changes are written together
            // with the new default below.
            foreach (var other in otherDefaults)
                other.IsDefault = false;

            // Secili firmayi default yap
            var company = await context.Set<Company>().FindAsync(SelectedItem.Id);
            // If the company no longer exists, the other defaults are still cleared and saved,
            // which leaves no default company.
            if (company != null)
                company.IsDefault = true;

            await context.SaveChangesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Varsayilan firma ayarlanirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Starting values for a new company, which are also captured in the NewRecord snapshot.
    /// </summary>
    protected override Company CreateNewEntity()
    {
        return new Company
        {
            IsActive = true,
            Country = "Turkiye"
        };
    }

    /// <summary>
    /// Copies only the scalar fields compared by HasUnsavedChanges, plus Id. The Branches
    /// collection is not copied, so the clone is a detached buffer and snapshot rather than a full
    /// copy of the graph.
    /// </summary>
    protected override Company CloneEntity(Company source)
    {
        return new Company
        {
            Id = source.Id,
            CompanyCode = source.CompanyCode,
            CompanyName = source.CompanyName,
            TaxNumber = source.TaxNumber,
            TaxOffice = source.TaxOffice,
            TradeRegistryNo = source.TradeRegistryNo,
            MersisNo = source.MersisNo,
            Address = source.Address,
            City = source.City,
            District = source.District,
            PostalCode = source.PostalCode,
            Country = source.Country,
            Phone = source.Phone,
            Fax = source.Fax,
            Email = source.Email,
            Website = source.Website,
            DefaultBankName = source.DefaultBankName,
            DefaultBankBranch = source.DefaultBankBranch,
            DefaultIBAN = source.DefaultIBAN,
            IsDefault = source.IsDefault,
            IsActive = source.IsActive
        };
    }

    /// <summary>
    /// Checks run in order and the first failure sets its error and stops. On success any earlier
    /// error is cleared.
    /// </summary>
    protected override bool ValidateEntity(Company entity)
    {
        if (string.IsNullOrWhiteSpace(entity.CompanyCode))
        {
            SetError("Firma kodu zorunludur.");
            return false;
        }

        // The length is measured on the raw string, so leading or trailing spaces count toward the
        // 2 to 20 limit.
        if (entity.CompanyCode.Length < 2 || entity.CompanyCode.Length > 20)
        {
            SetError("Firma kodu 2-20 karakter arasinda olmalidir.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.CompanyName))
        {
            SetError("Firma adi zorunludur.");
            return false;
        }

        // A blank tax number is allowed and skips both checks. "12345678901" passes. "123-456789"
        // has a valid length of 10 but fails the digit check.
        if (!string.IsNullOrWhiteSpace(entity.TaxNumber))
        {
            if (entity.TaxNumber.Length != 10 && entity.TaxNumber.Length != 11)
            {
                SetError("Vergi numarasi 10 (tuzel) veya 11 (gercek) haneli olmalidir.");
                return false;
            }

            if (!entity.TaxNumber.All(char.IsDigit))
            {
                SetError("Vergi numarasi sadece rakamlardan olusmalidir.");
                return false;
            }
        }

        ClearError();
        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set. A return from inside the try still runs the
            // finally block.
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Duplicate kod kontrolü
            var existingCode = await context.Set<Company>()
                .FirstOrDefaultAsync(c => c.CompanyCode == EditingItem.CompanyCode && c.Id != EditingItem.Id);

            if (existingCode != null)
            {
                SetError("Bu firma kodu zaten kullaniliyor.");
                return;
            }

            // Varsayılan firma kontrolü
            if (EditingItem.IsDefault)
            {
                // The other defaults are cleared in the same context, so they commit in the same
                // SaveChangesAsync as this company. That keeps at most one default company.
                var existing = await context.Set<Company>()
                    .Where(c => c.IsDefault && c.Id != EditingItem.Id)
                    .ToListAsync();
                foreach (var item in existing)
                    item.IsDefault = false;
            }

            if (IsNewRecord)
            {
                // Adds the bound EditingItem instance itself to the context.
                context.Set<Company>().Add(EditingItem);
            }
            else
            {
                // Copies the edited values onto the tracked row, so only scalar fields change and
                // the company's branches are left alone. If the row is gone, nothing is updated
                // here, but any default clearing above is still saved and editing still closes.
                var existing = await context.Set<Company>().FindAsync(EditingItem.Id);
                if (existing != null)
                {
                    existing.CompanyCode = EditingItem.CompanyCode;
                    existing.CompanyName = EditingItem.CompanyName;
                    existing.TaxNumber = EditingItem.TaxNumber;
                    existing.TaxOffice = EditingItem.TaxOffice;
                    existing.TradeRegistryNo = EditingItem.TradeRegistryNo;
                    existing.MersisNo = EditingItem.MersisNo;
                    existing.Address = EditingItem.Address;
                    existing.City = EditingItem.City;
                    existing.District = EditingItem.District;
                    existing.PostalCode = EditingItem.PostalCode;
                    existing.Country = EditingItem.Country;
                    existing.Phone = EditingItem.Phone;
                    existing.Fax = EditingItem.Fax;
                    existing.Email = EditingItem.Email;
                    existing.Website = EditingItem.Website;
                    existing.DefaultBankName = EditingItem.DefaultBankName;
                    existing.DefaultBankBranch = EditingItem.DefaultBankBranch;
                    existing.DefaultIBAN = EditingItem.DefaultIBAN;
                    existing.IsDefault = EditingItem.IsDefault;
                    existing.IsActive = EditingItem.IsActive;
                }
            }

            await context.SaveChangesAsync();
            // The edit form is closed only after a successful save. Validation, duplicate and
            // exception paths leave it open.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Replaces the collection object rather than refilling it, so bindings receive the new
    /// instance through the generated property change. Inactive branches are left out, so a branch
    /// saved as inactive disappears from the list after the refresh.
    /// </summary>
    protected override void OnSelectedItemChangedVirtual(Company? value)
    {
        if (value != null)
        {
            Branches = new ObservableCollection<Branch>(
                value.Branches.Where(b => b.IsActive));
        }
        else
        {
            Branches.Clear();
        }
    }

    #endregion

    #region Branch Commands

    [RelayCommand]
    private void NewBranch()
    {
        // A new branch needs a company, because its CompanyId is taken from the selection.
        if (SelectedItem == null)
        {
            MessageBox.Show("Sube eklemek icin once bir firma secin.", "Uyari", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        EditingBranch = new Branch
        {
            CompanyId = SelectedItem.Id,
            IsActive = true
        };
        IsNewBranch = true;
        IsEditingBranch = true;
    }

    [RelayCommand]
    private void EditBranch()
    {
        if (SelectedBranch == null) return;

        // Works on a field-by-field copy so Cancel can simply drop the buffer.
        EditingBranch = new Branch
        {
            Id = SelectedBranch.Id,
            CompanyId = SelectedBranch.CompanyId,
            BranchCode = SelectedBranch.BranchCode,
            BranchName = SelectedBranch.BranchName,
            Address = SelectedBranch.Address,
            City = SelectedBranch.City,
            District = SelectedBranch.District,
            Phone = SelectedBranch.Phone,
            Email = SelectedBranch.Email,
            IsHeadquarters = SelectedBranch.IsHeadquarters,
            IsActive = SelectedBranch.IsActive
        };
        IsNewBranch = false;
        IsEditingBranch = true;
    }

    [RelayCommand]
    private void CancelBranch()
    {
        // Discards the buffer without touching the database. The listed branch was never modified.
        IsEditingBranch = false;
        EditingBranch = new Branch();
    }

    [RelayCommand]
    private async Task SaveBranchAsync()
    {
        // These required-field checks run before the try, so they do not toggle IsLoading.
        if (string.IsNullOrWhiteSpace(EditingBranch.BranchCode))
        {
            SetError("Sube kodu zorunludur.");
            return;
        }

        if (string.IsNullOrWhiteSpace(EditingBranch.BranchName))
        {
            SetError("Sube adi zorunludur.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Duplicate kod kontrolü (aynı firma icinde)
            var existingCode = await context.Set<Branch>()
                .FirstOrDefaultAsync(b => b.CompanyId == EditingBranch.CompanyId
                    && b.BranchCode == EditingBranch.BranchCode
                    && b.Id != EditingBranch.Id);

            if (existingCode != null)
            {
                SetError("Bu sube kodu ayni firmada zaten kullaniliyor.");
                return;
            }

            // Keeps at most one headquarters per company by clearing the flag on that company's
            // other branches. The change is saved together with this branch.
            if (EditingBranch.IsHeadquarters)
            {
                var existing = await context.Set<Branch>()
                    .Where(b => b.CompanyId == EditingBranch.CompanyId
                        && b.IsHeadquarters
                        && b.Id != EditingBranch.Id)
                    .ToListAsync();
                foreach (var item in existing)
                    item.IsHeadquarters = false;
            }

            if (IsNewBranch)
            {
                context.Set<Branch>().Add(EditingBranch);
            }
            else
            {
                // The company link is not copied, so an existing branch stays with its original
                // company.
                var existing = await context.Set<Branch>().FindAsync(EditingBranch.Id);
                if (existing != null)
                {
                    existing.BranchCode = EditingBranch.BranchCode;
                    existing.BranchName = EditingBranch.BranchName;
                    existing.Address = EditingBranch.Address;
                    existing.City = EditingBranch.City;
                    existing.District = EditingBranch.District;
                    existing.Phone = EditingBranch.Phone;
                    existing.Email = EditingBranch.Email;
                    existing.IsHeadquarters = EditingBranch.IsHeadquarters;
                    existing.IsActive = EditingBranch.IsActive;
                }
            }

            await context.SaveChangesAsync();
            IsEditingBranch = false;
            // After the reload, the selection still points at the old company object. The lookup
            // below swaps in the reloaded instance so the branch list is rebuilt from fresh data.
            // If the company is not in the reloaded Items, the old selection stays.
            await LoadDataAsync();

            // Seçili firmayı yenile
            if (SelectedItem != null)
            {
                var updated = Items.FirstOrDefault(c => c.Id == SelectedItem.Id);
                if (updated != null) SelectedItem = updated;
            }
        }
        catch (Exception ex)
        {
            SetError($"Sube kaydi sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Removes the branch row after confirmation. If the row is already gone, the save is skipped
    /// but the list is still reloaded and reselected as in SaveBranchAsync.
    /// </summary>
    [RelayCommand]
    private async Task DeleteBranchAsync()
    {
        if (SelectedBranch == null) return;

        var result = MessageBox.Show(
            $"'{SelectedBranch.BranchName}' subesini silmek istediginizden emin misiniz?",
            "Silme Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            var branch = await context.Set<Branch>().FindAsync(SelectedBranch.Id);
            if (branch != null)
            {
                context.Set<Branch>().Remove(branch);
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();

            if (SelectedItem != null)
            {
                var updated = Items.FirstOrDefault(c => c.Id == SelectedItem.Id);
                if (updated != null) SelectedItem = updated;
            }
        }
        catch (Exception ex)
        {
            SetError($"Sube silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion
}
