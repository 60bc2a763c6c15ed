/*
 * Pulls one outgoing despatch from GARTEVIA into the local database by its number and returns
 * success, the local delivery note id and a message. It first looks for a non-deleted local note
 * with that number and returns early if one exists. Otherwise it asks the provider's outbox for
 * that number over a window from two years back to two days ahead, picks the match and hands it to
 * ImportOutboxDespatchAsync. It then reads the local id again, and any exception becomes a failed
 * result carrying its message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Despatch;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// GARTEVIA giden irsaliyeyi yerel DB'ye çeker (irsaliye numarası ile arama).
/// </summary>
public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    public async Task<(bool Success, int DeliveryNoteId, string Message)> PullDespatchByNumberAsync(
        string despatchNumber,
        int userId,
        int? customerId,
        CancellationToken ct)
    {
        // Null becomes empty and surrounding whitespace is trimmed, so an input of only spaces
        // gets the empty-number failure below.
        despatchNumber = (despatchNumber ?? "").Trim();
        if (string.IsNullOrEmpty(despatchNumber))
            return (false, 0, "İrsaliye numarası boş.");

        try
        {
            await using (var check = await _contextFactory.CreateDbContextAsync(ct))
            {
                var exists = await check.Set<DeliveryNote>()
                    .Where(d => d.DeliveryNoteNumber == despatchNumber && !d.IsDeleted)
                    .Select(d => d.Id)
                    .FirstOrDefaultAsync(ct);
                // FirstOrDefaultAsync on an int projection gives 0 when no row matches, so any
                // positive id means the note is already local.
                if (exists > 0)
                    return (true, exists, "Zaten yerelde mevcut.");
            }

            var listResult = await _eDespatchService.GetOutboxDespatchesAsync(
                DateTime.Today.AddYears(-2), DateTime.Today.AddDays(2), 0, 500, new[] { despatchNumber }, ct);

            if (!listResult.IsSuccess || listResult.Data == null)
            {
                return (false, 0, "GARTEVIA bağlantı hatası: " + listResult.Message);
            }

            // The returned list is searched for the exact number; on a miss, up to 60 of the
            // returned numbers go to the debug output.
            var hit = FindDespatchByNumber(listResult.Data, despatchNumber);
            if (hit == null)
            {
                WriteDespatchDebug(
                    $"[PULL {despatchNumber}] GARTEVIA({listResult.Data.Count})=[{string.Join(" | ", listResult.Data.Take(60).Select(x => x.DespatchNumber))}]");
                return (false, 0, $"İrsaliye GARTEVIA giden listesinde bulunamadı ({listResult.Data.Count} kayıt tarandı).");
            }

            var importResult = await ImportOutboxDespatchAsync(hit, userId, customerId, ct);

            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var despatchNoForWhere = despatchNumber;
            // Matches by provider UUID or by number, ignoring soft-deleted notes as above,
            // so an import that skipped an existing record still yields its id.
            var localId = await ctx.Set<DeliveryNote>()
                .Where(d =>
                    (d.EDispatchUUID == hit.Uuid
                    || d.DeliveryNoteNumber == despatchNoForWhere)
                    && !d.IsDeleted)
                .Select(d => d.Id)
                .FirstOrDefaultAsync(ct);

            if (localId > 0)
            {
                // The id comes from the query above either way; Skipped only chooses the message.
                var msg = importResult.Skipped ? "Zaten mevcuttu." : "GARTEVIA'tan çekildi.";
                return (true, localId, msg);
            }

            // The import's own error text is preferred over the generic message.
            return (false, 0, importResult.Error ?? "İrsaliye çekilemedi.");
        }
        catch (Exception ex)
        {
            return (false, 0, ex.Message);
        }
    }
}
