/*
 * Moves stock between warehouses in two saved steps: shipping takes each line's quantity out of a
 * source lot and marks the transfer Shipped, and receiving adds the received quantity to a
 * matching or new lot in the target warehouse and marks it Received. Each public method opens its
 * own context from the factory, loads the transfer, checks its status and the stock-count freeze,
 * changes tracked entities, saves once, and then writes inventory transactions. DusKaynakStokAsync
 * holds the lot choice and deduction used by both manual and e-dispatch shipping. The address
 * check decides between sending an e-despatch note and assigning a local dispatch number.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>
/// Transferin sevki (kaynak lottan düşüm) ve hedef depoda kabulü (hedef lot girişi), e-İrsaliye
/// kararı ve gelen kendi e-İrsaliyesinin kabulü.
/// </summary>
public partial class StockTransferService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entity
    /// outlives a single call.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used only after a save, to record one inventory transaction per line that has a quantity.
    /// </summary>
    private readonly IInventoryService _inventoryService;
    private readonly ILogger<StockTransferService> _logger;
    /// <summary>
    /// Null when the caller does not supply it, because the constructor parameter defaults to null.
    /// </summary>
    private readonly IEDespatchService? _eDespatchService;

    /// <summary>e-İrsaliye servisi isteğe bağlıdır; yoksa e-İrsaliye gönderimi reddedilir.</summary>
    public StockTransferService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IInventoryService inventoryService,
        ILogger<StockTransferService> logger,
        IEDespatchService? eDespatchService = null)
    {
        _contextFactory = contextFactory;
        _inventoryService = inventoryService;
        _logger = logger;
        _eDespatchService = eDespatchService;
    }

    /// <summary>
    /// Onaylı / hazırlanmış transferi sevk eder: her kalemin sevk miktarı kaynak lottan düşülür
    /// (lotu olmayan kalem için kaynak depodaki, kalite onaylı ve yeterli miktarlı ilk SKT'li lot
    /// seçilir) ve transfer yola çıkar (Shipped). Bir kalemde stok yetmezse hiçbir şey yazılmaz.
    /// </summary>
    public async Task<Result<StockTransferDto>> ShipAsync(int id, ShipTransferDto dto, CancellationToken cancellationToken = default)
    {
        // Any exception thrown inside becomes a Failure result carrying the exception message, so
        // callers always get a Result and never an exception.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);
            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");
            // Shipping is allowed from Confirmed, Pending or Prepared, so a transfer that is
            // already Shipped or Received cannot take stock out a second time.
            if (transfer.Status is not (TransferStatus.Confirmed or TransferStatus.Pending or TransferStatus.Prepared))
                return Result<StockTransferDto>.Failure($"Bu durumdaki transfer sevk edilemez: {GetStatusDisplay(transfer.Status)}");
            // A running stock count on the source warehouse blocks the shipment before any
            // quantity is touched.
            var blok = await StockCountFreezeGuard.GetActiveMovementBlockAsync(context, transfer.FromWarehouseId, cancellationToken);
            if (blok != null)
                return Result<StockTransferDto>.Failure(StockCountFreezeGuard.BuildBlockMessage(blok));

            // Quantities are written onto the tracked details while the loop checks them. If a
            // later line fails, the method returns before SaveChangesAsync, so the earlier writes
            // are dropped with the context.
            foreach (var detail in transfer.Details)
            {
                var satir = dto.Details.FirstOrDefault(d => d.DetailId == detail.Id);
                // A detail with no matching row in the DTO ships 0. For example, if three lines
                // are requested and the DTO names only two, the third is left out of the deduction
                // and out of the transactions.
                var miktar = satir?.ShippedQuantity ?? 0;
                if (miktar < 0)
                    return Result<StockTransferDto>.Failure($"Kalem {detail.LineNumber}: sevk miktarı negatif olamaz.");
                if (miktar > detail.RequestedQuantity)
                    return Result<StockTransferDto>.Failure(
                        $"Kalem {detail.LineNumber}: sevk miktarı ({miktar}) istenen miktarı ({detail.RequestedQuantity}) aşamaz.");
                detail.ShippedQuantity = miktar;
            }
            // Rejects a shipment in which every line is 0, which covers an empty DTO.
            if (transfer.Details.All(d => d.ShippedQuantity <= 0))
                return Result<StockTransferDto>.Failure("Sevk edilecek miktar yok.");

            // On the first line that cannot be covered, this returns a reason and nothing has been
            // saved yet, so a shortage leaves every lot untouched.
            var hata = await DusKaynakStokAsync(context, transfer, cancellationToken);
            if (hata != null)
                return Result<StockTransferDto>.Failure(hata);

            transfer.Status = TransferStatus.Shipped;
            transfer.ShippedDate = DateTime.UtcNow;
            transfer.ModifiedBy = dto.ShippedById;
            transfer.ModifiedDate = DateTime.UtcNow;
            // New notes are added after the existing ones on a new line. With old notes "A" and
            // new notes "B", the result is "A\nB"; blank new notes leave the old text unchanged.
            if (!string.IsNullOrWhiteSpace(dto.Notes))
                transfer.Notes = string.IsNullOrWhiteSpace(transfer.Notes) ? dto.Notes : transfer.Notes + "\n" + dto.Notes;
            // The lot deductions and the Shipped status are saved in this one call, so they are
            // stored together or not at all.
            await context.SaveChangesAsync(cancellationToken);

            // Transactions are written after the save, with a sign of -1. A line that shipped 5 is
            // recorded as -5. A failure here is only logged and does not undo the saved shipment.
            await HareketYazAsync(transfer, transfer.FromWarehouse?.WarehouseName, InventoryTransactionType.Transfer, -1, d => d.ShippedQuantity, cancellationToken);
            _logger.LogInformation("Transfer sevk edildi: {TransferNumber}", transfer.TransferNumber);
            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer sevk edilirken hata: TransferId={TransferId}", id);
            return Result<StockTransferDto>.Failure($"Transfer sevk edilemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// Yoldaki transferi hedef depoda teslim alır: her kalemin alınan miktarı (sevk edilenden çok
    /// olamaz) hedef depoda kaynak lotun numarası, tarihleri ve kalite durumuyla bir lota girilir;
    /// aynı depo, raf, ürün ve lot numarasında lot varsa ona eklenir.
    /// </summary>
    public async Task<Result<StockTransferDto>> ReceiveAsync(int id, ReceiveTransferDto dto, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            var transfer = await GetTransferWithIncludesAsync(context, id, cancellationToken);
            if (transfer == null)
                return Result<StockTransferDto>.Failure($"Transfer bulunamadı: {id}");
            // Only Shipped transfers can be received, so a transfer cannot be received twice and
            // stock is never added before it has been taken out.
            if (transfer.Status != TransferStatus.Shipped)
                return Result<StockTransferDto>.Failure($"Yalnız yoldaki (sevk edilmiş) transfer teslim alınabilir: {GetStatusDisplay(transfer.Status)}");
            // The freeze check here is on the target warehouse, because that is where stock
            // enters.
            var blok = await StockCountFreezeGuard.GetActiveMovementBlockAsync(context, transfer.ToWarehouseId, cancellationToken);
            if (blok != null)
                return Result<StockTransferDto>.Failure(StockCountFreezeGuard.BuildBlockMessage(blok));

            // A location given at receipt overrides the one planned on the transfer; if both are
            // null, lots are matched and created with a null location.
            var lokasyonId = dto.ToLocationId ?? transfer.ToLocationId;
            foreach (var detail in transfer.Details)
            {
                var satir = dto.Details.FirstOrDefault(d => d.DetailId == detail.Id);
                var miktar = satir?.ReceivedQuantity ?? 0;
                // Received quantity must lie between 0 and the shipped quantity. With 10 shipped,
                // 10 or 7 are accepted and 11 or -1 are rejected. A line missing from the DTO
                // counts as 0.
                if (miktar < 0 || miktar > detail.ShippedQuantity)
                    return Result<StockTransferDto>.Failure(
                        $"Kalem {detail.LineNumber}: alınan miktar ({miktar}) 0 ile sevk edilen ({detail.ShippedQuantity}) arasında olmalı.");
                detail.ReceivedQuantity = miktar;
                // A line that took 0 gets no lot and no transaction, yet the transfer still
                // becomes Received below, even when every line is 0.
                if (miktar == 0) continue;

                var kaynak = detail.InventoryLot;
                // The lot number on the detail wins. DusKaynakStokAsync copied the source lot's
                // number there when it was empty, so the fallback to the source lot applies only
                // when that copy did not happen.
                var lotNo = detail.LotNumber ?? kaynak?.LotNumber;
                // An existing lot is reused only if the warehouse, location, product, lot number
                // and unit all match and it is not deleted. Any difference creates a new lot.
                var hedef = await context.Set<InventoryLot>().FirstOrDefaultAsync(l =>
                    l.WarehouseId == transfer.ToWarehouseId && l.LocationId == lokasyonId && l.ProductId == detail.ProductId
                    && l.LotNumber == lotNo && l.UnitId == detail.UnitId && !l.IsDeleted, cancellationToken);
                if (hedef == null)
                {
                    // A new lot takes over the source lot's dates, quality status and unit cost,
                    // so moving stock does not change its expiry or quality. With no source lot it
                    // starts as Approved.
                    hedef = new InventoryLot
                    {
                        WarehouseId = transfer.ToWarehouseId,
                        LocationId = lokasyonId,
                        ProductId = detail.ProductId,
                        LotNumber = lotNo,
                        ManufacturingDate = detail.ManufacturingDate ?? kaynak?.ManufacturingDate,
                        ExpiryDate = detail.ExpiryDate ?? kaynak?.ExpiryDate,
                        BestBeforeDate = kaynak?.BestBeforeDate,
                        UnitId = detail.UnitId,
                        QualityStatus = kaynak?.QualityStatus ?? QualityStatus.Approved,
                        UnitCost = kaynak?.UnitCost,
                        SourceType = "StockTransfer",
                        SourceReferenceId = transfer.Id,
                        ReceivedDate = dto.ReceivedDate,
                        CreatedBy = dto.ReceivedById,
                        IsActive = true
                    };
                    // The new lot is inserted only at the save below.
                    context.Set<InventoryLot>().Add(hedef);
                }
                // The amount is added both to the total and to the available quantity, so received
                // stock can be used at once. IsActive is set again in case a matched lot had been
                // deactivated.
                hedef.Quantity += miktar;
                hedef.AvailableQuantity += miktar;
                hedef.IsActive = true;
            }

            transfer.Status = TransferStatus.Received;
            transfer.ReceivedDate = dto.ReceivedDate;
            transfer.ReceivedBy = dto.ReceivedByName ?? dto.ReceivedById?.ToString();
            transfer.ModifiedBy = dto.ReceivedById;
            transfer.ModifiedDate = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(dto.Notes))
                transfer.Notes = string.IsNullOrWhiteSpace(transfer.Notes) ? dto.Notes : transfer.Notes + "\n" + dto.Notes;
            // The target lots, the received quantities and the Received status are stored together
            // in this one save.
            await context.SaveChangesAsync(cancellationToken);

            // Writes a +1 transaction per line using the received quantity, logged against the
            // target warehouse's name.
            await HareketYazAsync(transfer, transfer.ToWarehouse?.WarehouseName, InventoryTransactionType.Transfer, 1, d => d.ReceivedQuantity, cancellationToken);
            _logger.LogInformation("Transfer teslim alındı: {TransferNumber}", transfer.TransferNumber);
            return Result<StockTransferDto>.Success(MapToDto(transfer));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Transfer teslim alınırken hata: TransferId={TransferId}", id);
            return Result<StockTransferDto>.Failure($"Transfer teslim alınamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Passes straight through to DbErrors.IsUniqueViolation.
    /// </summary>
    private static bool IsUniqueViolation(DbUpdateException ex) => DbErrors.IsUniqueViolation(ex);

    /// <summary>e-İrsaliye gönderildiğinde stok çıkışı: tüm istenen miktar sevk edilir; yetmezse hata fırlatır.</summary>
    private async Task<List<StockTransferDetail>> ApplyEDispatchShipAsync(CyriviaDbContext context, StockTransfer transfer, CancellationToken cancellationToken)
    {
        // The e-dispatch path always ships the full requested quantity of every line and cannot
        // take a partial amount.
        foreach (var detail in transfer.Details)
            detail.ShippedQuantity = detail.RequestedQuantity;
        // A shortage is thrown here rather than returned, so the caller's flow stops. Lot
        // quantities already lowered in memory are only stored if the caller saves.
        var hata = await DusKaynakStokAsync(context, transfer, cancellationToken);
        if (hata != null)
            throw new InvalidOperationException(hata);
        transfer.Status = TransferStatus.Shipped;
        transfer.ShippedDate = DateTime.UtcNow;
        // The method itself does not save. It returns only the lines that actually take stock out.
        return transfer.Details.Where(d => d.ShippedQuantity > 0).ToList();
    }

    /// <summary>Kalemlerin sevk miktarını kaynak lotlardan düşer; yetersiz stokta neden döner, hiçbir şey kaydetmez.</summary>
    private static async Task<string?> DusKaynakStokAsync(CyriviaDbContext context, StockTransfer transfer, CancellationToken cancellationToken)
    {
        // Lines with a quantity of 0 or less are skipped, so they keep no lot link.
        foreach (var detail in transfer.Details.Where(d => d.ShippedQuantity > 0))
        {
            InventoryLot? lot;
            // When the detail names a lot, that lot is used as it is, without the active, quality
            // or lot-number filters below. Only its warehouse and available quantity are checked
            // after it is loaded.
            if (detail.InventoryLotId.HasValue)
                lot = await context.Set<InventoryLot>().FirstOrDefaultAsync(l => l.Id == detail.InventoryLotId.Value, cancellationToken);
            else
                lot = await context.Set<InventoryLot>()
                    .Where(l => l.WarehouseId == transfer.FromWarehouseId && l.ProductId == detail.ProductId && l.IsActive && !l.IsDeleted
                                && l.QualityStatus == QualityStatus.Approved && l.AvailableQuantity >= detail.ShippedQuantity
                                && (detail.LotNumber == null || l.LotNumber == detail.LotNumber))
                    .OrderBy(l => l.ExpiryDate == null).ThenBy(l => l.ExpiryDate).ThenBy(l => l.Id)
                    .FirstOrDefaultAsync(cancellationToken);
            if (lot == null)
                return $"Kalem {detail.LineNumber}: kaynak depoda {detail.ShippedQuantity} için yeterli kalite onaylı lot yok.";
            if (lot.WarehouseId != transfer.FromWarehouseId)
                return $"Kalem {detail.LineNumber}: lot {lot.LotNumber} kaynak depoda değil.";
            // The query above compares against stored quantities, but this check reads the tracked
            // lot, which already reflects earlier lines in this loop. Two lines drawing on the
            // same lot therefore cannot together take more than it holds.
            if (lot.AvailableQuantity < detail.ShippedQuantity)
                return $"Yetersiz stok. Lot: {lot.LotNumber}, Mevcut: {lot.AvailableQuantity}, Sevk: {detail.ShippedQuantity}";
            lot.Quantity -= detail.ShippedQuantity;
            lot.AvailableQuantity -= detail.ShippedQuantity;
            lot.ModifiedDate = DateTime.UtcNow;
            // Records which lot was used, so ReceiveAsync can copy that lot's number, dates,
            // quality and cost into the target lot.
            detail.InventoryLotId = lot.Id;
            detail.InventoryLot = lot;
            // These fill only empty fields, so values entered on the detail are kept.
            detail.LotNumber ??= lot.LotNumber;
            detail.ManufacturingDate ??= lot.ManufacturingDate;
            detail.ExpiryDate ??= lot.ExpiryDate;
        }
        return null;
    }

    /// <summary>
    /// The sign chooses the direction of the movement and the selector chooses which quantity is
    /// posted, so shipping and receiving share this method.
    /// </summary>
    private async Task HareketYazAsync(StockTransfer transfer, string? depoAdi, InventoryTransactionType tur, int isaret,
        Func<StockTransferDetail, decimal> miktar, CancellationToken cancellationToken)
    {
        // Lines where the chosen quantity is 0 or less get no transaction.
        foreach (var detail in transfer.Details.Where(d => miktar(d) > 0))
        {
            var sonuc = await _inventoryService.RecordTransactionAsync(new InventoryTransactionDto
            {
                TransactionDate = DateTime.UtcNow,
                TransactionType = tur.ToString(),
                WarehouseName = depoAdi ?? "",
                ProductCode = detail.Product?.ProductCode ?? "",
                ProductName = detail.Product?.ProductName ?? "",
                LotNumber = detail.LotNumber ?? "",
                Quantity = isaret * miktar(detail),
                UnitCode = detail.Unit?.UnitCode ?? "",
                ReferenceType = "StockTransfer",
                ReferenceId = transfer.Id
            }, cancellationToken);
            // A failed transaction is only logged. The transfer data saved earlier stays as it is.
            if (!sonuc.IsSuccess)
                _logger.LogWarning("Transfer stok hareketi yazılamadı: {Transfer} — {Error}", transfer.TransferNumber, sonuc.ErrorMessage);
        }
    }

    /// <summary>
    /// Depoların adresi farklıysa (il, ilçe veya açık adres) transfer için e-İrsaliye gerekir; aynı
    /// adresteki depolar arasında gerekmez.
    /// </summary>
    public async Task<Result<TransferEDispatchDecision>> EvaluateAddressAsync(int transferId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This is a read-only load of the two warehouses; the transfer is not changed here.
        var transfer = await context.Set<StockTransfer>().AsNoTracking()
            .Include(t => t.FromWarehouse).Include(t => t.ToWarehouse)
            .FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);
        if (transfer == null)
            return Result<TransferEDispatchDecision>.Failure($"Transfer bulunamadı: {transferId}");
        // The address key joins Address, District and City with "|", then trims and uppercases it.
        // Two warehouses whose three fields are all null both give "||" and count as the same
        // address. "Main St" and "Main St." differ.
        static string Adres(Domain.Entities.MDM.Warehouse? w) =>
            string.Join("|", w?.Address, w?.District, w?.City).Trim().ToUpperInvariant();
        var farkli = Adres(transfer.FromWarehouse) != Adres(transfer.ToWarehouse);
        return Result<TransferEDispatchDecision>.Success(new TransferEDispatchDecision
        {
            RequiresEDispatch = farkli,
            Reason = farkli
                ? $"{transfer.FromWarehouse?.WarehouseName} ve {transfer.ToWarehouse?.WarehouseName} farklı adreste — e-İrsaliye gerekir."
                : "Depolar aynı adreste — e-İrsaliye gerekmez, yerel sevk belgesi yeterli."
        });
    }

    /// <summary>
    /// Kararı uygular: e-İrsaliye gerekiyorsa gönderir, gerekmiyorsa yerel sevk numarası verir.
    /// Data, kullanıcıya gösterilecek sonuç metnidir.
    /// </summary>
    public async Task<Result<string>> ApplyTransferDecisionAsync(int transferId, bool requiresEDispatch, string? vehiclePlate = null,
        string? driverName = null, string? driverTcNo = null, CancellationToken cancellationToken = default)
    {
        // The flag is taken as given by the caller; EvaluateAddressAsync is not called here.
        if (requiresEDispatch)
        {
            // Vehicle plate and driver name are required only on the e-dispatch path. The local
            // path accepts null for both.
            if (string.IsNullOrWhiteSpace(vehiclePlate) || string.IsNullOrWhiteSpace(driverName))
                return Result<string>.Failure("e-İrsaliye için araç plakası ve şoför adı zorunludur.");
            var gonder = await GenerateTransferEDispatchAsync(transferId, vehiclePlate, driverName, driverTcNo, cancellationToken);
            return gonder.IsSuccess
                ? Result<string>.Success("e-İrsaliye gönderildi, transfer yola çıktı.")
                : Result<string>.Failure(gonder.ErrorMessage ?? "e-İrsaliye gönderilemedi.");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var transfer = await context.Set<StockTransfer>().FirstOrDefaultAsync(t => t.Id == transferId, cancellationToken);
        if (transfer == null)
            return Result<string>.Failure($"Transfer bulunamadı: {transferId}");
        // An existing local dispatch number is kept, so calling this again does not create a new
        // number.
        if (string.IsNullOrEmpty(transfer.LocalDispatchNumber))
        {
            var numara = await GenerateLocalDispatchNumberAsync(cancellationToken);
            if (!numara.IsSuccess)
                return Result<string>.Failure(numara.ErrorMessage ?? "Yerel sevk numarası üretilemedi.");
            transfer.LocalDispatchNumber = numara.Data;
        }
        transfer.RequiresEDispatch = false;
        // A null argument keeps the stored value rather than clearing it.
        transfer.VehiclePlate = vehiclePlate ?? transfer.VehiclePlate;
        transfer.DriverName = driverName ?? transfer.DriverName;
        transfer.DriverTcNo = driverTcNo ?? transfer.DriverTcNo;
        transfer.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return Result<string>.Success($"Yerel sevk belgesi: {transfer.LocalDispatchNumber}");
    }

    public Task<Result> GenerateTransferEDispatchAsync(int transferId, string vehiclePlate, string driverName, string? driverTcNo = null,
        CancellationToken cancellationToken = default)
        => SendEDeliveryNoteForTransferAsync(transferId, vehiclePlate, driverName, driverTcNo, cancellationToken);

    /// <summary>Gönderilecek e-İrsaliyenin metin ön izlemesi (başlık, taraflar, kalemler).</summary>
    public async Task<Result<string>> BuildTransferEDispatchPreviewAsync(int transferId, string? vehiclePlate = null, string? driverName = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var transfer = await GetTransferWithIncludesAsync(context, transferId, cancellationToken);
        if (transfer == null)
            return Result<string>.Failure($"Transfer bulunamadı: {transferId}");
        // The preview builds a new note each time, with a fresh UUID and the current local time.
        // Nothing is saved, so the UUID shown is not the one a later send uses.
        var (despatch, satirlar) = BuildTransferEDeliveryNote(transfer, vehiclePlate ?? "", driverName ?? "");
        var metin = $"e-İrsaliye (Transfer) {despatch.NoteNumber} — {despatch.NoteDate:dd.MM.yyyy}\n" +
                    $"Çıkış: {transfer.FromWarehouse?.WarehouseName}\nVarış: {despatch.PartnerName} — {despatch.DeliveryAddress}\n" +
                    $"Araç: {despatch.VehiclePlate}  Şoför: {despatch.DriverName}\n" +
                    string.Join("\n", satirlar.Select((s, i) => $"{i + 1}. {s.ProductName} — {s.Quantity:N2} {s.UnitCode}" +
                        (string.IsNullOrEmpty(s.Note) ? "" : $" ({s.Note})")));
        return Result<string>.Success(metin);
    }

    public Task<Result<string>> ReceiveInboundSelfTransferAsync(string eDispatchUuid, string despatchNumber, string receivedByName, int userId,
        CancellationToken cancellationToken = default)
        => TryReceiveInboundTransferAsync(eDispatchUuid, despatchNumber, userId, receivedByName, cancellationToken);

    /// <summary>Transferin e-İrsaliye kaydı ve satırları: alıcı taraf hedef depodur.</summary>
    private static (EDeliveryNote Despatch, List<DespatchLineInput> Lines) BuildTransferEDeliveryNote(
        StockTransfer transfer, string vehiclePlate, string driverName)
    {
        var hedef = transfer.ToWarehouse;
        // The note is created as a Draft. The target warehouse is the receiving party and the
        // source warehouse the supplier. Partner VKN is left empty.
        var despatch = new EDeliveryNote
        {
            UUID = Guid.NewGuid().ToString(),
            NoteNumber = transfer.TransferNumber,
            Type = EDeliveryNoteType.Transfer,
            Status = EDeliveryNoteStatus.Draft,
            NoteDate = DateTime.Now,
            StockTransferId = transfer.Id,
            PartnerVKN = "",
            PartnerName = hedef?.WarehouseName ?? "",
            DeliveryAddress = string.Join(" ", new[] { hedef?.Address, hedef?.District, hedef?.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            CustomerStreet = hedef?.Address ?? "",
            CustomerDistrict = hedef?.District ?? "",
            CustomerCity = hedef?.City ?? "",
            CustomerPostalZone = hedef?.PostalZone ?? "",
            CustomerTaxOffice = hedef?.TaxOffice ?? "",
            SupplierStreet = transfer.FromWarehouse?.Address ?? "",
            SupplierDistrict = transfer.FromWarehouse?.District ?? "",
            SupplierCity = transfer.FromWarehouse?.City ?? "",
            SupplierPostalZone = transfer.FromWarehouse?.PostalZone ?? "",
            SupplierTaxOffice = transfer.FromWarehouse?.TaxOffice ?? "",
            VehiclePlate = vehiclePlate,
            DriverName = driverName,
            TrailerPlate = transfer.TrailerPlate ?? "",
            DriverTcNo = transfer.DriverTcNo ?? "",
            Notes = "Depolar arası transfer " + transfer.TransferNumber
        };
        // Lines follow LineNumber order and carry the requested quantity, which matches
        // ApplyEDispatchShipAsync shipping the full requested amount.
        var satirlar = transfer.Details.OrderBy(d => d.LineNumber).Select(d => new DespatchLineInput
        {
            ProductName = d.Product?.ProductName ?? "",
            UnitCode = DespatchLineInput.MapUnitCode(d.Unit?.UnitCode, d.Unit?.UnitName),
            Quantity = d.RequestedQuantity,
            SellerProductCode = d.Product?.ProductCode,
            Note = string.IsNullOrEmpty(d.LotNumber) ? null : "Lot " + d.LotNumber
        }).ToList();
        return (despatch, satirlar);
    }

    /// <summary>"Transfer yolda" bildirimi (yönetici rolüne); bildirim hatası sevki bozmaz.</summary>
    private async Task TransferYoldaBildirimiAsync(StockTransfer transfer, CancellationToken cancellationToken)
    {
        // Errors are caught and logged as warnings, so a failed notification never turns a
        // completed shipment into a failure.
        try
        {
            await RoleNotifier.SendToRoleAsync(_contextFactory, "ADMIN",
                $"Transfer yolda: {transfer.TransferNumber}",
                $"{transfer.FromWarehouse?.WarehouseName} → {transfer.ToWarehouse?.WarehouseName} sevk edildi; hedef depoda teslim alınmayı bekliyor.",
                NotificationCategory.Inventory, NotificationPriority.Normal,
                nameof(StockTransfer), transfer.Id, transfer.TransferNumber, null, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Transfer yolda bildirimi yazılamadı: {Transfer}", transfer.TransferNumber);
        }
    }
}
