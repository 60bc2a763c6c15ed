using System.Text.Json;
using ClosedXML.Excel;
using CYRIVIA.Application.Accounting.Interfaces;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Common.Interfaces;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Future;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Inventory;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Application.Stock.Commands.CreateStockEntry;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Materyal;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    // ---- 4) MEVCUT MAL KABUL → BAĞLAMA (reconcile-attach) -----------------------
    /// <summary>
    /// e-İrsaliye UUID'ini MEVCUT bir mal kabule bağlar (YENİ mal kabul YARATILMAZ) —
    /// "kabul önce girildi" akışı.
    /// </summary>
    public async Task<Result<int>> AttachToGoodsReceiptAsync(
        string uuid,
        int supplierId,
        int goodsReceiptId,
        CyriviaDbContext context,
        bool failIfInvalid,
        // Fatura basılınca zenginleştirilmiş başlık verisi (idempotent: yalnız boş alanlara dolgu)
        string? noteNumber,
        DateTime noteDate,
        string? vehiclePlate,
        string? trailerPlate,
        string? driverName,
        string? driverTcNo,
        string? carrierName,
        DateTime? shippedDate,
        IReadOnlyList<string>? extraTrailerPlates = null)
    {
        var gr = await context.GoodsReceipts.FirstOrDefaultAsync(g => g.Id == goodsReceiptId);

        string? veri = null;
        // Checks run in a fixed order and only the first failing rule produces the message:
        // missing or deleted, then cancelled, then other supplier, then already linked.
        if (gr is null || gr.IsDeleted)
        {
            veri = "Mal kabul kaydı bulunamadı (silinmiş olabilir).";
        }
        else if (gr.Status == "CANCELLED")
        {
            veri = $"Mal kabul {gr.ReceiptNumber} iptal edilmiş — bağlanamaz.";
        }
        else if (gr.SupplierId != supplierId)
        {
            veri = $"Mal kabul {gr.ReceiptNumber} farklı bir satıcıya ait — bağlanamaz.";
        }
        else if (!string.IsNullOrWhiteSpace(gr.EDespatchUUID) || !string.IsNullOrWhiteSpace(gr.DespatchNumber))
        {
            veri = $"Mal kabul {gr.ReceiptNumber} zaten bir e-İrsaliyeye bağlı ({gr.DespatchNumber ?? gr.EDespatchUUID}).";
        }

        if (veri is not null)
        {
            // When failIfInvalid is false, an invalid receipt yields a null Result instead of a
            // failure, so callers must null-check before reading it.
            return failIfInvalid
                ? Result<int>.Failure(veri)
                : null!;
        }

        // Unlike the transport fields below, these three are always overwritten, and noteNumber
        // may be null here.
        gr!.EDespatchUUID = uuid;
        gr.DespatchNumber = noteNumber;
        gr.DespatchDate = noteDate;

        // Fatura basılınca mal kabulün eksik kalan alanlarını doldur (idempotent: yalnız boşsa)
        if (string.IsNullOrWhiteSpace(gr.VehicleNumber) && !string.IsNullOrWhiteSpace(vehiclePlate)) gr.VehicleNumber = vehiclePlate;
        if (string.IsNullOrWhiteSpace(gr.TrailerPlate) && !string.IsNullOrWhiteSpace(trailerPlate)) gr.TrailerPlate = trailerPlate;
        if (string.IsNullOrWhiteSpace(gr.DriverName) && !string.IsNullOrWhiteSpace(driverName)) gr.DriverName = driverName;
        if (string.IsNullOrWhiteSpace(gr.DriverTcNo) && !string.IsNullOrWhiteSpace(driverTcNo)) gr.DriverTcNo = driverTcNo;
        if (string.IsNullOrWhiteSpace(gr.CarrierName) && !string.IsNullOrWhiteSpace(carrierName)) gr.CarrierName = carrierName;
        if (!gr.ShippedDate.HasValue && shippedDate.HasValue) gr.ShippedDate = shippedDate;

        // Fatura-kayıt senkronu (OPSİYONEL): irsaliye sonradan alındıysa eDespatch ilk çekimde
        // TRACKED değildi (mal kabule bakılıyordu) → EDeliveryNotes'a eklenmemiş olabilir.
        // Bağlama sonrası oluştur/işaretle ki fatura-sonrası kayıt /Matching'de listelensin.
        var existingNote = await context.EDeliveryNotes.FirstOrDefaultAsync(e => e.UUID == uuid);
        // A note already imported under this UUID is reused and re-pointed to this receipt;
        // otherwise one is created from the supplier's current tax number and name, with empty
        // strings if the supplier row is not found.
        if (existingNote is null)
        {
            var snap = await context.BusinessPartners.AsNoTracking()
                .Where(bp => bp.Id == supplierId)
                .Select(bp => new { bp.TaxNumber, bp.CompanyName })
                .FirstOrDefaultAsync();
            existingNote = new EDeliveryNote
            {
                UUID = uuid,
                NoteNumber = noteNumber!,
                Type = EDeliveryNoteType.INCOMING,
                Status = EDeliveryNoteStatus.IMPORTED,
                BusinessPartnerId = supplierId,
                PartnerVKN = snap?.TaxNumber ?? string.Empty,
                PartnerName = snap?.CompanyName ?? string.Empty,
                NoteDate = noteDate,
                VehiclePlate = vehiclePlate,
                TrailerPlate = trailerPlate,
                DriverName = driverName,
                DriverTcNo = driverTcNo
            };
            context.EDeliveryNotes.Add(existingNote);
        }
        var dnote = existingNote;
        dnote.GoodsReceiptId = gr.Id;
        dnote.ImportedDate = DateTime.Now;
        // Existing notes keep their text; the link message is written only when Notes is blank.
        dnote.Notes = string.IsNullOrWhiteSpace(dnote.Notes) ? $"Mevcut mal kabule bağlandı: {gr.ReceiptNumber} (#{gr.Id})" : dnote.Notes;

        AppendExtraTrailerNote(dnote, extraTrailerPlates);

        // All changes to the receipt and the note are saved in this single call, so an earlier
        // return leaves nothing written.
        await context.SaveChangesAsync();
        return Result<int>.Success(gr.Id);
    }
}
