/*
 * Matches an incoming e-dispatch to an existing stock transfer and receives it into the target
 * warehouse by handing off to ReceiveAsync. UUID and number are normalized, a single transfer is
 * looked up with a UUID match ranked above a number match, and its status decides the outcome:
 * Received returns success without repeating the receipt, while Cancelled or any other non-Shipped
 * status fails. For a Shipped transfer, every detail line is received at its full shipped
 * quantity. Exceptions are logged and returned as a failure result instead of being rethrown.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

public partial class StockTransferService : IStockTransferService
{
    /// <summary>
    /// Gelen bir e-İrsaliyeyi (UUID veya numara ile) sistemdeki depo transferiyle eşleştirir ve hedef depoya
    /// teslim alır: transfer zaten sevk edildiğinden (durum Shipped) düşüm yapılmaz, hedef stok sevk edilen
    /// miktar kadar girilir.
    /// </summary>
    public async Task<Result<string>> TryReceiveInboundTransferAsync(
        string? eDispatchUuid, string? despatchNumber, int userId, string receivedByName,
        CancellationToken cancellationToken = default)
    {
        // Covers context creation, both queries and the ReceiveAsync call, so failures anywhere in
        // the chain end in the catch below.
        try
        {
            // Null inputs become empty strings so the emptiness check and the query filters can
            // both compare against ""; for example, " ABC " with a null number gives uuid "ABC"
            // and number "".
            var uuid = (eDispatchUuid ?? "").Trim();
            var number = (despatchNumber ?? "").Trim();
            if (uuid == "" && number == "")
                return Result<string>.Failure("\u0130rsaliye UUID/numara bilgisi yok \u2014 depo transferi e\u015fle\u015ftirilemez.");

            // The context comes from the factory and is disposed when the method returns; only the
            // transfer id is passed on to ReceiveAsync.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // E-İrsaliyeyle takip edilen gerçek bir transfer mi? UUID önce, numara sonra.
            var match = await context.Set<StockTransfer>()
                .Where(t => (uuid != "" && t.EDispatchUUID == uuid) || (number != "" && t.TransferNumber == number))
                .OrderByDescending(t => t.EDispatchUUID == uuid)   // UUID eşleşmesi numaraya öncelikli
                .Select(t => new { t.Id, t.TransferNumber, t.Status })
                .FirstOrDefaultAsync(cancellationToken);

            // With no match, nothing is posted, so stock is never created for a transfer the
            // system does not know about.
            if (match == null)
                return Result<string>.Failure(
                    "Bu kendi depo transferiniz ancak sistemde e\u015fle\u015fen transfer bulunamad\u0131. Stok Transferleri ekran\u0131ndan transferi elle olu\u015fturun (otomatik hedef stok \u00fcretilmez — m\u00fckerrer stok riski).");

            // İptal / zaten teslim edilmiş → dokunma
            if (match.Status == TransferStatus.Received)
                return Result<string>.Success($"Depo transferi {match.TransferNumber} zaten teslim al\u0131nm\u0131\u015f (hedef stok mevcut) — i\u015flem tekrarlanmad\u0131.");
            // Cancelled is checked before the generic Shipped test so the caller gets a specific
            // reason.
            if (match.Status == TransferStatus.Cancelled)
                return Result<string>.Failure($"Depo transferi {match.TransferNumber} iptal edilmi\u015f — teslim al\u0131namaz.");

            // Yalnızca sevk edilmiş (Shipped) transferler teslim alınabilir — bizim gönderip sevk ettiğimiz
            // gerçek çıkışlar da bu durumda olur (UUID ile eşleşirse aynı transfer güvenle teslim alınır).
            if (match.Status != TransferStatus.Shipped)
                return Result<string>.Failure(
                    $"Depo transferi {match.TransferNumber} hen\u00fcz sevk edilmemi\u015f (durum: {GetStatusDisplay(match.Status)}). " +
                    $"\u00d6nce Stok Transferleri ekran\u0131ndan e-\u0130rsaliye g\u00f6nderip sevk edin, sonra teslim al\u0131n.");

            // Only the detail id and shipped quantity are read, because that is all the receive
            // DTO needs.
            var lines = await context.Set<StockTransferDetail>()
                .Where(d => d.StockTransferId == match.Id)
                .Select(d => new { d.Id, d.ShippedQuantity })
                .ToListAsync(cancellationToken);

            // ReceivedDate is taken in UTC, and a blank or whitespace receiver name is stored as
            // null rather than as an empty string.
            var dto = new ReceiveTransferDto
            {
                ReceivedById = userId,
                ReceivedByName = string.IsNullOrWhiteSpace(receivedByName) ? null : receivedByName.Trim(),
                ReceivedDate = DateTime.UtcNow,
                Notes = "Gelen e-\u0130rsaliyeden depo transferi teslim al\u0131nd\u0131.",
                Details = lines.Select(d => new ReceiveDetailDto
                {
                    DetailId = d.Id,
                    ReceivedQuantity = d.ShippedQuantity   // sevk edilen miktarın tamamı alındı
                }).ToList()
            };

            // The actual target-stock entry happens inside ReceiveAsync; its error message is
            // passed through, with a fallback when it is null.
            var receiveResult = await ReceiveAsync(match.Id, dto, cancellationToken);
            if (!receiveResult.IsSuccess)
                return Result<string>.Failure(receiveResult.ErrorMessage ?? "Depo transferi teslim al\u0131namad\u0131.");

            // The logged UUID is the trimmed value, so it is empty when the match came from the
            // number alone.
            _logger.LogInformation("Gelen depo transferi teslim al\u0131nd\u0131: {Transfer} (UUID {Uuid})",
                match.TransferNumber, uuid);
            return Result<string>.Success($"Depo transferi {match.TransferNumber} hedef depoya teslim al\u0131nd\u0131 — hedef stok giri\u015fi yap\u0131ld\u0131.");
        }
        catch (Exception ex)
        {
            // Logs the raw, untrimmed inputs as received, since the normalized values are scoped
            // inside the try block.
            _logger.LogError(ex, "Gelen depo transferi teslim al\u0131n\u0131rken hata - UUID: {Uuid}, No: {No}", eDispatchUuid, despatchNumber);
            return Result<string>.Failure($"Gelen depo transferi teslim hatas\u0131: {ex.Message}");
        }
    }
}
