/*
 * Produces a delivery-note number for a dispatch list. It draws candidates from a code sequence or
 * a document sequence, and skips any number already issued in this run or already stored.
 */
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DispatchListService : IDispatchListService
{
    private async Task<string> GenerateDispatchListNumberAsync(List<string> uretilenler, CancellationToken ct)
    {
        // Uses the "DeliveryNote" code sequence only when the service exists and reports success;
        // otherwise it takes the next "IRS" document-sequence value.
        Func<Task<string>> numaraUret = async () => _codeSequenceService != null && await _codeSequenceService.GetNextNumberAsync("DeliveryNote", ct) is { IsSuccess: true } seri
            ? seri.Data! : await DocSequence.NextAsync(_context, "IRS", ct: ct);

        string numara = await numaraUret();
        int deneme = 0;
        // A null candidate goes straight to the fallback. At most ten candidates are checked.
        while (numara != null && deneme < 10)
        {
            if (!uretilenler.Contains(numara)
                && !await _context.Set<DeliveryNote>().AnyAsync(d => d.DeliveryNoteNumber == numara, ct))
                return numara;

            numara = await numaraUret();
            deneme++;
        }

        // Fallback from local time; with three numbers already in the list, it ends in "-4".
        return $"IRS-{DateTime.Now:yyyyMMddHHmmss}-{uretilenler.Count + 1}";
    }
}
