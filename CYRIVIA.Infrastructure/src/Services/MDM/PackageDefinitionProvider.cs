/*
 * Reads the active, non-deleted package definitions for a set of products and projects them into
 * DTOs. Each call uses its own context and returns rows grouped by product, with the default
 * definition first and the rest by package code.
 */
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// <see cref="IPackageDefinitionProvider"/> impl — verilen ürünlerin aktif, silinmemiş
/// paket tanımlarını DB'den okur (ürün, varsayılan önce, paket kodu sırasıyla).
/// </summary>
public class PackageDefinitionProvider : IPackageDefinitionProvider
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PackageDefinitionProvider(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<List<PackageDefinitionDto>> GetActiveDefinitionsAsync(
        IReadOnlyCollection<int> productIds, CancellationToken ct = default)
    {
        // Null or empty input returns an empty list without opening a context.
        if (productIds == null || productIds.Count == 0)
            return new List<PackageDefinitionDto>();

        // Duplicate ids are removed before the list is used in the query filter.
        var ids = productIds.Distinct().ToList();
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The unit code is read through a navigation property inside the projection, so no Include
        // is needed. PackagesPerParent is filled only for child definitions and is null for
        // top-level ones, even if ContentQuantity holds a value.
        return await ctx.ProductPackageDefinitions
            .AsNoTracking()
            .Where(d => ids.Contains(d.ProductId) && d.IsActive && !d.IsDeleted)
            .OrderBy(d => d.ProductId).ThenByDescending(d => d.IsDefault).ThenBy(d => d.PackageCode)
            .Select(d => new PackageDefinitionDto
            {
                Id = d.Id,
                ProductId = d.ProductId,
                PackageCode = d.PackageCode,
                PackageName = d.PackageName,
                PackageTypeUnitId = d.PackageTypeUnitId,
                PackageTypeUnitCode = d.PackageTypeUnit.UnitCode,
                UnitsPerPackage = d.TotalBaseQuantity,
                ParentPackageDefinitionId = d.ParentPackageDefinitionId,
                PackagesPerParent = d.ParentPackageDefinitionId != null ? (decimal?)d.ContentQuantity : null,
                PackagingMaterialProductId = d.PackagingMaterialProductId,
                MaterialQuantity = d.MaterialQuantity,
                SupplierId = d.SupplierId,
                IsDefault = d.IsDefault
            })
            .ToListAsync(ct);
    }
}
