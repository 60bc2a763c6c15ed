/*
 * Generic base view model for list-and-edit pages over one entity type, with paging, search,
 * create, edit, duplicate and delete backed by Entity Framework. Derived classes supply the query,
 * the search filter, the ordering, entity creation, cloning and validation through the abstract
 * members. Each operation opens its own short-lived context from the factory and, after a save or
 * delete, reloads the current page through LoadDataAsync. Edits happen on a separate EditingItem
 * copy, so the bound list changes only after a reload.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Desktop.ViewModels;

public abstract partial class CrudViewModel<TEntity> : PageViewModel where TEntity : BaseEntity, new()
{
    protected readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<TEntity> _items = new();

    /// <summary>
    /// Working copy bound to the edit form; it is replaced on new, edit, duplicate and cancel
    /// rather than mutated in place.
    /// </summary>
    [ObservableProperty]
    private TEntity _editingItem = new();

    [ObservableProperty]
    private TEntity? _selectedItem;

    /// <summary>
    /// Survives a selection being cleared, because only non-null selections overwrite it, so
    /// OnNavigatedBack can reselect the same row later.
    /// </summary>
    private int? _lastSelectedItemId;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// One-based page number; LoadDataAsync skips (CurrentPage - 1) * PageSize rows.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    protected CrudViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, string title, string description, string icon)
        : base(title, description, icon)
    {
        _contextFactory = contextFactory;
    }

    public virtual async Task InitializeAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    protected virtual async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // A fresh context per load, disposed at the end of the method, so the returned
            // entities are not tracked afterwards.
            await using var context = await _contextFactory.CreateDbContextAsync();

            var query = GetBaseQuery(context);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                query = ApplySearchFilter(query, SearchText);
            }

            // Counted after the search filter but before paging, so TotalCount is the size of the
            // whole filtered set and drives NextPageAsync.
            TotalCount = await query.CountAsync();

            // Example: page 3 with PageSize 50 skips 100 rows and takes rows 101 to 150.
            var items = await query
                .OrderBy(GetDefaultOrderExpression())
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // The existing collection is cleared and refilled, so views bound to this instance
            // keep their binding.
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }

            OnPropertyChanged(nameof(Items));
        }
        catch (Exception ex)
        {
            SetError($"Veri yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    protected virtual async Task SearchAsync()
    {
        // Resetting to page one keeps a narrower filter from leaving the view on a page past the
        // last result.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    protected virtual void NewRecord()
    {
        EditingItem = CreateNewEntity();
        IsNewRecord = true;
        IsEditing = true;
        // Setting null does not clear _lastSelectedItemId, since OnSelectedItemChanged only stores
        // non-null values.
        SelectedItem = null;
    }

    [RelayCommand]
    protected virtual void EditRecord()
    {
        if (SelectedItem == null) return;

        // A clone is edited so that cancelling leaves the row in Items untouched.
        EditingItem = CloneEntity(SelectedItem);
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    protected virtual async Task SaveAsync()
    {
        try
        {
            // Validation failure returns early; the finally block still sets IsLoading to false.
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                context.Set<TEntity>().Add(EditingItem);
            }
            else
            {
                // Returns null when no stored row matches EditingItem; then an error is set and
                // SaveChangesAsync is not reached.
                var hedefTakipli = await DetachedUpdateHelper.YukleVeKopyalaAsync(context, EditingItem);
                if (hedefTakipli == null)
                {
                    SetError("Kayıt bulunamadı (başka oturumda silinmiş olabilir).");
                    return;
                }
            }

            // The entry is queued on the same context before SaveChangesAsync, with "Create" or
            // "Update" and a null id for new records, whose Id is not yet assigned.
            context.Denetle(
                DenetimYardimcisi.ModulEtiketi(typeof(TEntity)),
                IsNewRecord ? "Create" : "Update",
                typeof(TEntity).Name,
                IsNewRecord ? null : EditingItem.Id,
                (IsNewRecord ? "Oluşturuldu" : "Güncellendi") + ": " + DenetimYardimcisi.KayitEtiketi(EditingItem),
                null,
                "INFO");

            await context.SaveChangesAsync();

            // Editing is closed only after a successful save; on an exception the form stays open
            // with the error shown.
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
    protected virtual void CancelEdit()
    {
        IsEditing = false;
        EditingItem = new TEntity();
    }

    [RelayCommand]
    protected virtual async Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        // Confirmation is asked before the try block, so a refusal leaves IsLoading and the error
        // state unchanged.
        var result = System.Windows.MessageBox.Show(
            "Bu kaydi silmek istediginizden emin misiniz?",
            "Silme Onay",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is looked up again by Id in the new context; if it no longer exists nothing
            // is removed, but the list is still reloaded.
            var entityToDelete = await context.Set<TEntity>().FindAsync(SelectedItem.Id);

            if (entityToDelete != null)
            {
                context.Set<TEntity>().Remove(entityToDelete);
                // Hard deletes are recorded with the "CRITICAL" level, in the same
                // SaveChangesAsync call as the removal.
                context.Denetle(DenetimYardimcisi.ModulEtiketi(typeof(TEntity)),
                    "HardDelete", typeof(TEntity).Name, entityToDelete.Id,
                    $"Kalıcı silindi: {DenetimYardimcisi.KayitEtiketi(entityToDelete)}", null, "CRITICAL");
                await context.SaveChangesAsync();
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
    protected virtual async Task DeleteSelectedAsync()
    {
        await DeleteAsync();
    }

    [RelayCommand]
    protected virtual Task DuplicateAsync()
    {
        // Does nothing unless a row is selected and the derived class turns SupportsDuplicate on;
        // the default is false.
        if (SelectedItem == null) return Task.CompletedTask;
        if (!SupportsDuplicate) return Task.CompletedTask;

        var clone = CloneEntity(SelectedItem);
        // Id 0 together with IsNewRecord makes SaveAsync add the copy as a new row.
        clone.Id = 0;
        EditingItem = clone;
        IsNewRecord = true;
        IsEditing = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual Task ViewDetailsAsync()
    {
        // Override in derived classes
        return Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    protected virtual async Task NextPageAsync()
    {
        // Example: page 2 of size 50 with 120 rows gives 100 < 120, so page 3 loads rows 101 to
        // 120; with exactly 100 rows it stays on page 2.
        if (CurrentPage * PageSize < TotalCount)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    protected virtual async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    protected virtual Task ExportAsync()
    {
        System.Windows.MessageBox.Show("Excel aktarımı yakın zamanda eklenecek.", "Bilgi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual Task ExportExcelAsync()
    {
        System.Windows.MessageBox.Show("Excel aktarımı yakın zamanda eklenecek.", "Bilgi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    [RelayCommand]
    protected virtual Task ExportPdfAsync()
    {
        System.Windows.MessageBox.Show("PDF aktarımı yakın zamanda eklenecek.", "Bilgi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override void OnNavigatedBack()
    {
        // Only acts when a selection was remembered and none is current.
        if (_lastSelectedItemId.HasValue && SelectedItem == null)
        {
            // Queued at Loaded priority so it runs after pending layout and loading work; the
            // null-conditional skips it when no Application exists.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    if (SelectedItem == null && Items != null)
                    {
                        // Leaves SelectedItem null if the remembered row is not on the current
                        // page.
                        SelectedItem = Items.FirstOrDefault(x => x.Id == _lastSelectedItemId);
                    }
                }));
        }
    }

    /// <summary>
    /// Override in derived classes for additional SelectedItem change handling.
    /// </summary>
    protected virtual void OnSelectedItemChangedVirtual(TEntity? value) { }

    /// <summary>
    /// Hook called by the generated SelectedItem setter; the derived-class handler runs before the
    /// remembered id is updated.
    /// </summary>
    partial void OnSelectedItemChanged(TEntity? value)
    {
        OnSelectedItemChangedVirtual(value);
        if (value != null)
            _lastSelectedItemId = value.Id;
    }

    /// <summary>
    /// GetBaseQuery, ApplySearchFilter and GetDefaultOrderExpression build the query in
    /// LoadDataAsync, while the other three serve NewRecord, EditRecord, DuplicateAsync and
    /// SaveAsync.
    /// </summary>
    protected abstract IQueryable<TEntity> GetBaseQuery(CyriviaDbContext context);
    protected abstract IQueryable<TEntity> ApplySearchFilter(IQueryable<TEntity> query, string searchText);
    protected abstract System.Linq.Expressions.Expression<Func<TEntity, object>> GetDefaultOrderExpression();
    protected abstract TEntity CreateNewEntity();
    protected abstract TEntity CloneEntity(TEntity source);
    protected abstract bool ValidateEntity(TEntity entity);

    /// <summary>
    /// Feature flags that derived pages override; all default to false.
    /// </summary>
    public virtual bool HasDetailsPage => false;
    public virtual bool SupportsDuplicate => false;
    public virtual bool HasReports => false;
}
