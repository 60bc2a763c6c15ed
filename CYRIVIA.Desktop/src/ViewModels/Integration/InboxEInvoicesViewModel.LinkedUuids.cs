/*
 * Rebuilds the inbox's record of which incoming e-invoice UUIDs are still tied to a live document.
 * It reads every imported incoming e-invoice and checks each linked document. Returns are checked
 * against non-deleted "IADE" sales invoices or sales returns. All other types are checked against
 * non-deleted purchase invoices. Matching UUIDs go into _importedUuids and _importedInfo, together
 * with the linked document's id and number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    private async Task LoadLinkedUuidsAsync()
    {
        try
        {
            using var db = await _contextFactory.CreateDbContextAsync();

            // Ελέγχουμε ΟΛΑ τα υφιστάμενα Linked τιμολόγια για να ανακαλύψουμε αν, λόγω εσωτερικών ακυρωτικών (IAKY),
            // το log μας είναι πλέον DELETED (ακυρωμένο από μέσα εσωτερικά), ή ACTIVE!
            var linkedData = await db.EInvoices
                .Where(e => e.Direction == EInvoiceDirection.Incoming && e.ImportedDate != null)
                .Select(e => new { e.UUID, e.Type, e.PurchaseInvoiceId, e.InvoiceId })
                .AsNoTracking()
                .ToListAsync();

            // Distinct keeps the list of ids sent to the database short.
            var piIds = linkedData.Where(s => s.Type != EInvoiceType.Return && s.PurchaseInvoiceId.HasValue).Select(s => s.PurchaseInvoiceId!.Value).Distinct().ToList();
            var activePiIds = await db.Set<CYRIVIA.Domain.Entities.Purchasing.PurchaseInvoice>()
                .Where(p => piIds.Contains(p.Id) && !p.IsDeleted)
                .Select(p => new { p.Id, p.InvoiceNumber })
                .AsNoTracking()
                .ToListAsync();
            // An id missing from this map means its purchase invoice is deleted or absent, so its
            // UUID is left out below.
            var activePiDict = activePiIds.ToDictionary(p => p.Id, p => p.InvoiceNumber);

            // A return's InvoiceId may point at either a sales invoice or a sales return.
            var srIds = linkedData.Where(s => s.Type == EInvoiceType.Return && s.InvoiceId.HasValue).Select(s => s.InvoiceId!.Value).Distinct().ToList();
            var activeSrDict = new Dictionary<int, string>();
            var activeSales = await db.Set<CYRIVIA.Domain.Entities.Sales.SalesInvoice>()
                .Where(i => srIds.Contains(i.Id) && !i.IsDeleted && i.InvoiceTypeCode == "IADE")
                .Select(i => new { i.Id, i.InvoiceNumber })
                .AsNoTracking().ToListAsync();
            foreach (var p in activeSales) activeSrDict[p.Id] = p.InvoiceNumber;

            var activeReturns = await db.Set<CYRIVIA.Domain.Entities.Sales.SalesReturn>()
                .Where(r => srIds.Contains(r.Id) && !r.IsDeleted)
                .Select(r => new { r.Id, r.ReturnNumber })
                .AsNoTracking().ToListAsync();
            // If an id matches both tables, the sales invoice number found first is kept. For
            // example, id 7 in both gives the invoice's number.
            foreach (var p in activeReturns) if (!activeSrDict.ContainsKey(p.Id)) activeSrDict[p.Id] = p.ReturnNumber;

            // New collections are assigned rather than cleared, so UUIDs whose documents were
            // deleted drop out.
            _importedUuids = new HashSet<string>();
            _importedInfo = new Dictionary<string, (int, string)>();

            foreach (var item in linkedData)
            {
                // A UUID that is null or empty cannot serve as a key, so the row is skipped.
                if (string.IsNullOrEmpty(item.UUID)) continue;

                if (item.Type == EInvoiceType.Return)
                {
                    if (item.InvoiceId.HasValue && activeSrDict.TryGetValue(item.InvoiceId.Value, out var sInvNo))
                    {
                        _importedUuids.Add(item.UUID);
                        // When a UUID repeats, the later row overwrites the earlier entry.
                        _importedInfo[item.UUID] = (item.InvoiceId.Value, sInvNo);
                    }
                }
                else
                {
                    if (item.PurchaseInvoiceId.HasValue && activePiDict.TryGetValue(item.PurchaseInvoiceId.Value, out var invNo))
                    {
                        _importedUuids.Add(item.UUID);
                        _importedInfo[item.UUID] = (item.PurchaseInvoiceId.Value, invNo);
                    }
                }
            }
        }
        catch { /* Ignore lookup errors */ }
    }
}
