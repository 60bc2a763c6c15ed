/*
 * Builds outgoing electronic despatch documents from stored delivery notes, sends them through an
 * injected e-despatch service and reads their status back. GenerateEDispatchAsync and
 * BuildEDispatchUblAsync load the same delivery note graph, map it to an EDeliveryNote plus
 * DespatchLineInput lines, and share PopulateEDispatchPartyInfoAsync for the sender and receiver
 * address fields; only the first saves anything. The delivery note's EDispatchUUID links the
 * steps: generation refuses a note that already has one, the UBL builder reuses it, and the status
 * check requires it. Each public method turns exceptions into a failed Result instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DeliveryNoteService : IDeliveryNoteService
{
    // ==================== E-İRSALİYE İŞLEMLERİ ====================

    /// <summary>
    /// İrsaliye için e-İrsaliye oluşturur ve GİB'e gönderir.
    /// Entegratör üzerinden Gartevia'a iletir.
    /// </summary>
    public async Task<Result> GenerateEDispatchAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The customer, the shipping address with its city and district, and each detail's
            // product and unit are loaded eagerly, because the mapping below reads all of them and
            // the entity is tracked so the EDispatch fields set later are saved.
            var deliveryNote = await _context.DeliveryNotes
                .Include(d => d.Customer)
                .Include(d => d.ShippingAddress).ThenInclude(a => a!.City)
                .Include(d => d.ShippingAddress).ThenInclude(a => a!.District)
                .Include(d => d.Details).ThenInclude(dd => dd.Product)
                .Include(d => d.Details).ThenInclude(dd => dd.Unit)
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);

            if (deliveryNote == null)
                return Result.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");

            // Only Confirmed or Shipped notes qualify; any other status returns a failure before
            // anything is created or logged.
            if (deliveryNote.Status != DeliveryNoteStatus.Confirmed && 
                deliveryNote.Status != DeliveryNoteStatus.Shipped)
            {
                return Result.Failure("Sadece onaylanmış veya sevk edilmiş irsaliyeler için e-İrsaliye oluşturulabilir.");
            }

            // A non-empty EDispatchUUID is set only by the success and test-mode branches below,
            // so this guard blocks a second send, while a note whose earlier send failed can be
            // retried.
            if (!string.IsNullOrEmpty(deliveryNote.EDispatchUUID))
            {
                return Result.Failure("Bu irsaliye için zaten e-İrsaliye gönderilmiş!");
            }

            // e-İrsaliye entity'si oluştur
            var eDeliveryNote = new EDeliveryNote
            {
                UUID = Guid.NewGuid().ToString(),
                NoteNumber = deliveryNote.DeliveryNoteNumber,
                Type = EDeliveryNoteType.Outgoing,
                Status = EDeliveryNoteStatus.Draft,
                NoteDate = deliveryNote.DeliveryDate,
                DeliveryNoteId = deliveryNote.Id,
                PartnerVKN = deliveryNote.Customer?.TaxNumber ?? "",
                PartnerName = deliveryNote.Customer?.CompanyName ?? "",
                DriverName = deliveryNote.DriverName,
                VehiclePlate = deliveryNote.VehiclePlate,
                TrailerPlate = deliveryNote.TrailerPlate,
                DriverTcNo = deliveryNote.DriverTcNo,
                DeliveryAddress = deliveryNote.ShippingAddress?.GetFullAddress(),
                Notes = deliveryNote.DispatchPurpose == DispatchPurpose.TedarikciIade
                    ? "İADE - Satıcıya iade" + (string.IsNullOrWhiteSpace(deliveryNote.Notes) ? "" : " · " + deliveryNote.Notes)
                    : deliveryNote.Notes
            };

            // Parti (gönderici/alıcı) adresi & VKN dolgusu — E-İrsaliye GİB schematron
            // (Adres_Leri / Adres_Ic_Kapi) zorunlu kurallarını karşılar.
            await PopulateEDispatchPartyInfoAsync(eDeliveryNote, deliveryNote, cancellationToken);

            // Referans sipariş numaraları: çoklu SalesOrderIds + tekil SalesOrderId (geriye dönük uyumluluk)
            var refOrderIds = new List<int>();
            // Order references come from both the single SalesOrderId and the comma-separated
            // SalesOrderIds text. For example, SalesOrderId 5 with SalesOrderIds "7, 5,x" gives
            // [5, 7, 5]; "x" fails TryParse and is skipped.
            if (deliveryNote.SalesOrderId.HasValue)
                refOrderIds.Add(deliveryNote.SalesOrderId.Value);
            if (!string.IsNullOrWhiteSpace(deliveryNote.SalesOrderIds))
            {
                foreach (var part in deliveryNote.SalesOrderIds.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part.Trim(), out var oid))
                        refOrderIds.Add(oid);
                }
            }
            if (refOrderIds.Count > 0)
            {
                // Duplicates are removed before the query, so [5, 7, 5] becomes [5, 7]; order
                // numbers come back sorted by order Id and are joined with commas. Ids with no
                // matching order are dropped, and if none match, OrderReferenceNumbers stays
                // unset.
                var ids = refOrderIds.Distinct().ToList();
                var orderNos = await _context.SalesOrders
                    .Where(o => ids.Contains(o.Id))
                    .OrderBy(o => o.Id)
                    .Select(o => o.OrderNumber)
                    .ToListAsync(cancellationToken);
                if (orderNos.Count > 0)
                    eDeliveryNote.OrderReferenceNumbers = string.Join(",", orderNos);
            }

            // İrsaliye satırları — GİB DespatchAdvice DespatchLine model si
            var lines = deliveryNote.Details?.Select(d => new DespatchLineInput
            {
                ProductName = d.Product?.ProductName ?? "Ürün",
                Quantity = d.QuantityShipped,
                UnitCode = DespatchLineInput.MapUnitCode(d.Unit?.UnitCode, d.Unit?.UnitName),
                SellerProductCode = d.Product?.ProductCode,
                Note = string.IsNullOrWhiteSpace(d.LotNumber) ? null : $"Lot: {d.LotNumber}"
            }).ToList() ?? new List<DespatchLineInput>();

            // The integrator is used only when a service instance is injected and either no
            // default settings row exists or that row allows sending; otherwise the test-mode
            // branch runs.
            var settings = await _context.IntegratorSettings.FirstOrDefaultAsync(s => s.IsDefault, cancellationToken);
            bool sendToIntegrator = _eDespatchService != null && (settings == null || settings.SendToIntegrator);

            if (sendToIntegrator)
            {
                // Entegratöre gönder ve GİB'e göndersin
                var sendResult = await _eDespatchService.SendDespatchAsync(eDeliveryNote, lines, cancellationToken);

                // Success needs both a success flag and a non-null payload, because the payload
                // supplies the envelope id and possibly the UUID.
                if (sendResult.IsSuccess && sendResult.Data != null)
                {
                    // Başarılı gönderim
                    eDeliveryNote.Status = EDeliveryNoteStatus.Pending;
                    // Pending marks the document as handed to the integrator; the receiving side's
                    // answer is read later through CheckEDispatchStatusAsync.
                    eDeliveryNote.SendDate = DateTime.Now;
                    eDeliveryNote.GIBEnvelopeId = sendResult.Data.EnvelopeId;
                    
                    // İrsaliyeye UUID'yi kaydet
                    deliveryNote.EDispatchUUID = sendResult.Data.Uuid ?? eDeliveryNote.UUID;
                    deliveryNote.EDispatchSentDate = DateTime.Now;
                    deliveryNote.EDispatchStatus = "Gönderildi";

                    // Audit log
                    var log = new EDocumentLog
                    {
                        DocumentType = "EDeliveryNote",
                        DocumentId = deliveryNote.Id,
                        UUID = eDeliveryNote.UUID,
                        Action = EDocumentAction.Send,
                        IsSuccess = true
                    };
                    _context.EDocumentLogs.Add(log);
                }
                else
                {
                    // Başarısız gönderim kayda geçsin
                    eDeliveryNote.Status = EDeliveryNoteStatus.Draft;
                    // On failure the EDeliveryNote is never added to the context and the delivery
                    // note's EDispatch fields stay untouched, so only this failed log entry,
                    // together with any other pending tracked changes, is saved before returning.
                    var log = new EDocumentLog
                    {
                        DocumentType = "EDeliveryNote",
                        DocumentId = deliveryNote.Id,
                        UUID = eDeliveryNote.UUID,
                        Action = EDocumentAction.Send,
                        IsSuccess = false,
                        ErrorMessage = sendResult.Message ?? sendResult.Data?.ErrorMessage
                    };
                    _context.EDocumentLogs.Add(log);
                    await _context.SaveChangesAsync(cancellationToken);
                    // The message prefers the service's Message and falls back to the payload's
                    // ErrorMessage; if both are null the text ends after the colon.
                    return Result.Failure("e-İrsaliye gönderilemedi: " + (sendResult.Message ?? sendResult.Data?.ErrorMessage));
                }
            }
            else
            {
                // Entegratör pasif/test modu: GİB'e göndermeden test edilebilir şekilde işaretle
                eDeliveryNote.Status = EDeliveryNoteStatus.Pending;
                // Test mode sets the same fields as a real send but with the locally generated
                // UUID and a distinct status text, so the duplicate guard above also treats the
                // note as sent.
                eDeliveryNote.SendDate = DateTime.Now;

                deliveryNote.EDispatchUUID = eDeliveryNote.UUID;
                deliveryNote.EDispatchSentDate = DateTime.Now;
                deliveryNote.EDispatchStatus = "Gönderildi (Test)";

                _context.EDocumentLogs.Add(new EDocumentLog
                {
                    DocumentType = "EDeliveryNote",
                    DocumentId = deliveryNote.Id,
                    UUID = eDeliveryNote.UUID,
                    Action = EDocumentAction.Send,
                    IsSuccess = true,
                    ErrorMessage = "Pasif/test modu: entegratöre gönderilmedi"
                });
            }

            // The EDeliveryNote is added only on the two success paths, so a stored EDeliveryNote
            // always has a matching success log entry.
            _context.EDeliveryNotes.Add(eDeliveryNote);
            // The audit text and its level depend on whether the integrator was used: WARN with
            // the customer and UUID after a real send, INFO in test mode.
            _context.Denetle("Satis", "Send", "DeliveryNote", deliveryNote.Id,
                sendToIntegrator
                    ? $"e-İrsaliye GİB'e gönderildi: {deliveryNote.DeliveryNoteNumber} ({deliveryNote.Customer?.CompanyName}), UUID: {deliveryNote.EDispatchUUID}"
                    : $"e-İrsaliye test modunda oluşturuldu (entegratöre gönderilmedi): {deliveryNote.DeliveryNoteNumber}",
                deliveryNote.DeliveryNoteNumber,
                sendToIntegrator ? "WARN" : "INFO");
            // One save persists the new EDeliveryNote, its log entry and the delivery note's
            // EDispatch fields together.
            await _context.SaveChangesAsync(cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            // Exceptions from the query, the send or the save all end here, and the exception
            // message is passed to the caller.
            return Result.Failure($"e-İrsaliye oluşturulurken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// İrsaliyeden UBL-TR DespatchAdvice XML içeriği (string) üretir — yalnızca indirme/yazdırma yönü içindir.
    /// Ağ çağrısı yapmaz, durum/DB kaydına dokunmaz.
    /// </summary>
    public async Task<Result<string>> BuildEDispatchUblAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        try
        {
            // No XML can be built without the service, so this is checked before any database
            // work.
            if (_eDespatchService == null)
                return Result<string>.Failure("e-İrsaliye servisi yapılandırılmamış.");

            // AsNoTracking means nothing read or set here is saved, which keeps this path free of
            // side effects on the delivery note.
            var deliveryNote = await _context.DeliveryNotes
                .AsNoTracking()
                .Include(d => d.Customer)
                .Include(d => d.ShippingAddress).ThenInclude(a => a!.City)
                .Include(d => d.ShippingAddress).ThenInclude(a => a!.District)
                .Include(d => d.Details).ThenInclude(dd => dd.Product)
                .Include(d => d.Details).ThenInclude(dd => dd.Unit)
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);

            if (deliveryNote == null)
                return Result<string>.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");

            // An already sent note reuses its stored UUID so the XML matches the sent document; an
            // unsent note gets a new GUID on every call, so repeated downloads differ in UUID.
            // Status, DeliveryNoteId and order references are not set here.
            var eDeliveryNote = new EDeliveryNote
            {
                UUID = string.IsNullOrEmpty(deliveryNote.EDispatchUUID) ? Guid.NewGuid().ToString() : deliveryNote.EDispatchUUID,
                NoteNumber = deliveryNote.DeliveryNoteNumber,
                Type = EDeliveryNoteType.Outgoing,
                NoteDate = deliveryNote.DeliveryDate,
                PartnerVKN = deliveryNote.Customer?.TaxNumber ?? "",
                PartnerName = deliveryNote.Customer?.CompanyName ?? "",
                DriverName = deliveryNote.DriverName,
                VehiclePlate = deliveryNote.VehiclePlate,
                TrailerPlate = deliveryNote.TrailerPlate,
                DriverTcNo = deliveryNote.DriverTcNo,
                DeliveryAddress = deliveryNote.ShippingAddress?.GetFullAddress(),
                Notes = deliveryNote.DispatchPurpose == DispatchPurpose.TedarikciIade
                    ? "İADE - Satıcıya iade" + (string.IsNullOrWhiteSpace(deliveryNote.Notes) ? "" : " · " + deliveryNote.Notes)
                    : deliveryNote.Notes
            };

            await PopulateEDispatchPartyInfoAsync(eDeliveryNote, deliveryNote, cancellationToken);

            // Lines use the same mapping as in GenerateEDispatchAsync: a missing product name
            // becomes "Ürün", units go through MapUnitCode, and a blank lot number gives no line
            // note.
            var lines = deliveryNote.Details?.Select(d => new DespatchLineInput
            {
                ProductName = d.Product?.ProductName ?? "Ürün",
                Quantity = d.QuantityShipped,
                UnitCode = DespatchLineInput.MapUnitCode(d.Unit?.UnitCode, d.Unit?.UnitName),
                SellerProductCode = d.Product?.ProductCode,
                Note = string.IsNullOrWhiteSpace(d.LotNumber) ? null : $"Lot: {d.LotNumber}"
            }).ToList() ?? new List<DespatchLineInput>();

            // Only BuildDespatchAdviceXml is called; nothing is sent and no log entry is written.
            var xml = _eDespatchService.BuildDespatchAdviceXml(eDeliveryNote, lines);
            return Result<string>.Success(xml);
        }
        catch (Exception ex)
        {
            // Any failure while loading or building is returned as a failed Result with the
            // exception message.
            return Result<string>.Failure("UBL üretim hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// E-İrsaliyenin AccountingSupplierParty / AccountingCustomerParty adres alanlarını doldurur.
    /// Firmanın genel ayarları (CompanyAddress/City/District/PostalCode/TaxOffice) gönderici; teslimat adresi
    /// alıcı için kullanılır.
    /// </summary>
    private async Task PopulateEDispatchPartyInfoAsync(EDeliveryNote e, DeliveryNote dn, CancellationToken ct)
    {
        try
        {
            // This reads the default settings row again, separately from the read in
            // GenerateEDispatchAsync, and without tracking; when no row exists the supplier fields
            // are left as they are.
            var settings = await _context.IntegratorSettings.AsNoTracking().FirstOrDefaultAsync(s => s.IsDefault, ct);
            if (settings != null)
            {
                // Supplier (sender) fields come from the company data in the integrator settings.
                e.SupplierStreet = settings.CompanyAddress;
                e.SupplierDistrict = settings.District;
                e.SupplierCity = settings.City;
                e.SupplierPostalZone = settings.PostalCode;
                e.SupplierTaxOffice = settings.TaxOffice;
            }

            // Customer (receiver) fields come from the shipping address and the customer's tax
            // office; a missing address leaves them null.
            var addr = dn.ShippingAddress;
            e.CustomerStreet = addr?.GetFullAddress();
            e.CustomerDistrict = addr?.District?.DistrictName;
            e.CustomerCity = addr?.City?.CityName;
            e.CustomerPostalZone = addr?.PostalCode;
            // Because the catch below swallows errors, fields assigned before a failure keep their
            // values and the rest stay unset, and the caller goes on either way.
            e.CustomerTaxOffice = dn.Customer?.TaxOffice;
        }
        catch
        {
            // best-effort — hata durumunda alanlar boş kalır.
        }
    }

    /// <summary>
    /// e-İrsaliye durumunu sorgular.
    /// </summary>
    public async Task<Result<string>> CheckEDispatchStatusAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The note is loaded tracked and without includes, since only its own EDispatch fields
            // are read and updated.
            var deliveryNote = await _context.DeliveryNotes
                .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);

            if (deliveryNote == null)
                return Result<string>.Failure("İrsaliye bulunamadı.");

            // Without an EDispatchUUID there is nothing to query, and the service is never called.
            if (string.IsNullOrEmpty(deliveryNote.EDispatchUUID))
                return Result<string>.Failure("Bu irsaliye için e-İrsaliye gönderilmemiş.");

            // Gartevia'tan durum sorgula
            if (_eDespatchService == null)
                return Result<string>.Success($"Durum: {deliveryNote.EDispatchStatus ?? "Bilinmiyor"}\nUUID: {deliveryNote.EDispatchUUID}");

            // Without a service the stored status and UUID are returned as success, with
            // "Bilinmiyor" when no status is stored.
            var statusResult = await _eDespatchService.QueryOutboxStatusAsync(deliveryNote.EDispatchUUID, cancellationToken);
            
            // Success needs both the flag and a payload; otherwise the failure below carries the
            // service message.
            if (statusResult.IsSuccess && statusResult.Data != null)
            {
                // A null status from the service keeps the stored value instead of clearing it.
                var data = statusResult.Data;
                
                // Durumu güncelle
                deliveryNote.EDispatchStatus = data.Status ?? deliveryNote.EDispatchStatus;
                
                // Audit log - exceptions are ignored to not block status return
                try
                {
                    // This save also persists the EDispatchStatus update above, since both are
                    // tracked by the same context.
                    var log = new EDocumentLog
                    {
                        DocumentType = "EDeliveryNote",
                        DocumentId = deliveryNote.Id,
                        UUID = deliveryNote.EDispatchUUID,
                        Action = EDocumentAction.Query,
                        IsSuccess = true,
                        Response = $"Status: {data.Status}, GIB: {data.GibResponseCode} - {data.GibResponseDescription}",
                        CreatedDate = DateTime.UtcNow
                    };
                    _context.EDocumentLogs.Add(log);
                    // If this save throws, ChangeTracker.Clear detaches everything, so the status
                    // update is dropped along with the log entry, yet the queried status is still
                    // returned.
                    await _context.SaveChangesAsync(cancellationToken);
                }
                catch (Exception)
                {
                    // Log kaydetme hatası ana işlemi etkilemesin - changes'leri geri al
                    _context.ChangeTracker.Clear();
                }

                // The result is a multi-line text built from the live query; missing envelope or
                // GİB fields show as "-".
                var result = $"Durum: {data.Status ?? "Bilinmiyor"}\n" +
                             $"UUID: {deliveryNote.EDispatchUUID}\n" +
                             $"Zarf ID: {data.EnvelopeId ?? "-"}\n" +
                             $"GİB Kodu: {data.GibResponseCode ?? "-"}\n" +
                             $"GİB Açıklama: {data.GibResponseDescription ?? "-"}";

                return Result<string>.Success(result);
            }

            // A failed query leaves the stored status unchanged and saves nothing.
            return Result<string>.Failure("Durum sorgulanamadı: " + statusResult.Message);
        }
        catch (Exception ex)
        {
            // Exceptions from loading the note or from the query call end here as a failed Result
            // with the exception message.
            return Result<string>.Failure($"e-İrsaliye durumu sorgulanırken hata: {ex.Message}");
        }
    }
}
