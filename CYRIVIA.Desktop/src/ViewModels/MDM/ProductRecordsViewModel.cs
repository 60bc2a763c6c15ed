/*
 * Generic base for screens that list records tied to a product. It loads the product, unit and
 * currency lookups, exposes the chosen product as FilterProductId, and reruns the search whenever
 * that choice changes. CrudViewModel does the listing, editing and saving. Subclasses read
 * FilterProductId both in their queries and when creating new rows, so the filter must be set
 * before those run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Ürüne bağlı kayıt listeleri (barkod, paketleme, birim dönüşümü, maliyet): ürün filtresi ve
/// düzenleme formunun ürün / birim / para birimi seçimleri.
/// </summary>
public abstract partial class ProductRecordsViewModel<TEntity> : CrudViewModel<TEntity> where TEntity : BaseEntity, new()
{
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    /// <summary>
    /// ProductFilter is null when no product is chosen. FilterProductId then yields null, and
    /// subclasses fall back to listing all rows and to ProductId 0 for new ones.
    /// </summary>
    [ObservableProperty] private Product? _productFilter;

    public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

    protected ProductRecordsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, string title, string description, string icon)
        : base(contextFactory, title, description, icon)
    {
        // Loading starts here but is not awaited. Right after construction the lookups and the
        // list may still be empty, and defaults built from Currencies can miss their values.
        _ = InitializeAsync();
    }

    public override async Task InitializeAsync()
    {
        try
        {
            // One context from the factory serves all three lookups and is disposed when the try
            // block ends.
            await using var context = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await MdmLookups.ProductsAsync(context));
            Units = new ObservableCollection<Unit>(await MdmLookups.UnitsAsync(context));
            Currencies = new ObservableCollection<Currency>(await MdmLookups.CurrenciesAsync(context));
        }
        catch (Exception ex)
        {
            // A lookup failure is reported through SetError. base.InitializeAsync still runs
            // afterwards, so the list can load even when the lookups stayed empty.
            SetError($"Veri yuklenirken hata: {ex.Message}");
        }
        await base.InitializeAsync();
    }

    /// <summary>Seçili ürün filtresinin kimliği (filtre yoksa null).</summary>
    protected int? FilterProductId => ProductFilter?.Id;

    /// <summary>
    /// Each filter change starts a new search without awaiting it.
    /// </summary>
    partial void OnProductFilterChanged(Product? value) => _ = SearchAsync();

    protected override TEntity CloneEntity(TEntity source) => MdmLookups.ScalarCopy(source);
}
