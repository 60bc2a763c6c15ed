using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Shared;

/// <summary>One product in the product picker, with the fields a form takes from it.</summary>
public partial class ProductPickerRow : ObservableObject
{
    public ProductPickerRow(Product product)
    {
        Product = product;
    }

    public Product Product { get; }
    public int ProductId => Product.Id;
    public string ProductCode => Product.ProductCode ?? string.Empty;
    public string ProductName => Product.ProductName ?? string.Empty;
    public string? CategoryName => Product.Category?.CategoryName;
    public string? BrandName => Product.Brand?.BrandName;
    public string? UnitCode => Product.BaseUnit?.UnitCode;
    public decimal TaxRate => Product.Tax?.Rate ?? 0m;
    public int? PackQuantity => Product.PackQuantity;
    public int? CasesPerPallet => Product.CasesPerPallet;

    /// <summary>The customer's price when the picker was opened for a customer, else the list price.</summary>
    [ObservableProperty] private decimal? _price;

    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Ürün seçici: searches the active products (optionally only those allowed for the customer)
/// and hands the chosen ones back in PickedProducts. The dialog closes when IsDialogOpen turns
/// false; WasSuccessful tells whether the user confirmed.
/// </summary>
public partial class ProductPickerDialogViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPriceService? _priceService;
    private List<ProductPickerRow> _allRows = [];
    private int? _customerId;

    public ProductPickerDialogViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IPriceService? priceService = null)
    {
        _contextFactory = contextFactory;
        _priceService = priceService;
    }

    /// <summary>When set before InitializeAsync, only these products are offered.</summary>
    public List<int>? AllowedProductIds { get; set; }

    /// <summary>The products the user confirmed, in list order.</summary>
    public List<ProductPickerRow> PickedProducts { get; } = [];

    [ObservableProperty] private ObservableCollection<ProductPickerRow> _products = [];
    [ObservableProperty] private ProductPickerRow? _selectedProduct;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _allowMultiSelect = true;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isDialogOpen = true;
    [ObservableProperty] private bool _wasSuccessful;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Loads the products; with a customer and a price service the customer's prices are shown.</summary>
    public async Task InitializeAsync(int? customerId = null, bool allowMultiSelect = true)
    {
        _customerId = customerId;
        AllowMultiSelect = allowMultiSelect;
        IsLoading = true;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var query = context.Products.AsNoTracking()
                .Include(p => p.Category).Include(p => p.Brand).Include(p => p.BaseUnit).Include(p => p.Tax)
                .Where(p => p.IsActive && !p.IsDeleted);
            if (AllowedProductIds != null)
            {
                var allowed = AllowedProductIds;
                query = query.Where(p => allowed.Contains(p.Id));
            }
            var products = await query.OrderBy(p => p.ProductName).ToListAsync();
            _allRows = products.Select(p => new ProductPickerRow(p) { Price = p.ListPrice }).ToList();

            if (_customerId.HasValue && _priceService != null && _allRows.Count > 0)
            {
                var prices = await _priceService.GetSalesPricesAsync(_customerId.Value, _allRows.Select(r => r.ProductId).ToList());
                foreach (var row in _allRows)
                    if (prices.TryGetValue(row.ProductId, out var price)) row.Price = price;
            }
            ApplyFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Ürünler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        var text = SearchText.Trim();
        var rows = string.IsNullOrEmpty(text)
            ? _allRows
            : _allRows.Where(r => r.ProductCode.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                  || r.ProductName.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                                  || (r.BrandName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)
                                  || (r.CategoryName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false)).ToList();
        Products = new ObservableCollection<ProductPickerRow>(rows);
    }

    /// <summary>Takes the ticked products (or, with none ticked or single choice, the selected one) and closes.</summary>
    [RelayCommand]
    private void Confirm()
    {
        PickedProducts.Clear();
        if (AllowMultiSelect) PickedProducts.AddRange(_allRows.Where(r => r.IsSelected));
        if (PickedProducts.Count == 0 && SelectedProduct != null) PickedProducts.Add(SelectedProduct);
        if (PickedProducts.Count == 0)
        {
            ErrorMessage = "Lütfen bir ürün seçiniz.";
            return;
        }
        WasSuccessful = true;
        IsDialogOpen = false;
    }

    [RelayCommand]
    private void Cancel()
    {
        PickedProducts.Clear();
        WasSuccessful = false;
        IsDialogOpen = false;
    }
}
