/*
 * Manages sales delivery notes through EF Core. It covers reads and filtered paging over a shared
 * include query mapped to DTOs, and creation from free lines or from confirmed orders of a single
 * customer. It also handles draft quantity edits, lot allocation that splits lines across lots,
 * shipping and delivered updates, e-dispatch document retrieval and note numbering. All creation
 * paths end in OlusturAsync, which checks each order line's open quantity through
 * GetOpenToShipAsync before numbering and saving the note as a draft. The stock helpers change
 * lots, order shipped quantities and order percentages in the tracked context without saving, so
 * their caller must save.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk irsaliyesi: siparişlerden (ya da serbest) taslak irsaliye oluşturma, lot atama, listeleme,
/// teslim/sevk bilgisi ve numara üretimi. Taslak irsaliye stoğa dokunmaz; stok onayda
/// (<see cref="ConfirmDeliveryAsync"/>) düşer. Sipariş satırının sevk edilebilir açık miktarı =
/// sipariş miktarı − iptal edilmemiş irsaliyelerdeki satır miktarları.
/// </summary>
public partial class DeliveryNoteService : IDeliveryNoteService
{
    /// <summary>
    /// Every quantity comparison uses this tolerance for decimal rounding. For example, an open
    /// quantity of 0.00005 counts as nothing left to ship.
    /// </summary>
    private const decimal Eps = 0.0001m;

    private readonly CyriviaDbContext _context;
    private readonly IEDespatchService _eDespatchService;
    private readonly ICodeSequenceService _codeSequenceService;

    public DeliveryNoteService(CyriviaDbContext context, IEDespatchService eDespatchService, ICodeSequenceService codeSequenceService)
    {
        _context = context;
        _eDespatchService = eDespatchService;
        _codeSequenceService = codeSequenceService;
    }

    public async Task<Result<DeliveryNoteDto>> GetDeliveryNoteByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        // Uses the shared include query, so the DTO gets customer, warehouse, order and detail
        // product/unit names. If no note matches, the failure message carries the ID.
        var note = await IrsaliyeSorgusu().AsNoTracking().FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        return note == null
            ? Result<DeliveryNoteDto>.Failure($"İrsaliye bulunamadı. ID: {id}")
            : Result<DeliveryNoteDto>.Success(MapToDto(note));
    }

    public async Task<PagedResult<DeliveryNoteDto>> GetDeliveryNotesAsync(DeliveryNoteFilterDto filter, CancellationToken cancellationToken = default)
    {
        var q = IrsaliyeSorgusu().AsNoTracking().Where(d => !d.IsDeleted);
        // The start date is inclusive as given. The end date is moved to midnight of the next day,
        // so every entry made on the end day itself is included.
        if (filter.StartDate.HasValue) q = q.Where(d => d.CreatedDate >= filter.StartDate.Value);
        if (filter.EndDate.HasValue) q = q.Where(d => d.CreatedDate < filter.EndDate.Value.Date.AddDays(1));
        // The delivery start date is cut to the day, unlike StartDate, which compares the full
        // value.
        if (filter.DeliveryStartDate.HasValue) q = q.Where(d => d.DeliveryDate >= filter.DeliveryStartDate.Value.Date);
        if (filter.DeliveryEndDate.HasValue) q = q.Where(d => d.DeliveryDate < filter.DeliveryEndDate.Value.Date.AddDays(1));
        if (filter.CustomerId.HasValue) q = q.Where(d => d.CustomerId == filter.CustomerId.Value);
        if (!string.IsNullOrWhiteSpace(filter.CustomerSearchText))
            q = q.Where(d => d.Customer != null && d.Customer.CompanyName!.Contains(filter.CustomerSearchText.Trim()));
        if (!string.IsNullOrWhiteSpace(filter.DeliveryNoteNumber)) q = q.Where(d => d.DeliveryNoteNumber.Contains(filter.DeliveryNoteNumber.Trim()));
        if (filter.Status.HasValue) q = q.Where(d => d.Status == filter.Status.Value);
        if (filter.SalesOrderId.HasValue)
        {
            var sid = filter.SalesOrderId.Value;
            // Matches notes linked to the order by header or by any line. This also covers
            // multi-order notes, whose SalesOrderId is null.
            q = q.Where(d => d.SalesOrderId == sid || d.Details.Any(x => x.SalesOrderDetail != null && x.SalesOrderDetail.SalesOrderId == sid));
        }
        if (!string.IsNullOrWhiteSpace(filter.SalesOrderNumber))
            q = q.Where(d => d.SalesOrder != null && d.SalesOrder.OrderNumber.Contains(filter.SalesOrderNumber.Trim()));
        if (filter.WarehouseId.HasValue) q = q.Where(d => d.WarehouseId == filter.WarehouseId.Value);
        if (!string.IsNullOrWhiteSpace(filter.Carrier)) q = q.Where(d => d.Carrier != null && d.Carrier.Contains(filter.Carrier));
        if (!string.IsNullOrWhiteSpace(filter.TrackingNumber)) q = q.Where(d => d.TrackingNumber == filter.TrackingNumber);
        // True keeps notes with a non-empty UUID. False keeps notes whose UUID is null or empty.
        if (filter.HasEDispatch.HasValue) q = q.Where(d => (d.EDispatchUUID != null && d.EDispatchUUID != "") == filter.HasEDispatch.Value);
        if (!string.IsNullOrWhiteSpace(filter.EDispatchStatus)) q = q.Where(d => d.EDispatchStatus == filter.EDispatchStatus);

        // Only DeliveryNoteNumber has its own sort. Any other SortBy sorts by delivery date with
        // Id as a tie-breaker, which keeps the paging order stable.
        q = (filter.SortBy, filter.SortDescending) switch
        {
            ("DeliveryNoteNumber", true) => q.OrderByDescending(d => d.DeliveryNoteNumber),
            ("DeliveryNoteNumber", false) => q.OrderBy(d => d.DeliveryNoteNumber),
            (_, true) => q.OrderByDescending(d => d.DeliveryDate).ThenByDescending(d => d.Id),
            _ => q.OrderBy(d => d.DeliveryDate).ThenBy(d => d.Id),
        };
        // Page number and size are raised to at least 1, so page 0 becomes page 1. The size has no
        // upper cap.
        var sayfa = Math.Max(1, filter.PageNumber);
        var boyut = Math.Max(1, filter.PageSize);
        // The count is taken before Skip/Take, so it is the total number of matches. For example,
        // page 3 with size 20 skips 40 rows.
        var toplam = await q.CountAsync(cancellationToken);
        var notlar = await q.Skip((sayfa - 1) * boyut).Take(boyut).ToListAsync(cancellationToken);
        return new PagedResult<DeliveryNoteDto>(notlar.Select(MapToDto).ToList(), toplam, sayfa, boyut);
    }

    public async Task<Result<List<DeliveryNoteDto>>> GetDeliveryNotesByOrderIdAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // Uses the same header-or-line match as the list filter and returns the notes in
        // delivery-date order.
        var notlar = await IrsaliyeSorgusu().AsNoTracking()
            .Where(d => !d.IsDeleted && (d.SalesOrderId == orderId
                        || d.Details.Any(x => x.SalesOrderDetail != null && x.SalesOrderDetail.SalesOrderId == orderId)))
            .OrderBy(d => d.DeliveryDate).ThenBy(d => d.Id)
            .ToListAsync(cancellationToken);
        return Result<List<DeliveryNoteDto>>.Success(notlar.Select(MapToDto).ToList());
    }

    public async Task<Result<DeliveryNoteDto>> CreateDeliveryNoteAsync(CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default)
    {
        // Free creation drops lines with no product or a non-positive quantity. Null Details
        // counts as empty.
        var satirlar = (dto.Details ?? new()).Where(d => d.ProductId > 0 && d.QuantityShipped > 0).ToList();
        if (satirlar.Count == 0)
            return Result<DeliveryNoteDto>.Failure("İrsaliyede en az bir geçerli kalem olmalıdır.");
        if (!await _context.Set<BusinessPartner>().AnyAsync(c => c.Id == dto.CustomerId, cancellationToken))
            return Result<DeliveryNoteDto>.Failure($"Müşteri bulunamadı: {dto.CustomerId}");

        // Merges the ID list with the single SalesOrderId and removes duplicates. For example,
        // [3,5] plus 5 gives [3,5]. OlusturAsync stores one ID in SalesOrderId and several IDs as
        // a comma list.
        var siparisIds = (dto.SalesOrderIds ?? new()).Concat(dto.SalesOrderId.HasValue ? new[] { dto.SalesOrderId.Value } : Array.Empty<int>())
            .Distinct().ToList();
        return await OlusturAsync(dto, satirlar, siparisIds, cancellationToken);
    }

    public Task<Result<DeliveryNoteDto>> CreateDeliveryNoteFromOrderAsync(int orderId, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default)
        => CreateDeliveryNoteFromOrdersAsync(new List<int> { orderId }, dto, cancellationToken);

    public async Task<Result<DeliveryNoteDto>> CreateDeliveryNoteFromOrdersAsync(List<int> orderIds, CreateDeliveryNoteDto dto, CancellationToken cancellationToken = default)
    {
        // Duplicate IDs are removed before loading, so a repeated order does not skew the count
        // check.
        var ids = orderIds.Distinct().ToList();
        if (ids.Count == 0) return Result<DeliveryNoteDto>.Failure("Sipariş seçilmedi.");
        var siparisler = await _context.Set<SalesOrder>().AsNoTracking().Include(o => o.Details)
            .Where(o => ids.Contains(o.Id) && !o.IsDeleted)
            .ToListAsync(cancellationToken);
        // A count mismatch means some IDs are missing or soft-deleted. Exactly those IDs are
        // listed.
        if (siparisler.Count != ids.Count)
            return Result<DeliveryNoteDto>.Failure("Sipariş bulunamadı: " + string.Join(", ", ids.Except(siparisler.Select(o => o.Id))));
        if (siparisler.Select(o => o.CustomerId).Distinct().Count() > 1)
            return Result<DeliveryNoteDto>.Failure("Tek irsaliyede yalnız aynı müşterinin siparişleri birleştirilebilir.");
        // Only Confirmed or InProgress orders qualify. Every other status is listed by order
        // number.
        var onaysiz = siparisler.Where(o => o.Status is not (OrderStatus.Confirmed or OrderStatus.InProgress)).ToList();
        if (onaysiz.Count > 0)
            return Result<DeliveryNoteDto>.Failure("Yalnız onaylı siparişlerden irsaliye oluşturulabilir: " + string.Join(", ", onaysiz.Select(o => o.OrderNumber)));

        // The first order in the caller's sequence supplies the header defaults below.
        var ilk = siparisler.OrderBy(o => ids.IndexOf(o.Id)).First();
        // Non-deleted lines of the chosen orders, keyed by Id. This is used to reject caller lines
        // that point outside these orders.
        var satirIdleri = siparisler.SelectMany(o => o.Details).Where(d => !d.IsDeleted).ToDictionary(d => d.Id);
        List<CreateDeliveryNoteDetailDto> satirlar;
        if (dto.Details != null && dto.Details.Count > 0)
        {
            // Zero-quantity caller lines are dropped. Each remaining line must reference one of
            // these order lines. Quantities are checked against open amounts later, in
            // OlusturAsync.
            satirlar = dto.Details.Where(d => d.QuantityShipped > 0).ToList();
            var yabanci = satirlar.Where(d => d.SalesOrderDetailId is not int sd || !satirIdleri.ContainsKey(sd)).ToList();
            if (yabanci.Count > 0)
                return Result<DeliveryNoteDto>.Failure("İrsaliye satırları seçilen siparişlerin satırlarına bağlı olmalıdır.");
        }
        else
        {
            // Satır verilmezse her sipariş satırının açık miktarı sevk edilir.
            satirlar = new();
            // Lines are visited in the caller's order sequence, then by line number. Each one runs
            // its own open-quantity query, and lines already fully shipped are skipped.
            foreach (var d in satirIdleri.Values.OrderBy(d => ids.IndexOf(d.SalesOrderId)).ThenBy(d => d.LineNumber))
            {
                var acik = await GetOpenToShipAsync(d.Id, null, cancellationToken);
                if (acik <= Eps) continue;
                satirlar.Add(new CreateDeliveryNoteDetailDto
                {
                    SalesOrderDetailId = d.Id,
                    ProductId = d.ProductId,
                    UnitId = d.UnitId,
                    QuantityShipped = acik,
                    CaseQuantity = d.UnitsPerCase > 0 ? Math.Round(acik / d.UnitsPerCase.Value, 4) : d.CaseQuantity,
                    UnitsPerCase = d.UnitsPerCase,
                    PackageDefinitionId = d.PackageDefinitionId,
                });
            }
        }
        if (satirlar.Count == 0)
            return Result<DeliveryNoteDto>.Failure("Siparişlerde sevk edilecek açık miktar kalmadı.");

        // The customer is always taken from the first order. Branch and warehouse are filled only
        // when null, and the address only when it is not positive. The warehouse falls back to the
        // first non-null line warehouse.
        dto.CustomerId = ilk.CustomerId;
        dto.CustomerBranchId ??= ilk.CustomerBranchId;
        if (dto.ShippingAddressId <= 0) dto.ShippingAddressId = ilk.ShippingAddressId;
        dto.WarehouseId ??= ilk.WarehouseId ?? ilk.Details.Select(d => d.WarehouseId).FirstOrDefault(w => w != null);
        // The full ID list is passed on, so a multi-order note keeps every order ID.
        return await OlusturAsync(dto, satirlar, ids, cancellationToken);
    }

    public async Task<Result<bool>> UpdateDraftLineQuantitiesAsync(int deliveryNoteId, Dictionary<int, decimal> yeniMiktarlar,
        int? userId, string userName, CancellationToken ct = default)
    {
        // The note is loaded tracked so that in-place edits are saved. Each key of yeniMiktarlar
        // is a detail Id of this note.
        var note = await _context.Set<DeliveryNote>().Include(d => d.Details)
            .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, ct);
        if (note == null) return Result<bool>.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");
        if (note.Status != DeliveryNoteStatus.Draft)
            return Result<bool>.Failure("Yalnız taslak irsaliyenin miktarları düzenlenebilir.");

        var degisti = false;
        foreach (var (satirId, miktar) in yeniMiktarlar)
        {
            var satir = note.Details.FirstOrDefault(d => d.Id == satirId);
            // Any invalid entry returns before SaveChangesAsync is reached.
            if (satir == null) return Result<bool>.Failure($"İrsaliye satırı bulunamadı: {satirId}");
            if (miktar < 0) return Result<bool>.Failure("Miktar negatif olamaz.");
            // A quantity unchanged within Eps is skipped without the open-quantity check.
            if (Math.Abs(satir.QuantityShipped - miktar) <= Eps) continue;
            if (satir.SalesOrderDetailId is int sd)
            {
                // The open quantity leaves this note out, and this note's other lines for the same
                // order line are added back. Example: ordered 100, other notes hold 60, so 40 is
                // open. With another line here at 15, a new value of 30 makes 45, which fails.
                var acik = await GetOpenToShipAsync(sd, note.Id, ct);
                var ayniSatir = note.Details.Where(d => d.SalesOrderDetailId == sd && d.Id != satirId).Sum(d => d.QuantityShipped);
                if (miktar + ayniSatir > acik + Eps)
                    return Result<bool>.Failure($"Sipariş satırı için sevk edilebilir açık miktar aşıldı (istenen {miktar + ayniSatir:0.##}, açık {acik:0.##}).");
            }
            satir.QuantityShipped = miktar;
            // Keeps the case count consistent with the new quantity when units per case is set.
            if (satir.UnitsPerCase > 0) satir.CaseQuantity = Math.Round(miktar / satir.UnitsPerCase.Value, 4);
            degisti = true;
        }
        // Success(false) means nothing changed and nothing was saved.
        if (!degisti) return Result<bool>.Success(false);
        // The edit is refused if it would leave every line at zero.
        if (note.Details.All(d => d.QuantityShipped <= Eps))
            return Result<bool>.Failure("İrsaliyede en az bir geçerli kalem olmalıdır.");
        note.ModifiedBy = userId;
        note.ModifiedDate = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        return Result<bool>.Success(true);
    }

    public async Task<Result> MarkAsDeliveredAsync(int deliveryNoteId, string? receiverName = null, string? proofOfDelivery = null, CancellationToken cancellationToken = default)
    {
        var note = await _context.Set<DeliveryNote>().FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);
        if (note == null) return Result.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");
        // Only a Shipped note can move to Delivered.
        if (note.Status != DeliveryNoteStatus.Shipped)
            return Result.Failure("Yalnız sevk edilmiş irsaliye teslim edildi olarak işaretlenebilir.");
        note.Status = DeliveryNoteStatus.Delivered;
        // DeliveredDate uses local time while ModifiedDate uses UTC. ActualDeliveryDate is set
        // only if empty, and null arguments keep the stored values.
        note.DeliveredDate = DateTime.Now;
        note.ActualDeliveryDate ??= note.DeliveredDate;
        note.ReceiverName = receiverName ?? note.ReceiverName;
        note.ProofOfDelivery = proofOfDelivery ?? note.ProofOfDelivery;
        note.ModifiedDate = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> UpdateShippingInfoAsync(int deliveryNoteId, DeliveryNoteShippingDto dto, CancellationToken cancellationToken = default)
    {
        var note = await _context.Set<DeliveryNote>().FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);
        if (note == null) return Result.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");
        // Every status except Cancelled accepts shipping info, including shipped and delivered
        // notes.
        if (note.Status == DeliveryNoteStatus.Cancelled) return Result.Failure("İptal edilmiş irsaliye güncellenemez.");
        // These fields are overwritten even with null. ReceiverName changes only when a non-blank
        // value is given.
        note.ShippingMethod = dto.ShippingMethod;
        note.Carrier = dto.Carrier;
        note.TrackingNumber = dto.TrackingNumber;
        note.VehiclePlate = dto.VehiclePlate;
        note.DriverName = dto.DriverName;
        note.DriverPhone = dto.DriverPhone;
        note.DriverTcNo = dto.DriverTcNo;
        note.TrailerPlate = dto.TrailerPlate;
        if (!string.IsNullOrWhiteSpace(dto.ReceiverName)) note.ReceiverName = dto.ReceiverName;
        note.ModifiedDate = DateTime.UtcNow;
        // Shipping info is saved first, so it persists even if the confirmation below fails.
        await _context.SaveChangesAsync(cancellationToken);

        // MarkShipped acts only on a draft, through ConfirmDeliveryAsync. A failed confirmation is
        // returned as is.
        if (dto.MarkShipped && note.Status == DeliveryNoteStatus.Draft)
        {
            var onay = await ConfirmDeliveryAsync(deliveryNoteId, cancellationToken);
            if (!onay.IsSuccess) return onay;
        }
        // MarkDelivered then goes through MarkAsDeliveredAsync, which still requires the Shipped
        // status.
        if (dto.MarkDelivered)
            return await MarkAsDeliveredAsync(deliveryNoteId, dto.ReceiverName, null, cancellationToken);
        return Result.Success();
    }

    public async Task<Result<List<LotAllocationDto>>> GetAvailableLotsForProductAsync(int productId, int warehouseId, decimal requiredQuantity,
        CancellationToken cancellationToken = default, int? excludeSalesOrderId = null)
    {
        var bugun = DateTime.Today;
        // Candidate lots must be active, approved, have stock and not be expired; a lot expiring
        // today still qualifies. Sorting on ExpiryDate == null puts dated lots first (false before
        // true), earliest expiry first. Lots without expiry come last, then ties break by received
        // date and Id.
        var lotlar = await _context.Set<InventoryLot>().AsNoTracking()
            .Include(l => l.Product).Include(l => l.Warehouse).Include(l => l.Location)
            .Where(l => l.ProductId == productId && l.WarehouseId == warehouseId && l.IsActive && !l.IsDeleted
                        && l.QualityStatus == QualityStatus.Approved && l.AvailableQuantity > 0
                        && (l.ExpiryDate == null || l.ExpiryDate >= bugun))
            .OrderBy(l => l.ExpiryDate == null).ThenBy(l => l.ExpiryDate).ThenBy(l => l.ReceivedDate).ThenBy(l => l.Id)
            .ToListAsync(cancellationToken);
        // Siparişin kendi açık rezervi, o siparişin sevki için kullanılabilir sayılır.
        var kendi = new Dictionary<int, decimal>();
        if (excludeSalesOrderId is int soId)
        {
            // Open reservations of the given order are summed per lot, to be added back to that
            // lot's usable quantity.
            var rezervler = await SalesReservationEngine.AcikRezervleriGetirAsync(_context, soId, cancellationToken);
            kendi = rezervler.GroupBy(r => r.InventoryLotId).ToDictionary(g => g.Key, g => g.Sum(r => r.Miktar));
        }

        var kalan = requiredQuantity;
        var sonuc = new List<LotAllocationDto>();
        foreach (var l in lotlar)
        {
            // Example: available 50, reserved 30, this order's own reservation 10, so 30 is
            // usable.
            var kullanilabilir = l.AvailableQuantity - l.ReservedQuantity + kendi.GetValueOrDefault(l.Id);
            if (kullanilabilir <= Eps) continue;
            // Takes the smaller of usable and still-needed quantity, floored at 0. Once the need
            // is met, later lots are still listed with QuantityToAllocate 0, and a shortfall
            // simply leaves kalan positive.
            var ayrilan = Math.Max(0m, Math.Min(kullanilabilir, kalan));
            kalan -= ayrilan;
            sonuc.Add(new LotAllocationDto
            {
                InventoryLotId = l.Id,
                LotNumber = l.LotNumber,
                ProductId = l.ProductId,
                ProductCode = l.Product?.ProductCode,
                ProductName = l.Product?.ProductName,
                WarehouseId = l.WarehouseId,
                WarehouseName = l.Warehouse?.WarehouseName,
                WarehouseLocationId = l.LocationId,
                ProductionDate = l.ManufacturingDate ?? l.ReceivedDate,
                ExpiryDate = l.ExpiryDate ?? DateTime.MaxValue.Date,
                DaysUntilExpiry = l.ExpiryDate.HasValue ? (l.ExpiryDate.Value.Date - bugun).Days : int.MaxValue,
                AvailableQuantity = l.AvailableQuantity,
                ReservedQuantity = l.ReservedQuantity,
                ActualAvailable = kullanilabilir,
                QualityStatus = l.QualityStatus.ToString(),
                QuantityToAllocate = ayrilan,
            });
        }
        return Result<List<LotAllocationDto>>.Success(sonuc);
    }

    public async Task<Result> AllocateLotsToDeliveryAsync(int deliveryNoteId, List<LotAllocationDto> allocations, CancellationToken cancellationToken = default)
    {
        var note = await _context.Set<DeliveryNote>().Include(d => d.Details)
            .FirstOrDefaultAsync(d => d.Id == deliveryNoteId, cancellationToken);
        if (note == null) return Result.Failure($"İrsaliye bulunamadı. ID: {deliveryNoteId}");
        if (note.Status != DeliveryNoteStatus.Draft) return Result.Failure("Lot yalnız taslak irsaliyeye atanabilir.");

        // Lots are read untracked. They only supply IDs, numbers, expiry and location to the
        // lines.
        var lotIds = allocations.Select(a => a.InventoryLotId).Distinct().ToList();
        var lotlar = await _context.Set<InventoryLot>().AsNoTracking().Where(l => lotIds.Contains(l.Id))
            .ToDictionaryAsync(l => l.Id, cancellationToken);
        // Works product by product on positive allocations, keeping the caller's lot order as a
        // queue.
        foreach (var urun in allocations.Where(a => a.QuantityToAllocate > 0).GroupBy(a => a.ProductId))
        {
            var kuyruk = new Queue<(int LotId, decimal Miktar)>(urun.Select(a => (a.InventoryLotId, a.QuantityToAllocate)));
            // All of a product's lots are checked before its lines are touched. A mismatch returns
            // without saving.
            foreach (var lotId in kuyruk.Select(k => k.LotId))
                if (!lotlar.TryGetValue(lotId, out var lot) || lot.ProductId != urun.Key)
                    return Result.Failure($"Lot bu ürüne ait değil ya da bulunamadı: {lotId}");
            // Only lines without a lot are filled, in line-number order. ToList takes a snapshot
            // because the loop appends new lines to Details.
            foreach (var satir in note.Details.Where(d => d.ProductId == urun.Key && d.InventoryLotId == null).OrderBy(d => d.LineNumber).ToList())
            {
                var kalan = satir.QuantityShipped;
                var ilkParca = true;
                // The first chunk fills the original line. Each further lot chunk creates a new
                // line that copies the order link, product, unit, packaging and notes.
                while (kalan > Eps && kuyruk.Count > 0)
                {
                    var (lotId, miktar) = kuyruk.Dequeue();
                    var alinan = Math.Min(miktar, kalan);
                    if (miktar - alinan > Eps) kuyruk = new Queue<(int, decimal)>(kuyruk.Prepend((lotId, miktar - alinan)));
                    var lot = lotlar[lotId];
                    var hedef = satir;
                    if (!ilkParca)
                    {
                        hedef = new DeliveryNoteDetail
                        {
                            LineNumber = note.Details.Max(d => d.LineNumber) + 1,
                            SalesOrderDetailId = satir.SalesOrderDetailId,
                            ProductId = satir.ProductId,
                            UnitId = satir.UnitId,
                            UnitsPerCase = satir.UnitsPerCase,
                            PackageDefinitionId = satir.PackageDefinitionId,
                            Notes = satir.Notes,
                        };
                        note.Details.Add(hedef);
                    }
                    hedef.QuantityShipped = alinan;
                    if (hedef.UnitsPerCase > 0) hedef.CaseQuantity = Math.Round(alinan / hedef.UnitsPerCase.Value, 4);
                    hedef.InventoryLotId = lot.Id;
                    hedef.LotNumber = lot.LotNumber;
                    hedef.ExpiryDate = lot.ExpiryDate;
                    hedef.WarehouseLocationId = lot.LocationId;
                    kalan -= alinan;
                    ilkParca = false;
                }
                // Lot miktarı yetmeyen kısım lotsuz ayrı satırda kalır.
                if (kalan > Eps && !ilkParca)
                {
                    note.Details.Add(new DeliveryNoteDetail
                    {
                        LineNumber = note.Details.Max(d => d.LineNumber) + 1,
                        SalesOrderDetailId = satir.SalesOrderDetailId,
                        ProductId = satir.ProductId,
                        UnitId = satir.UnitId,
                        UnitsPerCase = satir.UnitsPerCase,
                        PackageDefinitionId = satir.PackageDefinitionId,
                        QuantityShipped = kalan,
                    });
                }
            }
        }
        note.ModifiedDate = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result<byte[]>> GetEDispatchPdfAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        // Without a stored UUID the request fails locally and the e-dispatch service is not
        // called.
        var uuid = await EDispatchUuidAsync(deliveryNoteId, cancellationToken);
        if (uuid == null) return Result<byte[]>.Failure("İrsaliyenin e-İrsaliyesi yok.");
        // The service's message is appended to the failure text. Success also requires non-null
        // data.
        var sonuc = await _eDespatchService.GetDespatchPdfAsync(uuid, false, cancellationToken);
        return sonuc.IsSuccess && sonuc.Data != null
            ? Result<byte[]>.Success(sonuc.Data)
            : Result<byte[]>.Failure("e-İrsaliye PDF alınamadı: " + sonuc.Message);
    }

    public async Task<Result<string>> GetEDispatchViewAsync(int deliveryNoteId, CancellationToken cancellationToken = default)
    {
        var uuid = await EDispatchUuidAsync(deliveryNoteId, cancellationToken);
        if (uuid == null) return Result<string>.Failure("İrsaliyenin e-İrsaliyesi yok.");
        var sonuc = await _eDespatchService.GetDespatchViewAsync(uuid, false, cancellationToken);
        return sonuc.IsSuccess && sonuc.Data != null
            ? Result<string>.Success(sonuc.Data)
            : Result<string>.Failure("e-İrsaliye görünümü alınamadı: " + sonuc.Message);
    }

    public async Task<Result<string>> GenerateDeliveryNoteNumberAsync(CancellationToken cancellationToken = default)
    {
        // Önce kod serisi (Kod Serileri ekranından yönetilir); seri yoksa IRS-YYYY-NNNNN.
        var seri = await _codeSequenceService.GetNextNumberAsync("DeliveryNote", cancellationToken);
        // A successful code sequence is returned directly, and only its failure leads to the
        // fallback numbering.
        if (seri.IsSuccess) return seri;
        // The prefix uses the local year. IgnoreQueryFilters also counts filtered-out notes, so
        // their numbers are not reused.
        var onek = $"IRS-{DateTime.Now.Year}-";
        var numaralar = await _context.Set<DeliveryNote>().IgnoreQueryFilters()
            .Where(d => d.DeliveryNoteNumber.StartsWith(onek)).Select(d => d.DeliveryNoteNumber).ToListAsync(cancellationToken);
        // Non-numeric suffixes count as 0, and no matches gives 0. For example, a highest of 00042
        // yields 00043. D5 pads to five digits, and larger values grow wider.
        var son = numaralar.Select(n => int.TryParse(n.Substring(onek.Length), out var s) ? s : 0).DefaultIfEmpty(0).Max();
        return Result<string>.Success($"{onek}{son + 1:D5}");
    }

    /// <summary>
    /// Sipariş satırının sevk edilebilir açık miktarı: sipariş miktarı − iptal edilmemiş
    /// irsaliyelerdeki satır miktarları (<paramref name="haricIrsaliyeId"/> hariç).
    /// </summary>
    private async Task<decimal> GetOpenToShipAsync(int salesOrderDetailId, int? haricIrsaliyeId, CancellationToken ct)
    {
        // An unknown order line reads as ordered 0, so it has 0 open.
        var siparisMiktari = await _context.Set<SalesOrderDetail>().Where(d => d.Id == salesOrderDetailId)
            .Select(d => d.OrderedQuantity).FirstOrDefaultAsync(ct);
        // Drafts count as well, so a draft already holds its quantity against the order line.
        // Excluding a note lets edits ignore that note's own lines.
        var irsaliyede = await _context.Set<DeliveryNoteDetail>()
            .Where(d => d.SalesOrderDetailId == salesOrderDetailId && !d.IsDeleted
                        && d.DeliveryNote!.Status != DeliveryNoteStatus.Cancelled && !d.DeliveryNote.IsDeleted
                        && (haricIrsaliyeId == null || d.DeliveryNoteId != haricIrsaliyeId))
            .SumAsync(d => d.QuantityShipped, ct);
        // Floored at 0, so over-shipped lines report 0 open rather than a negative amount.
        return Math.Max(0m, siparisMiktari - irsaliyede);
    }

    /// <summary>Sevk edilmiş irsaliyenin stok etkisi: lot stoğu düşer, sipariş satırının sevk miktarı artar.</summary>
    private async Task ApplyDeliveryStockEffectsAsync(DeliveryNote note, CancellationToken ct)
    {
        foreach (var d in note.Details)
        {
            // Only lot lines move stock. Lines without a lot only update the order's shipped
            // quantity.
            if (d.InventoryLotId is int lotId)
            {
                var lot = await _context.Set<InventoryLot>().FirstAsync(l => l.Id == lotId, ct);
                // Usable stock is available minus reserved, with Eps slack. A shortage throws
                // InvalidOperationException after earlier lines of this note may already be
                // changed in the context.
                if (lot.AvailableQuantity - lot.ReservedQuantity + Eps < d.QuantityShipped)
                    throw new InvalidOperationException($"Yetersiz stok. Lot: {lot.LotNumber}");
                lot.AvailableQuantity -= d.QuantityShipped;
                // Quantity is floored at 0. The issue transaction records the shipped amount
                // against the lot's warehouse.
                lot.Quantity = Math.Max(0, lot.Quantity - d.QuantityShipped);
                _context.Set<InventoryTransaction>().Add(StokHareketi(note, d, lot, InventoryTransactionType.Issue, "DeliveryNote"));
            }
            // Updates only when the SalesOrderDetail navigation is loaded on the line.
            if (d.SalesOrderDetail != null) d.SalesOrderDetail.ShippedQuantity += d.QuantityShipped;
        }
        // Order percentages are recomputed from the shipped quantities just changed.
        await SiparisSevkYuzdeleriAsync(note, ct);
    }

    /// <summary>Sevk edilmiş irsaliyenin stok etkisini geri alır (düzenleme öncesi).</summary>
    private async Task ReverseDeliveryStockEffectsAsync(DeliveryNote note, CancellationToken ct)
    {
        foreach (var d in note.Details)
        {
            if (d.InventoryLotId is int lotId)
            {
                var lot = await _context.Set<InventoryLot>().FirstAsync(l => l.Id == lotId, ct);
                // Adds the quantity back without checks and records a Return transaction under
                // DeliveryNoteCancel.
                lot.AvailableQuantity += d.QuantityShipped;
                lot.Quantity += d.QuantityShipped;
                _context.Set<InventoryTransaction>().Add(StokHareketi(note, d, lot, InventoryTransactionType.Return, "DeliveryNoteCancel"));
            }
            if (d.SalesOrderDetail != null)
                d.SalesOrderDetail.ShippedQuantity = Math.Max(0m, d.SalesOrderDetail.ShippedQuantity - d.QuantityShipped);
        }
        await SiparisSevkYuzdeleriAsync(note, ct);
    }

    /// <summary>
    /// Quantity is always positive, and the transaction type carries the direction. The time is
    /// local, TransactedBy is 0 when the note has no creator, and TotalCost stays null without a
    /// unit cost.
    /// </summary>
    private static InventoryTransaction StokHareketi(DeliveryNote note, DeliveryNoteDetail d, InventoryLot lot,
        InventoryTransactionType tur, string referans) => new()
    {
        TransactionDate = DateTime.Now,
        TransactionType = tur,
        WarehouseId = lot.WarehouseId,
        ProductId = d.ProductId,
        LotNumber = lot.LotNumber,
        Quantity = d.QuantityShipped,
        UnitId = d.UnitId,
        ReferenceType = referans,
        ReferenceId = note.Id,
        TransactedBy = note.CreatedBy ?? 0,
        UnitCost = lot.UnitCost,
        TotalCost = lot.UnitCost.HasValue ? d.QuantityShipped * lot.UnitCost.Value : null,
    };

    private async Task SiparisSevkYuzdeleriAsync(DeliveryNote note, CancellationToken ct)
    {
        // Only orders reachable through loaded SalesOrderDetail navigations are recomputed.
        var siparisIds = note.Details.Where(d => d.SalesOrderDetail != null).Select(d => d.SalesOrderDetail!.SalesOrderId).Distinct().ToList();
        if (siparisIds.Count == 0) return;
        var siparisler = await _context.Set<SalesOrder>().Include(o => o.Details)
            .Where(o => siparisIds.Contains(o.Id)).ToListAsync(ct);
        foreach (var o in siparisler)
        {
            var toplam = o.Details.Sum(d => d.OrderedQuantity);
            // Shipped over ordered across all lines, times 100. Example: 30 + 20 shipped of 100
            // ordered gives 50. An order with zero ordered gets 0, and 100 or more marks it fully
            // shipped.
            o.ShippedPercentage = toplam > 0 ? o.Details.Sum(d => d.ShippedQuantity) / toplam * 100 : 0;
            o.IsFullyShipped = o.ShippedPercentage >= 100;
        }
    }

    /// <summary>GİB'e bizden gitmemiş, Gartevia giden kutusundan içe alınmış irsaliye mi.</summary>
    private static bool IsImportedFromGartevia(string? uuid, string? notes)
        => !string.IsNullOrEmpty(uuid) && (notes?.Contains("GARTEVIA giden") ?? false);

    private async Task<string?> EDispatchUuidAsync(int deliveryNoteId, CancellationToken ct)
    {
        var uuid = await _context.Set<DeliveryNote>().Where(d => d.Id == deliveryNoteId)
            .Select(d => d.EDispatchUUID).FirstOrDefaultAsync(ct);
        // A blank or whitespace UUID is treated as having no e-dispatch.
        return string.IsNullOrWhiteSpace(uuid) ? null : uuid;
    }

    private async Task<Result<DeliveryNoteDto>> OlusturAsync(CreateDeliveryNoteDto dto, List<CreateDeliveryNoteDetailDto> satirlar,
        List<int> siparisIds, CancellationToken ct)
    {
        // Sipariş satırı başına açık miktar kontrolü (aynı satır birden çok kaleme bölünebilir).
        foreach (var grup in satirlar.Where(s => s.SalesOrderDetailId.HasValue).GroupBy(s => s.SalesOrderDetailId!.Value))
        {
            // Lines are summed per order line because one order line may be split into several
            // note lines. Example: ordered 100, earlier notes hold 70, and lines of 20 + 15 = 35
            // exceed the 30 open, so creation fails.
            var istenen = grup.Sum(s => s.QuantityShipped);
            var acik = await GetOpenToShipAsync(grup.Key, null, ct);
            if (istenen > acik + Eps)
                return Result<DeliveryNoteDto>.Failure($"Sipariş satırı için sevk edilebilir açık miktar aşıldı (istenen {istenen:0.##}, açık {acik:0.##}).");
        }
        // The number is generated before saving, and a failure aborts without writing anything.
        var numara = await GenerateDeliveryNoteNumberAsync(ct);
        if (!numara.IsSuccess) return Result<DeliveryNoteDto>.Failure(numara.ErrorMessage!);

        // A default DeliveryDate becomes today. One order sets SalesOrderId, several become a list
        // like "3,5" with SalesOrderId null, and none leaves both null. A non-positive address
        // becomes null, and the note always starts as Draft.
        var note = new DeliveryNote
        {
            DeliveryNoteNumber = numara.Data!,
            DeliveryDate = dto.DeliveryDate == default ? DateTime.Today : dto.DeliveryDate,
            CustomerId = dto.CustomerId,
            CustomerBranchId = dto.CustomerBranchId,
            SalesOrderId = siparisIds.Count == 1 ? siparisIds[0] : null,
            SalesOrderIds = siparisIds.Count > 1 ? string.Join(",", siparisIds) : null,
            ShippingAddressId = dto.ShippingAddressId > 0 ? dto.ShippingAddressId : null,
            WarehouseId = dto.WarehouseId,
            VehicleId = dto.VehicleId,
            DriverId = dto.DriverId,
            ShippingMethod = dto.ShippingMethod,
            Carrier = dto.Carrier,
            TrackingNumber = dto.TrackingNumber,
            VehiclePlate = dto.VehiclePlate,
            DriverName = dto.DriverName,
            DriverPhone = dto.DriverPhone,
            DriverTcNo = dto.DriverTcNo,
            TrailerPlate = dto.TrailerPlate,
            Notes = dto.Notes,
            Status = DeliveryNoteStatus.Draft,
            CreatedDate = DateTime.UtcNow,
        };
        // Line numbers run from 1 in the given order. Any lot data supplied on the lines is copied
        // as is.
        var satirNo = 1;
        foreach (var s in satirlar)
        {
            note.Details.Add(new DeliveryNoteDetail
            {
                LineNumber = satirNo++,
                SalesOrderDetailId = s.SalesOrderDetailId,
                ProductId = s.ProductId,
                UnitId = s.UnitId,
                QuantityShipped = s.QuantityShipped,
                CaseQuantity = s.CaseQuantity,
                UnitsPerCase = s.UnitsPerCase,
                PackageDefinitionId = s.PackageDefinitionId,
                InventoryLotId = s.InventoryLotId,
                LotNumber = s.LotNumber,
                WarehouseLocationId = s.WarehouseLocationId,
                Notes = s.Notes,
            });
        }
        _context.Set<DeliveryNote>().Add(note);
        // After saving, the note is reloaded through the include query so the returned DTO carries
        // the related names.
        await _context.SaveChangesAsync(ct);
        return await GetDeliveryNoteByIdAsync(note.Id, ct);
    }

    /// <summary>
    /// Shared include set for reads. It is tracked by default, so read-only callers add
    /// AsNoTracking.
    /// </summary>
    private IQueryable<DeliveryNote> IrsaliyeSorgusu() => _context.Set<DeliveryNote>()
        .Include(d => d.Customer)
        .Include(d => d.CustomerBranch)
        .Include(d => d.SalesOrder)
        .Include(d => d.Warehouse)
        .Include(d => d.DispatchList)
        .Include(d => d.ShippingAddress)
        .Include(d => d.Details).ThenInclude(x => x.Product)
        .Include(d => d.Details).ThenInclude(x => x.Unit);

    /// <summary>
    /// A null ShippingAddressId maps to 0, user IDs become strings, and details are sorted by line
    /// number.
    /// </summary>
    private static DeliveryNoteDto MapToDto(DeliveryNote d) => new()
    {
        Id = d.Id,
        DeliveryNoteNumber = d.DeliveryNoteNumber,
        DeliveryDate = d.DeliveryDate,
        SalesOrderId = d.SalesOrderId,
        SalesOrderNumber = d.SalesOrder?.OrderNumber,
        SalesOrderIds = d.SalesOrderIds,
        CustomerId = d.CustomerId,
        CustomerBranchId = d.CustomerBranchId,
        CustomerBranchName = d.CustomerBranch?.CompanyName,
        CustomerName = d.Customer?.CompanyName,
        CustomerCode = d.Customer?.PartnerCode,
        WarehouseId = d.WarehouseId,
        WarehouseName = d.Warehouse?.WarehouseName,
        ShippingAddressId = d.ShippingAddressId ?? 0,
        ShippingAddressText = d.ShippingAddress?.GetFullAddress(),
        ShippingMethod = d.ShippingMethod,
        Carrier = d.Carrier,
        TrackingNumber = d.TrackingNumber,
        VehicleId = d.VehicleId,
        DriverId = d.DriverId,
        VehiclePlate = d.VehiclePlate,
        DriverName = d.DriverName,
        DriverPhone = d.DriverPhone,
        DriverTcNo = d.DriverTcNo,
        TrailerPlate = d.TrailerPlate,
        Status = d.Status,
        StatusText = d.Status.ToString(),
        ShippedDate = d.ShippedDate,
        DeliveredDate = d.DeliveredDate,
        IsFullyInvoiced = d.IsFullyInvoiced,
        InvoicedPercentage = d.InvoicedPercentage,
        ReceiverName = d.ReceiverName,
        Notes = d.Notes,
        ProofOfDelivery = d.ProofOfDelivery,
        EDispatchUUID = d.EDispatchUUID,
        EDispatchSentDate = d.EDispatchSentDate,
        EDispatchStatus = d.EDispatchStatus,
        DispatchListId = d.DispatchListId,
        DispatchListNumber = d.DispatchList?.DispatchNumber,
        CreatedDate = d.CreatedDate,
        CreatedBy = d.CreatedBy?.ToString(),
        ModifiedDate = d.ModifiedDate,
        ModifiedBy = d.ModifiedBy?.ToString(),
        Details = d.Details.OrderBy(x => x.LineNumber).Select(x => new DeliveryNoteDetailDto
        {
            Id = x.Id,
            DeliveryNoteId = x.DeliveryNoteId,
            LineNumber = x.LineNumber,
            SalesOrderDetailId = x.SalesOrderDetailId,
            ProductId = x.ProductId,
            ProductCode = x.Product?.ProductCode,
            ProductName = x.Product?.ProductName,
            QuantityShipped = x.QuantityShipped,
            UnitId = x.UnitId,
            UnitCode = x.Unit?.UnitCode,
            UnitName = x.Unit?.UnitName,
            InvoicedQuantity = x.InvoicedQuantity,
            CaseQuantity = x.CaseQuantity,
            UnitsPerCase = x.UnitsPerCase,
            PackageDefinitionId = x.PackageDefinitionId,
            InventoryLotId = x.InventoryLotId,
            LotNumber = x.LotNumber,
            ExpiryDate = x.ExpiryDate,
        }).ToList(),
    };
}
