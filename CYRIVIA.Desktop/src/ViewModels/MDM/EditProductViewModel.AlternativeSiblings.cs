/*
 * Builds the list of alternative products that share a master with the product being edited, from
 * the database plus unsaved link changes. Stored rows come first, then pending links missing from
 * them are appended, and finally pending unlinks are flagged, so both pending sets must be current
 * before calling.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class EditProductViewModel : PageViewModel
{
    public async Task LoadAlternativeSiblingsAsync(int masterId)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Matches the master itself and its other children while skipping the edited product;
            // rows without a master sort first, so the master leads and the children follow by
            // code.
            var adaylar = await ctx.Products.AsNoTracking()
                .Where(p => (p.MasterProductId == masterId || p.Id == masterId) && p.Id != EditingProductId)
                .OrderBy(p => p.MasterProductId == null ? 0 : 1).ThenBy(p => p.ProductCode)
                .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId, p.IsActive })
                .ToListAsync();
            // Read once so every row shares the same permission; removal is offered only for
            // active products.
            var capaGorunumu = CanManageChildren;
            AlternativeSiblings = new ObservableCollection<AlternativeSiblingRow>(adaylar.Select(p =>
                new AlternativeSiblingRow
                {
                    ProductId = p.Id, ProductCode = p.ProductCode ?? string.Empty, ProductName = p.ProductName ?? string.Empty,
                    IsActive = p.IsActive, CanRemove = capaGorunumu && p.IsActive
                }));
            foreach (var pendingId in _pendingChildLinks)
            {
                if (AlternativeSiblings.All(r => r.ProductId != pendingId))
                {
                    // Keeps the collection instance across the await, so the row lands in the list
                    // built above.
                    var snap = AlternativeSiblings;
                    var row = await CreatePendingSiblingRowAsync(pendingId, ctx, capaGorunumu);
                    snap.Add(row);
                }
            }
            // Flags rows whose link removal is pending but not yet saved.
            foreach (var r in AlternativeSiblings)
                r.IsPendingRemoval = _pendingChildUnlinks.Contains(r.ProductId);
        }
        catch
        {
        }
    }
}
