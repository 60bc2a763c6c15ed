/*
 * Permanently deletes a cancelled delivery note inside one database transaction. It loads the note
 * with its detail lines and refuses unless the note is cancelled. It also refuses when an
 * e-dispatch UUID is set and neither the admin override applies nor the note counts as imported.
 * Any linked sales invoice, dispatch list item or COGS ledger entry blocks the delete as well.
 * Only then are the note's inventory movements, detail lines and header removed, saved and
 * committed, and any exception rolls everything back into a failure result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces;
using System.Text.Json;
using System.Net.Http.Headers;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DeliveryNoteService : IDeliveryNoteService
{
    public async Task<Result> DeleteDeliveryNoteAsync(int id, bool adminOverride = false, CancellationToken cancellationToken = default)
    {
        // The checks and the removals share this transaction, so each early return disposes it
        // uncommitted and nothing is written.
        await using var tx = await _context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            var note = await _context.DeliveryNotes.Include(d => d.Details)
                .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
            if (note is null)
                return Result.Failure($"İrsaliye bulunamadı. ID: {id}");
            if (note.Status != DeliveryNoteStatus.Cancelled)
                return Result.Failure("Yalnızca iptal edilmiş irsaliyeler kalıcı olarak silinebilir. Önce irsaliyeyi iptal edin.");
            // A note that has an EDispatchUUID and was not imported from Gartevia is treated as
            // sent to the tax authority, so only adminOverride lets it through. An empty UUID
            // never blocks deletion.
            if (!adminOverride && !IsImportedFromGartevia(note.EDispatchUUID, note.Notes) && !string.IsNullOrEmpty(note.EDispatchUUID))
                return Result.Failure("GİB'e gönderilmiş e-İrsaliye silinemez (yalnız admin).");

            // --- REFERANS GÜVENLİĞİ ---
            var idStr = id.ToString();
            // DeliveryNoteIds holds comma-separated ids, and the four string tests match the id as
            // the whole value or as its first, last or middle element. For id 12 this matches
            // "12", "12,30", "5,12" and "5,12,30", but not "112,30".
            var linkedInvoice = await _context.SalesInvoices
                .Where(i => i.DeliveryNoteId == id ||
                            (i.DeliveryNoteIds != null &&
                             (i.DeliveryNoteIds == idStr ||
                              i.DeliveryNoteIds.StartsWith(idStr + ",") ||
                              i.DeliveryNoteIds.EndsWith("," + idStr) ||
                              i.DeliveryNoteIds.Contains("," + idStr + ","))))
                .Select(i => i.InvoiceNumber)
                .FirstOrDefaultAsync(cancellationToken);
            if (linkedInvoice is null)
            {
                // Falls back to invoice lines that point at one of this note's detail lines, so an
                // invoice linked only line by line still blocks deletion.
                linkedInvoice = await _context.SalesInvoiceDetails
                    .Where(d => d.DeliveryNoteDetail != null && d.DeliveryNoteDetail.DeliveryNoteId == id)
                    .Select(d => d.SalesInvoice.InvoiceNumber)
                    .FirstOrDefaultAsync(cancellationToken);
            }
            if (linkedInvoice is not null)
                return Result.Failure($"Bu irsaliyeye bağlı fatura ({linkedInvoice}) olduğundan silinemez. İrsaliyeyi silmek için önce bu faturayı silin (iptal edilmişse Satış Faturaları'ndan kalıcı sil).");
            var inDispatchList = await _context.DispatchListItems.AnyAsync(x => x.DeliveryNoteId == id, cancellationToken);
            if (inDispatchList)
                return Result.Failure("Bu irsaliye bir çıkış listesinden üretilmiş olduğundan silinemez.");
            // A ledger entry from either COGS source module that carries this note's id means the
            // note was posted, so the delete is refused.
            var hasCogsJournal = await _context.LedgerTransactions.AnyAsync(t =>
                (t.SourceModule == "Satış-COGS" || t.SourceModule == "İrsaliyeİptal-COGS") && t.SourceDocumentId == id, cancellationToken);
            if (hasCogsJournal)
                return Result.Failure("Muhasebeleştirilmiş irsaliye kalıcı silinemez (COGS yevmiye fişi üretilmiş).");
            // Stock movements recorded under either reference type belong to this note and are
            // removed with it, so no movement is left pointing at a deleted note.
            var txs = await _context.InventoryTransactions.Where(t => t.ReferenceId == id &&
                    (t.ReferenceType == "DeliveryNote" || t.ReferenceType == "DeliveryNoteCancel")).ToListAsync(cancellationToken);
            if (txs.Count > 0) _context.InventoryTransactions.RemoveRange(txs);
            if (note.Details.Count > 0) _context.DeliveryNoteDetails.RemoveRange(note.Details);
            _context.DeliveryNotes.Remove(note);
            _context.Denetle("Satis", "HardDelete", "DeliveryNote", note.Id, $"İrsaliye kalıcı olarak silindi: {note.DeliveryNoteNumber}", note.DeliveryNoteNumber, "CRITICAL");
            // All queued removals are written in a single save, and the commit then makes them
            // final together.
            await _context.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            // Rolling back undoes anything partly saved, and the exception message is returned as
            // a failure instead of being rethrown.
            await tx.RollbackAsync(cancellationToken);
            return Result.Failure($"İrsaliye silinirken hata oluştu: {ex.Message}");
        }
    }
}
