/*
 * Handles documents from the Gartevia e-despatch and e-invoice inbox on the purchasing side. It
 * imports a despatch as a goods receipt by forwarding every argument to
 * ImportReceiptFromEDocumentAsync. It previews which despatch numbers already have a local receipt
 * or can be found in the inbox, and it turns a receipt's unreceived lines into inventory lots and
 * receipt transactions. It also stores learned mappings from a supplier's line key (the seller
 * product code, else the product name) to a product or an account, and from a sender key to a
 * branch partner. The instance methods that query the database open a short-lived context from the
 * factory, while the private static helpers work on a context the caller passes in, so their
 * changes belong to that caller's unit of work.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Purchasing;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gartevia e-İrsaliye/e-Fatura gelen kutusundaki belgelerin içe aktarımı: mal girişi,
/// ürün/hesap eşlemeleri ve alternatif ürün kodları.
/// </summary>
public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// A factory rather than a single context: each method below creates and disposes its own
    /// context, so separate calls never share tracked entities.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
    /// <summary>
    /// Optional. When it is null, PreviewInboxDespatchReferencesAsync skips the inbox search and
    /// returns only the local lookups.
    /// </summary>
    private readonly IEDespatchService? _eDespatchService;
    private readonly CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService? _postingService;

    /// <summary>
    /// Both services default to null, so the import service can be built with only a context
    /// factory.
    /// </summary>
    public EDocumentImportService(IDbContextFactory<CyriviaDbContext> dbContextFactory, IEDespatchService? eDespatchService = null,
        CYRIVIA.Application.Interfaces.Accounting.IAccountingPostingService? postingService = null)
    {
        _dbContextFactory = dbContextFactory;
        _eDespatchService = eDespatchService;
        _postingService = postingService;
    }

    /// <summary>Gelen e-İrsaliyeyi bekleyen mal kabulü olarak içe aktarır (ImportReceiptFromEDocumentAsync).</summary>
    public Task<Result<int>> ImportEDespatchAsync(string uuid, List<ProductMatchResult> matchedLines, int supplierId, int warehouseId,
        string noteNumber, DateTime noteDate, string? vehiclePlate = null, string? driverName = null, string? carrierName = null,
        DateTime? shippedDate = null, int? purchaseOrderId = null, bool autoApprove = false, int? linkGoodsReceiptId = null,
        bool autoLinkReceipt = false, string? trailerPlate = null, string? driverTcNo = null, int userId = 0,
        IReadOnlyList<string?>? extraTrailerPlates = null, OverReceiptAction overReceiptAction = OverReceiptAction.None,
        IReadOnlyList<int>? purchaseOrderIds = null, bool autoMatchOrder = true, int? supplierBranchId = null)
        => ImportReceiptFromEDocumentAsync(uuid, supplierId, noteNumber, noteDate, vehiclePlate, driverName, warehouseId, userId, matchedLines,
            carrierName, shippedDate, trailerPlate, driverTcNo, overReceiptAction, autoApprove, purchaseOrderId, autoLinkReceipt,
            linkGoodsReceiptId, purchaseOrderIds, extraTrailerPlates, autoMatchOrder);

    /// <summary>Tedarikçinin gönderici anahtarını bir şube cariyle eşler (öğrenilmiş şube eşlemesi).</summary>
    public async Task LearnBranchMatchAsync(int supplierId, string matchKey, string? senderName, int branchId)
    {
        // Null becomes empty and whitespace is trimmed. An empty key stores nothing, and a key
        // longer than 50 characters is cut to its first 50, so two keys that share those 50
        // characters update the same row.
        var key = (matchKey ?? "").Trim();
        if (key.Length == 0) return;
        if (key.Length > 50) key = key[..50];
        await using var context = await _dbContextFactory.CreateDbContextAsync();
        // Upsert on supplier and key. An existing row is reused, so learning the key again
        // overwrites the branch instead of adding a duplicate. A new row is added and assigned to
        // match in one expression, so the lines below fill it either way.
        var match = await context.CustomerBranchCodeMatches.FirstOrDefaultAsync(m => m.CustomerId == supplierId && m.ExternalBranchCode == key);
        if (match == null)
            context.CustomerBranchCodeMatches.Add(match = new CYRIVIA.Domain.Entities.Customer.CustomerBranchCodeMatch { CustomerId = supplierId, ExternalBranchCode = key });
        match.BranchPartnerId = branchId;
        // A blank sender name keeps any previously stored name rather than clearing it.
        if (!string.IsNullOrWhiteSpace(senderName)) match.ExternalBranchName = senderName.Trim();
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Miktarı ürünün birim çevrimlerine göre kaynak birimden hedef birime çevirir.
    /// </summary>
    private static decimal BirimeCevir(decimal miktar, int kaynakBirimId, int hedefBirimId, int productId,
        List<CYRIVIA.Domain.Entities.MDM.ProductUnitConversion> pucs, List<CYRIVIA.Domain.Entities.MDM.Unit> units)
        => OrderQuantityMath.Cevir(miktar, kaynakBirimId, hedefBirimId, productId, pucs, units);

    /// <summary>
    /// Sipariş adedini aşan ve siparişte olmayan miktarlar için bilgilendirici mesaj kurar.
    /// </summary>
    private static string AsimMesajiKur(OverReceiptInfo bilgi, decimal _toplamFazla, List<string> siparisNolari)
    {
        var sb = new StringBuilder();
        // Up to three order numbers are named; when the list is empty, a generic phrase stands in
        // for them.
        var noMetni = siparisNolari.Count > 0 ? string.Join(", ", siparisNolari.Take(3)) : "seçili sipariş";
        sb.Append($"{noMetni} için gelen miktar sipariş adedini aşıyor — sipariş miktarı AŞILAMAZ.");
        sb.Append(" Aşağıdaki miktarlar sipariş dışı kalıyor:");
        // Önce sipariş adedini aşan kalemler, ardından siparişte olmayanlar
        const int maks = 10;
        foreach (var n in bilgi.KalanAsanlar.Take(maks)) { sb.AppendLine(); sb.Append(n); }
        if (bilgi.SiparisteOlmayanlar.Count > 0)
        {
            // An empty line separates the two groups; each entry itself also starts on a new line.
            sb.AppendLine();
            foreach (var n in bilgi.SiparisteOlmayanlar.Take(maks)) { sb.AppendLine(); sb.Append(n); }
        }
        // For example, 14 over-ordered lines and 3 not-on-order lines show 10 + 3 = 13 of 17, so
        // the message ends with '… ve 4 kalem daha'.
        var gosterilen = Math.Min(bilgi.KalanAsanlar.Count, maks) + Math.Min(bilgi.SiparisteOlmayanlar.Count, maks);
        var toplam = bilgi.KalanAsanlar.Count + bilgi.SiparisteOlmayanlar.Count;
        if (toplam > gosterilen)
        {
            sb.AppendLine();
            sb.Append($"… ve {toplam - gosterilen} kalem daha");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sipariş satırı başına rezerve edilmiş miktarları tek sorguda döndürür.
    /// </summary>
    private static Task<Dictionary<int, decimal>> QueryReservedByOrderDetailAsync(CyriviaDbContext context, IEnumerable<int> orderDetailIds, CancellationToken ct = default)
        => OrderQuantityMath.RezerveByOrderDetailAsync(context, orderDetailIds, null, ct);

    /// <summary>Verilen e-İrsaliye numaralarının lokal kaydını ve Gartevia gelen kutusundaki
    /// UUID/tarih bilgisini döndürür.</summary>
    public async Task<List<IncomingDespatchRef>> PreviewInboxDespatchReferencesAsync(
        IEnumerable<string> refNumbers, int supplierId, CancellationToken ct = default)
    {
        var result = new List<IncomingDespatchRef>();
        // Blank numbers are dropped and the rest are trimmed and de-duplicated ignoring case, so '
        // ABC1' and 'abc1' give one entry, keeping the first spelling. A null input yields an
        // empty list.
        var numbers = refNumbers?
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
        if (numbers.Count == 0) return result;

        // The context lives until the method ends, covering both the local queries and the inbox
        // lookup.
        using var context = await _dbContextFactory.CreateDbContextAsync(ct);

        // 1) Önce lokal DB: bu numarayla daha önce işlenmiş (iptal/silinmemiş) irsaliye var mı.
        foreach (var no in numbers)
        {
            // This runs one query per number. Cancelled or soft-deleted receipts don't count, so a
            // number whose only receipt was cancelled moves on to the inbox search.
            var localId = await context.Set<GoodsReceipt>()
                .Where(g => g.DespatchNumber == no && g.Status != "CANCELLED" && !g.IsDeleted)
                .Select(g => (int?)g.Id)
                .FirstOrDefaultAsync(ct);
            // 0 here means there is no local receipt. Numbers with 0 are the ones searched in the
            // Gartevia inbox next.
            result.Add(new IncomingDespatchRef { Number = no, LocalGoodsReceiptId = localId ?? 0 });
        }

        // These are the same objects held in result, so setting their fields below updates the
        // returned list directly.
        var nonLocal = result.Where(r => r.LocalGoodsReceiptId == 0).ToList();
        // Returns early when every number already has a local receipt, or when no despatch service
        // was injected.
        if (nonLocal.Count == 0 || _eDespatchService == null) return result;

        // 2) Kalan numaralar Gartevia gelen kutusunda aranır.
        try
        {
            // The search covers despatches from two years back to two days ahead, and the
            // remaining numbers are passed so the inbox query is limited to them. A despatch dated
            // outside that window stays unfound.
            var summary = await _eDespatchService.GetInboxDespatchesAsync(
                DateTime.Today.AddYears(-2), DateTime.Today.AddDays(2), 0, 500,
                nonLocal.Select(r => r.Number), ct);
            // On a failed or empty response, the local-only result is returned unchanged.
            if (!summary.IsSuccess || summary.Data == null) return result;

            foreach (var r in nonLocal)
            {
                // A number with no match keeps FoundInGartevia unset and gets no UUID.
                var found = OutboxDocumentImportService.FindDespatchByNumber(summary.Data, r.Number);
                if (found == null) continue;
                r.FoundInGartevia = true;
                r.InboxUuid = found.Uuid;
                // The issue date is set only when the inbox entry carries a despatch date.
                if (found.DespatchDate.HasValue) r.IssueDate = found.DespatchDate;
            }
        }
        catch
        {
            // Gartevia'a erişilemezse yalnızca lokal sonuç döner.
        }

        return result;
    }

    /// <summary>
    /// İrsaliyenin stoğa alınmamış satırlarını lot + stok hareketi olarak kaydeder ve irsaliyeyi tamamlandı işaretler.
    /// </summary>
    private static async Task AutoReceiveGoodsReceiptAsync(CyriviaDbContext ctx, GoodsReceipt gr, CancellationToken ct)
    {
        // A cancelled receipt returns before anything is written.
        if (gr.Status == "CANCELLED") return; // İptal edilmiş irsaliye stoğa alınmaz

        // An empty receipt skips this branch because of the Count check. It falls through to the
        // loop, which adds nothing but still sets COMPLETED whatever the previous status was.
        if (gr.Details.Count > 0
            && gr.Details.All(d => d.InventoryLotId.HasValue))
        {
            // Tüm satırlar zaten stoğa alınmış: yalnızca durumu tamamla.
            if (gr.Status == "PENDING")
            {
                // Only PENDING is promoted here. Any other non-cancelled status stays as it is
                // when all lines already have lots.
                gr.Status = "COMPLETED";
                await ctx.SaveChangesAsync(ct);
            }
            return;
        }

        var backfillYapildi = false;
        foreach (var detail in gr.Details)
        {
            // Lines that already have a lot are skipped, so running this again only backfills the
            // remaining lines and never posts the same line's stock twice.
            if (detail.InventoryLotId.HasValue) continue;

            // Accepted quantity wins when it is positive, otherwise received quantity is used. For
            // example, received 12 and accepted 0 books 12 units. A line with neither quantity
            // positive gets no lot.
            var qty = detail.AcceptedQuantity > 0 ? detail.AcceptedQuantity : detail.ReceivedQuantity;
            if (qty <= 0) continue;

            // Bağlı sipariş satırı varsa kabul miktarını ekle + maliyeti fiyatlandırmak için al.
            decimal? unitCost = null;
            if (detail.OrderDetailId.HasValue && detail.OrderDetailId > 0)
            {
                var orderDetail = await ctx.PurchaseOrderDetails.FirstOrDefaultAsync(od => od.Id == detail.OrderDetailId, ct);
                if (orderDetail is not null)
                {
                    // Received quantity on the order line is capped at the ordered amount. For
                    // example, ordered 100, already received 95, and this receipt 10 gives 100,
                    // not 105.
                    orderDetail.ReceivedQuantity = Math.Min(orderDetail.OrderedQuantity,
                        orderDetail.ReceivedQuantity + qty);
                    // A zero or negative order price leaves both the lot and the transaction
                    // without a cost.
                    if (orderDetail.UnitPrice > 0)
                        unitCost = orderDetail.UnitPrice;
                }
            }

            // The lot number falls back to 'GI-{despatch number}-{line number}' when the line has
            // no internal lot number. The lot is created fully available and approved, with
            // nothing reserved or in quarantine.
            var lot = new CYRIVIA.Domain.Entities.Warehouse.InventoryLot
            {
                WarehouseId = gr.WarehouseId,
                ProductId = detail.ProductId,
                LotNumber = string.IsNullOrWhiteSpace(detail.InternalLotNumber)
                    ? $"GI-{gr.DespatchNumber}-{detail.LineNumber}" : detail.InternalLotNumber,
                ManufacturingDate = detail.ManufacturingDate,
                ExpiryDate = detail.ExpiryDate,
                Quantity = qty,
                AvailableQuantity = qty,
                ReservedQuantity = 0,
                QuarantineQuantity = 0,
                UnitId = detail.UnitId,
                QualityStatus = CYRIVIA.Domain.Enums.QualityStatus.Approved,
                UnitCost = unitCost,
                SourceType = "GoodsReceipt",
                SourceReferenceId = gr.Id,
                ReceivedDate = gr.ReceiptDate
            };
            ctx.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryLot>().Add(lot);
            // Saved once per line so the database assigns lot.Id before the line and the
            // transaction reference it.
            await ctx.SaveChangesAsync(ct);

            // Linking the line to its lot is what makes a later run skip this line.
            detail.InventoryLotId = lot.Id;

            // The receipt transaction mirrors the lot's quantity, unit, lot number and cost.
            // TotalCost is qty × unitCost, for example 12 × 3.50 = 42.00, and stays null when no
            // cost was found.
            ctx.Set<CYRIVIA.Domain.Entities.Warehouse.InventoryTransaction>().Add(
                new CYRIVIA.Domain.Entities.Warehouse.InventoryTransaction
                {
                    WarehouseId = gr.WarehouseId,
                    ProductId = detail.ProductId,
                    TransactionType = CYRIVIA.Domain.Enums.InventoryTransactionType.Receipt,
                    TransactionDate = gr.ReceiptDate,
                    Quantity = qty,
                    UnitId = detail.UnitId,
                    LotNumber = lot.LotNumber,
                    ReferenceType = "GoodsReceipt",
                    ReferenceId = gr.Id,
                    UnitCost = unitCost,
                    TotalCost = unitCost.HasValue ? qty * unitCost.Value : (decimal?)null,
                    TransactedBy = 0,
                    IsAccounted = false
                });
            backfillYapildi = true;
        }

        // The receipt is marked COMPLETED even when no line produced a lot, for example when every
        // remaining line has zero quantity. The following save writes the status, the pending
        // transactions and the order-line updates.
        gr.Status = "COMPLETED";
        if (backfillYapildi || gr.Status == "COMPLETED") await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Asıl ürün için sıradaki alternatif ürün kodunu ('-A{nn}') önerir.</summary>
    public async Task<string> NextAlternativeCodeAsync(int masterProductId, CancellationToken ct = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(ct);
        var kod = await context.Products.AsNoTracking()
            .Where(p => p.Id == masterProductId)
            .Select(p => p.ProductCode)
            .FirstOrDefaultAsync(ct);
        // An unknown product, or a product with a blank code, yields an empty string.
        if (string.IsNullOrWhiteSpace(kod)) return string.Empty;
        // The public overload excludes nothing beyond the codes already stored.
        return await NextAlternativeCodeAsync(context, kod, new HashSet<int>(), ct);
    }

    /// <summary>Asıl ürün (master) kodu için kullanılmayan sonraki '-A{nn}' kodunu üretir.</summary>
    private static async Task<string> NextAlternativeCodeAsync(
        CyriviaDbContext context, string masterKod, ISet<int> haric, CancellationToken ct)
    {
        // Loads every product code starting with '{master}-A', including rows that global query
        // filters would hide, so those codes still count as taken.
        var prefix = masterKod + "-A";
        var mevcut = await context.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.ProductCode.StartsWith(prefix))
            .Select(p => p.ProductCode)
            .ToListAsync(ct);
        // Starts from the numbers the caller already excludes. It then adds each suffix that is
        // all digits and greater than zero, so 'X-A3x' and 'X-A00' are ignored, while 'X-A1' and
        // 'X-A01' both take number 1.
        var kullanimda = new HashSet<int>(haric);
        foreach (var kod in mevcut)
        {
            var ek = kod.Length > prefix.Length ? kod.Substring(prefix.Length) : "";
            if (ek.Length > 0 && ek.All(char.IsDigit) && int.TryParse(ek, out var nn) && nn > 0)
                kullanimda.Add(nn);
        }
        // Picks the lowest free number and fills gaps. For example, with X-A01, X-A02 and X-A04
        // taken, the result is X-A03. Numbers up to 99 are padded to two digits, and from 100 they
        // are written in full, such as X-A100.
        var sira = 1;
        while (kullanimda.Contains(sira)) sira++;
        return prefix + (sira <= 99
            ? sira.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
            : sira.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Eşleme anahtarı: tedarikçi ürün kodu varsa o, yoksa ürün adı.</summary>
    public static string MatchKeyOf(string? sellerProductCode, string? productName)
    {
        // The seller code wins whenever it is non-blank. A code of ' 123 ' with name 'Vida' gives
        // '123', a blank code gives 'Vida', and both blank give an empty string, which the save
        // methods treat as nothing to store.
        var code = (sellerProductCode ?? "").Trim();
        return code.Length > 0 ? code : (productName ?? "").Trim();
    }

    /// <summary>Tedarikçi satırı (kod / ad) ile bir ürün arasındaki eşlemeyi kaydeder.</summary>
    public async Task SaveProductMatchAsync(int businessPartnerId, string? supplierProductCode, string supplierProductName,
        int productId, string? debitAccountOverride = null)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync();
        // The key replaces the code parameter, so a line without a seller code is stored with its
        // product name in SupplierProductCode.
        supplierProductCode = MatchKeyOf(supplierProductCode, supplierProductName);
        if (string.IsNullOrWhiteSpace(supplierProductCode)) return;

        // The lookup by partner and key makes this an upsert: saving the same key again overwrites
        // the existing mapping instead of adding a row.
        var existing = await context.EDocumentProductMatches
            .FirstOrDefaultAsync(m => m.BusinessPartnerId == businessPartnerId && m.SupplierProductCode == supplierProductCode);

        // Boş/whitespace gelen → hesap kodu kaldırılır.
        var trimmedDebit = string.IsNullOrWhiteSpace(debitAccountOverride) ? null : debitAccountOverride.Trim();
        if (existing is not null)
        {
            existing.ProductId = productId;
            existing.SupplierProductName = supplierProductName;
            existing.LineType = "Product";                       // ürün moduna geçer
            // A null argument also clears any stored account code, so a caller that wants to keep
            // an override must pass it again.
            existing.AccountCode = trimmedDebit;
        }
        else
        {
            context.EDocumentProductMatches.Add(new EDocumentProductMatch
            {
                BusinessPartnerId = businessPartnerId,
                SupplierProductCode = supplierProductCode,
                SupplierProductName = supplierProductName,
                ProductId = productId,
                LineType = "Product",
                AccountCode = trimmedDebit
            });
        }
        // Saves both the insert and the update paths.
        await context.SaveChangesAsync();
    }

    /// <summary>Tedarikçi satırı (kod / ad) ile bir muhasebe hesabı arasındaki eşlemeyi kaydeder.</summary>
    public async Task SaveAccountMatchAsync(int businessPartnerId, string? supplierProductCode, string supplierProductName,
        string lineType, string accountCode)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync();
        // Uses the same key rule as product matches, so a product mapping and an account mapping
        // for one supplier line share a single row.
        supplierProductCode = MatchKeyOf(supplierProductCode, supplierProductName);
        if (string.IsNullOrWhiteSpace(supplierProductCode)) return;

        var existing = await context.EDocumentProductMatches
            .FirstOrDefaultAsync(m => m.BusinessPartnerId == businessPartnerId && m.SupplierProductCode == supplierProductCode);

        if (existing is not null)
        {
            existing.SupplierProductName = supplierProductName;
            // A blank line type falls back to 'Expense'.
            existing.LineType = string.IsNullOrWhiteSpace(lineType) ? "Expense" : lineType;
            existing.AccountCode = accountCode;                   // hesap moduna geçer: ürün bağı kaldırılır
            // The product link is cleared so this row no longer points at a product after
            // switching to account mode.
            existing.ProductId = null;
        }
        else
        {
            context.EDocumentProductMatches.Add(new EDocumentProductMatch
            {
                BusinessPartnerId = businessPartnerId,
                SupplierProductCode = supplierProductCode,
                SupplierProductName = supplierProductName,
                ProductId = null,
                LineType = string.IsNullOrWhiteSpace(lineType) ? "Expense" : lineType,
                AccountCode = accountCode
            });
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Bu UUID'li faturanın aktarım kaydı hâlâ canlı mı?
    /// </summary>
    public async Task<bool> IsInvoiceImportedAsync(string uuid)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync();
        // Delegates to IsImportTargetAliveAsync on a fresh context, which is disposed once the
        // check returns.
        return await IsImportTargetAliveAsync(context, uuid);
    }

    /// <summary>
    /// Bu UUID'li irsaliyenin aktarım kaydı hâlâ canlı mı?
    /// </summary>
    public async Task<bool> IsDespatchImportedAsync(string uuid)
    {
        using var context = await _dbContextFactory.CreateDbContextAsync();
        // Delegates to IsDespatchTargetAliveAsync on a fresh context, which is disposed once the
        // check returns.
        return await IsDespatchTargetAliveAsync(context, uuid);
    }
}
