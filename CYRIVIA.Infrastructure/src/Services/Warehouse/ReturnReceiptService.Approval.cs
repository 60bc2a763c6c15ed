/*
 * Approves a return receipt by turning each of its lines that has no inventory lot yet into lot
 * stock, and records matching inventory transactions. The receipt is loaded with its details and
 * checked, then processed line by line inside one database transaction. Every line first enters
 * quarantine, then its disposition moves it to available stock, removes it as SCRAP, or leaves it
 * quarantined. SCRAP takes effect only when imhaAktif holds, and notes are appended to the receipt
 * for both outcomes. The receipt ends COMPLETED, location fullness is applied for the touched
 * lots, and the transaction is committed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.MDM;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class ReturnReceiptService : IReturnReceiptService
{
    /// <summary>
    /// Returns the receipt Id on success; errors, including thrown exceptions, come back as a
    /// failed Result. Calling it again on a receipt whose lines all have lots changes only the
    /// status.
    /// </summary>
    public async Task<Result<int>> ApproveAsync(
        int receiptId,
        int userId,
        bool imhaYetkisi = false,
        string? imhaGerekcesi = null,
        CancellationToken ct = default)
    {
        // Gerekçe uzunluğu sınırlandırılır; imhanın uygulanması için yetki
        // ve en az 5 karakterlik gerekçe gerekir.
        var imhaGerekceTemiz = (imhaGerekcesi ?? "").Trim();
        // The reason is trimmed first, so surrounding spaces count toward neither
        // ImhaGerekceMaxUzunluk nor the 5-character minimum.
        if (imhaGerekceTemiz.Length > ImhaGerekceMaxUzunluk)
        {
            imhaGerekceTemiz = imhaGerekceTemiz[..ImhaGerekceMaxUzunluk];
        }

        // Example: imhaYetkisi true with "  ok  " trims to "ok", length 2, so imhaAktif is false
        // and SCRAP lines are quarantined.
        var imhaAktif = imhaYetkisi && imhaGerekceTemiz.Length >= 5;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var receipt = await context.Set<ReturnReceipt>()
                .Include(r => r.Details)
                .FirstOrDefaultAsync(r => r.Id == receiptId, ct);

            // These checks run before any transaction opens, so a rejection writes nothing.
            if (receipt is null)
                return Result<int>.Failure("İade mal kabulü bulunamadı.");
            if (receipt.Status == "CANCELLED")
                return Result<int>.Failure("İptal edilmiş mal kabulü onaylanamaz.");
            if (receipt.Details.Count == 0)
                return Result<int>.Failure("Mal kabulünde satır yok.");

            // Tüm satırlar zaten bir Lot'a bağlıysa stok girişi tekrarlanmaz.
            if (receipt.Details.All(d => d.InventoryLotId.HasValue))
            {
                // A receipt already COMPLETED is returned as success without saving.
                if (receipt.Status != "COMPLETED")
                {
                    receipt.Status = "COMPLETED";
                    receipt.ModifiedBy = userId;
                    await context.SaveChangesAsync(ct);
                }

                return Result<int>.Success(receipt.Id);
            }

            // A non-null result means movement in this warehouse is blocked; the method fails with
            // the built message and writes nothing.
            var blokMesaji = await StockCountFreezeGuard
                .GetActiveMovementBlockAsync(context, receipt.WarehouseId, ct);
            if (blokMesaji is not null)
                return Result<int>.Failure(StockCountFreezeGuard.BuildBlockMessage(blokMesaji));

            var warehouseId = receipt.WarehouseId;
            var receiptRef = string.IsNullOrWhiteSpace(receipt.DespatchNumber)
                ? receipt.ReceiptNumber
                : receipt.DespatchNumber;

            // Resolved once per receipt and reused for new lots, for existing lots without a
            // location, and for ApplyLocationFulnessAsync.
            var defaultLocation = await CozIadeLokasyonuAsync(context, warehouseId, ct);

            // Lot changes, transactions and the final status all sit in this transaction, so the
            // several SaveChangesAsync calls below commit nothing unless CommitAsync is reached.
            await using var tx = await context.Database.BeginTransactionAsync(ct);

            // Lots touched here, each listed once, for ApplyLocationFulnessAsync.
            var damgaliEklenenLotlar = new List<InventoryLot>();
            // Line numbers actually scrapped, for the disposal note.
            var damgaliLandirilanSatirlar = new List<int>();
            // Line numbers that asked for SCRAP but were quarantined.
            var imhalikFizikiIptalSatirlar = new List<int>();

            // LineNumber order fixes the order of created lots, written transactions and line
            // numbers in the notes.
            foreach (var d in receipt.Details.OrderBy(d => d.LineNumber))
            {
                // A partly processed receipt posts only its remaining lines.
                if (d.InventoryLotId.HasValue)
                    continue;

                // Example: 0 accepted and 3 received posts 3; a line with neither quantity
                // positive is skipped and stays without a lot.
                var miktar = d.AcceptedQuantity > 0 ? d.AcceptedQuantity : d.ReceivedQuantity;
                if (miktar <= 0)
                    continue;

                var productId = d.ProductId;
                // Cost comes from the newest lot (highest Id) of the same product, in any
                // warehouse, with a positive cost.
                var unitCost = await context.Set<InventoryLot>()
                    .Where(l => l.ProductId == productId
                        && l.UnitCost != null && l.UnitCost > 0)
                    .OrderByDescending(l => l.Id)
                    .Select(l => l.UnitCost)
                    .FirstOrDefaultAsync(ct);
                // Otherwise StandardCost is used; if that is null too, TotalCost stays null in the
                // transactions.
                if (!unitCost.HasValue || unitCost.Value <= 0)
                {
                    unitCost = await context.Set<Product>()
                        .Where(p => p.Id == productId)
                        .Select(p => p.StandardCost)
                        .FirstOrDefaultAsync(ct);
                }

                var lotNumber = string.IsNullOrWhiteSpace(d.LotNumber)
                    ? $"IADE-{receiptRef}-{d.LineNumber}"
                    : d.LotNumber.Trim();

                var receiptIdLocal = receipt.Id;
                // A lot is reused only when warehouse, product, lot number, source type and this
                // receipt's Id all match, so lines of one receipt sharing a lot number add to one
                // lot.
                var existingLot = await context.Set<InventoryLot>()
                    .FirstOrDefaultAsync(
                        l =>
                            l.WarehouseId == warehouseId
                            && l.ProductId == productId
                            && l.LotNumber == lotNumber
                            && l.SourceType == SourceTypeKey
                            && l.SourceReferenceId == receiptIdLocal,
                        ct);

                if (existingLot is null)
                {
                    // The returned name replaces lotNumber and is what the new lot and its
                    // transaction carry.
                    lotNumber = await EnsureUniqueLotNumberAsync(
                        context,
                        warehouseId,
                        productId,
                        lotNumber,
                        receiptIdLocal,
                        ct);

                    existingLot = new InventoryLot
                    {
                        WarehouseId = warehouseId,
                        ProductId = productId,
                        LotNumber = lotNumber,
                        Quantity = 0,
                        AvailableQuantity = 0,
                        ReservedQuantity = 0,
                        QuarantineQuantity = 0,
                        UnitId = d.UnitId,
                        QualityStatus = QualityStatus.NotTested,
                        UnitCost = unitCost,
                        SourceType = SourceTypeKey,
                        SourceReferenceId = receipt.Id,
                        ReceivedDate = receipt.ReceiptDate,
                        LocationId = defaultLocation
                    };
                    context.Set<InventoryLot>().Add(existingLot);
                }
                else if (existingLot.LocationId is null && defaultLocation.HasValue)
                {
                    // An existing lot keeps its own location; only a missing one is filled.
                    existingLot.LocationId = defaultLocation;
                }

                // Contains compares references; a tracked lot found again for a later line is the
                // same instance, so it is listed once.
                if (!damgaliEklenenLotlar.Contains(existingLot))
                {
                    damgaliEklenenLotlar.Add(existingLot);
                }

                // Line dates fill only empty lot dates, so the first line supplying them wins.
                if (d.ExpiryDate.HasValue && !existingLot.ExpiryDate.HasValue)
                {
                    existingLot.ExpiryDate = d.ExpiryDate;
                }

                if (d.ManufacturingDate.HasValue && !existingLot.ManufacturingDate.HasValue)
                {
                    existingLot.ManufacturingDate = d.ManufacturingDate;
                }

                // Karantinaya al: henüz kullanılabilir (sevke hazır) değil.
                existingLot.Quantity += miktar;
                existingLot.QuarantineQuantity += miktar;

                // Saving here gives a new lot its Id before the line points to it, and lets the
                // lookup for a later line find this lot in the database instead of adding a second
                // one.
                await context.SaveChangesAsync(ct);

                d.InventoryLotId = existingLot.Id;
                d.ModifiedBy = userId;

                // Records the whole line amount regardless of disposition; SCRAP writes a second
                // transaction.
                context.Set<InventoryTransaction>().Add(new InventoryTransaction
                {
                    TransactionDate = receipt.ReceiptDate,
                    TransactionType = InventoryTransactionType.DamgaliIade,
                    WarehouseId = warehouseId,
                    ProductId = productId,
                    LotNumber = existingLot.LotNumber,
                    Quantity = miktar,
                    UnitId = d.UnitId,
                    ReferenceType = SourceTypeKey,
                    ReferenceId = receipt.Id,
                    TransactedBy = userId,
                    UnitCost = unitCost,
                    TotalCost = unitCost.HasValue ? miktar * unitCost.Value : null,
                    IsAccounted = false
                });

                // A null result falls back to QUARANTINE; any value other than SALEABLE or SCRAP
                // takes the default branch and stays quarantined.
                var disposition = NormalizeDisposition(d.Disposition) ?? "QUARANTINE";
                // İmha yetkisi ya da yeterli gerekçe yoksa SCRAP satırı imha edilmez,
                // karantinaya alınır.
                if (disposition == "SCRAP" && !imhaAktif)
                {
                    // The detail is saved as QUARANTINE, so it shows what was done rather than
                    // what was asked.
                    disposition = "QUARANTINE";
                    imhalikFizikiIptalSatirlar.Add(d.LineNumber);
                }

                d.Disposition = disposition;

                switch (disposition)
                {
                    case "SALEABLE":
                        // İade edilen miktar karantinadan kullanılabilir stoğa geçer.
                        existingLot.QuarantineQuantity -= miktar;
                        // Example: a new lot with 3 quarantined ends with 0 quarantined, 3
                        // available, and status Good.
                        existingLot.AvailableQuantity += miktar;
                        // The 0.0001 tolerance absorbs decimal rounding by snapping tiny
                        // remainders to zero.
                        if (existingLot.QuarantineQuantity <= 0.0001m)
                        {
                            existingLot.QuarantineQuantity = 0;
                            existingLot.QualityStatus = QualityStatus.Good;
                        }
                        break;

                    case "SCRAP":
                        // Fiili imha: miktar karantinadan ve toplamdan düşülür,
                        // ayrı bir imha hareketi yazılır.
                        existingLot.QuarantineQuantity -= miktar;
                        // The amount leaves total stock as well as quarantine; AvailableQuantity
                        // is untouched.
                        existingLot.Quantity -= miktar;
                        if (existingLot.QuarantineQuantity <= 0.0001m)
                            existingLot.QuarantineQuantity = 0;
                        if (existingLot.Quantity <= 0.0001m && existingLot.Quantity >= -0.0001m)
                            existingLot.Quantity = 0;
                        // Example: a new lot of 3 that is scrapped ends at 0 everywhere and
                        // becomes Condemned; a reused lot still holding available stock keeps its
                        // status.
                        if (existingLot.QuarantineQuantity <= 0.0001m
                            && existingLot.AvailableQuantity <= 0.0001m)
                        {
                            existingLot.QualityStatus = QualityStatus.Condemned;
                        }
                        // Written with ReferenceType "StokImha" but the same receipt Id as the
                        // first transaction.
                        context.Set<InventoryTransaction>().Add(new InventoryTransaction
                        {
                            TransactionDate = receipt.ReceiptDate,
                            TransactionType = InventoryTransactionType.IadeImha,
                            WarehouseId = warehouseId,
                            ProductId = productId,
                            LotNumber = existingLot.LotNumber,
                            Quantity = miktar,
                            UnitId = d.UnitId,
                            ReferenceType = "StokImha",
                            ReferenceId = receipt.Id,
                            TransactedBy = userId,
                            UnitCost = unitCost,
                            TotalCost = unitCost.HasValue ? miktar * unitCost.Value : null,
                            IsAccounted = false
                        });
                        damgaliLandirilanSatirlar.Add(d.LineNumber);
                        break;

                    default:
                        // Karantinada miktar kalan lot test edilmemiş durumuna döner.
                        if (existingLot.QualityStatus == QualityStatus.Good && existingLot.QuarantineQuantity > 0.0001m)
                        {
                            // A lot set to Good earlier, for instance by a SALEABLE line, returns
                            // to NotTested while this line leaves quantity in quarantine.
                            existingLot.QualityStatus = QualityStatus.NotTested;
                        }
                        break;
                }
            }

            // Added only when a line was really scrapped; it carries the user, local time, line
            // numbers and trimmed reason.
            if (damgaliLandirilanSatirlar.Count > 0)
            {
                var kullaniciAdilari = await KullaniciAdlariAsync(context, new[] { userId }, ct);
                // Falls back to a label with the numeric id when no name is found.
                var operator_ = kullaniciAdilari.GetValueOrDefault(userId, $"Kullanıcı #{userId}");
                NotEkle(
                    receipt,
                    $"[İMHA ONAYI: {operator_} (#{userId}) · {DateTime.Now:dd.MM.yyyy HH:mm} · " +
                    $"satır {string.Join(",", damgaliLandirilanSatirlar)} · gerekçe: {imhaGerekceTemiz}]");
            }

            if (imhalikFizikiIptalSatirlar.Count > 0)
            {
                // The stated cause depends only on imhaYetkisi: holding the right means the reason
                // was too short.
                var nedeni = imhaYetkisi
                    ? "gerekçe eksik"
                    : "yetki yok (WH.DISPOSAL.APPROVE)";
                NotEkle(
                    receipt,
                    $"[İMHALIK — İMHA UYGULANMADI ({nedeni}): satır {string.Join(",", imhalikFizikiIptalSatirlar)} " +
                    $"KARANTİNAYA alındı; fiili imhayı yetkili yapmalıdır.]");
            }

            // Set after all lines, so a failure mid-loop never leaves a COMPLETED receipt
            // committed.
            receipt.Status = "COMPLETED";
            receipt.ModifiedBy = userId;
            await context.SaveChangesAsync(ct);

            // Gets the deduplicated lots and the same default location; its changes are saved by
            // the next call.
            await ApplyLocationFulnessAsync(
                context, defaultLocation, damgaliEklenenLotlar, userId, ct);
            await context.SaveChangesAsync(ct);

            await tx.CommitAsync(ct);

            return Result<int>.Success(receipt.Id);
        }
        catch (Exception ex)
        {
            // The logger may be null; the returned failure includes the exception message.
            _logger?.LogError(ex, "İade mal kabulü onaylanamadı (#{Id})", receiptId);
            return Result<int>.Failure($"İade mal kabulü onaylanamadı: {ex.Message}");
        }
    }
}
