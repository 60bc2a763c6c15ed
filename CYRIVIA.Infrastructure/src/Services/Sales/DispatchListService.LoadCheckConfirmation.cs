/*
 * Records the final load check of a dispatch list in one database transaction. Each submitted
 * item's loaded quantity is validated against the list and its prepared quantity, then written as
 * the item's new official quantity. Items tied to a draft delivery note also get that note's
 * detail row set to the count; zeroed rows are soft-deleted, and notes left with no live rows are
 * cancelled. Optional vehicle, trailer and driver corrections go onto the list and its draft note
 * headers. The list then moves to Loading, actuals are recalculated, an audit entry is queued, and
 * everything is saved, committed and reloaded as the returned DTO.
 */
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DispatchListService : IDispatchListService
{
    public async Task<Result<DispatchLoadCheckDto>> ConfirmLoadCheckAsync(ConfirmLoadCheckDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // A missing or non-positive list id fails before any transaction is opened.
        if (dto == null || dto.DispatchListId <= 0) return Result<DispatchLoadCheckDto>.Failure("Çıkış listesi belirtilmedi.");

        // Son tur tamamen atomik: yükleme sayımı + irsaliye eşitleme + araç-şoför düzeltme tek transaction'da.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        // Every validation failure below returns before SaveChangesAsync, so the transaction is
        // never committed on those paths and is rolled back when it is disposed.
        try
        {
        var liste = await ListeyiKalemleriyleGetirAsync(dto.DispatchListId, activeOnly: true, ct);
        if (liste == null) return Result<DispatchLoadCheckDto>.Failure($"#{dto.DispatchListId} — çıkış listesi bulunamadı.");
        // Loading is accepted as well as PrepareComplete, so the check can be saved again after a
        // first confirmation.
        if (liste.Status != DispatchListStatus.PrepareComplete && liste.Status != DispatchListStatus.Loading)
            return Result<DispatchLoadCheckDto>.Failure($"'{liste.DispatchNumber}' durumu '{liste.Status.GetDescription()}' — yükleme son kontrolü " +
                "yalnız hazırlığı tamamlanmış listede yapılır.");

        // Satır doğrulama: kalem bu listeye ait mi, irsaliyeli satırda irsaliye taslak mı. Sıfır yüklenen kalem iptal edilir.
        var kalemler = liste.Items.Where(i => i.IsActive && !i.IsDeleted).ToDictionary(i => i.Id);
        // One timestamp is shared by every item, detail row, note and the list itself, so all
        // changes from one check carry the same time.
        var simdi = DateTime.Now;
        int iptal = 0, sapma = 0, guncel = 0;
        // Bu listenin irsaliyeleri tek sorguda okunur; silinme ve taslak denetimi satır başına yapılır.
        var notMap = await _context.Set<DeliveryNote>().AsNoTracking()
            .Where(n => n.DispatchListId == liste.Id)
            .Select(n => new { n.Id, n.Status, n.IsDeleted, n.DeliveryNoteNumber })
            .ToDictionaryAsync(n => n.Id, ct);
        // Collects (detail row id, note id, counted quantity) for items whose note is a live
        // draft; these rows are updated only after every item has passed validation.
        var irsaliyeSet = new List<(int satirId, int noteId, decimal qty)>();
        // A null Items list is treated as empty, so only the vehicle/driver, note and status parts
        // run. A repeated ItemId is checked against the quantity its earlier occurrence already
        // wrote.
        foreach (var s in dto.Items ?? new List<ConfirmLoadCheckItemDto>())
        {
            // The lookup holds only active, non-deleted items of this list, so an inactive item or
            // one from another list fails the whole check.
            if (!kalemler.TryGetValue(s.ItemId, out var kalem)) return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — kalem bu listede yok.");
            bool irsaliyeli = false;
            if (kalem.DeliveryNoteId.HasValue)
            {
                // A note id missing from the map leaves note null and is rejected like a deleted
                // note.
                notMap.TryGetValue(kalem.DeliveryNoteId.Value, out var note);
                if (note == null || note.IsDeleted)
                    return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — kalemin bağlı irsaliyesi silinmiş " +
                        $"({note?.DeliveryNoteNumber ?? $"#{kalem.DeliveryNoteId}"}) — sayım kaydedilemez, " +
                        "listeyi ve irsaliyeleri denetleyin.");
                // Only draft notes may change; an approved note locks the count of its items.
                if (note.Status != DeliveryNoteStatus.Draft)
                    return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — bu kalemin irsaliyesi onaylanmış, sayım değiştirilemez.");
                irsaliyeli = true;
            }
            if (s.LoadedQuantity < 0) return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — yüklenen miktar negatif olamaz.");
            // Loading more than was prepared is rejected, so the count can only lower or keep the
            // quantity. For example, prepared 10 and loaded 12 fails.
            if (s.LoadedQuantity > kalem.PreparedQuantity)
                return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — araca yüklenen ({s.LoadedQuantity:N2}) hazırlanandan ({kalem.PreparedQuantity:N2}) " +
                    "fazla olamaz; fazlası için depo hazırlığına dönülmeli (lot ataması orada yapılır).");

            kalem.LoadedQuantity = s.LoadedQuantity;
            kalem.LoadDiscrepancyNote = string.IsNullOrWhiteSpace(s.DiscrepancyNote) ? null : s.DiscrepancyNote.Trim();
            kalem.LoadCheckedDate = simdi;
            kalem.LoadCheckedByUser = userName;

            // The deviation must be counted before PreparedQuantity is overwritten on the next
            // line. Prepared 10, loaded 8 counts one deviation and leaves PreparedQuantity at 8.
            if (s.LoadedQuantity != kalem.PreparedQuantity) sapma++;
            kalem.PreparedQuantity = s.LoadedQuantity; // yüklenen = resmi (devir/fatura) miktar
            // Loaded 0 cancels the item; it is also counted as a deviation whenever its prepared
            // quantity was above zero.
            if (s.LoadedQuantity == 0) { kalem.ItemStatus = DispatchItemStatus.Cancelled; iptal++; }
            kalem.ModifiedDate = simdi;
            guncel++;

            if (irsaliyeli)
            {
                var detayId = kalem.DeliveryNoteDetailId;
                if (!detayId.HasValue)
                    return Result<DispatchLoadCheckDto>.Failure($"#{s.ItemId} — kalemin taslak irsaliye satırı bağlantısı çözülemedi; " +
                        "sayım kaydedilemedi, irsaliyeyi masaüstünden kontrol edin.");
                // The note id is known to be set here, because irsaliyeli is only true when
                // DeliveryNoteId has a value.
                irsaliyeSet.Add((detayId.Value, kalem.DeliveryNoteId!.Value, s.LoadedQuantity));
            }
        }

        // Taslak irsaliyelerin yazılı miktarlarını sayıma hizala; sıfırlananı irsaliyede İPTAL et.
        // Koli kırılımı da yüklenen miktardan yeniden türetilir.
        if (irsaliyeSet.Count > 0)
        {
            // Distinct ids keep the query small; the loop below still visits every collected
            // entry.
            var satirIdler = irsaliyeSet.Select(t => t.satirId).Distinct().ToList();
            // Tracking — taslak irsaliye satırları bu transaction'da güncellenir
            var satirlar = await _context.Set<DeliveryNoteDetail>()
                .Where(d => satirIdler.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, ct);
            var sifirlananIdler = new HashSet<int>();
            var sifirlananSatirIdler = new List<int>();
            foreach (var (satirId, noteId, qty) in irsaliyeSet)
            {
                // A detail row that the query did not return fails the check even though earlier
                // items were already changed in memory; nothing is saved.
                if (!satirlar.TryGetValue(satirId, out var satir))
                    return Result<DispatchLoadCheckDto>.Failure($"Taslak irsaliye satırı bulunamadı (#{satirId}) — sayım kaydedilemedi, listeyi yenileyin.");
                satir.QuantityShipped = qty;
                // Only the first element of the case breakdown is used, and the stored case count
                // is kept when it comes back null.
                var koliAdet = SalesOrderShipmentMath.KoliKirilimi(qty, satir.UnitsPerCase).Item1;
                if (koliAdet.HasValue) satir.CaseQuantity = koliAdet;
                // A zeroed detail row is soft-deleted, and its note is remembered as a candidate
                // for cancellation.
                if (qty == 0) { satir.IsActive = false; satir.IsDeleted = true; sifirlananIdler.Add(noteId); sifirlananSatirIdler.Add(satirId); }
                satir.ModifiedDate = simdi;
            }
            // The database query excludes the rows zeroed in this call, because their deletion is
            // still only in memory. A note with rows 5 and 6, where only 5 was zeroed, stays live
            // through row 6.
            if (sifirlananIdler.Count > 0)
            {
                // Sıfırlanan satırlar dışında canlı satırı kalmayan irsaliyeler boşalmış sayılır.
                var dbCanliNotIdler = await _context.Set<DeliveryNoteDetail>().AsNoTracking()
                    .Where(d => sifirlananIdler.Contains(d.DeliveryNoteId) && !d.IsDeleted && !sifirlananSatirIdler.Contains(d.Id))
                    .Select(d => d.DeliveryNoteId).Distinct().ToListAsync(ct);
                // Notes that returned no other live row have become empty.
                var bosNotIdler = sifirlananIdler.Where(id => !dbCanliNotIdler.Contains(id)).ToList();
                if (bosNotIdler.Count > 0)
                {
                    var bosNotlar = await _context.Set<DeliveryNote>()
                        .Where(n => bosNotIdler.Contains(n.Id)).ToListAsync(ct);
                    // The notes are re-read with tracking, and only those still in Draft are
                    // cancelled.
                    foreach (var n in bosNotlar.Where(n => n.Status == DeliveryNoteStatus.Draft))
                    {
                        n.Status = DeliveryNoteStatus.Cancelled;
                        n.ModifiedDate = simdi;
                    }
                }
            }
        }

        // ── ARAÇ-ŞOFÖR DÜZELTMESİ — yükleme sonu, atomik bu transaction'da ──
        // Plaka boşsa mevcut korunur; seçili araç yoksa girilen plaka araçsız olarak yazılır.
        var eskiAracPlaka = liste.VehiclePlate;
        // These cleaned values are either null or a string; null means no correction was entered
        // for that field.
        var aracDüz = MetniTemizle(dto.VehiclePlate);
        var dorseDüz = MetniTemizle(dto.TrailerPlate);
        var soforDüz = MetniTemizle(dto.DriverName);
        var sofTcDüz = MetniTemizle(dto.DriverTcNo);
        var sofTelDüz = MetniTemizle(dto.DriverPhone);
        bool aracDuzeltildi = false;
        // A chosen vehicle takes precedence; a typed plate without a vehicle id clears the vehicle
        // link and stores the plate alone.
        if (dto.VehicleId.HasValue && dto.VehicleId.Value > 0)
        {
            // Araç var ve aktif olmalı; şablon (plakasız kapasite tanımı) sefere bağlanamaz.
            var arac = await _context.Set<Vehicle>().AsNoTracking()
                .Where(v => v.Id == dto.VehicleId && !v.IsDeleted)
                .Select(v => new { v.Id, v.PlateNumber, v.TrailerPlate, v.IsActive, v.IsTemplate })
                .FirstOrDefaultAsync(ct);
            if (arac == null) return Result<DispatchLoadCheckDto>.Failure($"#{dto.VehicleId} — araç bulunamadı.");
            if (!arac.IsActive) return Result<DispatchLoadCheckDto>.Failure("Seçilen araç aktif değil.");
            if (arac.IsTemplate)
                return Result<DispatchLoadCheckDto>.Failure("Seçilen kayıt bir ARAÇ ŞABLONUDUR (plakasız kapasite tanımı) — çıkışa atanamaz. " +
                    "Gerçek aracı listeden seçin ya da \"listede yok\" ile plakayı elle girin.");
            liste.VehicleId = arac.Id;
            // Plate precedence: the typed plate, then the vehicle's own plate if it is not blank,
            // then the plate already on the list.
            liste.VehiclePlate = aracDüz ?? (string.IsNullOrWhiteSpace(arac.PlateNumber) ? liste.VehiclePlate : arac.PlateNumber);
            // With no trailer typed, the vehicle's trailer plate is copied even when it is null.
            liste.TrailerPlate = dorseDüz ?? arac.TrailerPlate;
            aracDuzeltildi = true;
        }
        else if (aracDüz != null) { liste.VehicleId = null; liste.VehiclePlate = aracDüz; aracDuzeltildi = true; }
        // Applied again outside the vehicle branch so a trailer-only correction also counts as a
        // change.
        if (dorseDüz != null) { liste.TrailerPlate = dorseDüz; aracDuzeltildi = true; }

        // Şoför adı girildiyse bağlı şoför kaydı bırakılır ve girilen bilgiler yazılır.
        if (soforDüz != null)
        {
            // The driver link is dropped because the entered name may not match a stored driver; a
            // blank ID number or phone keeps the existing value.
            liste.DriverId = null;
            liste.DriverName = soforDüz;
            if (sofTcDüz != null) liste.DriverTcNo = sofTcDüz;
            if (sofTelDüz != null) liste.DriverPhone = sofTelDüz;
            aracDuzeltildi = true;
        }

        // Düzeltilen araç/şoför bilgisi listenin taslak irsaliye başlıklarına da yansır; onaylı irsaliyelere dokunulmaz.
        int notSync = 0;
        // Draft note headers are synced only when something was corrected; their fields are copied
        // from the list after all corrections, not from the raw input.
        if (aracDuzeltildi)
        {
            var taslaklar = await _context.Set<DeliveryNote>()
                .Where(n => n.DispatchListId == liste.Id && !n.IsDeleted && n.Status == DeliveryNoteStatus.Draft).ToListAsync(ct);
            foreach (var ntd in taslaklar)
            {
                ntd.VehicleId = liste.VehicleId; ntd.DriverId = liste.DriverId;
                ntd.VehiclePlate = liste.VehiclePlate; ntd.TrailerPlate = liste.TrailerPlate;
                ntd.DriverName = liste.DriverName; ntd.DriverPhone = liste.DriverPhone; ntd.DriverTcNo = liste.DriverTcNo;
                ntd.ModifiedDate = simdi;
            }
            notSync = taslaklar.Count;
        }

        // Kontrolü kimin ne zaman yaptığı listeye yazılır.
        liste.LoadCheckedDate = simdi;
        liste.LoadCheckedByUser = userName;
        // A blank note leaves the existing note untouched.
        if (!string.IsNullOrWhiteSpace(dto.Note)) liste.LoadCheckNote = dto.Note.Trim(); // boş = mevcut not silinmez
        // Kaydedilen son kontrol yüklemeyi tamamlar.
        liste.Status = DispatchListStatus.Loading;
        liste.ModifiedDate = simdi;

        // Actuals are recalculated after the quantity changes and before saving, so they are
        // stored in the same commit.
        await RecalculateActualsAsync(liste, ct);
        // The audit summary lists counted, deviating and cancelled items, aligned note rows and
        // any plate change; it is logged as WARN whenever any item deviated.
        _context.Denetle("Satis", "LoadCheck", "DispatchLists", liste.Id, $"Yükleme son kontrolü: {liste.DispatchNumber} — {guncel} kalem sayıldı" +
            (sapma > 0 ? $", {sapma} kalemde sapma" : ", sapma yok") + (iptal > 0 ? $", {iptal} kalem iptal (0 yüklendi)" : "") +
            (irsaliyeSet.Count > 0 ? $", {irsaliyeSet.Count} taslak irsaliye satırı sayıma hizalandı" : "") +
            (aracDuzeltildi ? $", araç/şoför düzeltildi: {eskiAracPlaka ?? "—"} → {liste.VehiclePlate ?? "—"}" + (notSync > 0 ? $" ({notSync} taslak irsaliye başlığı hizalandı)" : "") : ""), liste.DispatchNumber, sapma > 0 ? "WARN" : "INFO");
        // Items, detail rows, notes, the list and the audit entry are written in one save and
        // committed together.
        await _context.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        // Clearing the tracker makes the reload read committed state; activeOnly false also brings
        // back items cancelled in this check.
        _context.ChangeTracker.Clear();
        liste = await ListeyiKalemleriyleGetirAsync(dto.DispatchListId, activeOnly: false, ct);
        return Result<DispatchLoadCheckDto>.Success(await YuklemeKontrolDtoOlusturAsync(liste!, ct));
        }
        catch (Exception ex)
        {
            // Any exception, including one from the save or the commit, rolls back every change
            // and is returned as a failure message rather than rethrown.
            await tx.RollbackAsync(ct);
            return Result<DispatchLoadCheckDto>.Failure($"Yükleme kontrolü kaydedilemedi: {ex.Message}");
        }
    }
}
