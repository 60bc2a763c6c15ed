/*
 * Imports one outgoing e-despatch from the distributor as a shipped sales delivery note, together
 * with its linked EDeliveryNote record. It first fetches the despatch detail, then works through a
 * fixed order of checks: duplicate, own-company target, cancelled or rejected status, empty lines,
 * customer, strict product matching, and shipping address. Only when every check passes does it
 * build the note and its lines, save it, and then link or create the EDeliveryNote in a second
 * save. Each outcome, including skips and errors, is reported through one OutboxImportResult and
 * never thrown.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>Bir giden (Outbox) e-İrsaliyeyi Dağıtıcı'dan detayıyla çekip bir SATIŞ
/// İRSALİYESİ olarak (sevk amacı = Satış) içeri alır; numara yoksa GI- önekli numara verilir.</summary>
public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    /// <summary>
    /// Returns Success with Skipped for duplicates and matched transfers, and Success without a
    /// document for unmatched own-company transfers. Any other early exit fills only Error.
    /// </summary>
    public async Task<OutboxImportResult> ImportOutboxDespatchAsync(EDespatchSummary summary, int userId, int? overrideCustomerId, CancellationToken ct)
    {
        // The despatch number is carried in InvoiceNumber, so results read the same as those from
        // invoice imports.
        var result = new OutboxImportResult { InvoiceNumber = summary.DespatchNumber };

        try
        {
            var uuid = summary.Uuid;
            if (string.IsNullOrWhiteSpace(uuid)) { result.Error = "UUID boş."; return result; }

            await using var db = await _contextFactory.CreateDbContextAsync(ct);

            // Mükerrer kontrol (idempotent) — iptal edilmiş irsaliyeler sayılmaz.
            var number = (summary.DespatchNumber ?? "").Trim();
            // The check is idempotent on either UUID or number; with an empty number only the UUID
            // is compared. Deleted or cancelled notes do not block a re-import, so a cancelled
            // note can be recreated under the same UUID.
            if (await db.Set<DeliveryNote>().AnyAsync(
                    d => (d.EDispatchUUID == uuid && !d.IsDeleted && d.Status != DeliveryNoteStatus.Cancelled)
                      || (number != "" && d.DeliveryNoteNumber == number && !d.IsDeleted && d.Status != DeliveryNoteStatus.Cancelled), ct))
            { result.Skipped = true; result.Success = true; return result; }

            // Hedef VKN: özetteki VKN; yoksa irsaliye detayındaki alıcı VKN.
            var detail = await _eDespatchService.GetOutboxDespatchDetailAsync(uuid, ct, true);
            // The detail is needed even when the summary carries the VKN, because the lines,
            // plates, driver and sender address come only from it.
            if (!detail.IsSuccess || detail.Data == null)
            { result.Error = detail.Message ?? "İrsaliye detayı alınamadı."; return result; }
            // A blank summary VKN falls back to the receiver VKN, which may itself be null.
            var targetVkn = !string.IsNullOrWhiteSpace(summary.TargetVknTckn)
                ? summary.TargetVknTckn
                : detail.Data.ReceiverVkn;

            // "Kendi depo transferiniz" tespiti: irsaliyenin hedefi kendi firma VKN'imiz ise
            // bu bir depo transferidir — "Satış İrsaliyesi" OLUŞTURULMAZ; sistemde eşleşen
            // bir StockTransfer varsa o bildirilir.
            var ownVkn = await GetCompanyVknAsync(db, ct);
            // Both VKNs are compared through DigitsOnly, and the own VKN must have at least 10
            // characters in that form. An own VKN that is empty or too short therefore never
            // classifies a despatch as a transfer.
            if (!string.IsNullOrWhiteSpace(ownVkn) && DigitsOnly(ownVkn).Length >= 10
                && DigitsOnly(targetVkn) == DigitsOnly(ownVkn))
            {
                result.IsSelfDespatch = true;
                // A UUID match is preferred over a number match: ordering by the boolean puts true
                // first.
                var matchedTransfer = await db.Set<StockTransfer>()
                    .AsNoTracking()
                    .Where(t => t.EDispatchUUID == uuid
                        || (number != "" && t.TransferNumber == number))
                    .OrderByDescending(t => t.EDispatchUUID == uuid)
                    .Select(t => new { t.Id, t.TransferNumber })
                    .FirstOrDefaultAsync(ct);
                // No document is created in either branch, but only a found transfer sets Skipped.
                if (matchedTransfer != null)
                {
                    result.MatchedStockTransferId = matchedTransfer.Id;
                    result.MatchedStockTransferNumber = matchedTransfer.TransferNumber;
                    result.Skipped = true; // senkronize edildi, ayrıca belge yaratılmadı
                    result.Success = true;
                    result.Info = $"Depo transferi olarak zaten kayıtlı (No: {matchedTransfer.TransferNumber}) — " +
                                  "senkronize edildi, satış aktarımı yapılmadı.";
                    return result;
                }
                // Depo transferi ama sistemde kaydı yoksa Satış İrsaliyesi yaratılmaz;
                // kullanıcı Stok Transferi ekranından elle ekler.
                result.Success = true;
                result.Info = "Kendi depo transferiniz ama sistemde StockTransfer olarak bulunamadı — " +
                              "Stok Transferi ekranından elle ekleyin. Satış aktarımı yapılmadı.";
                return result;
            }

            // İptal/red edilmiş irsaliyeler Dispatch'e GİRMEZ.
            var statusDisplay = summary.StatusDisplay;
            // These two literal display texts are the only statuses that block the import. The
            // check runs after the own-transfer check, so a cancelled transfer still reports its
            // match.
            if (statusDisplay == "İptal" || statusDisplay == "Reddedildi")
            {
                result.Error = $"GİB durumu '{statusDisplay}' — belge içeri alınmadı (iptal/red edilmiş irsaliye aktarılmaz).";
                return result;
            }

            // A null line list counts as zero lines and fails the import.
            var lines = detail.Data.Lines ?? new List<IncomingLineItem>();
            if (lines.Count == 0) { result.Error = "İrsaliye kalemi bulunamadı."; return result; }

            // Müşteri: elle seçildiyse o; değilse hedef VKN'den çözümle/oluştur.
            bool created = false;
            int customerId;
            // An override is used only if it is positive and names a non-deleted partner.
            // Otherwise the code falls back silently to resolving by VKN.
            if (overrideCustomerId.HasValue && overrideCustomerId.Value > 0 &&
                await db.BusinessPartners.AnyAsync(b => b.Id == overrideCustomerId.Value && !b.IsDeleted, ct))
            {
                customerId = overrideCustomerId.Value;
            }
            else
            {
                // The customer name falls back through a chain: a non-blank TargetTitle, then
                // ReceiverName, then the VKN, then a fixed placeholder.
                var (cid, wasCreated) = await ResolveOrCreateCustomerCoreAsync(db,
                    targetVkn,
                    (!string.IsNullOrWhiteSpace(summary.TargetTitle)
                        ? summary.TargetTitle
                        : detail.Data.ReceiverName) ?? targetVkn ?? "Bilinmeyen Müşteri",
                    null, null, null, null, ct, false);
                customerId = cid;
                created = wasCreated;
            }
            result.CustomerCreated = created;
            // A zero ID from the resolver is treated as failure.
            if (customerId == 0) { result.Error = "Müşteri (VKN) çözülemedi/oluşturulamadı."; return result; }

            // Ürün eşleştirme + STRICT: eşleşmeyen kalem varsa HİÇ belge oluşturma.
            var matches = await _importService.MatchProductsAsync(lines, customerId, autoCreateUnits: true);
            var matched = matches.Where(m => m.MatchedProductId.HasValue).ToList();
            var unmatched = matches.Where(m => !m.MatchedProductId.HasValue).ToList();
            result.MatchedLineCount = matched.Count;
            result.UnmatchedLineCount = unmatched.Count;
            // This is all-or-nothing: one unmatched line blocks the whole note. The message lists
            // at most six unmatched lines with quantities shown to two decimals; for example 8
            // unmatched lines show 6 names and a count of 8.
            if (matched.Count == 0 || unmatched.Count > 0)
            {
                result.Error = matched.Count == 0
                    ? "Hiçbir kalem ürünle eşleşmedi — irsaliye AKTARILMADI. Ürünleri tanımlayıp/eşleştirip yeniden deneyin."
                    : $"{unmatched.Count} kalem eşleşmedi — irsaliye AKTARILMADI (eksik kalemli belge oluşturulmaz). " +
                      "Eşleşmeyenler: " + string.Join("; ", unmatched.Take(6).Select(u => $"{u.SourceLine.ProductName} ({u.SourceLine.Quantity:N2})"));
                return result;
            }

            // Sevk adresi müşterinin adresinden çözülür.
            var shippingAddressId = await ResolveBillingAddressIdAsync(db, customerId, ct);
            // A zero result means no address could be assigned, and the import stops before any
            // entity is added.
            if (shippingAddressId == 0) { result.Error = "Müşteriye sevk adresi atanamadı (şehir/ülke tanımı eksik)."; return result; }

            // Birim çevrimi: ürünün kendi birimlerine çevrilemeyen kalemler belge
            // birimiyle yazılır ve notta belirtilir.
            var birimVerisi = await BirimVerisiYukleAsync(db,
                matched.Select(m => m.MatchedProductId!.Value).Distinct().ToList(), ct);
            // This list is passed into BirimEmniyetCevrimi for each line; any entries it holds
            // afterwards are appended to the note.
            var birimEksik = new List<string>();

            // Çıkış deposu gönderen adresinden önerilir; bulunamazsa boş kalır.
            int? sourceWarehouse = null;
            // Warehouse suggestion is best-effort. Any exception is swallowed and WarehouseId
            // stays null.
            try
            {
                // Warehouses are materialised first and then mapped in memory, because
                // WarehouseAddr is built outside the query.
                var allWarehouses = (await db.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>().Where(w => w.IsActive && !w.IsDeleted)
                    .Select(w => new { w.Id, w.WarehouseName, w.WarehouseCode, w.City, w.District, w.Address }).AsNoTracking().ToListAsync(ct))
                    .Select(w => new WarehouseAddr(w.Id, w.WarehouseName, w.WarehouseCode, w.City, w.District, w.Address)).ToList();
                sourceWarehouse = SuggestWarehouseByAddress(detail.Data.SenderName, detail.Data.SenderAddressText, allWarehouses, null);
            }
            catch { /* öneri yardımcı özellik — başarısızlık import'u engellemesin */ }

            var sb = new System.Text.StringBuilder();
            sb.Append($"GARTEVIA giden irsaliye senkronizasyonu (UUID {uuid}).");
            if (detail.Data.ExtraTrailerPlates is { Count: > 0 })
                sb.Append($" Ek dorse: {string.Join(", ", detail.Data.ExtraTrailerPlates)}.");

            // With no number, "GI-" plus the first 8 UUID characters is used; a UUID of "abc"
            // gives "GI-abc". DeliveryDate falls back to today, while ShippedDate and
            // EDispatchSentDate stay null. The note is created directly as Shipped.
            var note = new DeliveryNote
            {
                DeliveryNoteNumber = string.IsNullOrEmpty(number) ? "GI-" + uuid[..Math.Min(8, uuid.Length)] : number,
                DeliveryDate = summary.DespatchDate ?? DateTime.Today,
                CustomerId = customerId,
                ShippingAddressId = shippingAddressId,
                WarehouseId = sourceWarehouse,
                Status = DeliveryNoteStatus.Shipped,
                DispatchPurpose = DispatchPurpose.MusteriSevki,
                ShippedDate = summary.DespatchDate,
                VehiclePlate = detail.Data.VehiclePlate,
                TrailerPlate = detail.Data.TrailerPlate,
                DriverName = detail.Data.DriverName,
                DriverTcNo = detail.Data.DriverTcNo,
                EDispatchUUID = uuid,
                EDispatchStatus = string.IsNullOrWhiteSpace(statusDisplay) ? "Gönderildi" : statusDisplay,
                EDispatchSentDate = summary.DespatchDate,
                CreatedBy = userId > 0 ? (int?)userId : null,
                ModifiedBy = userId > 0 ? (int?)userId : null,
                Notes = sb.ToString()
            };

            // Line numbers start at 1 and follow the order of the matched list.
            int line = 1;
            foreach (var m in matched)
            {
                var src = m.SourceLine;
                // Returns the quantity and unit to store; lines it cannot convert are recorded in
                // birimEksik.
                var (finalQty, finalUnitId, birimNot) = BirimEmniyetCevrimi(m, birimVerisi, birimEksik);
                note.Details.Add(new DeliveryNoteDetail
                {
                    LineNumber = line++,
                    ProductId = m.MatchedProductId!.Value,
                    QuantityShipped = finalQty,
                    UnitId = finalUnitId,
                    LotNumber = ExtractLotFromNote(src.LineNote),
                    Notes = src.LineNote
                });
            }
            // Notes was copied from the builder at construction, so it must be reassigned after
            // appending; repeated unit names are listed once.
            if (birimEksik.Count > 0)
            {
                sb.Append($" BİRİM ÇEVRİLEMEDİ ({string.Join(", ", birimEksik.Distinct())}) — satır(lar) belge birimiyle yazıldı.");
                note.Notes = sb.ToString();
            }

            // The audit entry is added before SaveChangesAsync, so it is saved in the same call as
            // the note.
            db.Set<DeliveryNote>().Add(note);
            db.Denetle("eBelge", "Import", "DeliveryNotes", null,
                $"Giden e-İrsaliye içeri alındı: {note.DeliveryNoteNumber} — {(!string.IsNullOrWhiteSpace(summary.TargetTitle) ? summary.TargetTitle : detail.Data.ReceiverName)}",
                note.DeliveryNoteNumber, "INFO");
            // The first save is needed so that note.Id has its generated value before it is linked
            // below.
            await db.SaveChangesAsync(ct);

            // Giden e-İrsaliye kaydı (gönderilmiş belge) yeni irsaliyeye bağlanır; UUID zaten kayıtlıysa o satır güncellenir.
            var eNote = await db.EDeliveryNotes.FirstOrDefaultAsync(e => e.UUID == uuid, ct);
            if (eNote == null)
                db.EDeliveryNotes.Add(eNote = new EDeliveryNote
                {
                    UUID = uuid, NoteNumber = note.DeliveryNoteNumber, Type = EDeliveryNoteType.Outgoing, NoteDate = note.DeliveryDate,
                    PartnerVKN = targetVkn ?? "", PartnerName = summary.TargetTitle ?? detail.Data.ReceiverName ?? "",
                    VehiclePlate = note.VehiclePlate, TrailerPlate = note.TrailerPlate, DriverName = note.DriverName, DriverTcNo = note.DriverTcNo,
                    SendDate = summary.DespatchDate, Notes = note.Notes
                });
            // These fields are set on both new and existing records, so a re-import relinks an
            // existing record to the new note. ImportedDate uses local time.
            eNote.Status = EDeliveryNoteStatus.Sent;
            eNote.BusinessPartnerId = customerId;
            eNote.DeliveryNoteId = note.Id;
            eNote.ImportedDate = DateTime.Now;
            await db.SaveChangesAsync(ct);

            // CreatedInvoiceId holds the delivery note ID here.
            result.CreatedInvoiceId = note.Id;
            result.IsDraft = false;
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any exception, including a failure in either save, is reported through Error alone;
            // Success is not set on this path.
            result.Error = ex.Message;
        }

        return result;
    }
}
