/*
 * Attaches an incoming e-İrsaliye (e-despatch) UUID to a goods receipt that already exists,
 * instead of creating a new receipt. Empty header fields on the receipt are filled from the
 * despatch data. The method also makes sure an EDeliveryNote row exists for that UUID and points
 * back to the receipt. Candidate receipts for linking are ranked by how many products they share
 * with the despatch and how close their dates are. Two lookups report whether a despatch UUID, or
 * an imported invoice UUID, still leads to a record that is neither deleted nor cancelled.
 */
using System.Text.Json;
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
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
        // The receipt is loaded with tracking, so the field changes below are written by the
        // single SaveChangesAsync at the end.
        var gr = await context.GoodsReceipts.FirstOrDefaultAsync(g => g.Id == goodsReceiptId);

        string? veri = null;
        // The checks run in order and the first match sets the message: a missing or deleted
        // receipt, then a cancelled one, then a supplier mismatch, then a receipt already linked
        // through a non-blank UUID or despatch number.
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
            // When failIfInvalid is false, the method returns null even though the declared type
            // is Result<int>, so a caller that passes false must handle a null result.
            return failIfInvalid
                ? Result<int>.Failure(veri)
                : null!;
        }

        // These three values are overwritten without a check, because the validation above
        // guarantees that the UUID and the despatch number were blank.
        gr!.EDespatchUUID = uuid;
        gr.DespatchNumber = noteNumber;
        gr.DespatchDate = noteDate;

        // Fatura basılınca mal kabulün eksik kalan alanlarını doldur (idempotent: yalnız boşsa)
        if (string.IsNullOrWhiteSpace(gr.VehicleNumber) && !string.IsNullOrWhiteSpace(vehiclePlate)) gr.VehicleNumber = vehiclePlate;
        if (string.IsNullOrWhiteSpace(gr.TrailerPlate) && !string.IsNullOrWhiteSpace(trailerPlate)) gr.TrailerPlate = trailerPlate;
        if (string.IsNullOrWhiteSpace(gr.DriverName) && !string.IsNullOrWhiteSpace(driverName)) gr.DriverName = driverName;
        if (string.IsNullOrWhiteSpace(gr.DriverTcNo) && !string.IsNullOrWhiteSpace(driverTcNo)) gr.DriverTcNo = driverTcNo;
        if (string.IsNullOrWhiteSpace(gr.CarrierName) && !string.IsNullOrWhiteSpace(carrierName)) gr.CarrierName = carrierName;
        // Each field is filled only when the receipt's value is blank and the incoming value is
        // not, so running this again never overwrites data that is already there. ShippedDate uses
        // HasValue in place of a blank-string test.
        if (!gr.ShippedDate.HasValue && shippedDate.HasValue) gr.ShippedDate = shippedDate;

        // Fatura-kayıt senkronu (OPSİYONEL): irsaliye sonradan alındıysa eDespatch ilk çekimde
        // TRACKED değildi (mal kabule bakılıyordu) → EDeliveryNotes'a eklenmemiş olabilir.
        // Bağlama sonrası oluştur/işaretle ki fatura-sonrası kayıt /Matching'de listelensin.
        var existingNote = await context.EDeliveryNotes.FirstOrDefaultAsync(e => e.UUID == uuid);
        // A new note takes the supplier's tax number and company name from a read-only query. If
        // the partner row is missing, both are stored as empty strings. CarrierName and
        // ShippedDate are not copied onto the note.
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
                Type = EDeliveryNoteType.Incoming,
                Status = EDeliveryNoteStatus.Received,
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
        // A found note and a newly created note are both relinked to this receipt, and
        // ImportedDate is refreshed with local time.
        dnote.GoodsReceiptId = gr.Id;
        dnote.ImportedDate = DateTime.Now;
        // The link message is written only when Notes is blank, so any text already there is kept.
        dnote.Notes = string.IsNullOrWhiteSpace(dnote.Notes) ? $"Mevcut mal kabule bağlandı: {gr.ReceiptNumber} (#{gr.Id})" : dnote.Notes;

        // This runs after the default message, so an "Ek dorse" entry follows the link text,
        // separated by " | ".
        AppendExtraTrailerNote(dnote, extraTrailerPlates);

        // One save commits the receipt update together with the note insert or update.
        await context.SaveChangesAsync();
        return Result<int>.Success(gr.Id);
    }
    /// <summary>İrsaliyeyi mevcut mal kabule bağlar (AttachToGoodsReceiptAsync); geçersizse failIfInvalid=false iken null döner.</summary>
    private Task<Result<int>?> LinkDespatchToGoodsReceiptAsync(CyriviaDbContext context, int goodsReceiptId, string uuid, int supplierId,
        string? noteNumber, DateTime noteDate, string? vehiclePlate, string? driverName, string? carrierName, DateTime? shippedDate,
        string? trailerPlate, string? driverTcNo, IReadOnlyList<string?>? extraTrailerPlates, bool failIfInvalid)
        => AttachToGoodsReceiptAsync(uuid, supplierId, goodsReceiptId, context, failIfInvalid, noteNumber, noteDate, vehiclePlate,
            trailerPlate, driverName, driverTcNo, carrierName, shippedDate,
            extraTrailerPlates?.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!).ToList())!;

    /// <summary>
    /// Satıcının henüz irsaliyeye bağlanmamış, iptal edilmemiş mal kabulleri; Score = irsaliye ürünleriyle örtüşme
    /// (100000 tam örtüşme) eksi tarih farkı başına 1000 (en çok 30 gün).
    /// </summary>
    private static async Task<List<LinkableGoodsReceiptInfo>> QueryLinkableReceiptsAsync(CyriviaDbContext context, int supplierId,
        List<int> productIds, DateTime noteDate, CancellationToken ct)
    {
        // Only receipts from the same supplier are candidates, and they must not be deleted or
        // cancelled and must have both despatch fields null or empty. The projection loads just
        // the product id of each detail row.
        var fisler = await context.GoodsReceipts.AsNoTracking()
            .Where(g => g.SupplierId == supplierId && !g.IsDeleted && g.Status != "CANCELLED"
                        && (g.EDespatchUUID == null || g.EDespatchUUID == "") && (g.DespatchNumber == null || g.DespatchNumber == ""))
            .Select(g => new { g.Id, g.ReceiptNumber, g.ReceiptDate, g.Status, Urunler = g.Details.Select(d => d.ProductId).ToList() })
            .ToListAsync(ct);
        var irsaliyeUrunleri = productIds.Distinct().ToList();
        // Receipts that share no product with the despatch are dropped, and the rest are sorted by
        // Score from highest to lowest.
        return fisler.Select(g =>
        {
            // The score is built from distinct products, while LineCount counts every detail row,
            // including repeated products.
            var urunler = g.Urunler.Distinct().ToList();
            var eslesen = urunler.Count(irsaliyeUrunleri.Contains);
            // The overlap is divided by the larger of the two distinct product counts, so extra
            // products on either side lower the ratio.
            var kapsam = Math.Max(urunler.Count, irsaliyeUrunleri.Count);
            // The day distance is capped at 30. At most 30000 is therefore subtracted, and a
            // perfect overlap keeps a positive score.
            var gun = (int)Math.Min(30, Math.Abs((g.ReceiptDate.Date - noteDate.Date).TotalDays));
            // Integer arithmetic is used. For example, a receipt with 4 products, a despatch with
            // 5, 4 shared products and 2 days apart gives 4*100000/5 - 2*1000 = 78000. Full
            // overlap on the same day gives 100000.
            return new LinkableGoodsReceiptInfo
            {
                Id = g.Id, ReceiptNumber = g.ReceiptNumber, ReceiptDate = g.ReceiptDate, Status = g.Status,
                LineCount = g.Urunler.Count, MatchedLineCount = eslesen,
                Score = kapsam == 0 ? 0 : eslesen * 100000 / kapsam - gun * 1000
            };
        }).Where(m => m.MatchedLineCount > 0).OrderByDescending(m => m.Score).ToList();
    }

    /// <summary>İkinci ve sonraki dorse plakalarını irsaliye notuna ekler.</summary>
    private static void AppendExtraTrailerNote(EDeliveryNote? note, IReadOnlyList<string?>? extraTrailerPlates)
    {
        // Blank plates are dropped and the rest are trimmed, so a list holding only blank entries
        // leaves the note unchanged.
        var plakalar = extraTrailerPlates?.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
        if (note == null || plakalar == null || plakalar.Count == 0) return;
        var ek = "Ek dorse: " + string.Join(", ", plakalar);
        // Plates are appended after any existing note text with " | ", and calling this twice adds
        // a second "Ek dorse" segment.
        note.Notes = string.IsNullOrWhiteSpace(note.Notes) ? ek : note.Notes + " | " + ek;
    }

    /// <summary>Bu UUID ile iptal edilmemiş, silinmemiş bir mal kabul var mı?</summary>
    private static Task<bool> IsDespatchTargetAliveAsync(CyriviaDbContext context, string uuid)
        => context.GoodsReceipts.AsNoTracking().AnyAsync(g => g.EDespatchUUID == uuid && !g.IsDeleted && g.Status != "CANCELLED");

    /// <summary>Bu UUID ile aktarılmış faturanın bağlı alış (durum 6 dışı) veya satış faturası (durum 5 dışı) hâlâ geçerli mi?</summary>
    private static Task<bool> IsImportTargetAliveAsync(CyriviaDbContext context, string uuid)
        => context.EInvoices.AsNoTracking().AnyAsync(e => e.UUID == uuid && e.ImportedDate != null
            && (context.PurchaseInvoices.Any(p => p.Id == e.PurchaseInvoiceId && !p.IsDeleted && p.Status != PurchaseInvoiceStatus.Cancelled)
                || context.SalesInvoices.Any(i => i.Id == e.InvoiceId && !i.IsDeleted && i.Status != CYRIVIA.Domain.Enums.InvoiceStatus.Cancelled)));
}
