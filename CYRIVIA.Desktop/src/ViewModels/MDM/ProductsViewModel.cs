/*
 * Loads a paged, filtered list of products for a WPF screen and holds the commands that act on it.
 * The constructor starts loading the active categories and then the first page. The search, filter
 * and paging commands change CurrentPage, SearchText or SelectedCategory and then call
 * LoadProducts, which rebuilds the query from those values. Preview reads the selected product
 * again with its related data and opens a dialog. New and duplicate prepare an edit view model and
 * show it as a sub-page, and returning from that page reloads the list.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Views.Dialogs;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Ürün Yönetimi ViewModel
/// </summary>
public partial class ProductsViewModel : BaseViewModel
{
    /// <summary>
    /// Each load creates its own short-lived context from this factory, so overlapping loads never
    /// share a context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// MainViewModel and EditProductViewModel are resolved from here at the moment they are needed,
    /// not in the constructor.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty]
    private ObservableCollection<ProductDto> _products = new();

    [ObservableProperty]
    private ProductDto? _selectedProduct;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categories = new();

    [ObservableProperty]
    private ProductCategory? _selectedCategory;

    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _totalPages = 1;

    [ObservableProperty]
    private int _totalProductCount;

    /// <summary>
    /// Used both for Skip/Take and for working out TotalPages, so the two always agree.
    /// </summary>
    private const int PageSize = 50;

    public ProductsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        Title = "Ürün Yönetimi";
        // Started without awaiting, so the constructor returns before categories or products are
        // loaded.
        _ = InitializeAsync();
    }
    
    private async Task InitializeAsync()
    {
        // Categories load first, then products, one after the other, each with its own context.
        await LoadCategoriesAsync();
        await LoadProducts();
    }

    private async Task LoadCategoriesAsync()
    {
        // On any failure the exception is swallowed and Categories keeps its previous contents.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var categories = await context.ProductCategories
                .Where(c => c.IsActive && !c.IsDeleted)
                .OrderBy(c => c.CategoryName)
                .AsNoTracking()
                .ToListAsync();
                
            // Replacing the whole collection raises one property change instead of one per added
            // item.
            Categories = new ObservableCollection<ProductCategory>(categories);
        }
        catch
        {
            // ignore
        }
    }

    private async Task LoadProducts()
    {
        try
        {
            // IsLoading is set before the context is created, and the finally block clears it even
            // when the query fails.
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Rows are only projected and read, so tracking is off; soft-deleted products are left
            // out, but inactive ones stay and show their IsActive flag.
            var query = context.Products.AsNoTracking().Where(p => !p.IsDeleted);
            if (SelectedCategory != null)
                query = query.Where(p => p.CategoryId == SelectedCategory.Id);
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both sides are lowercased, so the code or name match ignores case; null codes or
                // names never match.
                var arama = SearchText.ToLower();
                query = query.Where(p => (p.ProductCode != null && p.ProductCode.ToLower().Contains(arama))
                    || (p.ProductName != null && p.ProductName.ToLower().Contains(arama)));
            }

            // The count runs on the filtered query before paging, so it is the total for the
            // current criteria, not for one page.
            TotalProductCount = await query.CountAsync();
            // For example, 120 matches gives 120/50 = 2.4, rounded up to 3 pages; 0 matches gives
            // 0, which Math.Max raises to 1.
            TotalPages = Math.Max(1, (int)Math.Ceiling(TotalProductCount / (double)PageSize));
            // Ordering by ProductCode before Skip keeps pages stable; page 3 skips 100 rows and
            // takes 50. Category, brand and unit names become null when the relation is missing.
            var products = await query.OrderBy(p => p.ProductCode)
                .Skip((CurrentPage - 1) * PageSize).Take(PageSize)
                .Select(p => new ProductDto
                {
                    Id = p.Id,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                    CategoryName = p.Category != null ? p.Category.CategoryName : null,
                    BrandName = p.Brand != null ? p.Brand.BrandName : null,
                    UnitCode = p.BaseUnit != null ? p.BaseUnit.UnitCode : null,
                    IsActive = p.IsActive
                })
                .ToListAsync();
            // On failure this line is skipped, so the previous list stays on screen.
            Products = new ObservableCollection<ProductDto>(products);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ürünler yüklenirken hata: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili ürünün önizlemesi; "Detaya Git" ürün detayını açar.</summary>
    [RelayCommand]
    private async Task PreviewProduct()
    {
        // With no selection the command does nothing.
        if (SelectedProduct == null) return;
        try
        {
            Product? product;
            // The context is disposed before the dialog opens, so the dialog gets a detached
            // product with Category, Brand and BaseUnit already loaded.
            await using (var context = await _contextFactory.CreateDbContextAsync())
            {
                product = await context.Products.AsNoTracking()
                    .Include(p => p.Category).Include(p => p.Brand).Include(p => p.BaseUnit)
                    .FirstOrDefaultAsync(p => p.Id == SelectedProduct.Id);
            }
            // If the product was deleted after the list loaded, no dialog opens and no message is
            // shown.
            if (product == null) return;
            // The dialog calls this with a product id to open its detail page; the navigation task
            // is not awaited.
            var dialog = new ProductPreviewDialog(product,
                id => _ = _serviceProvider.GetRequiredService<MainViewModel>().NavigateToProductDetail(id))
            {
                Owner = System.Windows.Application.Current.MainWindow
            };
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ürün önizlemesi açılamadı: {ex.Message}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Yeni ürün kartını açar.</summary>
    [RelayCommand]
    private Task NewProduct() => OpenEditProductAsync(vm => vm.InitializeForNewAsync());

    /// <summary>Seçili ürünü kopyalayarak yeni ürün kartını açar.</summary>
    [RelayCommand]
    private Task DuplicateProduct() => SelectedProduct == null ? Task.CompletedTask
        : OpenEditProductAsync(vm => vm.InitForDuplicateAsync(SelectedProduct.Id));

    private async Task OpenEditProductAsync(Func<EditProductViewModel, Task> prepare)
    {
        // The prepare step runs before the page is shown, so the edit page opens already filled
        // for a new or duplicated product.
        var edit = _serviceProvider.GetRequiredService<EditProductViewModel>();
        await prepare(edit);
        await _serviceProvider.GetRequiredService<MainViewModel>().ShowPageAsync(edit, isSubPage: true);
    }

    // Kaydedilen ürün listeye dönüşte görünsün.
    public override void OnNavigatedBack() => _ = LoadProducts();

    [RelayCommand]
    private async Task Search()
    {
        // Back to page 1 because the new criteria can leave fewer pages than the current page
        // number.
        CurrentPage = 1;
        await LoadProducts();
    }

    [RelayCommand]
    private async Task ClearSearch()
    {
        SearchText = string.Empty;
        // The category is cleared along with the text, so the reload lists every non-deleted
        // product.
        SelectedCategory = null;
        CurrentPage = 1;
        await LoadProducts();
    }

    [RelayCommand]
    private async Task FilterByCategory()
    {
        // Resets to page 1 for the same reason as Search, then reloads with the current
        // SelectedCategory.
        CurrentPage = 1;
        await LoadProducts();
    }

    [RelayCommand]
    private async Task NextPage()
    {
        // Keeps CurrentPage within 1..TotalPages, and no reload happens at the last page.
        if (CurrentPage < TotalPages)
        {
            CurrentPage++;
            await LoadProducts();
        }
    }

    [RelayCommand]
    private async Task PreviousPage()
    {
        // Already on page 1, the command does nothing and no reload happens.
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadProducts();
        }
    }

    [RelayCommand]
    private async Task FirstPage()
    {
        // Reloads even when already on page 1, so it also refreshes the data.
        CurrentPage = 1;
        await LoadProducts();
    }

    [RelayCommand]
    private async Task LastPage()
    {
        // Reloads even when already on the last page.
        CurrentPage = TotalPages;
        await LoadProducts();
    }
}
