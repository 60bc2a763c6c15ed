/*
 * Makes each given customer assigned to each given product: matching existing assignments are
 * reactivated and widened, missing pairs are added, and all changes are saved together. Existing
 * rows are loaded once into a lookup keyed by customer and product, then every pair is checked
 * against it; the result counts only newly created rows.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    public async Task<int> AssignProductsAsync(List<int> partnerIds,
        List<int> productIds, CancellationToken ct = default)
    {
        // Either list empty means no pairs, so 0 is returned before a context is opened.
        if (partnerIds.Count == 0 || productIds.Count == 0) return 0;
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        // Duplicates are dropped so partners [5,5] with product [9] yield one pair, not two
        // inserts.
        var pids = partnerIds.Distinct().ToList();
        var prods = productIds.Distinct().ToList();
        var farExpiry = new DateTime(2099, 12, 31);

        var existing = await db.CustomerProductAssignments
            .Where(a => pids.Contains(a.CustomerId) && a.ProductId != null
                && prods.Contains(a.ProductId!.Value))
            .ToListAsync(ct);
        // TryAdd keeps the first row per pair; any other duplicate rows stay untouched.
        var existingMap = new Dictionary<(int, int), CustomerProductAssignment>();
        foreach (var a in existing)
            existingMap.TryAdd((a.CustomerId, a.ProductId!.Value), a);

        int created = 0;
        foreach (var pid in pids)
        foreach (var prod in prods)
        {
            if (existingMap.TryGetValue((pid, prod), out var existing2))
            {
                // Reactivate + ensure far-future expiry.
                existing2.IsActive = true;
                existing2.IsDeleted = false;
                // Dates only widen: a future start moves back to today and an earlier expiry moves
                // out.
                if (existing2.EffectiveDate > DateTime.Today) existing2.EffectiveDate = DateTime.Today;
                if (existing2.ExpiryDate < farExpiry) existing2.ExpiryDate = farExpiry;
                existing2.ModifiedDate = DateTime.UtcNow;
            }
            else
            {
                db.CustomerProductAssignments.Add(new CustomerProductAssignment
                {
                    CustomerId = pid,
                    ProductListId = null,
                    ProductId = prod,
                    EffectiveDate = DateTime.Today,
                    ExpiryDate = farExpiry,
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow,
                });
                // Reactivated rows are updated but not counted.
                created++;
            }
        }

        await db.SaveChangesAsync(ct);
        return created;
    }
}
