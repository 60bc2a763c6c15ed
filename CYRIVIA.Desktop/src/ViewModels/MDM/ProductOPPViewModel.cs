/*
 * Backs a paged list and an edit form for operation procedures, loading them from the database
 * with optional text, product and status filters plus summary counts. Each command opens its own
 * short-lived context from the factory, so the entities it shows are detached once a load
 * finishes. Editing works on a copy held in EditingProcedure, which SaveAsync inserts or updates
 * and then reloads the list. New, edit and duplicate each take a snapshot of the form so
 * HasUnsavedChanges and GetChangeDetails can report field-by-field differences. Deletion asks for
 * confirmation and removes the procedure's steps together with it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductOPPViewModel : PageViewModel
{
    /// <summary>
    /// Every load, save and delete creates its own context from this factory and disposes it, so no
    /// change tracking carries over between commands.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<OperationProcedure> _procedures = new();

    [ObservableProperty]
    private OperationProcedure? _selectedProcedure;

    /// <summary>
    /// Form copy of the procedure being created or edited; list items are not changed by typing in
    /// the form.
    /// </summary>
    [ObservableProperty]
    private OperationProcedure _editingProcedure = new();

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _approvedCount;

    [ObservableProperty]
    private int _draftCount;

    [ObservableProperty]
    private int _ccpCount;

    /// <summary>
    /// One-based page index; search and clearing filters reset it to 1, and the page commands move
    /// it by one.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private string _paginationInfo = string.Empty;

    [ObservableProperty]
    private bool _canGoPrevious;

    [ObservableProperty]
    private bool _canGoNext;

    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    private Product? _selectedProduct;

    [ObservableProperty]
    private Product? _filterProduct;

    [ObservableProperty]
    private ProcedureStatus? _filterStatus;

    /// <summary>
    /// Expression-bodied, so EnumHelper is called again on every read.
    /// </summary>
    public List<EnumDisplayItem<ProcedureStatus>> Statuses => EnumHelper.GetDisplayItems<ProcedureStatus>();

    public ProductOPPViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Uretim Prosedurleri", "Standart operasyon prosedurleri ve uretim adimlari", "ClipboardList")
    {
        _contextFactory = contextFactory;
        // Started without awaiting, so the constructor returns before any data arrives; both
        // awaited methods catch their own exceptions and report them through SetError.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        // Lookups load before procedures, so the product list is in place when the first page
        // appears.
        await LoadLookupsAsync();
        await LoadDataAsync();
    }

    private async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Only active products are listed, so EditRecord finds no SelectedProduct for a
            // procedure whose product is inactive, and SaveAsync then asks for a product.
            var products = await context.Products
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductName)
                .ToListAsync();

            Products = new ObservableCollection<Product>(products);
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yuklenirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        ClearError();

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var query = context.OperationProcedures
                .Include(p => p.Product)
                .Include(p => p.Steps)
                .AsQueryable();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both sides are lowered so the match ignores case; the lowered comparison is part
                // of the query sent to the database.
                var search = SearchText.ToLower();
                query = query.Where(p =>
                    p.ProcedureCode.ToLower().Contains(search) ||
                    p.ProcedureName.ToLower().Contains(search) ||
                    (p.Product != null && p.Product.ProductName.ToLower().Contains(search)));
            }

            if (FilterProduct != null)
            {
                query = query.Where(p => p.ProductId == FilterProduct.Id);
            }

            if (FilterStatus.HasValue)
            {
                query = query.Where(p => p.Status == FilterStatus.Value);
            }

            // The four counts run as separate queries over the filtered query, so they describe
            // every filtered row, not only the current page.
            TotalCount = await query.CountAsync();
            ApprovedCount = await query.CountAsync(p => p.Status == ProcedureStatus.Approved);
            DraftCount = await query.CountAsync(p => p.Status == ProcedureStatus.Draft);
            // Counts procedures that have at least one step marked as a critical control point.
            CcpCount = await query.CountAsync(p => p.Steps.Any(s => s.IsCriticalControlPoint));

            // With page 3 and size 50, 100 rows are skipped and rows 101 to 150 are requested.
            var skip = (CurrentPage - 1) * PageSize;

            var procedures = await query
                .OrderBy(p => p.ProcedureCode)
                .Skip(skip)
                .Take(PageSize)
                .ToListAsync();

            // The collection is replaced as a whole, which raises one property change instead of
            // per-item notifications.
            Procedures = new ObservableCollection<OperationProcedure>(procedures);
            UpdatePaginationInfo();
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

    private void UpdatePaginationInfo()
    {
        // With 120 rows, page 3 and size 50: start 101, end min(150, 120) = 120, giving "101-120 /
        // 120" and no next page since 150 is not below 120; with 0 rows it gives "0-0 / 0".
        var start = TotalCount > 0 ? ((CurrentPage - 1) * PageSize) + 1 : 0;
        var end = Math.Min(CurrentPage * PageSize, TotalCount);
        PaginationInfo = $"{start}-{end} / {TotalCount}";
        CanGoPrevious = CurrentPage > 1;
        CanGoNext = CurrentPage * PageSize < TotalCount;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new filter can yield fewer rows, so starting again from page 1 avoids landing past the
        // last page.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        FilterProduct = null;
        FilterStatus = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewRecord()
    {
        EditingProcedure = new OperationProcedure
        {
            ProcedureCode = string.Empty,
            ProcedureName = string.Empty,
            Version = 1,
            Status = ProcedureStatus.Draft,
            EffectiveDate = DateTime.Today
        };
        SelectedProduct = null;
        IsNewRecord = true;
        IsEditing = true;
        // Taken after the defaults are set, so an untouched new form reports no changes.
        CaptureSnapshot();
    }

    [RelayCommand]
    private void Edit(OperationProcedure procedure)
    {
        if (procedure == null) return;
        SelectedProcedure = procedure;
        EditRecord();
    }

    [RelayCommand]
    private void EditRecord()
    {
        if (SelectedProcedure == null) return;

        // Scalar fields are copied one by one; the Product and Steps navigations are left out, so
        // saving the copy writes only these columns.
        EditingProcedure = new OperationProcedure
        {
            Id = SelectedProcedure.Id,
            ProductId = SelectedProcedure.ProductId,
            ProcedureCode = SelectedProcedure.ProcedureCode,
            ProcedureName = SelectedProcedure.ProcedureName,
            Description = SelectedProcedure.Description,
            Version = SelectedProcedure.Version,
            Status = SelectedProcedure.Status,
            EffectiveDate = SelectedProcedure.EffectiveDate,
            ExpiryDate = SelectedProcedure.ExpiryDate,
            ApprovedById = SelectedProcedure.ApprovedById,
            ApprovedDate = SelectedProcedure.ApprovedDate
        };

        // Matched by Id against the loaded lookup list so the product selector shows the same
        // instance it holds.
        SelectedProduct = Products.FirstOrDefault(p => p.Id == SelectedProcedure.ProductId);
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set; the first failing check reports its message
            // and stops the save.
            if (SelectedProduct == null)
            {
                SetError("Ürün seçilmelidir!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProcedure.ProcedureCode))
            {
                SetError("Prosedur kodu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingProcedure.ProcedureName))
            {
                SetError("Prosedur adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            // The product chosen in the selector decides ProductId, overriding whatever the copy
            // held.
            EditingProcedure.ProductId = SelectedProduct.Id;

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                context.OperationProcedures.Add(EditingProcedure);
            }
            else
            {
                // Update attaches the detached copy by its Id and marks it modified, so its values
                // overwrite the stored row.
                context.OperationProcedures.Update(EditingProcedure);
            }

            await context.SaveChangesAsync();
            // The form closes only after a successful save; on an exception it stays open with the
            // error shown.
            IsEditing = false;
            // The reload sets and clears IsLoading itself, and the finally below clears it again.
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
        IsEditing = false;
        EditingProcedure = new OperationProcedure();
    }

    [RelayCommand]
    private async Task DeleteProcedure(OperationProcedure procedure)
    {
        if (procedure == null) return;
        SelectedProcedure = procedure;
        await DeleteSelectedAsync();
    }

    [RelayCommand]
    private async Task DeleteSelectedAsync()
    {
        if (SelectedProcedure == null) return;

        // The confirmation dialog blocks before any database work; any answer other than Yes
        // leaves everything unchanged.
        var result = MessageBox.Show(
            $"'{SelectedProcedure.ProcedureCode}' prosedurunu silmek istediginizden emin misiniz?",
            "Silme Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The procedure is fetched again by Id in this context, with its steps, because the
            // selected list item belongs to an earlier context.
            var procedure = await context.OperationProcedures
                .Include(p => p.Steps)
                .FirstOrDefaultAsync(p => p.Id == SelectedProcedure.Id);

            // If the row is already gone, nothing is deleted but the list is still reloaded.
            if (procedure != null)
            {
                // Steps are removed explicitly in the same SaveChanges as their procedure, so both
                // go in one save.
                context.OperationSteps.RemoveRange(procedure.Steps);
                context.OperationProcedures.Remove(procedure);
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
    private async Task RefreshAsync()
    {
        // Refresh also reloads products, picking up products activated or added since the last
        // load.
        await LoadLookupsAsync();
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // CanGoNext reflects the last UpdatePaginationInfo, so paging follows the counts of the
        // most recent load.
        if (CanGoNext)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CanGoPrevious)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private void DuplicateRecord()
    {
        if (SelectedProcedure == null) return;

        // Id is left at its default and IsNewRecord is set, so SaveAsync adds a new row; version,
        // status and dates restart, and approval fields and steps are not copied.
        EditingProcedure = new OperationProcedure
        {
            ProcedureCode = SelectedProcedure.ProcedureCode + "_KOPYA",
            ProcedureName = SelectedProcedure.ProcedureName,
            ProductId = SelectedProcedure.ProductId,
            Description = SelectedProcedure.Description,
            Version = 1,
            Status = ProcedureStatus.Draft,
            EffectiveDate = DateTime.Today
        };
        SelectedProduct = Products.FirstOrDefault(p => p.Id == SelectedProcedure.ProductId);
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    public bool HasDetailsPage => false;
    public bool SupportsDuplicate => true;
    public bool HasReports => false;

    /// <summary>
    /// Stays null until a new, edit or duplicate command first captures it.
    /// </summary>
    private Dictionary<string, object?>? _originalSnapshot;

    private void CaptureSnapshot()
    {
        // The product is stored by Id rather than by instance, so reselecting the same product
        // compares as unchanged.
        _originalSnapshot = new Dictionary<string, object?>
        {
            ["SelectedProduct"] = SelectedProduct?.Id,
            ["ProcedureCode"] = EditingProcedure.ProcedureCode,
            ["ProcedureName"] = EditingProcedure.ProcedureName,
            ["Description"] = EditingProcedure.Description,
            ["Version"] = EditingProcedure.Version,
            ["Status"] = EditingProcedure.Status,
            ["EffectiveDate"] = EditingProcedure.EffectiveDate,
            ["ExpiryDate"] = EditingProcedure.ExpiryDate
        };
    }

    public bool HasUnsavedChanges()
    {
        // Without a snapshot no form has been opened yet, so there is nothing to compare.
        if (_originalSnapshot == null) return false;
        return GetChangeDetails().Count > 0;
    }

    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;

        // Keys absent from the snapshot are skipped instead of counted as changed.
        void Check(string label, string key, object? current)
        {
            if (_originalSnapshot.TryGetValue(key, out var original))
            {
                // The static Equals handles nulls and compares boxed values by content, so a boxed
                // Version 1 equals a current 1; null sides are shown with a placeholder text.
                if (!Equals(original, current))
                    changes.Add(new ChangeDetail(label, original?.ToString() ?? "(bos)", current?.ToString() ?? "(bos)"));
            }
        }

        Check("Ürün", "SelectedProduct", SelectedProduct?.Id);
        Check("Prosedur Kodu", "ProcedureCode", EditingProcedure.ProcedureCode);
        Check("Prosedur Adi", "ProcedureName", EditingProcedure.ProcedureName);
        Check("Aciklama", "Description", EditingProcedure.Description);
        Check("Versiyon", "Version", EditingProcedure.Version);
        Check("Durum", "Status", EditingProcedure.Status);
        Check("Gecerlilik Tarihi", "EffectiveDate", EditingProcedure.EffectiveDate);
        Check("Bitis Tarihi", "ExpiryDate", EditingProcedure.ExpiryDate);

        return changes;
    }
}
