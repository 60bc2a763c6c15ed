using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// What the master-data list screens share: the edit copy of a row (its own columns only, no
/// navigations, so saving it never inserts the related rows again) and the product / unit /
/// currency / tax pickers of their edit forms.
/// </summary>
internal static class MdmLookups
{
    public static T ScalarCopy<T>(T source) where T : new()
    {
        var copy = new T();
        foreach (var p in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite
                     && (p.PropertyType.IsValueType || p.PropertyType == typeof(string))))
            p.SetValue(copy, p.GetValue(source));
        return copy;
    }

    public static Task<List<Product>> ProductsAsync(CyriviaDbContext context)
        => context.Products.AsNoTracking().Where(p => p.IsActive && !p.IsDeleted).OrderBy(p => p.ProductCode)
            .Select(p => new Product { Id = p.Id, ProductCode = p.ProductCode, ProductName = p.ProductName, BaseUnitId = p.BaseUnitId, TaxId = p.TaxId })
            .ToListAsync();

    public static Task<List<Unit>> UnitsAsync(CyriviaDbContext context)
        => context.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync();

    public static Task<List<Currency>> CurrenciesAsync(CyriviaDbContext context)
        => context.Currencies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.CurrencyCode).ToListAsync();

    public static Task<List<Tax>> TaxesAsync(CyriviaDbContext context)
        => context.Taxes.AsNoTracking().Where(t => t.IsActive && !t.IsDeleted).OrderBy(t => t.Rate).ToListAsync();
}
