/*
 * Backs a page for managing customer product lists: it loads the lists with their item and
 * customer-assignment counts, filters them in memory by search text, and shows the items of the
 * selected list. The same page also creates, edits and soft-deletes lists, and adds or removes
 * products in them. Every database operation opens its own short-lived context from the factory,
 * so no tracked entities survive between commands. `_allLists` holds the last loaded lists and
 * `ProductLists` is a filtered copy of it. While `IsLoading` is true, a change of selection does
 * not reload or clear `ListItems`.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductListManagementViewModel : PageViewModel
{
    /// <summary>
    /// Each command creates and disposes its own context from this factory, so changes are saved
    /// within the method that loaded the entities.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<ProductListDisplayItem> _productLists = new();

    [ObservableProperty]
    private ObservableCollection<ListItemDisplayItem> _listItems = new();

    [ObservableProperty]
    private ObservableCollection<Product> _availableProducts = new();

    [ObservableProperty]
    private ObservableCollection<ProductCategory> _categories = new();

    [ObservableProperty]
    private ProductListDisplayItem? _selectedList;

    [ObservableProperty]
    private ListItemDisplayItem? _selectedItem;

    [ObservableProperty]
    private Product? _selectedProduct;

    /// <summary>
    /// Every change re-runs `FilterLists` against `_allLists`, with no database round trip.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _productSearchText = string.Empty;

    [ObservableProperty]
    private ProductCategory? _selectedCategoryFilter;

    // İstatistikler
    [ObservableProperty]
    private int _totalLists;

    [ObservableProperty]
    private int _activeLists;

    [ObservableProperty]
    private int _totalProducts;

    /// <summary>
    /// Rounded to a whole number in `LoadDataAsync`; see the rounding example there.
    /// </summary>
    [ObservableProperty]
    private int _avgProductsPerList;

    // Yeni liste formu
    [ObservableProperty]
    private string _newListCode = string.Empty;

    [ObservableProperty]
    private string _newListName = string.Empty;

    [ObservableProperty]
    private string? _newListDescription;

    [ObservableProperty]
    private DateTime _newListEffectiveDate = DateTime.Today;

    /// <summary>
    /// Defaults to the last day of the current year, the same value `ShowCreateList` restores.
    /// </summary>
    [ObservableProperty]
    private DateTime _newListExpiryDate = new DateTime(DateTime.Today.Year, 12, 31);

    [ObservableProperty]
    private bool _showCreateListPanel;

    [ObservableProperty]
    private bool _showAddProductPanel;

    /// <summary>
    /// Chooses between updating `SelectedList` and inserting a new list in `SaveListAsync`.
    /// </summary>
    [ObservableProperty]
    private bool _isEditMode;

    // _allLists: Arama filtreleme için tüm listelerin cache'i (SearchText OnChanged tarafından kullanılıyor)
    private List<ProductListDisplayItem> _allLists = new();

    [ObservableProperty]
    private string? _successMessage;

    public ProductListManagementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Ürün Listeleri", "Ürün listeleri oluşturma ve yönetme", "PlaylistCheck")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // Because `IsLoading` stays true until the finally block, the selection that
            // `FilterLists` restores below does not trigger a second item load.
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Kategoriler
            var categories = await context.ProductCategories
                .AsNoTracking()
                .Where(c => c.IsActive && !c.IsDeleted)
                .OrderBy(c => c.CategoryName)
                .ToListAsync();
            Categories = new ObservableCollection<ProductCategory>(categories);

            // Listeler — ürün ve müşteri sayıları correlated subquery ile
            var lists = await context.CustomerProductLists
                .Where(pl => !pl.IsDeleted)
                .Select(pl => new ProductListDisplayItem
                {
                    Id = pl.Id,
                    Code = pl.Code,
                    Name = pl.Name,
                    Description = pl.Description,
                    EffectiveDate = pl.EffectiveDate,
                    ExpiryDate = pl.ExpiryDate,
                    IsActive = pl.IsActive,
                    ItemCount = context.CustomerProductListItems.Count(i => i.ProductListId == pl.Id && !i.IsDeleted),
                    CustomerCount = context.CustomerProductAssignments.Count(a => a.ProductListId == pl.Id && !a.IsDeleted)
                })
                .AsNoTracking()
                .OrderBy(pl => pl.Code)
                .ToListAsync();

            // The cache is replaced as a whole on each load; `FilterLists` only reads it, so
            // clearing the search shows every loaded list again.
            _allLists = lists;
            FilterLists();

            // İstatistikler
            TotalLists = lists.Count;
            // A list counts as active only when its flag is set and its expiry is today or later.
            // EffectiveDate is not checked, so a list that starts next month still counts; one
            // that expired yesterday counts only in TotalLists.
            ActiveLists = lists.Count(l => l.IsActive && l.ExpiryDate >= DateTime.Today);
            TotalProducts = lists.Sum(l => l.ItemCount);
            // `Math.Round` rounds midpoints to even by default. Counts 3 and 4 average 3.5 and
            // give 4, while counts 2 and 3 average 2.5 and give 2. With no lists, the guard avoids
            // calling `Average` on an empty sequence, which would throw.
            AvgProductsPerList = lists.Count > 0 ? (int)Math.Round(lists.Average(l => l.ItemCount)) : 0;
        }
        catch (Exception ex)
        {
            // `GetBaseException` shows the innermost exception's message, usually the database
            // provider's error rather than EF's wrapper text.
            SetError("Veriler yüklenirken hata: " + ex.GetBaseException().Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void FilterLists()
    {
        // The Id is kept because `ProductLists` is rebuilt below, so the selection must be looked
        // up again among the new entries.
        var selectedId = SelectedList?.Id;
        var filtered = _allLists.AsEnumerable();

        // Blank or whitespace-only search text shows all cached lists.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is normalized once; each list's code and name are then compared with
            // it through the same helper.
            var search = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(SearchText.Trim());
            filtered = filtered.Where(l =>
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(l.Code, search) ||
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(l.Name, search));
        }

        ProductLists = new ObservableCollection<ProductListDisplayItem>(filtered);

        if (selectedId.HasValue)
        {
            // If the previously selected list is filtered out or no longer exists, `SelectedList`
            // becomes null.
            SelectedList = ProductLists.FirstOrDefault(l => l.Id == selectedId.Value);
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        // Before the first load the cache is empty, so typing does nothing rather than replacing
        // the collection with an empty one.
        if (_allLists.Count > 0)
            FilterLists();
    }

    partial void OnSelectedListChanged(ProductListDisplayItem? value)
    {
        if (value != null && !IsLoading)
        {
            // This is fire-and-forget from a property callback, so the wrapper catches failures
            // and reports them through `SetError`; no exception escapes the discarded task.
            _ = SafeLoadListItemsAsync();
        }
        else if (!IsLoading)
        {
            // Clearing the selection outside a load empties the item grid.
            ListItems = new ObservableCollection<ListItemDisplayItem>();
        }
    }

    private async Task SafeLoadListItemsAsync()
    {
        try
        {
            await LoadListItemsAsync();
        }
        catch (Exception ex)
        {
            SetError("Liste öğeleri yüklenirken hata: " + ex.GetBaseException().Message);
        }
    }

    private async Task LoadListItemsAsync()
    {
        if (SelectedList == null) return;

        await using var context = await _contextFactory.CreateDbContextAsync();
        // The query reads `SelectedList.Id` when it runs. Items come back in their stored
        // SortOrder, and a product without a category shows "-".
        var items = await context.CustomerProductListItems
            .Where(i => i.ProductListId == SelectedList.Id && !i.IsDeleted)
            .OrderBy(i => i.SortOrder)
            .Select(i => new ListItemDisplayItem
            {
                Id = i.Id,
                ProductId = i.ProductId,
                ProductCode = i.Product.ProductCode,
                ProductName = i.Product.ProductName,
                CategoryName = i.Product.Category != null ? i.Product.Category.CategoryName : "-",
                SortOrder = i.SortOrder
            })
            .AsNoTracking()
            .ToListAsync();

        ListItems = new ObservableCollection<ListItemDisplayItem>(items);
    }

    [RelayCommand]
    private void ShowCreateList()
    {
        // Resets the form to empty create mode, with the same default dates as the field
        // initializers. Only one side panel is shown at a time.
        IsEditMode = false;
        NewListCode = string.Empty;
        NewListName = string.Empty;
        NewListDescription = null;
        NewListEffectiveDate = DateTime.Today;
        NewListExpiryDate = new DateTime(DateTime.Today.Year, 12, 31);
        ShowCreateListPanel = true;
        ShowAddProductPanel = false;
    }

    [RelayCommand]
    private void EditList()
    {
        if (SelectedList == null) return;

        // Only the form fields are filled here; `SelectedList` itself is left unchanged until a
        // save reloads it.
        IsEditMode = true;
        NewListCode = SelectedList.Code;
        NewListName = SelectedList.Name;
        NewListDescription = SelectedList.Description;
        NewListEffectiveDate = SelectedList.EffectiveDate;
        NewListExpiryDate = SelectedList.ExpiryDate;
        ShowCreateListPanel = true;
        ShowAddProductPanel = false;
    }

    [RelayCommand]
    private async Task SaveListAsync()
    {
        // Validation runs before any context is opened; a whitespace-only value counts as empty.
        if (string.IsNullOrWhiteSpace(NewListCode))
        {
            SetError("Liste kodu boş olamaz!");
            return;
        }

        if (string.IsNullOrWhiteSpace(NewListName))
        {
            SetError("Liste adı boş olamaz!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Edit mode with no selected list falls through to the create branch.
            if (IsEditMode && SelectedList != null)
            {
                // Güncelleme
                var existing = await context.CustomerProductLists.FindAsync(SelectedList.Id);
                // If the row no longer exists, nothing is written, but the panel still closes and
                // the data reloads, with no success message.
                if (existing != null)
                {
                    // Edits repeat the duplicate-code check done on create, excluding the edited
                    // list itself; the code is written as entered after trimming.
                    if (await context.CustomerProductLists.AnyAsync(pl => pl.Id != SelectedList.Id && pl.Code == NewListCode.Trim() && !pl.IsDeleted))
                    {
                        // The message shows the code as typed, while the comparison used the
                        // trimmed value.
                        SetError($"'{NewListCode}' kodu zaten kullanılıyor!");
                        return;
                    }

                    existing.Code = NewListCode.Trim();
                    existing.Name = NewListName.Trim();
                    existing.Description = NewListDescription?.Trim();
                    existing.EffectiveDate = NewListEffectiveDate;
                    existing.ExpiryDate = NewListExpiryDate;
                    existing.ModifiedDate = DateTime.Now;

                    await context.SaveChangesAsync();
                    SuccessMessage = "Liste güncellendi.";
                }
            }
            else
            {
                // Kod unique kontrolü
                if (await context.CustomerProductLists.AnyAsync(pl => pl.Code == NewListCode.Trim() && !pl.IsDeleted))
                {
                    // Only non-deleted lists are compared, so a code freed by deleting a list can
                    // be used again.
                    SetError($"'{NewListCode}' kodu zaten kullanılıyor!");
                    return;
                }

                // Yeni liste
                var newList = new Domain.Entities.Customer.ProductList
                {
                    Code = NewListCode.Trim(),
                    Name = NewListName.Trim(),
                    Description = NewListDescription?.Trim(),
                    EffectiveDate = NewListEffectiveDate,
                    ExpiryDate = NewListExpiryDate,
                    IsActive = true,
                    IsDeleted = false,
                    CreatedDate = DateTime.Now
                };

                // New lists start active and undeleted, with a local-time CreatedDate; the
                // database assigns the Id when the list is saved.
                context.CustomerProductLists.Add(newList);
                await context.SaveChangesAsync();
                SuccessMessage = "Yeni liste oluşturuldu.";
            }

            // The panel closes before the reload, and `FilterLists` re-selects the edited list by
            // its Id.
            ShowCreateListPanel = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Liste kaydedilirken hata: " + ex.GetBaseException().Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteListAsync()
    {
        if (SelectedList == null) return;

        // The counts in the prompt come from the last load, not from a fresh query.
        if (MessageBox.Show($"'{SelectedList.Name}' listesini silmek istediğinizden emin misiniz?\n\nListedeki {SelectedList.ItemCount} ürün ve {SelectedList.CustomerCount} müşteri ataması da kaldırılacaktır.",
            "Liste Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // `FindAsync` returns a tracked entity, so the flag changes below are saved by
            // `SaveChangesAsync`.
            var list = await context.CustomerProductLists.FindAsync(SelectedList.Id);
            if (list != null)
            {
                list.IsDeleted = true;
                list.IsActive = false;

                // İlişkili öğeleri de sil
                var items = await context.CustomerProductListItems
                    .Where(i => i.ProductListId == SelectedList.Id)
                    .ToListAsync();
                foreach (var item in items)
                {
                    item.IsDeleted = true;
                    item.IsActive = false;
                }

                var assignments = await context.CustomerProductAssignments
                    .Where(a => a.ProductListId == SelectedList.Id)
                    .ToListAsync();
                foreach (var assignment in assignments)
                {
                    assignment.IsDeleted = true;
                    assignment.IsActive = false;
                }

                // A single save writes the list, its items and its assignments together.
                await context.SaveChangesAsync();
                SuccessMessage = "Liste silindi.";
            }

            // The deleted list drops out of the reload, so `FilterLists` cannot find its Id and
            // `SelectedList` becomes null.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Liste silinirken hata: " + ex.GetBaseException().Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseCreateListPanel()
    {
        ShowCreateListPanel = false;
    }

    [RelayCommand]
    private async Task ShowAddProductAsync()
    {
        if (SelectedList == null) return;

        try
        {
            // Zaten listede olmayan ürünleri yükle
            await using var context = await _contextFactory.CreateDbContextAsync();

            // These Ids are used below in a `Contains` filter, which EF translates into an IN
            // clause, so products already in the list are left out.
            var existingProductIds = await context.CustomerProductListItems
                .Where(i => i.ProductListId == SelectedList.Id && !i.IsDeleted)
                .Select(i => i.ProductId)
                .ToListAsync();

            var products = await context.Products
                .Where(p => p.IsActive && !p.IsDeleted && !existingProductIds.Contains(p.Id))
                .OrderBy(p => p.ProductName)
                .AsNoTracking()
                .ToListAsync();

            // Replacing the collection and resetting the search and category filter shows the full
            // candidate set each time the panel opens.
            AvailableProducts = new ObservableCollection<Product>(products);
            SelectedProduct = null;
            ProductSearchText = string.Empty;
            SelectedCategoryFilter = null;
            ShowAddProductPanel = true;
            ShowCreateListPanel = false;
        }
        catch (Exception ex)
        {
            SetError("Ürünler yüklenirken hata: " + ex.GetBaseException().Message);
        }
    }

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        // Refreshing the search reloads the whole available set; the search text and category
        // filter, which ShowAddProductAsync resets, are then restored and applied.
        var search = ProductSearchText;
        var category = SelectedCategoryFilter;
        // When no list is selected, `ShowAddProductAsync` returns early, so the filters below
        // apply to whatever `AvailableProducts` already held.
        await ShowAddProductAsync();
        ProductSearchText = search;
        SelectedCategoryFilter = category;

        // Filtering runs in memory, and the search and category conditions must both match. For
        // example, a blank search with a category chosen shows only that category's products.
        IEnumerable<Product> filtered = AvailableProducts;
        if (!string.IsNullOrWhiteSpace(search))
        {
            var normalized = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(search.Trim());
            filtered = filtered.Where(p =>
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(p.ProductCode, normalized) ||
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(p.ProductName, normalized));
        }
        if (category != null)
            filtered = filtered.Where(p => p.CategoryId == category.Id);

        AvailableProducts = new ObservableCollection<Product>(filtered);
    }

    [RelayCommand]
    private async Task AddProductToListAsync()
    {
        if (SelectedList == null || SelectedProduct == null) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Sıra numarası
            var maxSortOrder = await context.CustomerProductListItems
                .Where(i => i.ProductListId == SelectedList.Id && !i.IsDeleted)
                .Select(i => (int?)i.SortOrder)
                .MaxAsync() ?? 0;

            var newItem = new Domain.Entities.Customer.ProductListItem
            {
                ProductListId = SelectedList.Id,
                ProductId = SelectedProduct.Id,
                SortOrder = maxSortOrder + 1,
                IsActive = true,
                IsDeleted = false,
                CreatedDate = DateTime.Now
            };

            context.CustomerProductListItems.Add(newItem);
            await context.SaveChangesAsync();

            // Listeden kaldır
            AvailableProducts.Remove(SelectedProduct);
            SelectedProduct = null;

            // Listeyi yenile
            await LoadListItemsAsync();
            // The selected list's count and the total are updated in memory instead of reloading
            // every list.
            SelectedList.ItemCount = ListItems.Count;
            TotalProducts++;
            SuccessMessage = "Ürün listeye eklendi.";
        }
        catch (Exception ex)
        {
            // Unlike the load paths, this shows the outer exception's message, not the base
            // exception's.
            SetError("Ürün eklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RemoveItemAsync()
    {
        if (SelectedList == null || SelectedItem == null) return;

        if (MessageBox.Show($"'{SelectedItem.ProductName}' ürününü listeden kaldırmak istediğinizden emin misiniz?",
            "Kaldırma Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The item row is only flagged as deleted and inactive, so it drops out of later
            // queries that filter on IsDeleted.
            var item = await context.CustomerProductListItems.FindAsync(SelectedItem.Id);
            if (item != null)
            {
                item.IsDeleted = true;
                item.IsActive = false;
                await context.SaveChangesAsync();
            }

            await LoadListItemsAsync();
            SelectedList.ItemCount = ListItems.Count;
            // Mirrors the increment in `AddProductToListAsync`, keeping the total in step without
            // a full reload.
            TotalProducts--;
            SuccessMessage = "Ürün listeden kaldırıldı.";
        }
        catch (Exception ex)
        {
            SetError("Ürün kaldırılırken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseAddProductPanel()
    {
        // Closing the panel also clears its search state, so the next open starts unfiltered.
        ShowAddProductPanel = false;
        SelectedProduct = null;
        ProductSearchText = string.Empty;
        SelectedCategoryFilter = null;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh reruns the full load, which keeps the current selection by Id.
        await LoadDataAsync();
    }
}
