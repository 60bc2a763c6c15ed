/*
 * Builds the load-check view of a dispatch list by keeping its live items, batch-loading product,
 * barcode, unit, branch, address and delivery-note data for them, and matching that data in memory
 * as each item becomes a row. It then sums quantities and collects blocking messages, and the
 * absence of any blocker decides whether loading can be auto-confirmed. All queries use
 * AsNoTracking and nothing is saved, so the method only reads.
 */
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Logistics;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class DispatchListService : IDispatchListService
{
    private async Task<DispatchLoadCheckDto> YuklemeKontrolDtoOlusturAsync(DispatchList liste, CancellationToken ct)
    {
        // Inactive, soft-deleted and cancelled items are dropped here, so they appear in no row,
        // total or blocker below.
        var aktif = liste.Items.Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.Cancelled).ToList();
        var urunIdler  = aktif.Select(i => i.ProductId).Distinct().ToList();
        var birimIdler = aktif.Select(i => i.UnitId).Distinct().ToList();
        // An item with no sales order or no branch maps to 0, which the filter removes, so the
        // branch query asks only for real ids.
        var subeIdler = aktif.Select(i => i.SalesOrder?.CustomerBranchId ?? 0).Distinct()
            .Where(x => x > 0).ToList();

        // Ürün bilgileri — barkodlar = Product.GTIN/CaseGTIN + ProductBarcode tablosundakiler (ürüne özel)
        var urunKayitlari = await _context.Set<Product>().AsNoTracking()
            .Where(p => urunIdler.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.GTIN, p.CaseGTIN })
            .ToListAsync(ct);
        // Only active, non-deleted extra barcodes are read, in one query for all products rather
        // than one per item.
        var urunEkBarkodlar = await _context.Set<ProductBarcode>().AsNoTracking()
            .Where(b => urunIdler.Contains(b.ProductId) && b.IsActive && !b.IsDeleted)
            .Select(b => new { b.ProductId, b.Barcode })
            .ToListAsync(ct);
        // Each product's barcode list is GTIN, then CaseGTIN, then its extra barcodes, with blanks
        // and duplicates removed; e.g. GTIN "A", CaseGTIN null and extras "A","B" give ["A","B"].
        var urunler = urunKayitlari.Select(p => new
        {
            p.Id,
            p.ProductCode,
            p.ProductName,
            Barkodlar = new[] { p.GTIN, p.CaseGTIN }
                .Concat(urunEkBarkodlar.Where(b => b.ProductId == p.Id).Select(b => b.Barcode))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList()
        }).ToList();

        // Birim kodları
        var birimler = await _context.Set<Unit>().AsNoTracking()
            .Where(u => birimIdler.Contains(u.Id))
            .Select(u => new { u.Id, u.UnitCode })
            .ToListAsync(ct);

        // Şube adları + sevk adresi haritası
        var musteriAdlari = await _context.Set<BusinessPartner>().AsNoTracking()
            .Where(b => subeIdler.Contains(b.Id))
            .Select(b => new { b.Id, b.CompanyName })
            .ToListAsync(ct);
        // The map built here is resolved per item by SevkAdresiCoz inside the loop, and its result
        // feeds the AddressMissing flag.
        var sevkAdresiHaritasi = await SevkAdresiSozluguAsync(aktif, ct);

        // Listeye bağlı irsaliyeler
        var irsMap = await _context.Set<DeliveryNote>()
            .AsNoTracking()
            .Where(n => n.DispatchListId == liste.Id)
            .Select(n => new { n.Id, n.Status, n.IsDeleted, n.DeliveryNoteNumber })
            .ToDictionaryAsync(n => n.Id, ct);

        // IsExternalVehicle starts false and changes only when a registered vehicle is found
        // below; ManualVehicle is true when a plate was typed without a vehicle id.
        var dto = new DispatchLoadCheckDto
        {
            DispatchListId = liste.Id,
            DispatchNumber = liste.DispatchNumber,
            StatusValue    = (int)liste.Status,
            Status         = liste.Status.GetDescription(),
            VehiclePlate   = liste.VehiclePlate,
            DriverName     = liste.DriverName,
            VehicleId      = liste.VehicleId,
            TrailerPlate   = liste.TrailerPlate,
            IsExternalVehicle = false,
            ManualVehicle  = !liste.VehicleId.HasValue && !string.IsNullOrWhiteSpace(liste.VehiclePlate),
            LoadCheckedDate   = liste.LoadCheckedDate,
            LoadCheckedByUser = liste.LoadCheckedByUser,
            LoadCheckNote     = liste.LoadCheckNote
        };

        // Araç kayıtlıysa dış araç bilgisi ve (listede boşsa) dorse plakası araçtan alınır.
        if (liste.VehicleId is int aracId)
        {
            // Only the trailer plate and external flag are read from the vehicle row.
            var arac = await _context.Set<Vehicle>().AsNoTracking()
                .Where(v => v.Id == aracId)
                .Select(v => new { v.TrailerPlate, v.IsExternal })
                .FirstOrDefaultAsync(ct);
            // A vehicle id with no matching row leaves the defaults from the list in place.
            if (arac != null)
            {
                dto.IsExternalVehicle = arac.IsExternal;
                // A trailer plate on the list wins; the vehicle's plate only fills a blank one.
                if (string.IsNullOrWhiteSpace(dto.TrailerPlate))
                    dto.TrailerPlate = arac.TrailerPlate;
            }
        }

        // Rows follow customer route order, with customer id and item id as tie-breakers, so the
        // sequence is stable across calls.
        foreach (var i in aktif.OrderBy(x => x.CustomerRouteOrder).ThenBy(x => x.CustomerId).ThenBy(x => x.Id))
        {
            // An unknown product yields empty code and name and an empty barcode list, so scans
            // cannot match that row.
            var urun = urunler.FirstOrDefault(x => x.Id == i.ProductId);
            var sevkAdresiHarita = SevkAdresiCoz(i, sevkAdresiHaritasi);
            // Both a null result and 0 count as a missing address.
            bool adresEksik = !sevkAdresiHarita.HasValue || sevkAdresiHarita.GetValueOrDefault() == 0;
            string? otomatikIrsNo = null;
            bool otomatikSayim;
            // An item whose note belongs to this list is open for counting only while that note is
            // not deleted and still Draft. An item with a note id outside this list's map falls to
            // the else branch, where the non-null id makes it closed and leaves no note number.
            if (i.DeliveryNoteId is int otomatikIrsId && irsMap.TryGetValue(otomatikIrsId, out var otomatikIrs))
            {
                otomatikIrsNo = otomatikIrs.DeliveryNoteNumber;
                otomatikSayim = !otomatikIrs.IsDeleted && otomatikIrs.Status == DeliveryNoteStatus.Draft;
            }
            else
                otomatikSayim = i.DeliveryNoteId == null && i.ItemStatus == DispatchItemStatus.Prepared;
            dto.Items.Add(new LoadCheckItemDto
            {
                ItemId            = i.Id,
                CustomerId        = i.CustomerId,
                CustomerName      = i.Customer?.CompanyName ?? $"Müşteri #{i.CustomerId}",
                BranchName        = musteriAdlari.FirstOrDefault(b => b.Id == (i.SalesOrder?.CustomerBranchId ?? 0))?.CompanyName ?? "",
                SalesOrderId        = i.SalesOrderId,
                OrderNumber       = i.SalesOrder?.OrderNumber ?? "",
                ProductId         = i.ProductId,
                ProductCode       = urun?.ProductCode ?? "",
                ProductName       = urun?.ProductName ?? "",
                // Tarama eşleştirme: ürünün bilinen TÜM barkodları
                Barkodlar         = urun?.Barkodlar ?? new List<string>(),
                UnitCode          = birimler.FirstOrDefault(b => b.Id == i.UnitId)?.UnitCode ?? "",
                PlannedQuantity   = i.OrderedQuantity,
                PreparedQuantity  = i.PreparedQuantity,
                LoadedQuantity    = i.LoadedQuantity,
                LotNumber         = i.LotNumber,
                ExpiryDate        = i.ExpiryDate,
                ItemStatus        = (int)i.ItemStatus,
                ItemStatusText    = i.ItemStatus.GetDescription(),
                LoadChecked       = i.LoadCheckedDate != null,
                LoadDiscrepancyNote = i.LoadDiscrepancyNote,
                EstimatedCases    = i.EstimatedCases,
                EstimatedWeightKg = i.EstimatedWeightKg,
                AddressMissing    = adresEksik,
                SayimaAcik        = otomatikSayim,
                DeliveryNoteNumber = otomatikIrsNo,
            });
        }

        // A null loaded quantity counts as 0 in the total.
        dto.PreparedTotal = dto.Items.Sum(i => i.PreparedQuantity);
        dto.LoadedTotal   = dto.Items.Sum(i => i.LoadedQuantity ?? 0);
        // An item counts as checked once it has a load-check date.
        dto.CheckedCount  = dto.Items.Count(i => i.LoadChecked);

        // Only lists whose preparation is complete (or already loading) can be loaded; any other status blocks confirmation.
        if (liste.Status is not (DispatchListStatus.PrepareComplete or DispatchListStatus.Loading))
            dto.Blockers.Add($"Liste durumu '{dto.Status}' — yükleme yalnız hazırlığı tamamlanmış listede yapılır.");

        // The list-level final check must be recorded before confirmation, whatever the item
        // states.
        if (liste.LoadCheckedDate is null)
            dto.Blockers.Add("Yükleme son kontrolü henüz kaydedilmedi.");

        // Prepared items can still get a delivery note; together with any live draft note this
        // decides if there is anything to confirm.
        bool irsMevcut  = dto.Items.Any(i => i.ItemStatus == (int)DispatchItemStatus.Prepared);
        bool taslakMevcut = irsMap.Values.Any(n => !n.IsDeleted && n.Status == DeliveryNoteStatus.Draft);
        // The blocker is added only when neither prepared items nor live draft notes exist.
        if (!irsMevcut && !taslakMevcut)
            dto.Blockers.Add("Kesilecek hazırlanmış kalem yok ve onay bekleyen taslak irsaliye de yok.");

        // Customer names are de-duplicated and at most five appear in the message, but any number
        // of them blocks.
        var adresEksikler = dto.Items.Where(i => i.AddressMissing).Select(i => i.CustomerName).Distinct().ToList();
        if (adresEksikler.Count > 0)
            dto.Blockers.Add($"Sevk adresi eksik: {string.Join(", ", adresEksikler.Take(5))}");

        // Auto-confirm is allowed only when no blocker was added above.
        dto.CanAutoConfirm = dto.Blockers.Count == 0;
        return dto;
    }
}
