/*
 * Drives the product category list page on top of a generic list-page base, supplying the queries,
 * filters, statistics and editing rules that base calls through overridden hooks. Each hook opens
 * its own short-lived context from the factory rather than holding one. Parent choices come from
 * root categories, and picking a parent while editing updates the edited item's parent link and
 * depth. Changing the parent filter immediately re-runs the search.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductCategoriesViewModel : ModernListPageViewModel<ProductCategory>
{
    // Üst Kategoriler
    [ObservableProperty]
    private ObservableCollection<ProductCategory> _parentCategories = new();

    [ObservableProperty]
    private ProductCategory? _selectedParentCategory;

    // Filtre
    [ObservableProperty]
    private ProductCategory? _selectedParentFilter;

    // Tam CRUD StatCard sayaçları
    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _mainCategoryCount;

    [ObservableProperty]
    private int _subCategoryCount;

    public override string RequiredPermissionCode => "MDM.CATEGORIES.VIEW";

    public ProductCategoriesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Ürün Kategorileri", "Ürün kategori tanımları ve hiyerarşisi", "FolderMultiple")
    {
        // Loading starts without being awaited, so the constructor returns before lookups or rows
        // arrive.
        _ = InitializeAsync();
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Only level-1 categories are offered as parents, so through this picker a new child
            // can only be placed at level 2.
            var parents = await context.ProductCategories
                .Where(c => c.CategoryLevel == 1)
                .OrderBy(c => c.CategoryName)
                .ToListAsync();

            ParentCategories = new ObservableCollection<ProductCategory>(parents);
        }
        catch (Exception ex)
        {
            SetError($"Ust kategoriler yuklenirken hata: {ex.Message}");
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // All rows are loaded once and counted in memory, so the three counts come from the
            // same snapshot.
            var categories = await context.ProductCategories
                .AsNoTracking()
                .ToListAsync();

            ActiveCount = categories.Count(c => c.IsActive);
            // Main and sub are split by whether ParentCategoryId is set, not by CategoryLevel;
            // with 10 rows of which 3 have no parent, Main is 3 and Sub is 7, and the two always
            // add up to the total.
            MainCategoryCount = categories.Count(c => c.ParentCategoryId == null);
            SubCategoryCount = categories.Count(c => c.ParentCategoryId != null);
        }
        catch
        {
            // Statistics are non-critical
        }
    }

    protected override IQueryable<ProductCategory> ApplyAdvancedFilters(IQueryable<ProductCategory> query)
    {
        if (SelectedParentFilter != null)
        {
            // Matches direct children only; grandchildren of the chosen parent are not included.
            query = query.Where(c => c.ParentCategoryId == SelectedParentFilter.Id);
        }

        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Setting the filter to null also fires OnSelectedParentFilterChanged, which starts its
        // own search alongside the base reset.
        SelectedParentFilter = null;
        await base.ClearFiltersAsync();
    }

    protected override IQueryable<ProductCategory> GetBaseQuery(CyriviaDbContext context)
    {
        // The parent is included so each row can show its parent category; no tracking is needed
        // for read-only list rows.
        return context.ProductCategories
            .Include(c => c.ParentCategory)
            .AsNoTracking();
    }

    protected override IQueryable<ProductCategory> ApplySearchFilter(IQueryable<ProductCategory> query, string searchText)

    {

        // Both sides are lowercased for a case-insensitive match, and the null checks stop rows
        // missing a code or name from breaking the comparison.
        var arama = searchText.ToLower();

        return query.Where(c =>

            (c.CategoryCode != null && c.CategoryCode.ToLower().Contains(arama)) ||

            (c.CategoryName != null && c.CategoryName.ToLower().Contains(arama)));

    }


    protected override System.Linq.Expressions.Expression<Func<ProductCategory, object>> GetDefaultOrderExpression()
        => c => c.CategoryCode;

    protected override ProductCategory CreateNewEntity()
    {
        // A new category starts as an active root: level 1 with no parent.
        return new ProductCategory
        {
            CategoryCode = string.Empty,
            CategoryName = string.Empty,
            CategoryLevel = 1,
            IsActive = true
        };
    }

    protected override ProductCategory CloneEntity(ProductCategory source)
    {
        // Only scalar fields are copied; the ParentCategory navigation is left empty, and the
        // parent link survives through ParentCategoryId.
        return new ProductCategory
        {
            Id = source.Id,
            CategoryCode = source.CategoryCode,
            CategoryName = source.CategoryName,
            ParentCategoryId = source.ParentCategoryId,
            CategoryLevel = source.CategoryLevel,
            DefaultShelfLifeDays = source.DefaultShelfLifeDays,
            IsActive = source.IsActive
        };
    }

    protected override bool ValidateEntity(ProductCategory entity)
    {
        // Code is checked before name, so only the first failing rule's message is shown.
        if (string.IsNullOrWhiteSpace(entity.CategoryCode))
        {
            SetError("Kategori kodu bos olamaz!");
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.CategoryName))
        {
            SetError("Kategori adi bos olamaz!");
            return false;
        }

        return true;
    }

    // Hub özellikleri
    public override bool HasDetailsPage => false;
    public override bool SupportsDuplicate => true;
    public override bool HasReports => false;

    /// <summary>
    /// Üst kategori değiştiğinde seviyeyi otomatik hesapla
    /// </summary>
    partial void OnSelectedParentCategoryChanged(ProductCategory? value)
    {
        if (IsEditing && EditingItem != null)
        {
            EditingItem.ParentCategoryId = value?.Id;
            // Depth is one below the chosen parent: a parent at level 1 gives 2, and clearing the
            // parent resets to 1.
            EditingItem.CategoryLevel = value == null ? 1 : value.CategoryLevel + 1;
        }
    }

    partial void OnSelectedParentFilterChanged(ProductCategory? value)
    {
        _ = SearchAsync();
    }
}
