/*
 * Lists supplier notes from an EF Core database for a WPF page, filtered by a supplier and a
 * search text, shown one page at a time, with summary counts, and lets the user create, edit and
 * delete notes. LoadDataAsync is the hub: search, save, delete, refresh and paging all call it,
 * and picking a supplier triggers it. Editing works on a separate SupplierNote in EditingEntity,
 * and a snapshot taken when editing starts lets HasUnsavedChanges and GetChangeDetails report what
 * differs. The navigation context is shared with the sibling supplier pages: the constructor reads
 * a supplier filter and a return page from it, and the navigation commands write to it before
 * MainViewModel switches pages.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Tedarikçi notları yönetim ViewModel'ı
/// </summary>
public partial class SupplierNotesViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context, so no tracked entity outlives a single
    /// load, save or delete.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly INavigationContext _navigationContext;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty]
    private ObservableCollection<SupplierNote> _notes = new();

    [ObservableProperty]
    private SupplierNote? _selectedNote;

    [ObservableProperty]
    private SupplierNote _editingEntity = new();

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = new();

    [ObservableProperty]
    private BusinessPartner? _selectedSupplier;

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _filteredSuppliers = new();

    [ObservableProperty]
    private string _supplierSearchText = string.Empty;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 100;

    [ObservableProperty]
    private int _filteredCount;

    [ObservableProperty]
    private int _totalNotes;

    [ObservableProperty]
    private int _pendingReminders;

    [ObservableProperty]
    private int _activeNotes;

    [ObservableProperty]
    private int _thisMonthCount;

    [ObservableProperty]
    private string? _filterSupplierName;

    [ObservableProperty]
    private bool _hasNavigationFilter;

    /// <summary>
    /// When set, this id takes precedence over SelectedSupplier in LoadDataAsync. Only
    /// ClearFiltersAsync resets it.
    /// </summary>
    private int? _navigationSupplierId;
    /// <summary>
    /// Page that NavigateBack returns to. When null, NavigateBack falls back to the suppliers list.
    /// </summary>
    private Type? _sourcePageType = null;

    /// <summary>
    /// Example: FilteredCount 250 with PageSize 100 gives Ceiling(2.5) = 3. FilteredCount 0 still
    /// gives 1 because of Math.Max. The PageSize check avoids dividing by zero.
    /// </summary>
    public int TotalPages => PageSize <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling((double)FilteredCount / PageSize));

    /// <summary>
    /// Edit-time values keyed by property name. It is empty until the first NewNote or EditNote.
    /// </summary>
    private Dictionary<string, object?> _originalSnapshot = new();

    public SupplierNotesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        INavigationContext navigationContext,
        IServiceProvider serviceProvider)
        : base("Tedarikci Notlari", "Tedarikci notlari yonetimi", "NotePlusOutline")
    {
        _contextFactory = contextFactory;
        _navigationContext = navigationContext;
        _serviceProvider = serviceProvider;

        // Navigation context'ten gelen tedarikçi filtresini uygula
        if (_navigationContext.SupplierId.HasValue)
        {
            // These assign backing fields directly, so no property change notification and no
            // generated On...Changed hook runs during construction.
            _navigationSupplierId = _navigationContext.SupplierId;
            _filterSupplierName = _navigationContext.SupplierName;
            _hasNavigationFilter = true;
        }

        // Navigation context'ten gelen kaynak sayfa bilgisi
        _sourcePageType = _navigationContext.SourcePageType;
    }

    #region Navigation

    [RelayCommand]
    private void NavigateBack()
    {
        // Navigation context'i temizle
        _navigationContext.Clear();

        // Kaynak sayfaya dön (varsayılan: Tedarikçiler)
        var sourcePageType = _sourcePageType ?? typeof(SuppliersViewModel);
        // The context is cleared even if MainViewModel cannot be resolved. In that case no
        // navigation happens.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel mainViewModel)
        {
            mainViewModel.GoBackToOrNavigate(sourcePageType);
        }
    }

    #endregion

    #region Data Loading

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // While IsLoading is true, OnSelectedSupplierChanged ignores selection changes, so a
            // load never starts another load.
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Tedarikçileri yükle
            if (Suppliers.Count == 0)
                Suppliers = new ObservableCollection<BusinessPartner>(await context.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && !b.IsDeleted && (b.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Supplier || b.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync());
            // Rebuilds the picker list after a possible first load, so the picker is populated
            // even when no supplier search text has been typed.
            UpdateFilteredSuppliers();

            var query = context.SupplierNotes
                .Include(n => n.Supplier)
                .AsQueryable();

            // SupplierFilter varsa uygula
            if (_navigationSupplierId.HasValue)
            {
                // A supplier filter that arrived through navigation wins over the supplier picked
                // in this page.
                query = query.Where(n => n.SupplierId == _navigationSupplierId.Value);
            }
            else if (SelectedSupplier != null)
            {
                // The id is copied into a local so the query captures a fixed value rather than
                // re-reading the property.
                var selectedSupplierId = SelectedSupplier.Id;
                query = query.Where(n => n.SupplierId == selectedSupplierId);
            }

            // SearchText varsa uygula
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Lower-casing both sides gives a case-insensitive substring match on subject,
                // content or supplier name. This uses plain ToLower rather than the TurkishSearch
                // normalization used by the supplier picker.
                var searchLower = SearchText.ToLower();
                query = query.Where(n =>
                    (n.Subject != null && n.Subject.ToLower().Contains(searchLower)) ||
                    (n.Content != null && n.Content.ToLower().Contains(searchLower)) ||
                    (n.Supplier != null && n.Supplier.CompanyName != null && n.Supplier.CompanyName.ToLower().Contains(searchLower)));
            }

            // The count is taken before Skip/Take, so FilteredCount covers every match, not just
            // this page. Its change hook refreshes TotalPages.
            var totalCount = await query.CountAsync();
            FilteredCount = totalCount;

            // Sorting descending on IsReminded == false puts not-yet-reminded notes first, then
            // the latest reminder date, then the newest creation date. Example: page 3 with size
            // 100 skips 200 rows.
            var notes = await query
                .OrderByDescending(n => n.IsReminded == false)
                .ThenByDescending(n => n.ReminderDate)
                .ThenByDescending(n => n.CreatedDate)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            Notes = new ObservableCollection<SupplierNote>(notes);

            // Summary hesapla
            TotalNotes = await context.SupplierNotes.CountAsync();
            // These summary counts run against the whole table and ignore the supplier and search
            // filters. A pending reminder needs both an unset IsReminded flag and a reminder date.
            PendingReminders = await context.SupplierNotes.CountAsync(n => !n.IsReminded && n.ReminderDate != null);
            ActiveNotes = await context.SupplierNotes.CountAsync(n => n.IsActive && !n.IsDeleted);
            // The first day of the current month in local time. Any note created on or after it is
            // counted.
            var startOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            ThisMonthCount = await context.SupplierNotes.CountAsync(n => n.CreatedDate >= startOfMonth);

            // The Notes collection was replaced, so the old selection no longer points into it.
            SelectedNote = null;
            // TotalPages is raised here as well, because FilteredCount's hook does not fire when
            // the count is unchanged.
            OnPropertyChanged(nameof(TotalPages));
        }
        catch (Exception ex)
        {
            // Errors are reported through SetError rather than thrown, and the finally block still
            // clears IsLoading.
            SetError($"Tedarikçi notları yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A new supplier choice restarts at page 1 and reloads through the command without awaiting
    /// it. Changes made during a load are ignored.
    /// </summary>
    partial void OnSelectedSupplierChanged(BusinessPartner? value)
    {
        if (IsLoading) return;
        CurrentPage = 1;
        _ = LoadDataCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The current selection stays in the list even when it does not match the search, so the
    /// picker never drops it. An empty or whitespace search keeps every supplier.
    /// </summary>
    private void UpdateFilteredSuppliers()
    {
        var currentSelection = SelectedSupplier;
        var searchText = TurkishSearch.Normalize(SupplierSearchText);

        var filtered = new List<BusinessPartner>();

        foreach (var s in Suppliers)
        {
            if (string.IsNullOrWhiteSpace(searchText) ||
                TurkishSearch.NormalizedContains(s.CompanyName, searchText) ||
                TurkishSearch.NormalizedContains(s.PartnerCode, searchText) ||
                s == currentSelection)
            {
                filtered.Add(s);
            }
        }

        FilteredSuppliers = new ObservableCollection<BusinessPartner>(filtered);

        if (currentSelection != null)
        {
            var matchingItem = FilteredSuppliers.FirstOrDefault(c => c.Id == currentSelection.Id);
            if (matchingItem != null)
            {
                // This writes the backing field and raises PropertyChanged by hand. Doing so skips
                // OnSelectedSupplierChanged, so re-pointing the selection into the new collection
                // does not trigger a reload.
                _selectedSupplier = matchingItem;
                OnPropertyChanged(nameof(SelectedSupplier));
            }
        }
    }

    partial void OnSupplierSearchTextChanged(string value)
    {
        UpdateFilteredSuppliers();
    }

    partial void OnFilteredCountChanged(int value)
    {
        OnPropertyChanged(nameof(TotalPages));
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Every filter source is reset, including the navigation filter. Clearing the shared
        // context stops sibling pages from picking up the old supplier.
        SearchText = string.Empty;
        SupplierSearchText = string.Empty;
        SelectedSupplier = null;
        FilterSupplierName = null;
        HasNavigationFilter = false;
        _navigationSupplierId = null;

        _navigationContext.Clear();
        CurrentPage = 1;
        await LoadDataAsync();
    }

    #endregion

    #region New/Edit/Delete

    [RelayCommand]
    private void NewNote()
    {
        // SupplierId is taken from SelectedSupplier. A supplier that only arrived as a navigation
        // filter is not enough to create a note.
        if (SelectedSupplier == null)
        {
            SetError("Lutfen once tedarikci secin!");
            return;
        }

        // Clearing the picker search rebuilds FilteredSuppliers, and the current selection is
        // preserved.
        SupplierSearchText = string.Empty;

        // ReminderDate is left null, so a new note does not count as a pending reminder until a
        // date is set.
        EditingEntity = new SupplierNote
        {
            SupplierId = SelectedSupplier.Id,
            Subject = string.Empty,
            Content = string.Empty,
            IsPrivate = false,
            IsReminded = false,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private void EditNote()
    {
        if (SelectedNote == null) return;

        SupplierSearchText = string.Empty;

        // Fields are copied into a fresh entity, so edits do not alter the note in the list until
        // it is saved and reloaded. The Supplier navigation property is not copied.
        EditingEntity = new SupplierNote
        {
            Id = SelectedNote.Id,
            SupplierId = SelectedNote.SupplierId,
            Subject = SelectedNote.Subject,
            Content = SelectedNote.Content,
            IsPrivate = SelectedNote.IsPrivate,
            ReminderDate = SelectedNote.ReminderDate,
            IsReminded = SelectedNote.IsReminded,
            IsActive = SelectedNote.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so a rejected save never shows the loading
            // state.
            if (string.IsNullOrWhiteSpace(EditingEntity.Subject))
            {
                SetError("Konu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingEntity.Content))
            {
                SetError("Icerik bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // A new record is inserted as-is. An existing one is attached and updated field by
                // field below.
                context.SupplierNotes.Add(EditingEntity);
                SuccessMessage = "Not basariyla olusturuldu.";
            }
            else
            {
                // Only the fields copied above are marked as modified, so the columns that were not
                // copied keep their stored values.
                context.SupplierNotes.Attach(EditingEntity);
                var entry = context.Entry(EditingEntity);
                entry.Property(n => n.SupplierId).IsModified = true;
                entry.Property(n => n.Subject).IsModified = true;
                entry.Property(n => n.Content).IsModified = true;
                entry.Property(n => n.IsPrivate).IsModified = true;
                entry.Property(n => n.ReminderDate).IsModified = true;
                entry.Property(n => n.IsReminded).IsModified = true;
                entry.Property(n => n.IsActive).IsModified = true;
                SuccessMessage = "Not basariyla guncellendi.";
            }

            // After the write, editing ends and the list reloads. LoadDataAsync manages IsLoading
            // itself, and this finally clears it again.
            await context.SaveChangesAsync();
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

    [RelayCommand]
    private void CancelEdit()
    {
        // The snapshot is kept, but HasUnsavedChanges returns false once IsEditing is false.
        IsEditing = false;
        EditingEntity = new SupplierNote();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (SelectedNote == null) return;

        // A blocking Yes/No prompt runs before any database work. Any answer other than Yes leaves
        // without deleting.
        var result = MessageBox.Show(
            "Bu notu silmek istediginizden emin misiniz?",
            "Silme Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is looked up by id in a fresh context. If it is already gone, nothing is
            // removed and no message is set, but the list still reloads.
            var entity = await context.SupplierNotes.FindAsync(SelectedNote.Id);
            if (entity != null)
            {
                context.SupplierNotes.Remove(entity);
                await context.SaveChangesAsync();
                SuccessMessage = "Not basariyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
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

    #endregion

    #region Pagination Commands

    /// <summary>
    /// Each paging command reloads only when the page actually changes. Example: with FilteredCount
    /// 250, TotalPages is 3, so NextPage on page 3 does nothing.
    /// </summary>
    [RelayCommand]
    private async Task FirstPageAsync()
    {
        if (CurrentPage != 1) { CurrentPage = 1; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1) { CurrentPage--; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        if (CurrentPage < TotalPages) { CurrentPage++; await LoadDataAsync(); }
    }

    [RelayCommand]
    private async Task LastPageAsync()
    {
        if (CurrentPage != TotalPages) { CurrentPage = TotalPages; await LoadDataAsync(); }
    }

    #endregion

    #region Navigation

    /// <summary>
    /// The supplier of the selected note, loaded by the Include in LoadDataAsync, wins over the
    /// picked supplier. The navigation filter id is not consulted.
    /// </summary>
    private int? GetSelectedSupplierId()
    {
        return SelectedNote?.Supplier?.Id ?? SelectedSupplier?.Id;
    }

    private string? GetSelectedSupplierName()
    {
        // The name is chosen with the same precedence as the id, so the pair passed to the next
        // page refers to one supplier.
        return SelectedNote?.Supplier != null ? SelectedNote.Supplier.CompanyName : SelectedSupplier?.CompanyName;
    }

    [RelayCommand]
    private void NavigateToContacts()
    {
        // The four NavigateTo commands share this pattern: resolve a supplier, refuse without one,
        // store it in the shared context, then switch pages.
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lutfen bir tedarikci secin!");
            return;
        }

        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierContactsViewModel>();
    }

    [RelayCommand]
    private void NavigateToAddresses()
    {
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lutfen bir tedarikci secin!");
            return;
        }

        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierAddressesViewModel>();
    }

    [RelayCommand]
    private void NavigateToEInvoice()
    {
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lutfen bir tedarikci secin!");
            return;
        }

        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierEInvoiceViewModel>();
    }

    [RelayCommand]
    private void NavigateToCredit()
    {
        var supplierId = GetSelectedSupplierId();
        var supplierName = GetSelectedSupplierName();

        if (!supplierId.HasValue)
        {
            SetError("Lutfen bir tedarikci secin!");
            return;
        }

        _navigationContext.SetSupplierFilter(supplierId.Value, supplierName);
        NavigateToPage<SupplierCreditViewModel>();
    }

    private void NavigateToPage<T>() where T : BaseViewModel
    {
        // This page's type and title are recorded as the source, so the target page can return
        // here the way this page's constructor reads SourcePageType.
        _navigationContext.SourcePageType = GetType();
        _navigationContext.SourcePageTitle = PageTitle;
        // The breadcrumb uses the supplier name just stored in the context, or an empty string
        // when none was given.
        var supplierName = _navigationContext.SupplierName ?? "";

        var mainViewModel = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
        mainViewModel?.NavigateTo(typeof(T), $"Ana Sayfa / Tedarikciler / {supplierName}", true);
    }

    #endregion

    #region Change Tracking

    private void CaptureSnapshot()
    {
        // SupplierId is not captured, so changing only the supplier does not count as an unsaved
        // change.
        _originalSnapshot = new Dictionary<string, object?>
        {
            ["Subject"] = EditingEntity.Subject,
            ["Content"] = EditingEntity.Content,
            ["ReminderDate"] = EditingEntity.ReminderDate,
            ["IsPrivate"] = EditingEntity.IsPrivate,
            ["IsReminded"] = EditingEntity.IsReminded,
            ["IsActive"] = EditingEntity.IsActive
        };
    }

    public bool HasUnsavedChanges()
    {
        // Returns false when not editing, or before any snapshot exists.
        if (!IsEditing || _originalSnapshot.Count == 0) return false;

        // Text compares with null treated as empty, so null and "" are equal. Other fields use
        // boxed Equals, where a null ReminderDate matches only another null.
        return (_originalSnapshot.GetValueOrDefault("Subject")?.ToString() ?? "") != (EditingEntity.Subject ?? "")
            || (_originalSnapshot.GetValueOrDefault("Content")?.ToString() ?? "") != (EditingEntity.Content ?? "")
            || !Equals(_originalSnapshot.GetValueOrDefault("ReminderDate"), EditingEntity.ReminderDate)
            || !Equals(_originalSnapshot.GetValueOrDefault("IsPrivate"), EditingEntity.IsPrivate)
            || !Equals(_originalSnapshot.GetValueOrDefault("IsReminded"), EditingEntity.IsReminded)
            || !Equals(_originalSnapshot.GetValueOrDefault("IsActive"), EditingEntity.IsActive);
    }

    public List<ViewModels.Base.ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ViewModels.Base.ChangeDetail>();
        // Unlike HasUnsavedChanges, this does not check IsEditing. Text is compared with Equals,
        // so null and "" count as different here.
        if (_originalSnapshot.Count == 0) return changes;

        void Add(string key, string label, object? current)
        {
            // A missing before or after value is shown as "(bos)".
            if (!Equals(_originalSnapshot.GetValueOrDefault(key), current))
                changes.Add(new ViewModels.Base.ChangeDetail(label, _originalSnapshot.GetValueOrDefault(key)?.ToString() ?? "(bos)", current?.ToString() ?? "(bos)"));
        }

        Add("Subject", "Konu", EditingEntity.Subject);
        Add("Content", "Icerik", EditingEntity.Content);
        Add("ReminderDate", "Hatirlatma", EditingEntity.ReminderDate);

        // Flags are shown as Evet/Hayir, and IsActive as Aktif/Pasif. The ?? false guard keeps the
        // cast from failing on a missing key.
        if (!Equals(_originalSnapshot.GetValueOrDefault("IsPrivate"), EditingEntity.IsPrivate))
            changes.Add(new ViewModels.Base.ChangeDetail("Ozel Not", (bool)(_originalSnapshot.GetValueOrDefault("IsPrivate") ?? false) ? "Evet" : "Hayir", EditingEntity.IsPrivate ? "Evet" : "Hayir"));
        if (!Equals(_originalSnapshot.GetValueOrDefault("IsReminded"), EditingEntity.IsReminded))
            changes.Add(new ViewModels.Base.ChangeDetail("Hatirlatildi", (bool)(_originalSnapshot.GetValueOrDefault("IsReminded") ?? false) ? "Evet" : "Hayir", EditingEntity.IsReminded ? "Evet" : "Hayir"));
        if (!Equals(_originalSnapshot.GetValueOrDefault("IsActive"), EditingEntity.IsActive))
            changes.Add(new ViewModels.Base.ChangeDetail("Durum", (bool)(_originalSnapshot.GetValueOrDefault("IsActive") ?? false) ? "Aktif" : "Pasif", EditingEntity.IsActive ? "Aktif" : "Pasif"));

        return changes;
    }

    #endregion
}
