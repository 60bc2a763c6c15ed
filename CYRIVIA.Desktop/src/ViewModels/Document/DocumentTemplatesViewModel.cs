/*
 * A WPF list page for document templates that fills in the hooks of ModernListPageViewModel: it
 * supplies lookups, statistics, a query with search and advanced filters, a default order, and
 * entity creation, copying, validation, saving and deletion. Changing a filter property reruns the
 * search. Edits work on a separate EditingItem. SaveAsync checks that the code is unique, then
 * inserts the item or copies its fields onto a tracked row, and reloads the list. Each database
 * operation opens its own short-lived context from the factory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Document;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Document;

public partial class DocumentTemplatesViewModel : ModernListPageViewModel<DocumentTemplate>
{
    [ObservableProperty] private ObservableCollection<DocumentCategory> _categories = [];
    [ObservableProperty] private DocumentCategory? _selectedCategoryFilter;
    /// <summary>
    /// Starts as true, so only active templates are listed at first; null turns this filter off and
    /// shows both active and inactive rows.
    /// </summary>
    [ObservableProperty] private bool? _isActiveFilter = true;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private int _totalTemplates;
    [ObservableProperty] private int _activeTemplates;
    [ObservableProperty] private int _categoryCount;
    /// <summary>
    /// Sum of FileSize across all templates, in the same units FormatFileSize treats as bytes.
    /// </summary>
    [ObservableProperty] private long _totalSize;

    public override string RequiredPermissionCode => "DOC.TEMPLATES.VIEW";

    public DocumentTemplatesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Doküman Şablonları", "Şablon tanım ve yönetimi", "FileDocumentOutline")
    {
        ConfigureStatistics(
            "Toplam Şablon", "FileDocumentOutline", "#E6F0FA",
            "Aktif", "CheckCircle", "#DCFCE7",
            "Kategori", "FolderOutline", "#F3E8FF",
            "Toplam Boyut", "HarddiskPlus", "#FEF3C7");

        // A constructor cannot await, so the task is discarded and the constructor returns before
        // loading finishes.
        _ = base.InitializeAsync();
    }

    partial void OnSelectedCategoryFilterChanged(DocumentCategory? value)
    {
        // Reruns the search so the list reflects the new category choice without a separate
        // command.
        SearchAsync();
    }

    partial void OnIsActiveFilterChanged(bool? value)
    {
        SearchAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Only active categories are offered as choices, ordered by SortOrder with Name
            // breaking ties.
            var categories = await context.DocumentCategories
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToListAsync();
            Categories = new ObservableCollection<DocumentCategory>(categories);
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // This is a query that has not run yet; each of the four awaits below sends its own
            // query to the database.
            var allTemplates = context.DocumentTemplates.AsNoTracking();

            TotalTemplates = await allTemplates.CountAsync();
            ActiveTemplates = await allTemplates.CountAsync(t => t.IsActive);
            // Counts distinct CategoryId values among templates, so categories with no templates
            // are not counted; templates in categories 1, 1 and 2 give 2.
            CategoryCount = await allTemplates.Select(t => t.CategoryId).Distinct().CountAsync();
            TotalSize = await allTemplates.SumAsync(t => t.FileSize);

            Statistic1Count = TotalTemplates;
            Statistic2Count = ActiveTemplates;
            Statistic3Count = CategoryCount;
        }
        catch { }
    }

    protected override IQueryable<DocumentTemplate> ApplySearchFilter(IQueryable<DocumentTemplate> query, string searchText)
    {
        // Lowering both sides makes the match case-insensitive, so the text "abc" finds the code
        // "ABC01".
        var s = searchText.ToLower();
        return query.Where(t => t.Code.ToLower().Contains(s) || t.Name.ToLower().Contains(s));
    }

    protected override IQueryable<DocumentTemplate> ApplyAdvancedFilters(IQueryable<DocumentTemplate> query)
    {
        if (SelectedCategoryFilter != null)
            query = query.Where(t => t.CategoryId == SelectedCategoryFilter.Id);

        // The filter is applied only when a value is set; null adds no condition.
        if (IsActiveFilter.HasValue)
            query = query.Where(t => t.IsActive == IsActiveFilter.Value);

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        SelectedCategoryFilter = null;
        // Resets to true rather than null, which returns the list to its initial active-only view.
        IsActiveFilter = true;
        await base.ClearFiltersAsync();
    }

    protected override IQueryable<DocumentTemplate> GetBaseQuery(CyriviaDbContext context)
    {
        return context.DocumentTemplates
            .AsNoTracking()
            .Include(t => t.Category);
    }

    /// <summary>
    /// The ! only silences a nullability warning and has no effect on the sort.
    /// </summary>
    protected override Expression<Func<DocumentTemplate, object>> GetDefaultOrderExpression() => t => t.Code!;

    /// <summary>
    /// The default code is "TPL" followed by the local time from year down to seconds. Two records
    /// created in the same second get the same code, which the uniqueness check in SaveAsync
    /// rejects.
    /// </summary>
    protected override DocumentTemplate CreateNewEntity() => new DocumentTemplate
    {
        Code = $"TPL{DateTime.Now:yyyyMMddHHmmss}",
        Name = string.Empty,
        FileName = string.Empty,
        FilePath = string.Empty,
        FileSize = 0,
        IsActive = true
    };

    /// <summary>
    /// Copies the scalar fields into a new instance so edits to the copy leave the listed item
    /// untouched; the Category navigation and ModifiedDate are not copied.
    /// </summary>
    protected override DocumentTemplate CloneEntity(DocumentTemplate source) => new DocumentTemplate
    {
        Id = source.Id,
        Code = source.Code,
        Name = source.Name,
        CategoryId = source.CategoryId,
        Description = source.Description,
        FileName = source.FileName,
        FilePath = source.FilePath,
        FileExtension = source.FileExtension,
        FileSize = source.FileSize,
        IsActive = source.IsActive
    };

    /// <summary>
    /// Checks run in order, and the first failure sets its message and returns false; a CategoryId
    /// of 0 or less means no category was chosen.
    /// </summary>
    protected override bool ValidateEntity(DocumentTemplate entity)
    {
        if (string.IsNullOrWhiteSpace(entity.Code)) { SetError("Şablon kodu boş olamaz!"); return false; }
        if (string.IsNullOrWhiteSpace(entity.Name)) { SetError("Şablon adı boş olamaz!"); return false; }
        if (entity.CategoryId <= 0) { SetError("Kategori seçimi zorunludur!"); return false; }
        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so a rejected entry does not change the
            // loading state.
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // For a new record, any existing row with the same Code blocks the insert.
                var exists = await context.DocumentTemplates.AnyAsync(t => t.Code == EditingItem!.Code);
                if (exists) { SetError("Bu şablon kodu zaten kullanılmaktadır!"); return; }

                context.DocumentTemplates.Add(EditingItem!);
                SuccessMessage = "Şablon başarıyla oluşturuldu.";
            }
            else
            {
                // The row's own Id is excluded, so saving an edit that keeps its current code
                // passes.
                var exists = await context.DocumentTemplates.AnyAsync(t => t.Code == EditingItem!.Code && t.Id != EditingItem.Id);
                if (exists) { SetError("Bu şablon kodu başka bir kayıt tarafından kullanılmaktadır!"); return; }

                // FindAsync returns a tracked row, and assigning its fields makes SaveChangesAsync
                // write an update. When it returns null, no change is tracked and nothing is
                // written.
                var existing = await context.DocumentTemplates.FindAsync(EditingItem!.Id);
                if (existing != null)
                {
                    existing.Code = EditingItem.Code;
                    existing.Name = EditingItem.Name;
                    existing.CategoryId = EditingItem.CategoryId;
                    existing.Description = EditingItem.Description;
                    existing.FileName = EditingItem.FileName;
                    existing.FilePath = EditingItem.FilePath;
                    existing.FileExtension = EditingItem.FileExtension;
                    existing.FileSize = EditingItem.FileSize;
                    existing.IsActive = EditingItem.IsActive;
                    // ModifiedDate comes from the local clock at save time, not from EditingItem.
                    existing.ModifiedDate = DateTime.Now;
                }

                SuccessMessage = "Şablon başarıyla güncellendi.";
            }

            await context.SaveChangesAsync();
            // The form closes and the list reloads only after the commit succeeds; on an exception
            // the catch sets an error and the form stays open.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            // Clears the loading flag on every exit, including the early returns for duplicate
            // codes that happen after it was set.
            IsLoading = false;
        }
    }

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // The user must confirm before the database is touched; any answer other than Yes cancels.
        var result = MessageBox.Show(
            $"'{SelectedItem.Name}' şablonunu silmek istediğinizden emin misiniz?",
            "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // SelectedItem comes from a no-tracking query, so the row is fetched again in this
            // context before it is removed.
            var template = await context.DocumentTemplates.FindAsync(SelectedItem.Id);
            if (template != null)
            {
                context.DocumentTemplates.Remove(template);
                await context.SaveChangesAsync();
                SuccessMessage = "Şablon başarıyla silindi.";
            }

            // The list reloads even when the row was not found, so a row deleted elsewhere
            // disappears from the view.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Each threshold is a power of 1024. For example, 1536 gives "1.5 KB" and 5242880 gives "5.0
    /// MB". The F1 format uses the current culture's decimal separator.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
        return $"{bytes / 1073741824.0:F1} GB";
    }
}
