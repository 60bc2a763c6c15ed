/*
 * Imports an incoming e-despatch as a goods receipt. It first rejects a despatch already imported
 * under the same UUID, then either links it to an existing receipt (one given explicitly, or the
 * single candidate at or above the score threshold) or builds a new PENDING receipt inside one
 * database transaction. For a new receipt it gathers open purchase order lines, from the requested
 * orders or from an automatic match, and spreads each matched despatch line over those lines'
 * remaining quantities after unit conversion. Leftover quantity counts as over-receipt: depending
 * on OverReceiptAction it rolls everything back with an OVER_RECEIPT| message, stays as order-less
 * lines, or is attached to an automatically created order. The e-delivery note is then linked and
 * annotated, all changes are committed together, and optional approval plus a quality-control
 * notification run after the commit.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Notifications;
using CYRIVIA.Infrastructure.Services.Purchasing;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// Returns the goods receipt id on success, whether newly created or produced by a link helper.
    /// The result carries a warning when an automatic purchase order was opened. purchaseOrderIds
    /// takes precedence over the single purchaseOrderId, and linkGoodsReceiptId takes precedence
    /// over both and over autoLinkReceipt.
    /// </summary>
    public async Task<Result<int>> ImportReceiptFromEDocumentAsync(string uuid, int supplierId, string noteNumber, DateTime noteDate, string? vehiclePlate, string? driverName, int warehouseId, int userId, List<ProductMatchResult> matchedLines, string? carrierName = null, DateTime? shippedDate = null, string? trailerPlate = null, string? driverTcNo = null, OverReceiptAction overReceiptAction = OverReceiptAction.Reject, bool autoApprove = false, int? purchaseOrderId = null, bool autoLinkReceipt = true, int? linkGoodsReceiptId = null, IReadOnlyList<int>? purchaseOrderIds = null, IReadOnlyList<string?>? extraTrailerPlates = null, bool autoMatchOrder = true)
    {
        // Every exception in the import, including those from the transaction, is turned into a
        // failure result by the outer catch instead of propagating.
        try
        {
            // One context per call holds every tracked change: the reset note, the receipt header
            // and details, and any new e-delivery note. A single transaction covers them all.
            using (var db = await _dbContextFactory.CreateDbContextAsync())
            {
                // Duplicate detection runs only for a non-blank UUID. Without one, any number of
                // receipts can be created from the same note number.
                if (!string.IsNullOrWhiteSpace(uuid))
                {
                    // The first check looks directly at goods receipts carrying this despatch
                    // UUID. Deleted and CANCELLED receipts are ignored, so cancelling a receipt
                    // allows the same despatch to be imported again.
                    var dubleKontrol = await (
                        from g in db.Set<GoodsReceipt>().AsNoTracking()
                        where g.EDespatchUUID == uuid && !g.IsDeleted && g.Status != "CANCELLED"
                        select new { g.Id, g.ReceiptNumber }).FirstOrDefaultAsync();
                    if (dubleKontrol != null)
                    {
                        return Result<int>.Failure("Bu e-İrsaliye daha önce aktarılmış — Mal Kabul: " + dubleKontrol.ReceiptNumber + " (ID: " + dubleKontrol.Id + "). " + "Satın Alma → Mal Kabul ekranından devam edin.");
                    }

                    // The second check goes through the e-delivery note. A note marked as imported
                    // only blocks the import while the receipt it points to still exists and is
                    // neither deleted nor cancelled.
                    var existing = await db.EDeliveryNotes.FirstOrDefaultAsync(e => e.UUID == uuid && e.ImportedDate != null);
                    if (existing != null && existing.GoodsReceiptId is int gid && await db.Set<GoodsReceipt>().AnyAsync(g => g.Id == gid && !g.IsDeleted && g.Status != "CANCELLED"))
                    {
                        return Result<int>.Failure("Bu e-İrsaliye daha önce aktarılmış!");
                    }

                    // The note points to a receipt that is gone, deleted or cancelled, so its
                    // import markers are cleared here. These edits are only tracked and are
                    // written by a later SaveChangesAsync on this context; an early return below
                    // discards them.
                    if (existing != null)
                    {
                        existing.ImportedDate = null;
                        existing.GoodsReceiptId = null;
                    }
                }

                // Only lines with a matched product and a positive quantity contribute product
                // ids. This list drives linking, order lookup, product data and conversions.
                List<int> productIds = matchedLines.Where(m => m.MatchedProductId.HasValue && m.SourceLine.Quantity > 0).Select(m => m.MatchedProductId!.Value).Distinct().ToList();
                // All() is true for an empty list, so an empty matchedLines also ends here with
                // the "nothing to import" failure.
                if (matchedLines.All(m => m.SourceLine.Quantity <= 0))
                {
                    return Result<int>.Failure("Aktarılabilir kalem yok — satırların miktarı sıfır veya eşleşme yapılmamış.");
                }

                // Quantities exist but none of those lines is matched to a product.
                if (productIds.Count == 0)
                {
                    return Result<int>.Failure("Eşleşen kalem yok — aktarım yapılmadı. Önce satırları ürünlerle eşleştirin.");
                }

                // An explicit receipt to link wins over everything else. No new receipt is built,
                // and a null from the helper becomes a generic failure.
                if (linkGoodsReceiptId != null && linkGoodsReceiptId > 0)
                {
                    Result<int> link = await LinkDespatchToGoodsReceiptAsync(db, linkGoodsReceiptId.Value, uuid, supplierId, noteNumber, noteDate, vehiclePlate, driverName, carrierName, shippedDate, trailerPlate, driverTcNo, extraTrailerPlates, true);
                    return link ?? Result<int>.Failure("Mal kabul bağlanamadı.");
                }

                if (autoLinkReceipt)
                {
                    // Only candidates scoring 70000 or more are kept. Linking happens only when
                    // exactly one qualifies; with zero or several, or when the helper returns
                    // null, the flow falls through to create a new receipt.
                    List<LinkableGoodsReceiptInfo> tekEslesen = (await QueryLinkableReceiptsAsync(db, supplierId, productIds, noteDate, CancellationToken.None)).Where(m => m.Score >= 70000).ToList();
                    if (tekEslesen.Count == 1)
                    {
                        Result<int>? baglandi = await LinkDespatchToGoodsReceiptAsync(db, tekEslesen[0].Id, uuid, supplierId, noteNumber, noteDate, vehiclePlate, driverName, carrierName, shippedDate, trailerPlate, driverTcNo, extraTrailerPlates, false);
                        if (baglandi != null)
                        {
                            return baglandi;
                        }
                    }
                }

                // The transaction covers the header save at the first SaveChangesAsync and
                // everything after it. That lets a rejected over-receipt or a failed auto order
                // undo the already-inserted header.
                var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // Non-positive and duplicate ids are dropped. The single purchaseOrderId is
                    // used only when the list yields nothing; for example, ids {0, 7, 7} plus
                    // purchaseOrderId 5 give targets [7].
                    List<int> targetPoIds = (purchaseOrderIds?.Where(id => id > 0).Distinct().ToList()) ?? new List<int>();
                    if (targetPoIds.Count == 0 && purchaseOrderId.HasValue && purchaseOrderId > 0)
                    {
                        targetPoIds.Add(purchaseOrderId.Value);
                    }

                    List<PurchaseOrderDetail> detaylar = new List<PurchaseOrderDetail>();
                    HashSet<int> acikUrunIds = new HashSet<int>();
                    List<string> acikEmirler = new List<string>();
                    // These two dictionaries hold, per product, the first positive order price
                    // with its tax data and the unit that price belongs to. They feed the
                    // automatic purchase order for over-received lines.
                    Dictionary<int, (decimal Price, decimal TaxRate, int? TaxId)> anaBirim_fiyatlari = new Dictionary<int, (decimal Price, decimal TaxRate, int? TaxId)>();
                    Dictionary<int, int> anaBirim_birimleri = new Dictionary<int, int>();
                    int? sonSiparisCurrency = null;
                    if (targetPoIds.Count > 0)
                    {
                        // detaylar holds the order lines that remaining quantities are allocated
                        // against. The wider query below reads every line of the target orders, so
                        // it can tell "product is on the order" apart from "product has open
                        // quantity".
                        detaylar = await QueryOpenOrderDetailsAsync(db, supplierId, productIds, targetPoIds);
                        List<int> poIdsSnapshot = targetPoIds;
                        var siparisSatirlari = await (
                            from d in db.PurchaseOrderDetails.AsNoTracking()
                            where poIdsSnapshot.Contains(d.PurchaseOrderId)
                            select new { d.ProductId, d.PurchaseOrder.OrderNumber, d.UnitId, d.UnitPrice, d.TaxRate, d.TaxId, d.PurchaseOrder.CurrencyId }).ToListAsync();
                        foreach (var d in siparisSatirlari)
                        {
                            acikUrunIds.Add(d.ProductId);
                            // A zero price is skipped, and the first positive price seen for a
                            // product is kept. Later lines for the same product never overwrite
                            // it.
                            if (d.UnitPrice > 0 && !anaBirim_fiyatlari.ContainsKey(d.ProductId))
                            {
                                anaBirim_fiyatlari[d.ProductId] = (d.UnitPrice, d.TaxRate, d.TaxId);
                                anaBirim_birimleri[d.ProductId] = d.UnitId;
                            }
                        }

                        // Currency comes from the first returned row. It is null when the target
                        // orders have no lines.
                        sonSiparisCurrency = siparisSatirlari.Select(d => (int?)d.CurrencyId).FirstOrDefault();
                        acikEmirler = siparisSatirlari.Select(d => d.OrderNumber).Distinct().ToList();
                        // The primary order for the header is the one with the most open matching
                        // lines, ties broken by the earliest requested delivery date, then the
                        // lowest id. For example, orders 5 and 7 with three lines each pick 7 when
                        // its delivery date is earlier.
                        int? enUygunEmir = detaylar.GroupBy(d => d.PurchaseOrderId).Select(g => new
                        {
                            EmirId = g.Key,
                            KalemSayisi = g.Count(),
                            TeslimTarihi = g.Min(d => d.PurchaseOrder.RequestedDeliveryDate)
                        }).OrderByDescending(x => x.KalemSayisi).ThenBy(x => x.TeslimTarihi).ThenBy(x => x.EmirId).Select(x => (int?)x.EmirId).FirstOrDefault();
                        // When no open detail matched, the caller's purchaseOrderId is kept as
                        // given.
                        purchaseOrderId = enUygunEmir.HasValue ? enUygunEmir : purchaseOrderId;
                    }
                    else if (!purchaseOrderId.HasValue && autoMatchOrder && productIds.Count > 0)
                    {
                        // Passes null in place of a target order list and takes the best order
                        // with the same ranking as above.
                        List<PurchaseOrderDetail> bulunanSatirlar = await QueryOpenOrderDetailsAsync(db, supplierId, productIds, null);
                        var gunOzetleri = bulunanSatirlar.GroupBy(d => d.PurchaseOrderId).Select(g => new
                        {
                            EmirId = g.Key,
                            KalemSayisi = g.Count(),
                            TeslimTarihi = g.Min(d => d.PurchaseOrder.RequestedDeliveryDate)
                        }).OrderByDescending(x => x.KalemSayisi).ThenBy(x => x.TeslimTarihi).ThenBy(x => x.EmirId);
                        purchaseOrderId = gunOzetleri.Select(x => (int?)x.EmirId).FirstOrDefault();
                        detaylar = bulunanSatirlar;
                        // If nothing was found, purchaseOrderId stays null and targetPoIds stays
                        // empty. Any leftover is then reported as not linked to any order.
                        if (purchaseOrderId is int bulunanEmirId && bulunanEmirId > 0)
                        {
                            // Every order that contributed an open line becomes a target, not only
                            // the best one. A despatch line can therefore be spread over several
                            // orders.
                            targetPoIds.AddRange(bulunanSatirlar.Select(d => d.PurchaseOrderId).Distinct());
                            List<int> otoPoIdler = targetPoIds.Distinct().ToList();
                            var otoSatirlar = await (
                                from d in db.PurchaseOrderDetails.AsNoTracking()
                                where otoPoIdler.Contains(d.PurchaseOrderId)
                                select new { d.ProductId, d.PurchaseOrder.OrderNumber, d.UnitId, d.UnitPrice, d.TaxRate, d.TaxId, d.PurchaseOrder.CurrencyId }).ToListAsync();
                            foreach (var d in otoSatirlar)
                            {
                                acikUrunIds.Add(d.ProductId);
                                if (d.UnitPrice > 0 && !anaBirim_fiyatlari.ContainsKey(d.ProductId))
                                {
                                    anaBirim_fiyatlari[d.ProductId] = (d.UnitPrice, d.TaxRate, d.TaxId);
                                    anaBirim_birimleri[d.ProductId] = d.UnitId;
                                }
                            }

                            sonSiparisCurrency = otoSatirlar.Select(d => (int?)d.CurrencyId).FirstOrDefault();
                            acikEmirler = otoSatirlar.Select(d => d.OrderNumber).Distinct().ToList();
                        }
                    }

                    // Remaining per order line = ordered − received − reserved, never below zero.
                    // For example, 100 ordered, 30 received and 20 reserved leave 50; with 80
                    // reserved the result is 0, not −10. The dictionary is updated as lines are
                    // allocated below.
                    Dictionary<int, decimal> rezerveByDetail = await QueryReservedByOrderDetailAsync(db, detaylar.Select(d => d.Id), CancellationToken.None);
                    Dictionary<int, decimal> remainingByDetail = detaylar.ToDictionary(d => d.Id, d => Math.Max(0m, d.OrderedQuantity - d.ReceivedQuantity - (rezerveByDetail.TryGetValue(d.Id, out decimal rezerve) ? rezerve : 0m)));
                    Dictionary<int, string> grupEmir = new Dictionary<int, string>();
                    // grupEmir maps a group key (master product id, or the product's own id) to a
                    // readable summary of products in that group that still have open quantity. It
                    // is used only in the over-receipt message.
                    if (detaylar.Count > 0)
                    {
                        var acikUrunIdListesi = detaylar.Select(d => d.ProductId).Distinct().ToList();
                        var acikUrunler = await (
                            from p in db.Products.AsNoTracking()
                            where acikUrunIdListesi.Contains(p.Id)
                            select new { p.Id, p.ProductCode, p.ProductName, p.MasterProductId }).ToListAsync();
                        // All unit codes are loaded once, so labels can be resolved without a
                        // query per product.
                        Dictionary<int, string> birimKodlari = await db.Units.AsNoTracking().Select(b => new { b.Id, b.UnitCode }).ToDictionaryAsync(b => b.Id, b => b.UnitCode);
                        foreach (var grup in acikUrunler.GroupBy(x => x.MasterProductId ?? x.Id))
                        {
                            List<string> siraliParcalar = new List<string>();
                            foreach (var u in grup)
                            {
                                decimal kalan = detaylar.Where(d => d.ProductId == u.Id).Sum(d => remainingByDetail.TryGetValue(d.Id, out decimal kalanDetay) ? kalanDetay : 0m);
                                // Products whose open lines are fully used up are left out of the
                                // summary. A group with no open product gets no entry at all.
                                if (kalan <= 0)
                                {
                                    continue;
                                }

                                // Uses the unit code of the product's first open line, or an empty
                                // string. The Trim below then removes the trailing space left by
                                // an empty code.
                                string birimKod = detaylar.Where(d => d.ProductId == u.Id).Select(d => birimKodlari.TryGetValue(d.UnitId, out string? kod) ? kod : null).FirstOrDefault() ?? string.Empty;
                                siraliParcalar.Add((u.ProductCode + " " + u.ProductName + " (kalan " + kalan.ToString("N2") + " " + birimKod + ")").Trim());
                            }

                            if (siraliParcalar.Count > 0)
                            {
                                grupEmir[grup.Key] = string.Join(" · ", siraliParcalar);
                            }
                        }
                    }

                    // Maps each matched product to its alternative-group key. An over-received
                    // product can then be looked up in grupEmir; the hint appears only when the
                    // two keys agree.
                    Dictionary<int, int> urunGruplari = new Dictionary<int, int>();
                    if (productIds.Count > 0)
                    {
                        var urunler = await (
                            from p in db.Products.AsNoTracking()
                            where productIds.Contains(p.Id)
                            select new { p.Id, p.MasterProductId }).ToListAsync();
                        urunler.ForEach(u => urunGruplari[u.Id] = AlternativeGroups.GrupAnahtari(u.MasterProductId, u.Id));
                    }

                    // The receipt number is "GI-" followed by the despatch number. The header is
                    // saved immediately so fis.Id exists for the detail rows' ReceiptId.
                    GoodsReceipt fis = new GoodsReceipt()
                    {
                        ReceiptNumber = "GI-" + noteNumber,
                        ReceiptDate = DateTime.Now,
                        PurchaseOrderId = (purchaseOrderId.HasValue && purchaseOrderId > 0) ? purchaseOrderId : null,
                        SupplierId = supplierId,
                        WarehouseId = warehouseId,
                        Status = "PENDING",
                        ReceivedBy = userId,
                        EDespatchUUID = uuid,
                        DespatchNumber = noteNumber,
                        DespatchDate = noteDate,
                        VehicleNumber = vehiclePlate,
                        TrailerPlate = trailerPlate,
                        DriverName = driverName,
                        DriverTcNo = driverTcNo,
                        CarrierName = carrierName,
                        ShippedDate = shippedDate
                    };
                    db.Set<GoodsReceipt>().Add(fis);
                    await db.SaveChangesAsync();
                    Dictionary<int, int> urunBaseUnit = new Dictionary<int, int>();
                    Dictionary<int, int> paketBoyutlari = new Dictionary<int, int>();
                    List<ProductUnitConversion> donusumler = new List<ProductUnitConversion>();
                    List<Unit> birimler = new List<Unit>();
                    if (productIds.Count > 0)
                    {
                        var urunBilgileri = await (
                            from p in db.Set<Product>().AsNoTracking()
                            where productIds.Contains(p.Id)
                            select new { p.Id, p.BaseUnitId, p.PackQuantity }).ToListAsync();
                        urunBaseUnit = urunBilgileri.ToDictionary(b => b.Id, b => b.BaseUnitId);
                        // Only products with a positive pack quantity are stored. This is the
                        // fallback multiplier for box units when no conversion exists.
                        paketBoyutlari = urunBilgileri.Where(b => b.PackQuantity > 0).ToDictionary(b => b.Id, b => b.PackQuantity!.Value);
                        // Conversions and units are loaded only when some matched line arrives in
                        // a unit other than the product's base unit, or some open order line with
                        // quantity left uses a non-base unit. Otherwise both lists stay empty.
                        if (matchedLines.Any(l => l.MatchedProductId.HasValue && l.MatchedUnitId.HasValue && l.SourceLine.Quantity > 0 && urunBaseUnit.TryGetValue(l.MatchedProductId.Value, out int satirAnaBirim) && satirAnaBirim != l.MatchedUnitId.Value) || detaylar.Any(d => remainingByDetail.TryGetValue(d.Id, out decimal detayKalan) && detayKalan > 0 && urunBaseUnit.TryGetValue(d.ProductId, out int detayAnaBirim) && detayAnaBirim != d.UnitId))
                        {
                            donusumler = await (
                                from c in db.ProductUnitConversions.AsNoTracking()
                                where !c.IsDeleted && productIds.Contains(c.ProductId)
                                select c).ToListAsync();
                            birimler = await (from u in db.Units.AsNoTracking()
                                              where !u.IsDeleted
                                              select u).ToListAsync();
                        }
                    }

                    // satirNo numbers detail rows across all despatch lines, so one despatch line
                    // split over orders takes consecutive numbers.
                    int satirNo = 1;
                    List<string> cevrilemeyenBirimler = new List<string>();
                    // The leftover total across all lines. Any positive value triggers the
                    // over-receipt handling after the loop.
                    decimal fazlaMiktar = 0m;
                    OverReceiptInfo asim = new OverReceiptInfo();
                    List<(GoodsReceiptDetail Detail, int ProductId, decimal Quantity, int UnitId)> siparissizSatirlar = new List<(GoodsReceiptDetail Detail, int ProductId, decimal Quantity, int UnitId)>();
                    // Matched lines with zero or negative quantity still enter the loop. The
                    // allocation loop then breaks at once and no leftover remains, so they produce
                    // no detail rows.
                    foreach (ProductMatchResult line in matchedLines.Where(m => m.MatchedProductId.HasValue))
                    {
                        if (line.SourceLine == null)
                        {
                            continue;
                        }

                        decimal miktar = line.SourceLine.Quantity;
                        // The line's unit is the matched unit, else the product's base unit, else
                        // the literal 1.
                        int birimId = line.MatchedUnitId ?? (urunBaseUnit.TryGetValue(line.MatchedProductId!.Value, out int varsayilanBirim) ? varsayilanBirim : 1);
                        if (line.MatchedUnitId.HasValue && urunBaseUnit.TryGetValue(line.MatchedProductId!.Value, out int anaBirim) && anaBirim != line.MatchedUnitId.Value)
                        {
                            int cevrimPid = line.MatchedProductId.Value;
                            // Converts the delivered quantity into the product's base unit using
                            // only that product's conversion rows.
                            decimal? cevrilen = UnitConversionHelper.Convert(miktar, line.MatchedUnitId.Value, anaBirim, donusumler.Where(c => c.ProductId == cevrimPid), birimler);
                            string birimKodu = (birimler.FirstOrDefault(u => u.Id == line.MatchedUnitId.Value)?.UnitCode ?? "").Trim().ToUpperInvariant();
                            // When the conversion gives nothing positive and the unit code is one
                            // of the three listed codes, the quantity is multiplied by the
                            // product's pack size. For example, 4 of that unit with pack size 12
                            // gives 48 base units.
                            if (!(cevrilen > 0) && (birimKodu == "KOL" || birimKodu == "KOLI" || birimKodu == "KOLİ") && paketBoyutlari.TryGetValue(cevrimPid, out int paketAdedi))
                            {
                                cevrilen = miktar * paketAdedi;
                            }

                            if (cevrilen > 0)
                            {
                                miktar = cevrilen.Value;
                                birimId = anaBirim;
                            }
                            else
                            {
                                // The quantity stays in the original unit, and the unit code (or
                                // "Id:" plus the unit id) is noted. It ends up in the e-delivery
                                // note's Notes.
                                cevrilemeyenBirimler.Add(!string.IsNullOrWhiteSpace(birimKodu) ? birimKodu : "Id:" + line.MatchedUnitId.Value);
                            }
                        }

                        int urunId = line.MatchedProductId!.Value;
                        List<(int? DetailId, decimal Quantity)> dagitim = new List<(int? DetailId, decimal Quantity)>();
                        decimal kalanMiktar = miktar;
                        if (detaylar.Count > 0)
                        {
                            // Greedy allocation: open order lines of this product are filled in
                            // detaylar order until the delivered quantity runs out.
                            foreach (PurchaseOrderDetail detay in detaylar.Where(d => d.ProductId == urunId))
                            {
                                if (kalanMiktar <= 0)
                                {
                                    break;
                                }

                                decimal siparisKalan = remainingByDetail.TryGetValue(detay.Id, out decimal kayitliKalan) ? kayitliKalan : 0m;
                                if (siparisKalan <= 0)
                                {
                                    continue;
                                }

                                // An order line's remaining quantity is converted into the receipt
                                // line's unit so both sides compare in the same unit. A line that
                                // cannot be converted to a positive amount is skipped.
                                decimal kalanBirimde = BirimeCevir(siparisKalan, detay.UnitId, birimId, urunId, donusumler, birimler);
                                if (kalanBirimde <= 0)
                                {
                                    continue;
                                }

                                decimal alinan = Math.Min(kalanBirimde, kalanMiktar);
                                // When the whole remaining quantity is taken, the stored remaining
                                // is deducted exactly, avoiding rounding residue from converting
                                // back. For example, 10 boxes of 12 (120 pieces) against 150
                                // delivered takes 120, sets the line to 0 and leaves 30 to carry
                                // over.
                                decimal dusulen = alinan >= kalanBirimde ? siparisKalan : BirimeCevir(alinan, birimId, detay.UnitId, urunId, donusumler, birimler);
                                dagitim.Add((detay.Id, alinan));
                                // Writing back to the shared dictionary means a later despatch
                                // line for the same product cannot claim capacity already used
                                // here.
                                remainingByDetail[detay.Id] = Math.Max(0m, siparisKalan - dusulen);
                                kalanMiktar -= alinan;
                            }
                        }

                        // Leftover quantity is classified for the message: no target orders at
                        // all, product on a target order but beyond its remaining quantity, or
                        // product absent from the target orders.
                        if (kalanMiktar > 0)
                        {
                            string urunAdi = line.MatchedProductCode ?? line.SourceLine.ProductName ?? "?";
                            fazlaMiktar += kalanMiktar;
                            if (targetPoIds.Count == 0)
                            {
                                asim.SiparisteOlmayanlar.Add("• " + urunAdi + ": " + kalanMiktar.ToString("N2") + " birim (bu irsaliye hiçbir siparişe bağlanamadı)");
                            }
                            else if (acikUrunIds.Contains(urunId))
                            {
                                asim.KalanAsanlar.Add("• " + urunAdi + ": " + kalanMiktar.ToString("N2") + " birim sipariş kalanına SIĞMIYOR");
                            }
                            else
                            {
                                string grupNotu = string.Empty;
                                // If an open order holds another product of the same group, the
                                // message adds that order's remaining summary so the user can
                                // adjust the order instead.
                                if (urunGruplari.TryGetValue(urunId, out int grupAnahtari) && grupEmir.TryGetValue(grupAnahtari, out string? grupOzeti))
                                {
                                    grupNotu = " — ancak aynı gruptan açık sipariş var: " + grupOzeti + ". Bu ürünü o sipariş satırına saymak isterseniz siparişi ürüne göre güncelleyin.";
                                }

                                asim.SiparisteOlmayanlar.Add("• " + urunAdi + ": " + kalanMiktar.ToString("N2") + " birim (bu ürün seçili siparişte yok)" + grupNotu);
                            }

                            // The leftover becomes its own receipt row with no order line.
                            dagitim.Add((null, kalanMiktar));
                        }

                        // One receipt detail row per allocation. Received and accepted quantities
                        // are equal, and the internal lot number combines the despatch number with
                        // the row number.
                        foreach ((int? detayId, decimal adet) in dagitim)
                        {
                            int satir = satirNo++;
                            GoodsReceiptDetail fisDetay = new GoodsReceiptDetail()
                            {
                                ReceiptId = fis.Id,
                                OrderDetailId = detayId,
                                LineNumber = satir,
                                ProductId = urunId,
                                SupplierLotNumber = string.IsNullOrWhiteSpace(line.SupplierLotNumber) ? null : line.SupplierLotNumber.Trim(),
                                ManufacturingDate = line.ReceiptManufacturingDate,
                                ExpiryDate = line.ReceiptExpiryDate,
                                ReceivedQuantity = adet,
                                AcceptedQuantity = adet,
                                UnitId = birimId,
                                InternalLotNumber = "GI-" + noteNumber + "-" + satir
                            };
                            db.Set<GoodsReceiptDetail>().Add(fisDetay);
                            if (!detayId.HasValue)
                            {
                                // Order-less rows are kept with their entity reference, so an
                                // automatically created order can patch OrderDetailId on the
                                // still-unsaved rows.
                                siparissizSatirlar.Add((fisDetay, urunId, adet, birimId));
                            }
                        }
                    }

                    string? otomatikSiparisNo = null;
                    // No decision (None) or Reject rolls back the whole transaction, including the
                    // header that was already saved. The OVER_RECEIPT| prefix lets the caller
                    // recognise this case and ask. Any other action keeps the order-less lines.
                    if (fazlaMiktar > 0)
                    {
                        if (overReceiptAction is OverReceiptAction.None or OverReceiptAction.Reject)
                        {
                            await transaction.RollbackAsync();
                            return Result<int>.Failure("OVER_RECEIPT|" + AsimMesajiKur(asim, fazlaMiktar, acikEmirler));
                        }

                        // Other actions, and CreateOrder with no order-less rows, leave the
                        // leftover rows without an order line.
                        if (overReceiptAction == OverReceiptAction.CreateOrder && siparissizSatirlar.Count > 0)
                        {
                            // The automatic order is built from the order-less quantities and the
                            // prices and currency collected from the target orders. The same
                            // conversions and units are passed in.
                            var otoSiparis = await CreateAutoPurchaseOrderAsync(db, supplierId, warehouseId, siparissizSatirlar.Select(s => (s.ProductId, s.Quantity, s.UnitId)).ToList(), anaBirim_fiyatlari, anaBirim_birimleri, sonSiparisCurrency, donusumler, birimler, fis.ReceiptNumber, noteNumber, noteDate, userId);
                            // A failed auto order rolls back the header and all rows, so nothing
                            // of the despatch is kept.
                            if (!otoSiparis.HasValue)
                            {
                                await transaction.RollbackAsync();
                                return Result<int>.Failure("Fazla miktar için otomatik sipariş üretilemedi — aktarım yapılmadı. Siparişi elle oluşturup tekrar deneyin veya 'Siparişsiz aktar' seçeneğini kullanın.");
                            }

                            otomatikSiparisNo = otoSiparis.Value.Item1;
                            foreach (var siparissiz in siparissizSatirlar)
                            {
                                // New order lines are matched back by (product, unit). A row with
                                // no matching key stays order-less.
                                if (otoSiparis.Value.Item2.TryGetValue((siparissiz.ProductId, siparissiz.UnitId), out int yeniDetayId))
                                {
                                    siparissiz.Detail.OrderDetailId = yeniDetayId;
                                }
                            }
                        }
                    }

                    // The note is loaded tracked, so the changes below are saved by the final
                    // SaveChangesAsync.
                    var edelivery = await db.EDeliveryNotes.FirstOrDefaultAsync(e => e.UUID == uuid);
                    // A new incoming note record is created only when none exists and the UUID is
                    // not blank. Partner tax number and name fall back to empty strings when the
                    // supplier row is missing.
                    if (edelivery == null && !string.IsNullOrWhiteSpace(uuid))
                    {
                        var partner = await (
                            from bp in db.BusinessPartners.AsNoTracking()
                            where bp.Id == supplierId
                            select new { bp.TaxNumber, bp.CompanyName }).FirstOrDefaultAsync();
                        edelivery = new EDeliveryNote()
                        {
                            UUID = uuid,
                            NoteNumber = noteNumber,
                            Type = EDeliveryNoteType.Incoming,
                            Status = EDeliveryNoteStatus.Received,
                            BusinessPartnerId = supplierId,
                            PartnerVKN = partner?.TaxNumber ?? "",
                            PartnerName = partner?.CompanyName ?? "",
                            NoteDate = noteDate,
                            DriverName = driverName,
                            VehiclePlate = vehiclePlate,
                            TrailerPlate = trailerPlate,
                            DriverTcNo = driverTcNo,
                            CreatedDate = DateTime.Now
                        };
                        db.EDeliveryNotes.Add(edelivery);
                    }

                    if (edelivery != null)
                    {
                        edelivery.GoodsReceiptId = fis.Id;
                        edelivery.ImportedDate = DateTime.Now;
                        // Trailer plate and driver id are filled only when the note has none, so
                        // existing values are never overwritten.
                        if (string.IsNullOrWhiteSpace(edelivery.TrailerPlate) && !string.IsNullOrWhiteSpace(trailerPlate))
                        {
                            edelivery.TrailerPlate = trailerPlate;
                        }

                        if (string.IsNullOrWhiteSpace(edelivery.DriverTcNo) && !string.IsNullOrWhiteSpace(driverTcNo))
                        {
                            edelivery.DriverTcNo = driverTcNo;
                        }

                        if (cevrilemeyenBirimler.Count > 0)
                        {
                            // Each unconvertible unit code appears once and is appended after any
                            // existing notes.
                            string ek = string.Join(" ", cevrilemeyenBirimler.Distinct().Select(b => "[Birim çevrilemedi: " + b + "]"));
                            edelivery.Notes = (string.IsNullOrWhiteSpace(edelivery.Notes) ? ek : (edelivery.Notes + " " + ek));
                        }

                        if (fazlaMiktar > 0)
                        {
                            // Counts the over-receipt message entries, which are one per
                            // over-received despatch line.
                            int kalemSayisi = asim.KalanAsanlar.Count + asim.SiparisteOlmayanlar.Count;
                            string fazlaNotu = otomatikSiparisNo == null
                                ? "[FAZLA TESLİM: " + kalemSayisi + " kalem siparişsiz kaydedildi]"
                                : "[FAZLA TESLİM: " + kalemSayisi + " kalem → otomatik sipariş " + otomatikSiparisNo + "]";
                            // The over-delivery tag is added only if the note does not already
                            // carry one, checked case-insensitively. A re-import therefore does
                            // not stack tags.
                            if (edelivery.Notes?.Contains("[FAZLA TESLİM", StringComparison.OrdinalIgnoreCase) != true)
                            {
                                edelivery.Notes = (string.IsNullOrWhiteSpace(edelivery.Notes) ? fazlaNotu : (edelivery.Notes + " " + fazlaNotu));
                            }
                        }

                        AppendExtraTrailerNote(edelivery, extraTrailerPlates);
                    }

                    // Runs on this context before the final save, so anything it records is
                    // committed with the receipt.
                    IslemGunluguExtensions.Denetle(db, "eBelge", "Import", "GoodsReceipts", fis.Id, "Gelen e-İrsaliye içeri alındı: " + noteNumber + " — " + edelivery?.PartnerName + " → Mal Kabul " + fis.ReceiptNumber, noteNumber, "INFO");
                    // Saves detail rows, any OrderDetailId patches from the auto order, and note
                    // changes in one step, then commits. A failure here leaves the transaction
                    // uncommitted.
                    await db.SaveChangesAsync();
                    await transaction.CommitAsync();
                    // Approval runs only after the commit, through contexts from the factory. Any
                    // exception is swallowed, so the import still reports success when approval or
                    // notification fails.
                    if (autoApprove)
                    {
                        try
                        {
                            GoodsReceiptApprovalService onayServis = new GoodsReceiptApprovalService(_dbContextFactory, null, null);
                            var sonuc = await onayServis.ApproveAsync(fis.Id, userId, CancellationToken.None);
                            // The quality-control role is notified only when approval succeeds and
                            // returns data. The sender is left null when userId is not positive.
                            if (sonuc.IsSuccess && sonuc.Data != null)
                            {
                                string baslik = "Kalite Kontrol Bekleniyor: " + sonuc.Data.ReceiptNumber;
                                string mesaj = "Satıcı: " + sonuc.Data.SupplierName + " · Sipariş: " + sonuc.Data.OrderNumber + " · " + sonuc.Data.DetailCount + " kalem karantinada muayene bekliyor.";
                                int? gonderenId = (userId > 0) ? userId : (int?)null;
                                await RoleNotifier.SendToRoleAsync(_dbContextFactory, "QUALITY_CONTROL", baslik, mesaj, NotificationCategory.Quality, NotificationPriority.High, "GoodsReceipt", sonuc.Data.ReceiptId, null, gonderenId, CancellationToken.None);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The success result carries a warning only when an automatic order was
                    // opened.
                    if (otomatikSiparisNo == null)
                    {
                        return Result<int>.Success(fis.Id);
                    }

                    return Result<int>.SuccessWithWarning(fis.Id, "Fazla teslim için otomatik sipariş açıldı: " + otomatikSiparisNo + " (tarih: " + noteDate.ToString("dd.MM.yyyy") + ").");
                }
                finally
                {
                    // Disposing the transaction without a commit, after an early return or an
                    // exception, rolls it back.
                    if (transaction != null)
                    {
                        await transaction.DisposeAsync();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Reports the innermost exception's message, so the underlying database or validation
            // error is shown instead of a wrapper.
            return Result<int>.Failure("E-Irsaliye aktarim hatasi: " + ex.GetBaseException().Message);
        }
    }
}
