/*
 * Manages dispatch lists from planning through shipping. It builds a pool of open sales order
 * lines and subtracts quantities already held by live plans, then creates or edits lists whose
 * lines cannot exceed that open amount. It also moves lists through their statuses, closes
 * preparation and applies stock decisions, stores routes and builds vehicle scenarios from the
 * same pool. Finally it cuts one draft delivery note per customer and address, then confirms them
 * through the delivery note service before the list ships. Every method works on the one shared
 * context: tracked entities are changed in memory, totals are recalculated with
 * RecalculateActualsAsync before saving, and any rollback is followed by clearing the change
 * tracker.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Shared.Extensions;
using ICodeSequenceService = CYRIVIA.Application.Interfaces.System.ICodeSequenceService;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Sevk (çıkış) listesi: sipariş havuzundan liste kurma, onay, hazırlık, yükleme kontrolü,
/// irsaliye kesimi, yola çıkış/teslim ve iptal. Durumlar Domain'deki DispatchListStatus /
/// DispatchItemStatus değerleridir.
/// </summary>
public partial class DispatchListService : IDispatchListService
{
    /// <summary>
    /// Every read, write and transaction in this service goes through this one context. Entities
    /// loaded with tracking by a method are saved by that same method's SaveChangesAsync.
    /// </summary>
    private readonly CyriviaDbContext _context;
    /// <summary>
    /// May be null when the service is built with only the context; OnaylaAsync then reports each
    /// note as failed instead of throwing.
    /// </summary>
    private readonly IDeliveryNoteService? _deliveryNoteService;
    /// <summary>
    /// May be null; GenerateDispatchListNumberAsync then takes numbers from DocSequence with the
    /// "IRS" prefix instead.
    /// </summary>
    private readonly ICodeSequenceService? _codeSequenceService;

    // Siparişin sevk havuzuna girdiği durumlar
    private static readonly OrderStatus[] AcikSiparis = { OrderStatus.Confirmed, OrderStatus.InProgress, OrderStatus.PartialShipped };

    // Ekranlar havuz/plan işleri için servisi yalnız bağlamla da kurar; irsaliye işleri App kaydıyla gelir.
    public DispatchListService(CyriviaDbContext context, IDeliveryNoteService? deliveryNoteService = null, ICodeSequenceService? codeSequenceService = null)
    {
        _context = context;
        _deliveryNoteService = deliveryNoteService;
        _codeSequenceService = codeSequenceService;
    }

    // ==================== HAVUZ ====================
    public async Task<Result<DispatchPoolDto>> GetPoolAsync(DispatchPoolFilterDto filter, CancellationToken ct = default)
    {
        // Nothing is written here, so any exception simply becomes a failed Result carrying the
        // message, with no rollback needed.
        try
        {
            // The pool is read-only, so no tracking is used. Only active, non-deleted detail rows
            // of non-deleted orders whose status is in AcikSiparis enter it.
            var q = _context.Set<SalesOrderDetail>().AsNoTracking()
                .Where(d => !d.IsDeleted && d.IsActive && !d.SalesOrder.IsDeleted && AcikSiparis.Contains(d.SalesOrder.Status));
            // Orders with no warehouse pass this filter too, so they appear in the pool whichever
            // warehouse is chosen.
            if (filter.WarehouseId.HasValue) q = q.Where(d => d.SalesOrder.WarehouseId == null || d.SalesOrder.WarehouseId == filter.WarehouseId);
            if (filter.CustomerId.HasValue) q = q.Where(d => d.SalesOrder.CustomerId == filter.CustomerId);
            if (filter.ProductId.HasValue) q = q.Where(d => d.ProductId == filter.ProductId);
            // Both date bounds are inclusive comparisons on the order's requested delivery date.
            if (filter.DeliveryDateFrom.HasValue) q = q.Where(d => d.SalesOrder.RequestedDeliveryDate >= filter.DeliveryDateFrom);
            if (filter.DeliveryDateTo.HasValue) q = q.Where(d => d.SalesOrder.RequestedDeliveryDate <= filter.DeliveryDateTo);
            if (!string.IsNullOrWhiteSpace(filter.SearchText))
            {
                // The search text is trimmed and lowercased, then matched as a substring of the
                // order number or customer name. A null company name becomes "" and simply does
                // not match.
                var t = filter.SearchText.Trim().ToLower();
                q = q.Where(d => d.SalesOrder.OrderNumber.ToLower().Contains(t) || (d.SalesOrder.Customer!.CompanyName ?? "").ToLower().Contains(t));
            }
            // One query loads the order, customer, branch, shipping address, product and unit,
            // which the grouping loop below reads without further queries.
            var satirlar = await q.Include(d => d.SalesOrder).ThenInclude(o => o.Customer)
                .Include(d => d.SalesOrder).ThenInclude(o => o.CustomerBranch)
                .Include(d => d.SalesOrder).ThenInclude(o => o.ShippingAddress)
                .Include(d => d.Product).Include(d => d.Unit).ToListAsync(ct);

            // ExcludeDispatchListId leaves the list being edited out of the planned sums, so its
            // own lines count as plannable again on its edit screen.
            var planli = await PlanliMiktarlarAsync(satirlar.Select(s => s.Id).ToList(), filter.ExcludeDispatchListId, ct);
            // The zone is taken from the branch first, then the customer. OfType<int> drops nulls
            // so only real zone ids are fetched.
            var zoneIds = satirlar.Select(s => s.SalesOrder.CustomerBranch?.DeliveryZoneId ?? s.SalesOrder.Customer?.DeliveryZoneId).OfType<int>().Distinct().ToList();
            // Zones, cities and districts are fetched once into dictionaries keyed by id, so the
            // per-order loop does no database calls.
            var zones = await _context.Set<DeliveryZone>().AsNoTracking().Where(z => zoneIds.Contains(z.Id)).ToDictionaryAsync(z => z.Id, ct);
            var cityIds = satirlar.Select(s => s.SalesOrder.ShippingAddress?.CityId).OfType<int>().Distinct().ToList();
            var districtIds = satirlar.Select(s => s.SalesOrder.ShippingAddress?.DistrictId).OfType<int>().Distinct().ToList();
            // Missing city or district names are stored as "", which the address check below then
            // treats as missing.
            var cities = await _context.Set<City>().AsNoTracking().Where(c => cityIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.CityName ?? "", ct);
            var districts = await _context.Set<District>().AsNoTracking().Where(c => districtIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.DistrictName ?? "", ct);

            var pool = new DispatchPoolDto();
            // One pool order per sales order. The header comes from the first line because every
            // line in the group shares the same order.
            foreach (var g in satirlar.GroupBy(s => s.SalesOrderId))
            {
                var o = g.First().SalesOrder;
                var adr = o.ShippingAddress;
                // An address with no city id, or an id not found in the lookup, yields an empty
                // city name.
                var city = adr?.CityId is int ci && cities.TryGetValue(ci, out var cn) ? cn : "";
                var district = adr?.DistrictId is int di && districts.TryGetValue(di, out var dn) ? dn : "";
                var zoneId = o.CustomerBranch?.DeliveryZoneId ?? o.Customer?.DeliveryZoneId;
                // Each missing address part (city, district, first address line) is named here.
                // Any entry makes IsAddressComplete false and fills MissingAddressFields, e.g.
                // "il,adres".
                var eksik = new List<string>();
                if (string.IsNullOrEmpty(city)) eksik.Add("il");
                if (string.IsNullOrEmpty(district)) eksik.Add("ilçe");
                if (string.IsNullOrWhiteSpace(adr?.AddressLine1)) eksik.Add("adres");
                // A known zone gives ZoneKey "Z:" plus its id, e.g. zone 7 gives "Z:7". Without
                // one, the key is built from city id and district name and ZoneName joins the
                // non-empty city and district with " / ". A ShippingAddressId of zero or less is
                // exposed as null.
                var order = new DispatchPoolOrderDto
                {
                    OrderId = o.Id, OrderNumber = o.OrderNumber, OrderDate = o.OrderDate, RequestedDeliveryDate = o.RequestedDeliveryDate,
                    CustomerId = o.CustomerId, CustomerName = o.Customer?.CompanyName ?? "", CustomerBranchId = o.CustomerBranchId,
                    BranchName = o.CustomerBranch?.CompanyName ?? "", ShippingAddressId = o.ShippingAddressId > 0 ? o.ShippingAddressId : null,
                    CityId = adr?.CityId, ShippingCity = city, ShippingDistrict = district, DeliveryZoneId = zoneId,
                    ZoneKey = zoneId.HasValue ? $"Z:{zoneId}" : $"DYN:{adr?.CityId}-{district}",
                    ZoneName = zoneId is int zi && zones.TryGetValue(zi, out var z) ? z.ZoneName ?? "" : string.Join(" / ", new[] { city, district }.Where(x => x != "")),
                    ZoneIsDerived = !zoneId.HasValue, TotalAmount = o.TotalAmount,
                    IsAddressComplete = eksik.Count == 0, MissingAddressFields = eksik.Count > 0 ? string.Join(",", eksik) : null,
                };
                // Lines are listed in order line number sequence.
                foreach (var d in g.OrderBy(d => d.LineNumber))
                {
                    // A detail with no live plan is absent from the dictionary, so plan stays at
                    // its default of 0.
                    planli.TryGetValue(d.Id, out var plan);
                    // Open amount is ordered minus shipped minus planned, floored at zero. For
                    // example 10 ordered, 4 shipped and 3 planned gives 3, and over-planning never
                    // shows a negative figure.
                    var acik = Math.Max(0, d.OrderedQuantity - d.ShippedQuantity - plan);
                    // HideFullyPlanned removes lines with nothing left to plan, which can leave an
                    // order with no lines.
                    if (filter.HideFullyPlanned && acik <= 0) continue;
                    // The line's own units per case wins over the product's pack quantity.
                    var koli = d.UnitsPerCase ?? d.Product?.PackQuantity;
                    // Capacity is computed on the plannable quantity, not the ordered one. A
                    // product cases-per-pallet of zero or null is passed as null.
                    var cap = DispatchCapacityCalculator.ComputeLine(new DispatchCapacityCalculator.LineInput
                    {
                        Quantity = acik, UnitsPerCase = d.UnitsPerCase, ProductPackQuantity = d.Product?.PackQuantity,
                        GrossWeightPerCaseKg = d.Product?.GrossWeight, CasesPerPallet = d.Product?.CasesPerPallet > 0 ? d.Product.CasesPerPallet : null,
                        ProductMissing = d.Product == null
                    });
                    order.Lines.Add(new DispatchPoolLineDto
                    {
                        SalesOrderDetailId = d.Id, SalesOrderId = o.Id, ProductId = d.ProductId, ProductCode = d.Product?.ProductCode ?? "",
                        ProductName = d.Product?.ProductName ?? "", UnitId = d.UnitId, UnitCode = d.Unit?.UnitCode ?? "",
                        OrderedQuantity = d.OrderedQuantity, ShippedQuantity = d.ShippedQuantity, PlannedQuantity = plan, PlannableQuantity = acik,
                        UnitsPerCase = koli, PlannableCases = cap.Cases, WeightKg = cap.WeightKg, VolumeM3 = cap.VolumeM3, Pallets = cap.Pallets,
                        WeightUnknown = cap.WeightUnknown, VolumeUnknown = cap.VolumeUnknown, PalletUnknown = cap.PalletUnknown,
                    });
                }
                // Orders whose lines were all filtered out are dropped before the order-level
                // filters run.
                if (order.Lines.Count == 0) continue;
                // These filters run in memory after the lines are built, because they depend on
                // derived values such as the address check, CityId and ZoneKey.
                if (filter.OnlyPartiallyShipped && !order.HasPartialShipment) continue;
                if (filter.OnlyMissingAddress && order.IsAddressComplete) continue;
                if (filter.CityId.HasValue && order.CityId != filter.CityId) continue;
                // District matching is case-insensitive against the trimmed filter text; ZoneKey
                // matching below is exact.
                if (!string.IsNullOrWhiteSpace(filter.District) && !string.Equals(order.ShippingDistrict, filter.District.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.IsNullOrWhiteSpace(filter.ZoneKey) && order.ZoneKey != filter.ZoneKey) continue;
                // Order totals are summed only from the lines that survived the filters, so they
                // describe plannable work rather than the whole order.
                order.LineCount = order.Lines.Count;
                order.Cases = order.Lines.Sum(l => l.PlannableCases);
                order.WeightKg = order.Lines.Sum(l => l.WeightKg);
                order.VolumeM3 = order.Lines.Sum(l => l.VolumeM3);
                order.Pallets = order.Lines.Sum(l => l.Pallets);
                // An order is flagged as having unknown weight, volume or pallets if any one of
                // its lines is.
                order.HasUnknownWeight = order.Lines.Any(l => l.WeightUnknown);
                order.HasUnknownVolume = order.Lines.Any(l => l.VolumeUnknown);
                order.HasUnknownPallet = order.Lines.Any(l => l.PalletUnknown);
                pool.Orders.Add(order);
            }

            // Orders are grouped by ZoneKey. Each zone takes its name from its first order, and
            // zones are sorted by that name.
            pool.Zones = pool.Orders.GroupBy(o => o.ZoneKey).Select(g => new DispatchPoolZoneSummaryDto
            {
                ZoneKey = g.Key, ZoneName = g.First().ZoneName, OrderCount = g.Count(), LineCount = g.Sum(o => o.LineCount),
                Cases = g.Sum(o => o.Cases), WeightKg = g.Sum(o => o.WeightKg), Pallets = g.Sum(o => o.Pallets), TotalAmount = g.Sum(o => o.TotalAmount),
            }).OrderBy(z => z.ZoneName).ToList();
            // All surviving lines are flattened once for the pool-wide totals.
            var lines = pool.Orders.SelectMany(o => o.Lines).ToList();
            pool.Totals = new DispatchPoolTotalsDto
            {
                OrderCount = pool.Orders.Count, LineCount = lines.Count, Cases = lines.Sum(l => l.PlannableCases),
                WeightKg = lines.Sum(l => l.WeightKg), VolumeM3 = lines.Sum(l => l.VolumeM3), Pallets = lines.Sum(l => l.Pallets),
                UnknownWeightLines = lines.Count(l => l.WeightUnknown), UnknownVolumeLines = lines.Count(l => l.VolumeUnknown),
                UnknownPalletLines = lines.Count(l => l.PalletUnknown), MissingAddressOrders = pool.Orders.Count(o => !o.IsAddressComplete),
            };
            // A warning is added only when at least one order has an incomplete shipping address.
            if (pool.Totals.MissingAddressOrders > 0)
                pool.Warnings.Add($"{pool.Totals.MissingAddressOrders} siparişin sevk adresi eksik.");
            return Result<DispatchPoolDto>.Success(pool);
        }
        catch (Exception ex)
        {
            // The failure text carries the exception message.
            return Result<DispatchPoolDto>.Failure($"Sevk havuzu okunamadı: {ex.Message}");
        }
    }

    // Sipariş satırı başına aktif planlarda (iptal edilmemiş liste, iptal edilmemiş kalem,
    // irsaliyesi henüz onaylanmamış) ayrılmış miktar.
    private async Task<Dictionary<int, decimal>> PlanliMiktarlarAsync(List<int> detayIdler, int? haricListeId, CancellationToken ct)
    {
        // An item holds quantity when it is active, not deleted, not cancelled, and sits on a list
        // that is neither deleted nor cancelled. With haricListeId null the comparison is true for
        // every item, so no list is excluded.
        var kalemler = await _context.DispatchListItems.AsNoTracking()
            .Where(i => detayIdler.Contains(i.SalesOrderDetailId) && i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.Cancelled
                     && i.DispatchListId != haricListeId && !i.DispatchList!.IsDeleted && i.DispatchList.Status != DispatchListStatus.Cancelled)
            .Select(i => new { i.SalesOrderDetailId, i.OrderedQuantity, i.DeliveryNoteId })
            .ToListAsync(ct);
        // Note ids are collected so the note statuses can be checked in one query.
        var notIdler = kalemler.Where(k => k.DeliveryNoteId.HasValue).Select(k => k.DeliveryNoteId!.Value).Distinct().ToList();
        // Only notes still in draft and not deleted are returned.
        var taslakNotlar = await _context.Set<DeliveryNote>().AsNoTracking()
            .Where(n => notIdler.Contains(n.Id) && n.Status == DeliveryNoteStatus.Draft && !n.IsDeleted).Select(n => n.Id).ToListAsync(ct);
        // An item counts as planned when it has no note or its note is still a draft; items whose
        // note has left draft drop out here. For example 5 with no note, 2 on a draft note and 3
        // on a confirmed note sum to 7.
        return kalemler.Where(k => k.DeliveryNoteId == null || taslakNotlar.Contains(k.DeliveryNoteId.Value))
            .GroupBy(k => k.SalesOrderDetailId).ToDictionary(g => g.Key, g => g.Sum(k => k.OrderedQuantity));
    }

    // ==================== OLUŞTURMA ====================
    public async Task<Result<DispatchCreateResultDto>> CreateAsync(CreateDispatchListDto dto, int? userId, string userName, CancellationToken ct = default)
        => await CreateBatchAsync(new CreateDispatchBatchDto { PlanGroupKey = dto.PlanGroupKey, Lists = { dto } }, userId, userName, ct);

    /// <summary>
    /// All lists in the batch are built in one transaction, so either every list is created or none
    /// is.
    /// </summary>
    public async Task<Result<DispatchCreateResultDto>> CreateBatchAsync(CreateDispatchBatchDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // An empty batch is rejected before any transaction is opened.
        if (dto.Lists.Count == 0) return Result<DispatchCreateResultDto>.Failure("Oluşturulacak liste yok.");
        // The transaction also covers the DocSequence numbers taken inside ListeKurAsync, so a
        // rollback gives those back along with the lists.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        try
        {
            // The batch key wins; otherwise the first list's key is used for the whole result.
            var sonuc = new DispatchCreateResultDto { PlanGroupKey = dto.PlanGroupKey ?? dto.Lists[0].PlanGroupKey };
            var olusan = new List<DispatchList>();
            foreach (var l in dto.Lists)
            {
                // Each list uses its own key, else the batch key. All lists write their warnings
                // into the one shared sonuc.Warnings list.
                var r = await ListeKurAsync(l, l.PlanGroupKey ?? sonuc.PlanGroupKey, userId, sonuc.Warnings, ct);
                // The first failure rolls everything back and clears the tracker, because lists
                // built earlier in the loop are already added to the context.
                if (!r.IsSuccess) { await tx.RollbackAsync(ct); _context.ChangeTracker.Clear(); return Result<DispatchCreateResultDto>.Failure(r.ErrorMessage!); }
                olusan.Add(r.Data!);
            }
            // This first save assigns Ids to the new lists, which the Denetle calls below need.
            await _context.SaveChangesAsync(ct);
            // One Denetle entry is written per created list; Items.Count is the number of lines
            // added while building it.
            foreach (var liste in olusan)
                _context.Denetle("Satis", "Create", "DispatchLists", liste.Id, $"Çıkış listesi oluşturuldu: {liste.DispatchNumber} — {liste.Items.Count} kalem", liste.DispatchNumber);
            // The second save writes the Denetle entries inside the same transaction before
            // commit.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // Summaries are built from the in-memory lists after commit.
            sonuc.Created = olusan.Select(OzetDb).ToList();
            return Result<DispatchCreateResultDto>.Success(sonuc);
        }
        catch (Exception ex)
        {
            // Any exception rolls back every list in the batch and clears the tracker before
            // returning the message.
            await tx.RollbackAsync(ct);
            _context.ChangeTracker.Clear();
            return Result<DispatchCreateResultDto>.Failure($"Çıkış listesi oluşturulamadı: {ex.Message}");
        }
    }

    // Tek listeyi başlık + satırlarla kurar (kaydetmez). Miktar sipariş satırının planlanabilir
    // açığını aşamaz; aynı istekte aynı satır tekrar geçerse toplamı denetlenir.
    private async Task<Result<DispatchList>> ListeKurAsync(CreateDispatchListDto dto, string? planGroupKey, int? userId, List<string> uyarilar, CancellationToken ct, DispatchList? hedef = null)
    {
        // Lines with zero or negative quantity are dropped without a warning; if none remain, the
        // list is refused.
        var satirlar = dto.Lines.Where(l => l.Quantity > 0).ToList();
        if (satirlar.Count == 0) return Result<DispatchList>.Failure("Listeye eklenecek satır seçilmedi.");
        // The warehouse id must match an existing warehouse row.
        if (!await _context.Set<Domain.Entities.MDM.Warehouse>().AnyAsync(w => w.Id == dto.WarehouseId, ct))
            return Result<DispatchList>.Failure("Çıkış deposu seçilmedi.");

        // Details are fetched once per distinct id, even when the request repeats a detail.
        var detayIdler = satirlar.Select(s => s.SalesOrderDetailId).Distinct().ToList();
        // These detail rows are tracked and keyed by Id, and are used both to validate and to copy
        // order data onto the items.
        var detaylar = await _context.Set<SalesOrderDetail>().Include(d => d.SalesOrder).Include(d => d.Product)
            .Where(d => detayIdler.Contains(d.Id) && !d.IsDeleted).ToDictionaryAsync(d => d.Id, ct);
        // Planned amounts here exclude no list, so every live plan is counted against the request.
        var planli = await PlanliMiktarlarAsync(detayIdler, null, ct);
        // Repeated request lines for the same detail are checked as one sum. For example, 4 and 3
        // requested on a line with 6 open gives 7, which exceeds 6 and fails.
        foreach (var g in satirlar.GroupBy(s => s.SalesOrderDetailId))
        {
            // A single unknown detail id fails the whole list.
            if (!detaylar.TryGetValue(g.Key, out var d)) return Result<DispatchList>.Failure($"#{g.Key} — sipariş satırı bulunamadı.");
            // The order must still be in one of the AcikSiparis statuses.
            if (!AcikSiparis.Contains(d.SalesOrder.Status))
                return Result<DispatchList>.Failure($"{d.SalesOrder.OrderNumber} — sipariş durumu '{d.SalesOrder.Status.GetDescription()}', sevke planlanamaz.");
            // The open amount may be negative here; the failure message shows it floored at zero.
            var acik = d.OrderedQuantity - d.ShippedQuantity - planli.GetValueOrDefault(d.Id);
            if (g.Sum(s => s.Quantity) > acik)
                return Result<DispatchList>.Failure($"{d.SalesOrder.OrderNumber} / {d.Product?.ProductCode} — planlanabilir miktar {Math.Max(0, acik):N2}, istenen {g.Sum(s => s.Quantity):N2}.");
        }

        // When hedef is given (the UpdateAsync path), lines go into that existing list and no new
        // number is taken. Otherwise a new draft list is built and gets a "DCL" number from
        // DocSequence.
        var liste = hedef ?? new DispatchList
        {
            DispatchNumber = await DocSequence.NextAsync(_context, "DCL", ct: ct),
            DispatchDate = dto.DispatchDate ?? DateTime.Today, WarehouseId = dto.WarehouseId, DeliveryZoneId = dto.DeliveryZoneId,
            VehicleId = dto.VehicleId, DriverId = dto.DriverId, VehiclePlate = MetniTemizle(dto.VehiclePlate), TrailerPlate = MetniTemizle(dto.TrailerPlate),
            DriverName = MetniTemizle(dto.DriverName), DriverTcNo = MetniTemizle(dto.DriverTcNo), DriverPhone = MetniTemizle(dto.DriverPhone),
            PlanGroupKey = planGroupKey, PlanSequence = dto.PlanSequence, ScenarioCode = dto.ScenarioCode, Notes = dto.Notes,
            Status = DispatchListStatus.Draft, CreatedBy = userId, CreatedDate = DateTime.Now,
        };
        // Vehicle and driver data are filled only for new lists; UpdateAsync calls
        // AracSoforYazAsync itself.
        if (hedef == null) await AracSoforYazAsync(liste, ct);
        // Müşteri durak sırası: siparişlerin istekte geldiği sıra (mevcut listede son duraktan sonra)
        var sonSira = liste.Items.Where(i => !i.IsDeleted).Select(i => i.CustomerRouteOrder).DefaultIfEmpty(0).Max();
        // Customers are ordered by their first appearance in the request. A customer already on
        // the list keeps its stop order; others get sonSira plus index plus one. For example, with
        // a highest stop of 3 and customers A (new), B (already at 2) and C (new), the result is
        // A=4, B=2, C=6, since B's index still counts.
        var musteriSira = satirlar.Select(s => detaylar[s.SalesOrderDetailId].SalesOrder.CustomerId).Distinct()
            .Select((id, i) => (id, i)).ToDictionary(x => x.id, x => liste.Items.FirstOrDefault(k => !k.IsDeleted && k.CustomerId == x.id)?.CustomerRouteOrder ?? sonSira + x.i + 1);
        // Each request line becomes its own item, so a detail repeated in the request yields
        // several items.
        foreach (var s in satirlar)
        {
            var d = detaylar[s.SalesOrderDetailId];
            // A missing order shipping address only adds a warning; the item's ShippingAddressId
            // stays null.
            if (d.SalesOrder.ShippingAddressId <= 0) uyarilar.Add($"{d.SalesOrder.OrderNumber} — sevk adresi yok.");
            // IsPartialLine is set when the planned quantity is below the order line. Weight and
            // pallet are flagged unknown when the product value is null or zero; VolumeUnknown is
            // not set here.
            liste.Items.Add(new DispatchListItem
            {
                SalesOrderId = d.SalesOrderId, SalesOrderDetailId = d.Id, CustomerId = d.SalesOrder.CustomerId,
                ShippingAddressId = d.SalesOrder.ShippingAddressId > 0 ? d.SalesOrder.ShippingAddressId : null, DeliveryZoneId = dto.DeliveryZoneId,
                CustomerRouteOrder = musteriSira[d.SalesOrder.CustomerId], ProductId = d.ProductId, UnitId = d.UnitId,
                OrderedQuantity = s.Quantity, LineOrderedQuantity = d.OrderedQuantity, IsPartialLine = s.Quantity < d.OrderedQuantity,
                PackQuantitySnapshot = d.UnitsPerCase ?? d.Product?.PackQuantity, WeightUnknown = d.Product?.GrossWeight is null or 0,
                PalletUnknown = d.Product?.CasesPerPallet is null or 0, ItemStatus = DispatchItemStatus.Pending,
            });
        }
        // New items start with PreparedQuantity 0 and no LoadedQuantity, so they add nothing to
        // the Actual totals until preparation fills them.
        await RecalculateActualsAsync(liste, ct);
        // Only a new list is added to the set; an existing hedef is already tracked.
        if (hedef == null) _context.DispatchLists.Add(liste);
        return Result<DispatchList>.Success(liste);
    }

    // Seçili araç/şoför kaydından plaka, kapasite ve şoför bilgisi (elle girilen değer önce gelir).
    private async Task AracSoforYazAsync(DispatchList liste, CancellationToken ct)
    {
        // A vehicle id with no matching record changes nothing. Otherwise plates are filled only
        // where still null, while capacities are always overwritten from the vehicle.
        if (liste.VehicleId is int vid && await _context.Set<Vehicle>().AsNoTracking().FirstOrDefaultAsync(v => v.Id == vid, ct) is { } v)
        {
            liste.VehiclePlate ??= v.PlateNumber;
            liste.TrailerPlate ??= v.TrailerPlate;
            liste.VehicleCapacityKg = v.CapacityKg;
            liste.VehicleCapacityM3 = v.Capacity;
            liste.VehicleCapacityPallets = v.CapacityPallets;
        }
        // Driver name, phone and id number are filled only where still null; the name is trimmed.
        if (liste.DriverId is int did && await _context.Set<Driver>().AsNoTracking().FirstOrDefaultAsync(x => x.Id == did, ct) is { } s)
        {
            liste.DriverName ??= s.FullName.Trim();
            liste.DriverPhone ??= s.Phone;
            liste.DriverTcNo ??= s.TcNo;
        }
    }

    /// <summary>
    /// All changes are kept in memory and written by the single save at the end of this method.
    /// </summary>
    public async Task<Result> UpdateAsync(UpdateDispatchListDto dto, int userId, string userName, CancellationToken ct = default)
    {
        // All items are loaded, including inactive and deleted ones, because the line logic below
        // filters them itself.
        var liste = await ListeyiKalemleriyleGetirAsync(dto.DispatchListId, activeOnly: false, ct);
        if (liste == null) return Result.Failure("Çıkış listesi bulunamadı.");
        // Only draft or confirmed lists can be edited.
        if (liste.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
            return Result.Failure($"'{liste.DispatchNumber}' durumu '{liste.Status.GetDescription()}' — yalnız taslak/onaylı liste düzenlenebilir.");

        // A vehicle id of zero or less clears the vehicle; the driver id is taken as given.
        liste.VehicleId = dto.VehicleId > 0 ? dto.VehicleId : null;
        liste.DriverId = dto.DriverId;
        // Header text fields are trimmed and blanks become null; AracSoforYazAsync below then
        // fills only those that are still null.
        liste.VehiclePlate = MetniTemizle(dto.VehiclePlate); liste.TrailerPlate = MetniTemizle(dto.TrailerPlate);
        liste.DriverName = MetniTemizle(dto.DriverName); liste.DriverTcNo = MetniTemizle(dto.DriverTcNo); liste.DriverPhone = MetniTemizle(dto.DriverPhone);
        // Date and warehouse change only when the request supplies them.
        if (dto.DispatchDate.HasValue) liste.DispatchDate = dto.DispatchDate.Value;
        if (dto.WarehouseId > 0) liste.WarehouseId = dto.WarehouseId;
        await AracSoforYazAsync(liste, ct);

        // An empty line set leaves the items untouched, so only the header is updated.
        if (dto.Lines.Count > 0)
        {
            // Satır seti: istekte olmayan bekleyen kalemler düşer, olanların miktarı güncellenir,
            // yeni satırlar eklenir. Hazırlığa girmiş/irsaliyeli kalemlere dokunulmaz.
            var aktif = liste.Items.Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.Cancelled).ToList();
            // Requested quantities are summed per detail; zero or negative lines are ignored.
            var istek = dto.Lines.Where(l => l.Quantity > 0).GroupBy(l => l.SalesOrderDetailId).ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // Items for which DispatchSplitRules.TasinabilirMi returns true and which are absent
            // from the request are soft-deleted.
            foreach (var k in aktif.Where(k => DispatchSplitRules.TasinabilirMi(k.ItemStatus, k.DeliveryNoteId) && !istek.ContainsKey(k.SalesOrderDetailId)))
            { k.IsDeleted = true; k.ModifiedDate = DateTime.Now; }
            // This list is excluded from the planned sums, so its own current quantities do not
            // count against the new ones.
            var planli = await PlanliMiktarlarAsync(istek.Keys.ToList(), liste.Id, ct);
            var yeniler = new List<CreateDispatchLineDto>();
            foreach (var (detayId, miktar) in istek)
            {
                // If a detail has several active items here, only the first one found is updated.
                var mevcut = aktif.FirstOrDefault(k => k.SalesOrderDetailId == detayId);
                // Items that TasinabilirMi rejects keep their quantity, and the requested figure
                // for them is ignored.
                if (mevcut != null && !DispatchSplitRules.TasinabilirMi(mevcut.ItemStatus, mevcut.DeliveryNoteId)) continue;
                // Each requested detail is loaded on its own inside the loop.
                var d = await _context.Set<SalesOrderDetail>().Include(x => x.SalesOrder).FirstOrDefaultAsync(x => x.Id == detayId && !x.IsDeleted, ct);
                if (d == null) return Result.Failure($"#{detayId} — sipariş satırı bulunamadı.");
                // The new quantity may not exceed ordered minus shipped minus planned elsewhere;
                // e.g. 10 ordered, 2 shipped and 5 elsewhere allows at most 3.
                if (miktar > d.OrderedQuantity - d.ShippedQuantity - planli.GetValueOrDefault(detayId))
                    return Result.Failure($"{d.SalesOrder.OrderNumber} — planlanabilir miktar aşıldı.");
                // Existing items are set to the new total; details not yet on the list are
                // collected for ListeKurAsync.
                if (mevcut != null) { mevcut.OrderedQuantity = miktar; mevcut.IsPartialLine = miktar < d.OrderedQuantity; mevcut.ModifiedDate = DateTime.Now; }
                else yeniler.Add(new CreateDispatchLineDto { SalesOrderDetailId = detayId, Quantity = miktar });
            }
            if (yeniler.Count > 0)
            {
                var uyari = new List<string>();
                // New lines are built into this same list through the hedef parameter, so no new
                // list or number is created and the plan key argument goes unused.
                var kur = await ListeKurAsync(new CreateDispatchListDto { WarehouseId = liste.WarehouseId, DeliveryZoneId = liste.DeliveryZoneId, Lines = yeniler }, null, userId, uyari, ct, liste);
                if (!kur.IsSuccess) return Result.Failure(kur.ErrorMessage!);
            }
            // Any line change resets the stored route, because the set of stops may differ.
            RotayiGecersizKil(liste);
        }
        // Totals are recalculated after all item changes and before the save.
        await RecalculateActualsAsync(liste, ct);
        liste.ModifiedBy = userId; liste.ModifiedDate = DateTime.Now;
        // Denetle is called before SaveChangesAsync, so its entry is written by the same save as
        // the edits.
        _context.Denetle("Satis", "Update", "DispatchLists", liste.Id, $"Çıkış listesi güncellendi: {liste.DispatchNumber}", liste.DispatchNumber);
        await _context.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ==================== YAŞAM DÖNGÜSÜ ====================
    public Task<Result> ConfirmAsync(int dispatchListId, int userId, CancellationToken ct = default)
        => DurumDegistirAsync(dispatchListId, userId, "Confirm", ct, l =>
        {
            // Only a draft list with at least one active item can be confirmed.
            if (l.Status != DispatchListStatus.Draft) return "yalnız taslak liste onaylanabilir";
            if (!AktifKalemler(l).Any()) return "listede kalem yok";
            l.Status = DispatchListStatus.Confirmed;
            return null;
        });

    /// <summary>
    /// The transition callback is synchronous, so the delivery notes it needs are loaded here
    /// beforehand.
    /// </summary>
    public async Task<Result> CancelAsync(int dispatchListId, int userId, CancellationToken ct = default)
    {
        // Notes are loaded with tracking, so status changes made in the callback are written by
        // DurumDegistirAsync's save.
        var notlar = await _context.Set<DeliveryNote>().Where(n => n.DispatchListId == dispatchListId && !n.IsDeleted).ToListAsync(ct);
        return await DurumDegistirAsync(dispatchListId, userId, "Cancel", ct, l =>
        {
            // These status checks come before any change, so a refused cancel leaves the list
            // untouched.
            if (l.Status is DispatchListStatus.Shipped or DispatchListStatus.Delivered or DispatchListStatus.PartialDelivery or DispatchListStatus.Cancelled)
                return "yola çıkmış, teslim edilmiş veya iptal edilmiş liste iptal edilemez";
            // Any note that is neither draft nor cancelled blocks the cancel.
            if (notlar.Any(n => n.Status is not (DeliveryNoteStatus.Draft or DeliveryNoteStatus.Cancelled)))
                return "listenin onaylanmış irsaliyesi var; önce irsaliyeleri iptal edin";
            // Draft notes are cancelled together with the list.
            foreach (var n in notlar.Where(n => n.Status == DeliveryNoteStatus.Draft)) { n.Status = DeliveryNoteStatus.Cancelled; n.ModifiedDate = DateTime.Now; }
            // Active items are cancelled, which removes them from PlanliMiktarlarAsync and frees
            // their quantity in the pool.
            foreach (var k in AktifKalemler(l)) k.ItemStatus = DispatchItemStatus.Cancelled;
            l.Status = DispatchListStatus.Cancelled;
            return null;
        });
    }

    public Task<Result> MarkShippedAsync(int dispatchListId, int userId, CancellationToken ct = default)
        => DurumDegistirAsync(dispatchListId, userId, "Ship", ct, l =>
        {
            // Only lists whose preparation is complete or that are loading can ship.
            if (l.Status is not (DispatchListStatus.PrepareComplete or DispatchListStatus.Loading))
                return "yalnız hazırlığı tamamlanmış/yüklenen liste yola çıkabilir";
            // Only prepared items become loaded; items in other states keep their status.
            foreach (var k in AktifKalemler(l).Where(k => k.ItemStatus == DispatchItemStatus.Prepared)) k.ItemStatus = DispatchItemStatus.Loaded;
            l.Status = DispatchListStatus.Shipped;
            return null;
        });

    public Task<Result> MarkDeliveredAsync(int dispatchListId, int userId, CancellationToken ct = default)
        => DurumDegistirAsync(dispatchListId, userId, "Deliver", ct, l =>
        {
            // Only shipped lists can be delivered, and only loaded items become delivered.
            if (l.Status != DispatchListStatus.Shipped) return "yalnız yola çıkmış liste teslim edilebilir";
            foreach (var k in AktifKalemler(l).Where(k => k.ItemStatus == DispatchItemStatus.Loaded)) k.ItemStatus = DispatchItemStatus.Delivered;
            l.Status = DispatchListStatus.Delivered;
            return null;
        });

    // Durum geçişi: kural ihlali metni döner (null = geçiş yapıldı), kayıt ve iz tek yerde.
    private async Task<Result> DurumDegistirAsync(int id, int userId, string islem, CancellationToken ct, Func<DispatchList, string?> gecis)
    {
        // The list is loaded with every item. The callback changes it in place and returns null on
        // success or a reason on failure; on failure nothing is saved.
        var liste = await ListeyiKalemleriyleGetirAsync(id, activeOnly: false, ct);
        if (liste == null) return Result.Failure("Çıkış listesi bulunamadı.");
        // The old status is kept so the Denetle text can show the transition from old to new.
        var eski = liste.Status;
        var hata = gecis(liste);
        if (hata != null) return Result.Failure($"'{liste.DispatchNumber}' ({eski.GetDescription()}): {hata}.");
        liste.ModifiedBy = userId; liste.ModifiedDate = DateTime.Now;
        _context.Denetle("Satis", islem, "DispatchLists", liste.Id, $"{liste.DispatchNumber}: {eski.GetDescription()} → {liste.Status.GetDescription()}", liste.DispatchNumber);
        await _context.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Active means active, not deleted and not cancelled; most status rules and the summary count
    /// only these items.
    /// </summary>
    private static IEnumerable<DispatchListItem> AktifKalemler(DispatchList l)
        => l.Items.Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.Cancelled);

    // ==================== HAZIRLIK ====================
    // Hazırlanmayan kalem: toplanan miktarı planlanandan az kalan aktif kalem.
    public async Task<int> HazirlanmayanKalemSayAsync(int dispatchListId, CancellationToken ct = default)
        => await _context.DispatchListItems.CountAsync(i => i.DispatchListId == dispatchListId && i.IsActive && !i.IsDeleted
            && i.ItemStatus != DispatchItemStatus.Cancelled && i.PreparedQuantity < i.OrderedQuantity, ct);

    /// <summary>
    /// Closes preparation and, when taslakKes is set, cuts draft notes right after.
    /// </summary>
    public async Task<Result<DispatchCompleteResultDto>> CompletePreparationAsync(
        int dispatchListId, bool eksikleTamamla, bool taslakKes, int userId, string userName, CancellationToken ct = default)
    {
        var liste = await ListeyiKalemleriyleGetirAsync(dispatchListId, activeOnly: false, ct);
        if (liste == null) return Result<DispatchCompleteResultDto>.Failure("Çıkış listesi bulunamadı.");
        // Repeating the call on an already closed list succeeds with Idempotent set and reports
        // the current short count without changing anything.
        if (liste.Status is DispatchListStatus.PrepareComplete or DispatchListStatus.StockCorrectionPending)
            return Result<DispatchCompleteResultDto>.Success(new DispatchCompleteResultDto { YeniDurum = (int)liste.Status, Idempotent = true,
                EksikKalem = AktifKalemler(liste).Count(k => k.PreparedQuantity < k.OrderedQuantity) });
        // Only confirmed or preparing lists can close preparation.
        if (liste.Status is not (DispatchListStatus.Confirmed or DispatchListStatus.Preparing))
            return Result<DispatchCompleteResultDto>.Failure($"'{liste.DispatchNumber}' durumu '{liste.Status.GetDescription()}' — hazırlık yalnız onaylı/hazırlanan listede tamamlanır.");

        // eksikleTamamla: eksik toplanan kalemler planlanan miktara tamamlanır; aksi halde eksikler
        // stok kararına kalır (liste Stok Düzeltme Bekliyor).
        var simdi = DateTime.Now;
        // The short list is captured before any top-up, so its count stays the number of short
        // items.
        var eksik = AktifKalemler(liste).Where(k => k.PreparedQuantity < k.OrderedQuantity).ToList();
        // With eksikleTamamla, every short item's prepared quantity is raised to its planned
        // quantity.
        if (eksikleTamamla) foreach (var k in eksik) k.PreparedQuantity = k.OrderedQuantity;
        // Pending or preparing items with any prepared quantity become Prepared. Date and user are
        // set only when still empty; items with nothing prepared keep their status.
        foreach (var k in AktifKalemler(liste).Where(k => k.PreparedQuantity > 0 && k.ItemStatus is DispatchItemStatus.Pending or DispatchItemStatus.Preparing))
        { k.ItemStatus = DispatchItemStatus.Prepared; k.PreparedDate ??= simdi; k.PreparedByUser ??= userName; }
        // With top-up there is never a shortfall left; otherwise every short item counts.
        var kalan = eksikleTamamla ? 0 : eksik.Count;
        // Any remaining shortfall sends the list to StockCorrectionPending, where
        // ApplyStockDecisionAsync takes over.
        liste.Status = kalan > 0 ? DispatchListStatus.StockCorrectionPending : DispatchListStatus.PrepareComplete;
        // The start date is kept if already set; the end date and user are always overwritten.
        liste.PreparationStartDate ??= simdi;
        liste.PreparationEndDate = simdi; liste.PreparedByUser = userName;
        liste.ModifiedBy = userId; liste.ModifiedDate = simdi;
        await RecalculateActualsAsync(liste, ct);
        _context.Denetle("Satis", "CompletePreparation", "DispatchLists", liste.Id,
            $"Hazırlık bitirildi: {liste.DispatchNumber} — {liste.Status.GetDescription()}" + (kalan > 0 ? $", {kalan} kalem eksik toplandı" : ""), liste.DispatchNumber, kalan > 0 ? "WARN" : "INFO");
        // The save comes first because CreateDeliveryNotesAsync reloads the list and checks its
        // saved status.
        await _context.SaveChangesAsync(ct);

        var sonuc = new DispatchCompleteResultDto { YeniDurum = (int)liste.Status, EksikKalem = kalan };
        if (taslakKes)
        {
            // A failure to cut notes does not fail the preparation; its message goes to
            // KesimUyarisi.
            var kesim = await CreateDeliveryNotesAsync(new CreateDispatchDeliveryNotesDto { DispatchListId = dispatchListId }, userId, userName, ct);
            if (kesim.IsSuccess) sonuc.Kesim = kesim.Data; else sonuc.KesimUyarisi = kesim.ErrorMessage;
        }
        return Result<DispatchCompleteResultDto>.Success(sonuc);
    }

    /// <summary>
    /// Eksik toplanan kalemler için karar. BEKLET: kalem toplanan miktara iner, eksik sipariş
    /// satırında açık kalır (başka listeye yeniden planlanır). SIPARISI_GUNCELLE: eksik ayrıca
    /// sipariş satırından, satırın güncel açık sevk tavanına kadar düşülür. İki durumda da liste
    /// yükleme akışına (Yükleniyor) döner.
    /// </summary>
    public async Task<Result> ApplyStockDecisionAsync(DispatchStockDecisionDto dto, int userId, string userName, CancellationToken ct = default)
    {
        // The decision is trimmed and upper-cased with the invariant culture, so " beklet " is
        // accepted; null fails.
        var karar = dto.Decision?.Trim().ToUpperInvariant();
        if (karar is not ("BEKLET" or "SIPARISI_GUNCELLE")) return Result.Failure("Geçersiz stok kararı.");
        var liste = await ListeyiKalemleriyleGetirAsync(dto.DispatchListId, activeOnly: false, ct);
        if (liste == null) return Result.Failure("Çıkış listesi bulunamadı.");
        // Only lists waiting in StockCorrectionPending accept a decision.
        if (liste.Status != DispatchListStatus.StockCorrectionPending)
            return Result.Failure($"'{liste.DispatchNumber}' stok kararı beklemiyor ({liste.Status.GetDescription()}).");

        // The item, order line and order total changes are committed together.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);
        var eksikler = AktifKalemler(liste).Where(k => k.PreparedQuantity < k.OrderedQuantity).ToList();
        var detayIdler = eksikler.Select(k => k.SalesOrderDetailId).Distinct().ToList();
        // Planned amounts exclude this list, since its own short items are being reduced here.
        var planli = await PlanliMiktarlarAsync(detayIdler, liste.Id, ct);
        // Order lines are tracked so the quantity and amount changes below are saved.
        var detaylar = await _context.Set<SalesOrderDetail>().Include(d => d.SalesOrder).Where(d => detayIdler.Contains(d.Id)).ToDictionaryAsync(d => d.Id, ct);
        int iptal = 0; decimal kapatilan = 0; var uyari = new List<string>();
        foreach (var k in eksikler)
        {
            // The shortfall is taken before the item is reduced; e.g. 6 planned and 2 prepared
            // gives 4.
            var eksikMiktar = k.OrderedQuantity - k.PreparedQuantity;
            // The item is cut down to what was prepared, which returns the rest to the pool as
            // open quantity.
            k.OrderedQuantity = k.PreparedQuantity; k.IsPartialLine = true; k.ModifiedDate = DateTime.Now;
            // An item with nothing prepared is cancelled and counted.
            if (k.PreparedQuantity <= 0) { k.ItemStatus = DispatchItemStatus.Cancelled; iptal++; }
            // BEKLET stops here, leaving the order line unchanged.
            if (karar != "SIPARISI_GUNCELLE" || !detaylar.TryGetValue(k.SalesOrderDetailId, out var d)) continue;
            // Başka listeye planlanmış ya da sevk edilmiş miktar kapatılmaz.
            var kapat = Math.Min(eksikMiktar, Math.Max(0, d.OrderedQuantity - d.ShippedQuantity - planli.GetValueOrDefault(d.Id) - k.OrderedQuantity));
            if (kapat < eksikMiktar) uyari.Add($"{d.SalesOrder.OrderNumber}: {eksikMiktar - kapat:N2} kapatılamadı (planlı/sevkli).");
            // Skipping a zero ordered quantity avoids dividing by zero in the ratio below.
            if (kapat <= 0 || d.OrderedQuantity <= 0) continue;
            // oran is the share that stays; closing 4 of 10 gives 0.6.
            var oran = (d.OrderedQuantity - kapat) / d.OrderedQuantity;
            var o = d.SalesOrder;
            // Order totals are reduced by the removed share of the line amounts before the line is
            // scaled, so the unscaled line values are used here.
            o.Subtotal -= d.LineTotal * (1 - oran); o.TaxAmount -= d.TaxAmount * (1 - oran); o.TotalAmount -= d.LineTotalWithTax * (1 - oran);
            // Line quantity drops by the closed amount, and every line amount, including the
            // discount, is multiplied by the remaining share.
            d.OrderedQuantity -= kapat; d.LineTotal *= oran; d.TaxAmount *= oran; d.LineTotalWithTax *= oran; d.DiscountAmount *= oran;
            d.ModifiedDate = DateTime.Now;
            kapatilan += kapat;
        }
        // With no active item left the list is cancelled; otherwise it goes back to Loading.
        liste.Status = AktifKalemler(liste).Any() ? DispatchListStatus.Loading : DispatchListStatus.Cancelled;
        // A new note is appended after existing notes with a " · " separator.
        if (!string.IsNullOrWhiteSpace(dto.Note))
            liste.Notes = string.IsNullOrWhiteSpace(liste.Notes) ? dto.Note.Trim() : $"{liste.Notes} · {dto.Note.Trim()}";
        liste.ModifiedBy = userId; liste.ModifiedDate = DateTime.Now;
        await RecalculateActualsAsync(liste, ct);
        RotayiGecersizKil(liste);
        _context.Denetle("Satis", "StockDecision", "DispatchLists", liste.Id,
            $"Stok kararı ({karar}): {liste.DispatchNumber} — {eksikler.Count} eksik kalem, {iptal} iptal" + (kapatilan > 0 ? $", siparişten {kapatilan:N2} kapatıldı" : ""), liste.DispatchNumber, "WARN");
        await _context.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return uyari.Count > 0 ? Result.SuccessWithWarning("Karar uygulandı. " + string.Join(" ", uyari)) : Result.Success();
    }

    // ==================== ROTA / YÜKLEME ====================
    public async Task<Result<bool>> SetRouteAsync(int dispatchListId, DispatchRouteDto route, CancellationToken ct = default)
    {
        // Only active items are loaded, so only they receive route orders.
        var liste = await ListeyiKalemleriyleGetirAsync(dispatchListId, activeOnly: true, ct);
        if (liste == null) return Result<bool>.Failure("Çıkış listesi bulunamadı.");
        // Shipped, delivered, partly delivered and cancelled lists keep their route.
        if (liste.Status is DispatchListStatus.Shipped or DispatchListStatus.Delivered or DispatchListStatus.PartialDelivery or DispatchListStatus.Cancelled)
            return Result<bool>.Failure($"'{liste.DispatchNumber}' durumu '{liste.Status.GetDescription()}' — rota değiştirilemez.");
        liste.RouteDistanceKm = (double?)route.DistanceKm;
        liste.RouteDurationMinutes = route.DurationMinutes;
        liste.RouteEncodedPolyline = route.EncodedPolyline;
        // A null source is passed as "" and a missing stop count as 0.
        liste.RouteSource = DispatchRouteSource.Isaretle(route.Source ?? "", route.MissingCoordinateStopCount ?? 0);
        liste.RouteStopCount = route.StopCount;
        liste.ReturnToDepot = route.ReturnToDepot;
        liste.RouteComputedAt = DateTime.Now;
        // Durak anahtarı müşteri kimliğidir: rota sırası kalemlerin müşteri sırasına yazılır.
        foreach (var k in liste.Items)
            if (route.StopOrderByStopKey.TryGetValue(k.CustomerId, out var sira)) k.CustomerRouteOrder = sira;
        await _context.SaveChangesAsync(ct);
        return Result<bool>.Success(true);
    }

    public async Task<Result<DispatchLoadCheckDto>> GetLoadCheckAsync(int dispatchListId, CancellationToken ct = default)
    {
        // The load check is built from active items only.
        var liste = await ListeyiKalemleriyleGetirAsync(dispatchListId, activeOnly: true, ct);
        return liste == null ? Result<DispatchLoadCheckDto>.Failure("Çıkış listesi bulunamadı.")
            : Result<DispatchLoadCheckDto>.Success(await YuklemeKontrolDtoOlusturAsync(liste, ct));
    }

    // ==================== SENARYO / BÖL / BİRLEŞTİR ====================
    public async Task<Result<DispatchScenarioSetDto>> BuildScenariosAsync(DispatchScenarioRequestDto request, CancellationToken ct = default)
    {
        // Scenarios are built from the same pool data and filter the pool screen uses.
        var poolResult = await GetPoolAsync(request.Filter, ct);
        if (!poolResult.IsSuccess) return Result<DispatchScenarioSetDto>.Failure(poolResult.ErrorMessage!);
        var pool = poolResult.Data!;
        // Only lines with plannable quantity take part. Per-case weight, volume and pallets are
        // line totals divided by cases, or 0 when there are no cases; a missing or non-positive
        // units per case becomes 1.
        var lines = pool.Orders.SelectMany(o => o.Lines.Where(l => l.PlannableQuantity > 0).Select(l => new DispatchScenarioPlanner.LineInput
        {
            SalesOrderDetailId = l.SalesOrderDetailId, SalesOrderId = o.OrderId, CustomerId = o.CustomerId,
            StopKey = $"{o.CustomerId}-{o.ShippingAddressId}", StopName = string.IsNullOrEmpty(o.BranchName) ? o.CustomerName : $"{o.CustomerName} / {o.BranchName}",
            ZoneKey = o.ZoneKey, ZoneName = o.ZoneName, RequestedDeliveryDate = o.RequestedDeliveryDate,
            PlannableQuantity = l.PlannableQuantity, PlannableCases = l.PlannableCases, UnitsPerCase = l.UnitsPerCase is > 0 ? l.UnitsPerCase.Value : 1,
            WeightKgPerCase = l.PlannableCases > 0 ? l.WeightKg / l.PlannableCases : 0, VolumeM3PerCase = l.PlannableCases > 0 ? l.VolumeM3 / l.PlannableCases : 0,
            PalletsPerCase = l.PlannableCases > 0 ? l.Pallets / l.PlannableCases : 0,
            WeightUnknown = l.WeightUnknown, VolumeUnknown = l.VolumeUnknown, PalletUnknown = l.PalletUnknown, AddressMissing = !o.IsAddressComplete,
        })).ToList();
        // Active, non-deleted vehicles are used; a given id list picks those vehicles, otherwise
        // template vehicles are left out.
        var vq = _context.Set<Vehicle>().AsNoTracking().Where(v => v.IsActive && !v.IsDeleted);
        vq = request.VehicleIds.Count > 0 ? vq.Where(v => request.VehicleIds.Contains(v.Id)) : vq.Where(v => !v.IsTemplate);
        var vehicles = (await vq.ToListAsync(ct)).Select(v => new DispatchScenarioPlanner.VehicleInput
        {
            Id = v.Id, Plate = v.PlateNumber ?? "", VehicleType = v.VehicleType ?? "", CapacityM3 = v.Capacity, CapacityPallets = v.CapacityPallets, CapacityKg = v.CapacityKg,
        }).ToList();

        var set = new DispatchScenarioSetDto { PoolTotals = pool.Totals, Warnings = pool.Warnings };
        // With no vehicles only a warning is added; the planner still runs.
        if (vehicles.Count == 0) set.Warnings.Add("Senaryo için araç yok.");
        // Each detail id occurs once in the pool, so this lookup gives each planned line its order
        // and pool line.
        var detay = pool.Orders.SelectMany(o => o.Lines.Select(l => (o, l))).ToDictionary(x => x.l.SalesOrderDetailId);
        foreach (var s in DispatchScenarioPlanner.Build(lines, vehicles, new DispatchScenarioPlanner.Options { MaxLists = request.MaxLists, AllowPartialLines = request.AllowPartialLines }))
        {
            var dto = new DispatchScenarioDto
            {
                Code = s.Code, Title = s.Title, Rationale = s.Rationale, Warnings = s.Warnings.ToList(),
                AvgFillPercent = s.Score.AvgFillPercent, VehicleCount = s.Score.VehicleCount, CoveredLines = s.Score.CoveredLines,
                CoveredCases = s.Score.CoveredCases, StopCount = s.Score.StopCount, ZoneSpread = s.Score.ZoneSpread,
                OverdueCovered = s.Score.OverdueCovered, LatestOverdueDays = s.Score.LatestOverdueDays,
            };
            // The fill measure is whichever percentage equals the dominant one, checked pallet
            // first, then m³, then kg, so ties go to the earlier measure.
            foreach (var pl in s.Lists)
                dto.Lists.Add(new DispatchScenarioListDto
                {
                    VehicleId = pl.Vehicle.Id, VehiclePlate = pl.Vehicle.Plate, VehicleType = pl.Vehicle.VehicleType,
                    CapacityM3 = pl.Vehicle.CapacityM3, CapacityPallets = pl.Vehicle.CapacityPallets, CapacityKg = pl.Vehicle.CapacityKg,
                    Cases = pl.Total.Cases, WeightKg = pl.Total.WeightKg, VolumeM3 = pl.Total.VolumeM3, Pallets = pl.Total.Pallets,
                    FillPercent = pl.Fill.DominantPercent, IsOverCapacity = pl.Fill.IsOverCapacity, CapacityUnknown = !pl.Vehicle.AnyCapacityKnown,
                    FillMeasure = pl.Fill.DominantPercent is null ? null : pl.Fill.DominantPercent == pl.Fill.PalletPercent ? "Palet" : pl.Fill.DominantPercent == pl.Fill.M3Percent ? "m³" : "kg",
                    FillIsLowerBound = pl.Total.HasUnknownWeight || pl.Total.HasUnknownVolume || pl.Total.HasUnknownPallet,
                    ZoneName = pl.ZoneName, TargetDeliveryDate = pl.TargetDeliveryDate, StopCount = pl.StopCount, OrderCount = pl.OrderCount,
                    Warnings = pl.Warnings.ToList(),
                    Lines = pl.Lines.Select(l => new DispatchScenarioLineDto
                    {
                        SalesOrderDetailId = l.SalesOrderDetailId, SalesOrderId = l.SalesOrderId, OrderNumber = detay[l.SalesOrderDetailId].o.OrderNumber,
                        ProductName = detay[l.SalesOrderDetailId].l.ProductName, StopName = lines.First(x => x.SalesOrderDetailId == l.SalesOrderDetailId).StopName,
                        StopKey = l.StopKey, Cases = l.Cases, Quantity = l.Quantity, IsPartial = l.IsPartial,
                    }).ToList(),
                });
            // Scenarios are returned in the order the planner yields them.
            set.Scenarios.Add(dto);
        }
        return Result<DispatchScenarioSetDto>.Success(set);
    }

    // ==================== İRSALİYE ====================
    public async Task<Result<DispatchDeliveryNoteResultDto>> CreateDeliveryNotesAsync(CreateDispatchDeliveryNotesDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // Only active items are loaded, so inactive or deleted items never get a note.
        var liste = await ListeyiKalemleriyleGetirAsync(dto.DispatchListId, activeOnly: true, ct);
        if (liste == null) return Result<DispatchDeliveryNoteResultDto>.Failure("Çıkış listesi bulunamadı.");
        // Notes can be cut after preparation closes, including while a stock decision is pending
        // or the list is loading.
        if (liste.Status is not (DispatchListStatus.PrepareComplete or DispatchListStatus.StockCorrectionPending or DispatchListStatus.Loading))
            return Result<DispatchDeliveryNoteResultDto>.Failure($"'{liste.DispatchNumber}' durumu '{liste.Status.GetDescription()}' — irsaliye yalnız hazırlığı tamamlanmış listeden kesilir.");
        // Items already linked to a note are skipped, so running this again cuts notes only for
        // items still unlinked. The loaded quantity wins over the prepared one when set.
        var kesilecek = liste.Items.Where(i => i.ItemStatus == DispatchItemStatus.Prepared && i.DeliveryNoteId == null && (i.LoadedQuantity ?? i.PreparedQuantity) > 0).ToList();
        var sonuc = new DispatchDeliveryNoteResultDto();
        if (kesilecek.Count == 0) return Result<DispatchDeliveryNoteResultDto>.Failure("Kesilecek hazırlanmış kalem yok.");

        // Addresses of the orders are fetched once for items that have no address of their own.
        var adresHaritasi = await SevkAdresiSozluguAsync(kesilecek, ct);
        var yeni = new List<(DeliveryNote Not, List<(DispatchListItem Kalem, DeliveryNoteDetail Satir)> Satirlar)>();
        // Numbers issued in this run are passed to GenerateDispatchListNumberAsync so two notes in
        // the same run cannot get the same number before the save.
        var numaralar = new List<string>();
        await using (var tx = await _context.Database.BeginTransactionAsync(ct))
        {
            // One note per customer and resolved address, cut in ascending route order, so numbers
            // follow the stop sequence.
            foreach (var g in kesilecek.GroupBy(i => (i.CustomerId, Adres: SevkAdresiCoz(i, adresHaritasi))).OrderBy(g => g.Min(i => i.CustomerRouteOrder)))
            {
                var ilk = g.First();
                // A group with no positive address is skipped and named in SkippedNoAddress; its
                // items stay unlinked for a later run.
                if (g.Key.Adres is not > 0) { sonuc.SkippedNoAddress.Add(ilk.Customer?.CompanyName ?? $"Müşteri #{g.Key.CustomerId}"); continue; }
                var no = await GenerateDispatchListNumberAsync(numaralar, ct);
                numaralar.Add(no);
                // The note copies vehicle and driver data from the list. SalesOrderId comes from
                // the first item, and SalesOrderIds lists every distinct order in the group.
                var not = new DeliveryNote
                {
                    DeliveryNoteNumber = no, DeliveryDate = liste.DispatchDate, CustomerId = g.Key.CustomerId, CustomerBranchId = ilk.SalesOrder?.CustomerBranchId,
                    SalesOrderId = ilk.SalesOrderId, SalesOrderIds = string.Join(",", g.Select(i => i.SalesOrderId).Distinct()),
                    ShippingAddressId = g.Key.Adres, WarehouseId = liste.WarehouseId, DispatchListId = liste.Id, DispatchPurpose = liste.DispatchPurpose,
                    Status = DeliveryNoteStatus.Draft, VehicleId = liste.VehicleId, VehiclePlate = liste.VehiclePlate, TrailerPlate = liste.TrailerPlate,
                    DriverId = liste.DriverId, DriverName = liste.DriverName, DriverPhone = liste.DriverPhone, DriverTcNo = liste.DriverTcNo,
                    Notes = $"Çıkış listesi {liste.DispatchNumber}", CreatedBy = userId, CreatedDate = DateTime.Now,
                };
                // Note lines are numbered from 1 within the group. The case count is the first
                // part of KoliKirilimi's split of the shipped quantity.
                var satirlar = g.Select((k, n) => (k, new DeliveryNoteDetail
                {
                    LineNumber = n + 1, ProductId = k.ProductId, UnitId = k.UnitId, SalesOrderDetailId = k.SalesOrderDetailId,
                    QuantityShipped = k.LoadedQuantity ?? k.PreparedQuantity, InventoryLotId = k.InventoryLotId, LotNumber = k.LotNumber,
                    ExpiryDate = k.ExpiryDate, WarehouseLocationId = k.WarehouseLocationId, UnitsPerCase = (int?)k.PackQuantitySnapshot,
                    CaseQuantity = SalesOrderShipmentMath.KoliKirilimi(k.LoadedQuantity ?? k.PreparedQuantity, (int?)k.PackQuantitySnapshot).Item1,
                })).ToList();
                foreach (var (_, s) in satirlar) not.Details.Add(s);
                _context.Set<DeliveryNote>().Add(not);
                yeni.Add((not, satirlar));
            }
            // The first save assigns the note and line ids that the items are linked to below.
            await _context.SaveChangesAsync(ct);
            // Linking each item to its note and note line keeps it out of later runs.
            foreach (var (not, satirlar) in yeni)
                foreach (var (k, s) in satirlar) { k.DeliveryNoteId = not.Id; k.DeliveryNoteDetailId = s.Id; k.ModifiedDate = DateTime.Now; }
            _context.Denetle("Satis", "CreateDeliveryNotes", "DispatchLists", liste.Id,
                $"{liste.DispatchNumber}: {yeni.Count} taslak irsaliye kesildi" + (sonuc.SkippedNoAddress.Count > 0 ? $", {sonuc.SkippedNoAddress.Count} müşteri adres eksik" : ""), liste.DispatchNumber);
            // The second save writes the links and the Denetle entry before commit.
            await _context.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }

        sonuc.CreatedCount = yeni.Count;
        foreach (var (not, satirlar) in yeni)
        {
            var brief = new DispatchDeliveryNoteBriefDto
            {
                Id = not.Id, DeliveryNoteNumber = not.DeliveryNoteNumber, CustomerId = not.CustomerId,
                CustomerName = satirlar[0].Kalem.Customer?.CompanyName ?? "", LineCount = satirlar.Count, TotalQuantity = satirlar.Sum(s => s.Satir.QuantityShipped),
            };
            // Confirmation runs after commit, one note at a time; a failed confirmation is only
            // counted and leaves the draft in place.
            if (dto.AutoConfirm) await OnaylaAsync(brief, sonuc, ct);
            sonuc.Notes.Add(brief);
        }
        // At most five skipped customers are named in the warning.
        if (sonuc.SkippedNoAddress.Count > 0) sonuc.Warnings.Add($"Sevk adresi eksik: {string.Join(", ", sonuc.SkippedNoAddress.Take(5))}");
        // The status reported is the in-memory list status, not reread after the confirmations.
        sonuc.DispatchStatusValue = (int)liste.Status;
        sonuc.DispatchStatus = liste.Status.GetDescription();
        return Result<DispatchDeliveryNoteResultDto>.Success(sonuc);
    }

    // Taslak irsaliye, irsaliye servisinin onayından geçer (stok düşümü, sipariş yüzdeleri orada).
    private async Task OnaylaAsync(DispatchDeliveryNoteBriefDto brief, DispatchDeliveryNoteResultDto sonuc, CancellationToken ct)
    {
        // A missing delivery note service gives a failed result for each note instead of an
        // exception.
        var r = _deliveryNoteService == null ? Result.Failure("İrsaliye servisi kayıtlı değil.") : await _deliveryNoteService.ConfirmDeliveryAsync(brief.Id, ct);
        brief.Confirmed = r.IsSuccess;
        brief.ConfirmError = r.IsSuccess ? null : r.ErrorMessage;
        // Each note adds to exactly one of the confirmed or failed counts.
        if (r.IsSuccess) sonuc.ConfirmedCount++; else sonuc.FailedCount++;
    }

    public async Task<Result<DispatchDeliveryNoteResultDto>> ConfirmPendingDeliveryNotesAsync(int dispatchListId, int? userId, string userName, CancellationToken ct = default)
    {
        // Only the list's status is needed, so it is read without tracking.
        var liste = await _context.DispatchLists.AsNoTracking().FirstOrDefaultAsync(d => d.Id == dispatchListId && !d.IsDeleted, ct);
        if (liste == null) return Result<DispatchDeliveryNoteResultDto>.Failure("Çıkış listesi bulunamadı.");
        // Draft notes are projected with their non-deleted line count and shipped total.
        var taslaklar = await _context.Set<DeliveryNote>().AsNoTracking()
            .Where(n => n.DispatchListId == dispatchListId && !n.IsDeleted && n.Status == DeliveryNoteStatus.Draft)
            .Select(n => new DispatchDeliveryNoteBriefDto
            {
                Id = n.Id, DeliveryNoteNumber = n.DeliveryNoteNumber, CustomerId = n.CustomerId, CustomerName = n.Customer!.CompanyName ?? "",
                LineCount = n.Details.Count(d => !d.IsDeleted), TotalQuantity = n.Details.Where(d => !d.IsDeleted).Sum(d => d.QuantityShipped),
            }).ToListAsync(ct);
        // The status shown is the one read before the confirmations run.
        var sonuc = new DispatchDeliveryNoteResultDto { DispatchStatusValue = (int)liste.Status, DispatchStatus = liste.Status.GetDescription() };
        // A failed note does not stop the others from being tried.
        foreach (var b in taslaklar) { await OnaylaAsync(b, sonuc, ct); sonuc.Notes.Add(b); }
        if (taslaklar.Count == 0) sonuc.Warnings.Add("Onay bekleyen taslak irsaliye yok.");
        return Result<DispatchDeliveryNoteResultDto>.Success(sonuc);
    }

    public async Task<Result<DispatchTeslimAlSonucDto>> TeslimAlAsync(int dispatchListId, int userId, string userName, CancellationToken ct = default)
    {
        var liste = await _context.DispatchLists.AsNoTracking().FirstOrDefaultAsync(d => d.Id == dispatchListId && !d.IsDeleted, ct);
        if (liste == null) return Result<DispatchTeslimAlSonucDto>.Failure("Çıkış listesi bulunamadı.");
        var sonuc = new DispatchTeslimAlSonucDto();
        // A list already shipped or delivered returns with Idempotent set and only the summary is
        // rebuilt.
        if (liste.Status is DispatchListStatus.Shipped or DispatchListStatus.Delivered)
            sonuc.Idempotent = true;
        else
        {
            var onay = await ConfirmPendingDeliveryNotesAsync(dispatchListId, userId, userName, ct);
            // Confirmation fails as a whole only when the list is not found.
            if (!onay.IsSuccess) return Result<DispatchTeslimAlSonucDto>.Failure(onay.ErrorMessage!);
            sonuc.OnaylananSayisi = onay.Data!.ConfirmedCount;
            sonuc.BasarisizSayisi = onay.Data.FailedCount;
            // Each note that failed confirmation adds one warning with its number and error text.
            sonuc.Warnings.AddRange(onay.Data.Notes.Where(n => !n.Confirmed).Select(n => $"{n.DeliveryNoteNumber}: {n.ConfirmError}"));
            // Onaylanamayan irsaliye varken araç yola çıkmaz.
            if (sonuc.BasarisizSayisi == 0)
            {
                // The tracker is cleared so MarkShippedAsync loads the list and items from the
                // database, not entities tracked during the confirmations.
                _context.ChangeTracker.Clear();
                var cikis = await MarkShippedAsync(dispatchListId, userId, ct);
                sonuc.YolaCikti = cikis.IsSuccess;
                if (!cikis.IsSuccess) sonuc.ConfirmError = cikis.ErrorMessage;
            }
            else sonuc.ConfirmError = $"{sonuc.BasarisizSayisi} irsaliye onaylanamadı; liste yola çıkmadı.";
        }
        // The status is read back from the database to report what was actually saved.
        var durum = await _context.DispatchLists.AsNoTracking().Where(d => d.Id == dispatchListId).Select(d => d.Status).FirstAsync(ct);
        sonuc.YeniDurum = (int)durum;
        sonuc.DurumMetni = durum.GetDescription();
        // A failed summary yields an empty list instead of null.
        sonuc.Irsaliyeler = (await CikisIrsaliyeOzetleriAsync(dispatchListId, ct)).Data ?? new();
        return Result<DispatchTeslimAlSonucDto>.Success(sonuc);
    }

    public async Task<Result<List<CikisIrsaliyeOzetDto>>> CikisIrsaliyeOzetleriAsync(int dispatchListId, CancellationToken ct = default)
    {
        // Each note's route order is the lowest stop order among its non-deleted items.
        var sira = await _context.DispatchListItems.AsNoTracking()
            .Where(i => i.DispatchListId == dispatchListId && i.DeliveryNoteId != null && !i.IsDeleted)
            .GroupBy(i => i.DeliveryNoteId!.Value).Select(g => new { g.Key, Sira = g.Min(i => i.CustomerRouteOrder) }).ToDictionaryAsync(x => x.Key, x => x.Sira, ct);
        // All non-deleted notes of the list are included, whatever their status.
        var notlar = await _context.Set<DeliveryNote>().AsNoTracking()
            .Where(n => n.DispatchListId == dispatchListId && !n.IsDeleted)
            .Select(n => new
            {
                n.Id, n.DeliveryNoteNumber, n.DeliveryDate, n.CustomerId, Musteri = n.Customer!.CompanyName, Sube = n.CustomerBranch!.CompanyName,
                n.Status, n.EDispatchUUID, n.EDispatchStatus,
                Kalem = n.Details.Count(d => !d.IsDeleted), Miktar = n.Details.Where(d => !d.IsDeleted).Sum(d => d.QuantityShipped),
            }).ToListAsync(ct);
        // A note with no linked items gets route order 0 and sorts first; ties are ordered by note
        // number.
        return Result<List<CikisIrsaliyeOzetDto>>.Success(notlar.Select(n => new CikisIrsaliyeOzetDto
        {
            Id = n.Id, IrsaliyeNo = n.DeliveryNoteNumber, Tarih = n.DeliveryDate, MusteriId = n.CustomerId, MusteriAdi = n.Musteri ?? "",
            SubeAdi = n.Sube, RotaSirasi = sira.GetValueOrDefault(n.Id), Durum = (int)n.Status, DurumMetni = n.Status.GetDescription(),
            KalemSayisi = n.Kalem, ToplamMiktar = n.Miktar, EIrsaliyeVar = !string.IsNullOrEmpty(n.EDispatchUUID),
            EIrsaliyeDurumMetni = string.IsNullOrEmpty(n.EDispatchStatus) ? "—" : n.EDispatchStatus,
        }).OrderBy(n => n.RotaSirasi).ThenBy(n => n.IrsaliyeNo).ToList());
    }

    // ==================== ŞUBE KARTI ====================
    public async Task<Result<SubeKartiDto>> SubeKartiAsync(int branchId, int? beklenenAnaMusteriId = null, CancellationToken ct = default)
    {
        // The branch is read without tracking, since this card only displays it.
        var sube = await SubeGetirAsync(branchId, beklenenAnaMusteriId, true, ct);
        if (!sube.IsSuccess) return Result<SubeKartiDto>.Failure(sube.ErrorMessage!);
        var b = sube.Data!;
        var zone = b.DeliveryZoneId is int zid ? await _context.Set<DeliveryZone>().AsNoTracking().FirstOrDefaultAsync(z => z.Id == zid, ct) : null;
        // The parent's name is looked up separately; with no parent the id is shown as 0 and the
        // name as "".
        var ana = await _context.Set<BusinessPartner>().AsNoTracking().Where(p => p.Id == b.ParentCustomerId).Select(p => p.CompanyName).FirstOrDefaultAsync(ct);
        return Result<SubeKartiDto>.Success(new SubeKartiDto
        {
            Id = b.Id, Ad = b.CompanyName ?? "", PartnerCode = b.PartnerCode ?? "", Telefon = b.Phone, DeliveryZoneId = b.DeliveryZoneId,
            DeliveryZoneAdi = zone?.ZoneName ?? "", RouteOrder = b.RouteOrder, AnaMusteriId = b.ParentCustomerId ?? 0, AnaMusteriAdi = ana ?? "", IsActive = b.IsActive,
        });
    }

    // Şube, beklenen ana müşterinin şubesi olmalı (başka müşterinin kartı bu ekrandan değişmez).
    private async Task<Result<BusinessPartner>> SubeGetirAsync(int branchId, int? beklenenAnaMusteriId, bool saltOkunur, CancellationToken ct)
    {
        // Deleted branches are never returned.
        var q = _context.Set<BusinessPartner>().Where(p => p.Id == branchId && !p.IsDeleted);
        // The edit path loads with tracking so the save in SubeKartiGuncelleAsync writes its
        // changes.
        var b = await (saltOkunur ? q.AsNoTracking() : q).FirstOrDefaultAsync(ct);
        if (b == null) return Result<BusinessPartner>.Failure("Şube kartı bulunamadı.");
        // When a parent customer is expected, a branch of any other parent is refused.
        if (beklenenAnaMusteriId.HasValue && b.ParentCustomerId != beklenenAnaMusteriId)
            return Result<BusinessPartner>.Failure($"'{b.CompanyName}' bu müşterinin şubesi değil.");
        return Result<BusinessPartner>.Success(b);
    }

    /// <summary>
    /// Inactive zones are left out, except the currently selected one so an edit form can still
    /// show it.
    /// </summary>
    public async Task<Result<List<TeslimatBolgesiSecenekDto>>> TeslimatBolgeleriAsync(int? mevcutBolgeId = null, CancellationToken ct = default)
        => Result<List<TeslimatBolgesiSecenekDto>>.Success(await _context.Set<DeliveryZone>().AsNoTracking()
            .Where(z => !z.IsDeleted && (z.IsActive || z.Id == mevcutBolgeId)).OrderBy(z => z.ZoneName)
            .Select(z => new TeslimatBolgesiSecenekDto { Id = z.Id, ZoneCode = z.ZoneCode ?? "", ZoneName = z.ZoneName ?? "", IsActive = z.IsActive })
            .ToListAsync(ct));

    public async Task<Result<SubeKartiGuncelleSonucDto>> SubeKartiGuncelleAsync(
        int branchId, int? beklenenAnaMusteriId, SubeKartiGuncelleDto dto, int? userId, string userName, CancellationToken ct = default)
    {
        // A name that is empty after trimming is refused.
        var ad = dto.Ad?.Trim();
        if (string.IsNullOrEmpty(ad)) return Result<SubeKartiGuncelleSonucDto>.Failure("Şube adı boş olamaz.");
        // A given zone must exist and not be deleted; null clears the zone.
        if (dto.DeliveryZoneId is int zid && !await _context.Set<DeliveryZone>().AnyAsync(z => z.Id == zid && !z.IsDeleted, ct))
            return Result<SubeKartiGuncelleSonucDto>.Failure("Teslimat bölgesi bulunamadı.");
        var sube = await SubeGetirAsync(branchId, beklenenAnaMusteriId, false, ct);
        if (!sube.IsSuccess) return Result<SubeKartiGuncelleSonucDto>.Failure(sube.ErrorMessage!);
        var b = sube.Data!;
        var tel = MetniTemizle(dto.Telefon);
        // Zone change is measured against the stored value before any field is overwritten.
        var sonuc = new SubeKartiGuncelleSonucDto { BranchId = b.Id, Ad = ad, BolgeDegisti = b.DeliveryZoneId != dto.DeliveryZoneId };
        // When name, phone, zone and route order all match, nothing is written and Idempotent is
        // set.
        if (b.CompanyName == ad && b.Phone == tel && !sonuc.BolgeDegisti && b.RouteOrder == dto.RouteOrder)
        {
            sonuc.Idempotent = true; sonuc.OzetMesaj = "Değişiklik yok.";
            return Result<SubeKartiGuncelleSonucDto>.Success(sonuc);
        }
        b.CompanyName = ad; b.Phone = tel; b.DeliveryZoneId = dto.DeliveryZoneId; b.RouteOrder = dto.RouteOrder;
        b.ModifiedBy = userId; b.ModifiedDate = DateTime.Now;
        if (sonuc.BolgeDegisti)
        {
            // Counts distinct draft or confirmed lists that carry this branch as customer; those
            // lists keep their own zone.
            var acikListe = await _context.DispatchListItems.Where(i => i.CustomerId == b.Id && !i.IsDeleted
                    && (i.DispatchList!.Status == DispatchListStatus.Draft || i.DispatchList.Status == DispatchListStatus.Confirmed))
                .Select(i => i.DispatchListId).Distinct().CountAsync(ct);
            if (acikListe > 0) sonuc.Uyarilar.Add($"Şube {acikListe} açık çıkış listesinde; listelerin bölgesi kendiliğinden değişmez.");
        }
        _context.Denetle("Satis", "BranchCard", "BusinessPartners", b.Id, $"Şube kartı güncellendi: {ad}" + (sonuc.BolgeDegisti ? " (bölge değişti)" : ""), b.PartnerCode);
        // The Denetle entry and the branch edit are written by one save.
        await _context.SaveChangesAsync(ct);
        sonuc.OzetMesaj = $"'{ad}' kaydedildi." + (sonuc.Uyarilar.Count > 0 ? " " + string.Join(" ", sonuc.Uyarilar) : "");
        return Result<SubeKartiGuncelleSonucDto>.Success(sonuc);
    }

    // ==================== YARDIMCILAR ====================
    private async Task<DispatchList?> ListeyiKalemleriyleGetirAsync(int id, bool activeOnly, CancellationToken ct)
    {
        // With activeOnly, both filtered Include paths use the same item filter so the loaded
        // Items collection stays consistent. AsSplitQuery loads the items in separate queries
        // instead of one joined query.
        IQueryable<DispatchList> q = activeOnly
            ? _context.DispatchLists.Include(d => d.Items.Where(i => i.IsActive && !i.IsDeleted)).ThenInclude(i => i.Customer)
                .Include(d => d.Items.Where(i => i.IsActive && !i.IsDeleted)).ThenInclude(i => i.SalesOrder)
            : _context.DispatchLists.Include(d => d.Items).ThenInclude(i => i.Customer).Include(d => d.Items).ThenInclude(i => i.SalesOrder);
        return await q.AsSplitQuery().FirstOrDefaultAsync(d => d.Id == id && !d.IsDeleted, ct);
    }

    /// <summary>
    /// Blank or whitespace text becomes null; anything else is trimmed.
    /// </summary>
    private static string? MetniTemizle(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // Kalemin sevk adresi yoksa siparişin sevk adresine düşülür.
    private async Task<Dictionary<int, int>> SevkAdresiSozluguAsync(IEnumerable<DispatchListItem> kalemler, CancellationToken ct)
    {
        // Only items with no address of their own need their order's address.
        var siparisIdler = kalemler.Where(k => k.ShippingAddressId == null).Select(k => k.SalesOrderId).Distinct().ToList();
        // Maps order id to its ShippingAddressId, which can be 0 when the order has no address.
        return await _context.Set<SalesOrder>().AsNoTracking().Where(o => siparisIdler.Contains(o.Id))
            .ToDictionaryAsync(o => o.Id, o => o.ShippingAddressId, ct);
    }

    /// <summary>
    /// The item's own address wins; a 0 taken from the order is passed through and treated as
    /// missing by CreateDeliveryNotesAsync.
    /// </summary>
    private static int? SevkAdresiCoz(DispatchListItem kalem, Dictionary<int, int> harita)
        => kalem.ShippingAddressId ?? (harita.TryGetValue(kalem.SalesOrderId, out var a) ? a : null);

    /// <summary>
    /// Clears the stored route fields; ReturnToDepot and the items' stop order are left as they
    /// are.
    /// </summary>
    private static void RotayiGecersizKil(DispatchList liste)
    {
        liste.RouteDistanceKm = null; liste.RouteDurationMinutes = null; liste.RouteEncodedPolyline = null;
        liste.RouteSource = null; liste.RouteStopCount = null; liste.RouteComputedAt = null;
    }

    private static DispatchListSummaryDto OzetDb(DispatchList l)
    {
        // Item and order counts and the unknown flags count only active items.
        var aktif = AktifKalemler(l).ToList();
        // PlannedCases truncates the fractional ActualCases to an int.
        return new DispatchListSummaryDto
        {
            Id = l.Id, DispatchNumber = l.DispatchNumber, DispatchDate = l.DispatchDate, WarehouseId = l.WarehouseId,
            WarehouseName = l.Warehouse?.WarehouseName ?? "", Status = l.Status.GetDescription(), StatusValue = (int)l.Status,
            VehicleId = l.VehicleId, VehiclePlate = l.VehiclePlate, DriverName = l.DriverName, ItemCount = aktif.Count,
            OrderCount = aktif.Select(i => i.SalesOrderId).Distinct().Count(), PlanGroupKey = l.PlanGroupKey, PlanSequence = l.PlanSequence,
            ScenarioCode = l.ScenarioCode, PlannedCases = (int)l.ActualCases, PlannedWeightKg = l.ActualWeightKg, PlannedVolumeM3 = l.ActualVolumeM3,
            PlannedPallets = l.ActualPallets, VehicleCapacityM3 = l.VehicleCapacityM3, VehicleCapacityPallets = l.VehicleCapacityPallets,
            VehicleCapacityKg = l.VehicleCapacityKg, RouteDistanceKm = (decimal?)l.RouteDistanceKm, RouteDurationMinutes = (int?)l.RouteDurationMinutes,
            HasUnknownWeight = aktif.Any(i => i.WeightUnknown), HasUnknownVolume = aktif.Any(i => i.VolumeUnknown), HasUnknownPallet = aktif.Any(i => i.PalletUnknown),
        };
    }

    // Actual* toplamlarini su an yuklu itemlardan hesapla (palet>kasa>laft, kg brut, m3).
    // Product + 'Kasa' paketleme verisi toplu cekilir (N+1 degil).
    private async Task RecalculateActualsAsync(DispatchList liste, CancellationToken ct)
    {
        // Items that are inactive, deleted or cancelled do not count toward
        // the loaded totals.
        var items = liste.Items
            .Where(i => i.IsActive && !i.IsDeleted && i.ItemStatus != DispatchItemStatus.Cancelled)
            .ToList();

        // With no counting items every total is reset to zero and no product query runs, so stale
        // values from an earlier load never remain.
        if (items.Count == 0)
        {
            liste.ActualCases = 0;
            liste.ActualWeightKg = 0;
            liste.ActualVolumeM3 = 0;
            liste.ActualPallets = 0;
            return;
        }

        // Each product is fetched once, however many items share it.
        var urunIdler = items.Select(i => i.ProductId).Distinct().ToList();

        var products = await _context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
            .AsNoTracking()
            .Where(p => urunIdler.Contains(p.Id))
            .ToListAsync(ct);

        // Only case and pallet packaging rows are read: cases supply dimensions and pallets supply
        // quantity per pallet.
        var packagings = await _context.Set<ProductPackaging>()
            .AsNoTracking()
            .Where(pp => urunIdler.Contains(pp.ProductId) &&
                         (pp.Level == PackagingLevel.Case || pp.Level == PackagingLevel.Pallet))
            .ToListAsync(ct);

        // If a product has several case-level packaging rows, only the first one returned supplies
        // the case dimensions, and that order is not fixed by the query.
        var caseMap = packagings
            .Where(pp => pp.Level == PackagingLevel.Case)
            .GroupBy(pp => pp.ProductId)
            .ToDictionary(g => g.Key, g => g.First());
        // Pallet rows with a zero or negative per-parent quantity are dropped here, so they never
        // become a divisor later.
        var palletQtyByProduct = packagings
            .Where(pp => pp.Level == PackagingLevel.Pallet && pp.QuantityPerParent > 0)
            .GroupBy(pp => pp.ProductId)
            .ToDictionary(g => g.Key, g => g.First().QuantityPerParent);

        var lines = new List<DispatchCapacityCalculator.LineResult>();
        foreach (var item in items)
        {
            // A product missing from the fetch still yields a line, flagged ProductMissing,
            // instead of being skipped, so its quantity stays in the totals.
            var product = products.FirstOrDefault(x => x.Id == item.ProductId);
            caseMap.TryGetValue(item.ProductId, out var caseDims);
            // When no pallet row exists, perPalletQty stays at its default and is then passed on
            // as null.
            palletQtyByProduct.TryGetValue(item.ProductId, out var perPalletQty);

            // Loaded quantity wins over prepared quantity once it is set. The case count per
            // pallet is taken from the product and from the packaging data, and each is passed as
            // null unless positive.
            lines.Add(DispatchCapacityCalculator.ComputeLine(new DispatchCapacityCalculator.LineInput
            {
                Quantity = item.LoadedQuantity ?? item.PreparedQuantity,
                UnitsPerCase = (int?)item.PackQuantitySnapshot,
                ProductPackQuantity = product?.PackQuantity,
                GrossWeightPerCaseKg = product?.GrossWeight,
                CaseLengthCm = caseDims?.Length,
                CaseWidthCm = caseDims?.Width,
                CaseHeightCm = caseDims?.Height,
                CasesPerPallet = product != null && product.CasesPerPallet > 0 ? product.CasesPerPallet : null,
                PackagingCasesPerPallet = perPalletQty > 0 ? perPalletQty : null,
                ProductMissing = product == null
            }));
        }

        // The list totals are replaced with the sum over all counted items.
        var total = DispatchCapacityCalculator.Aggregate(lines);
        liste.ActualCases = total.Cases;
        liste.ActualWeightKg = total.WeightKg;
        liste.ActualVolumeM3 = total.VolumeM3;
        liste.ActualPallets = total.Pallets;
    }
}
