/*
 * Builds an in-memory lookup from e-despatch UUID to the record it was imported into, reading
 * three sources in turn through one short-lived database context: incoming delivery notes linked
 * to live goods receipts, live return receipts, and received stock transfers. Results replace the
 * shared fields _importedUuids and _importedInfo, each entry holding the target record's Id and a
 * display label. When a UUID appears in several sources, the earliest source wins.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEDespatchesViewModel : PageViewModel
{
    private async Task LoadImportedInfoAsync()
    {
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();

            // Only notes that were imported and carry a UUID can be matched to inbox entries.
            var goodsReceiptEDNs = await db.Set<EDeliveryNote>()
                .Where(e => e.Type == EDeliveryNoteType.Incoming
                         && e.ImportedDate != null
                         && e.UUID != null)
                .Select(e => new { UUID = e.UUID, GoodsReceiptId = (int?)e.GoodsReceiptId })
                .AsNoTracking()
                .ToListAsync();

            var grIds = goodsReceiptEDNs
                .Where(s => s.GoodsReceiptId.HasValue)
                .Select(s => s.GoodsReceiptId!.Value)
                .Distinct()
                .ToList();

            // The receipt query is skipped when no ids were found, giving an empty map instead.
            var grNumbers = grIds.Count == 0
                ? new Dictionary<int, string>()
                : (await db.Set<GoodsReceipt>()
                    .Where(g => grIds.Contains(g.Id) && !g.IsDeleted && g.Status != "CANCELLED")
                    .Select(g => new { g.Id, g.ReceiptNumber })
                    .AsNoTracking()
                    .ToListAsync()).ToDictionary(g => g.Id, g => g.ReceiptNumber);

            // New instances are assigned rather than cleared, so earlier results are dropped on
            // each load.
            _importedUuids = new HashSet<string>();
            _importedInfo  = new Dictionary<string, (int Id, string Label)>();

            foreach (var e in goodsReceiptEDNs)
            {
                // A note whose goods receipt is deleted, cancelled or missing is left out, so its
                // despatch is not treated as imported.
                if (e.UUID is not null
                    && e.GoodsReceiptId.HasValue
                    && grNumbers.TryGetValue(e.GoodsReceiptId.Value, out var grNum))
                {
                    _importedUuids.Add(e.UUID);
                    // The indexer overwrites, so if two notes share a UUID the later one's receipt
                    // is kept.
                    _importedInfo[e.UUID] = (e.GoodsReceiptId.Value, grNum);
                }
            }

            var returnReceipts = await db.Set<CYRIVIA.Domain.Entities.Sales.ReturnReceipt>()
                .Where(r => r.EDespatchUUID != null && !r.IsDeleted
                         && r.Status != "CANCELLED")
                .Select(r => new { r.EDespatchUUID, r.Id, r.ReceiptNumber })
                .AsNoTracking()
                .ToListAsync();
            foreach (var r in returnReceipts)
            {
                // The UUID check gives goods receipts precedence over return receipts.
                if (string.IsNullOrEmpty(r.EDespatchUUID) || _importedUuids.Contains(r.EDespatchUUID)) continue;
                _importedUuids.Add(r.EDespatchUUID);
                _importedInfo[r.EDespatchUUID] = (r.Id, $"İMK {r.ReceiptNumber}");
            }

            // Only transfers in Received status count, and they rank after both receipt kinds.
            var transfers = await db.Set<CYRIVIA.Domain.Entities.Warehouse.StockTransfer>()
                .Where(t => t.EDispatchUUID != null && !t.IsDeleted
                         && t.Status == CYRIVIA.Domain.Enums.TransferStatus.Received)
                .Select(t => new { t.EDispatchUUID, t.Id, t.TransferNumber })
                .AsNoTracking()
                .ToListAsync();
            foreach (var t in transfers)
            {
                if (string.IsNullOrEmpty(t.EDispatchUUID) || _importedUuids.Contains(t.EDispatchUUID)) continue;
                _importedUuids.Add(t.EDispatchUUID);
                _importedInfo[t.EDispatchUUID] = (t.Id, $"Transfer {t.TransferNumber}");
            }
        }
        catch { }
    }
}
