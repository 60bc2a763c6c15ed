/*
 * Matches incoming e-document line items to active catalogue products and returns one result per
 * line, in input order. Each line goes through a fixed cascade that stops at the first hit: the
 * supplier's learned matches, buyer product code, seller or legacy code, barcode table, product
 * GTIN, then name similarity. Products, barcodes, units and the supplier's learned matches are
 * loaded once up front, and every per-line lookup runs in memory. Afterwards every result gets a
 * master product name for its candidates, a fallback unit and a tax. Automatic matches queued
 * through LearnMatch are then saved as new supplier match records on the same context.
 */
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class EDocumentImportService : IEDocumentImportService
{
    // Ad benzerliği eşikleri (toplu sipariş aktarımındaki eşleştirmeyle aynı değerler).
    private const double StrongMatchThreshold = 0.78;
    /// <summary>
    /// Name scores below this are not kept as candidates at all, so a line with nothing at or above
    /// 0.40 gets an empty candidate list.
    /// </summary>
    private const double CandidateThreshold = 0.40;
    /// <summary>
    /// The best name score must beat the runner-up by at least this much to auto-match. For
    /// example, 0.85 against 0.72 differs by 0.13 and matches, while 0.85 against 0.80 differs by
    /// 0.05 and does not.
    /// </summary>
    private const double DominanceMargin = 0.10;

    /// <summary>Otomatik eşleşen kalemi tedarikçi hafızasına yazılmak üzere sıraya alır (anahtar: MatchKeyOf).</summary>
    private static void LearnMatch(ProductMatchResult result, HashSet<string> learnedSellerCodes,
        List<(string SellerCode, int ProductId, string Name)> matchesToLearn, int? supplierId)
    {
        // Nothing is learned without a supplier, a matched product id and a source line, because
        // the stored record is keyed by supplier.
        if (!supplierId.HasValue || result.MatchedProductId is not int productId || result.SourceLine == null) return;
        var key = MatchKeyOf(result.SourceLine.SellerProductCode, result.SourceLine.ProductName);
        // An empty key is skipped. The case-insensitive set makes HashSet.Add return false for a
        // key already queued in this call, so two lines with the same key yield one record, and
        // the first line's product wins.
        if (key.Length == 0 || !learnedSellerCodes.Add(key)) return;
        // The name falls back to the key itself when the line has no product name.
        matchesToLearn.Add((key, productId, result.SourceLine.ProductName ?? key));
    }

    /// <summary>
    /// Every result starts as MatchType None and is returned that way unless one of the steps below
    /// fills it in.
    /// </summary>
    public async Task<List<ProductMatchResult>> MatchProductsAsync(List<IncomingLineItem> lines, int? supplierId = null, bool autoLearn = true, bool autoCreateUnits = false, bool isStockTaking = false)
    {
        // One context serves all reads and the final save, and it is disposed when the method
        // returns.
        using var ctx = await _dbContextFactory.CreateDbContextAsync();
        var results = new List<ProductMatchResult>();

        // TEDARIKCI OGRENME HAFIZASI: bu kalem bu tedarikciden onceden
        // eslestirildiyse diger eslestirme adimlarindan once direkt dondurulur.
        List<CYRIVIA.Domain.Entities.Integration.EDocumentProductMatch> previousMatches = new();
        if (supplierId.HasValue)
        {
            // Loaded once per call, so the per-line memory check below is an in-memory search
            // rather than a query per line.
            previousMatches = await ctx.EDocumentProductMatches
                .AsNoTracking()
                .Where(m => m.BusinessPartnerId == supplierId.Value)
                .ToListAsync();
        }

        // The whole active, non-deleted catalogue is projected into memory, because the
        // name-similarity step has to score every product.
        var products = await ctx.Set<Product>()
            .Where(p => p.IsActive && !p.IsDeleted)
            .Select(p => new
            {
                p.Id,
                p.ProductCode,
                p.ProductName,
                p.GTIN,
                p.LegacyCode,
                p.BaseUnitId,
                p.ListPrice,
                StandardCost = p.StandardCost,
                p.MasterProductId
            })
            .AsNoTracking()
            .ToListAsync();

        var barcodes = await ctx.Set<ProductBarcode>()
            .Where(b => b.IsActive && !b.IsDeleted)
            .Select(b => new { b.ProductId, b.Barcode, b.GTIN })
            .AsNoTracking()
            .ToListAsync();

        var units = await ctx.Set<Unit>()
            .Where(u => u.IsActive && !u.IsDeleted)
            .Select(u => new { u.Id, u.UnitCode, u.UnitName })
            .AsNoTracking()
            .ToListAsync();

        // Keys that differ only by case are treated as the same key, matching the case-insensitive
        // memory lookup.
        var learnedSellerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matchesToLearn = new List<(string SellerCode, int ProductId, string Name)>();

        foreach (var line in lines)
        {
            var result = new ProductMatchResult
            {
                LineNumber = line.LineNumber,
                SourceLine = line,
                MatchType = ProductMatchType.None
            };

            var lineMatchKey = MatchKeyOf(line.SellerProductCode, line.ProductName);
            // The memory is consulted only when a supplier is given and the line produces a
            // non-blank key.
            if (!string.IsNullOrWhiteSpace(lineMatchKey) && supplierId.HasValue)
            {
                // The first record whose SupplierProductCode equals the key, ignoring case, is
                // used.
                var prevMatch = previousMatches.FirstOrDefault(m =>
                    string.Equals(m.SupplierProductCode, lineMatchKey, StringComparison.OrdinalIgnoreCase));
                if (prevMatch != null)
                {
                    // If the learned product is no longer in the active list, no continue is
                    // reached and the line falls through to the code and name steps.
                    if (prevMatch.ProductId.HasValue)
                    {
                        var prevProduct = products.FirstOrDefault(p => p.Id == prevMatch.ProductId.Value);
                        if (prevProduct != null)
                        {
                            result.MatchedProductId = prevProduct.Id;
                            result.MatchedProductCode = prevProduct.ProductCode;
                            result.MatchedProductName = prevProduct.ProductName;
                            result.MatchedUnitId = prevProduct.BaseUnitId;
                            result.MatchType = ProductMatchType.Auto;
                            result.MatchReason = "Onceki eslestirme";
                            // Onceki eslestirmede hesap kodu tanimliysa varsayilan borc hesabini ezer.
                            if (!string.IsNullOrWhiteSpace(prevMatch.AccountCode))
                                result.DebitAccountOverride = prevMatch.AccountCode.Trim();
                            // Hits from memory are not passed to LearnMatch, since their key is
                            // already stored.
                            results.Add(result);
                            continue;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(prevMatch.AccountCode))
                    {
                        // An account-only record with no product turns the line into an account
                        // line, Expense unless the record names a type, and leaves it without a
                        // product. A record with neither product nor account falls through.
                        result.LineType = string.IsNullOrWhiteSpace(prevMatch.LineType) ? "Expense" : prevMatch.LineType;
                        result.AccountCode = prevMatch.AccountCode;
                        result.AccountName = Accounting.PurchaseLineAccountResolver.AccountName(prevMatch.AccountCode);
                        result.MatchType = ProductMatchType.Auto;
                        result.MatchReason = "Onceki hesap eslestirmesi";
                        results.Add(result);
                        continue;
                    }
                }
            }

            if (!string.IsNullOrEmpty(line.BuyerProductCode))
            {
                // The buyer's code is compared only against ProductCode, ignoring case, and the
                // first product in list order wins.
                var match = products.FirstOrDefault(p => p.ProductCode.Equals(line.BuyerProductCode, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    result.MatchedProductId = match.Id;
                    result.MatchedProductCode = match.ProductCode;
                    result.MatchedProductName = match.ProductName;
                    result.MatchedUnitId = match.BaseUnitId;
                    result.MatchType = ProductMatchType.Auto;
                    result.MatchReason = "Alici urun kodu";
                    LearnMatch(result, learnedSellerCodes, matchesToLearn, supplierId);
                    results.Add(result);
                    continue;
                }
            }

            if (!string.IsNullOrEmpty(line.SellerProductCode))
            {
                // The seller's code may equal either the product code or the legacy code, ignoring
                // case.
                var match = products.FirstOrDefault(p =>
                    p.ProductCode.Equals(line.SellerProductCode, StringComparison.OrdinalIgnoreCase) ||
                    (p.LegacyCode != null && p.LegacyCode.Equals(line.SellerProductCode, StringComparison.OrdinalIgnoreCase)));
                if (match != null)
                {
                    result.MatchedProductId = match.Id;
                    result.MatchedProductCode = match.ProductCode;
                    result.MatchedProductName = match.ProductName;
                    result.MatchedUnitId = match.BaseUnitId;
                    result.MatchType = ProductMatchType.Auto;
                    result.MatchReason = "Tedarikci urun kodu";
                    LearnMatch(result, learnedSellerCodes, matchesToLearn, supplierId);
                    results.Add(result);
                    continue;
                }
            }

            if (!string.IsNullOrEmpty(line.SellerProductCode))
            {
                // The barcode check uses ordinal, case-sensitive equality on either the Barcode or
                // the GTIN column.
                var barcodeMatch = barcodes.FirstOrDefault(b => b.Barcode == line.SellerProductCode || b.GTIN == line.SellerProductCode);
                if (barcodeMatch != null)
                {
                    // A barcode row whose product is not in the active list does not match. The
                    // line then falls to the product GTIN check below.
                    var match = products.FirstOrDefault(p => p.Id == barcodeMatch.ProductId);
                    if (match != null)
                    {
                        result.MatchedProductId = match.Id;
                        result.MatchedProductCode = match.ProductCode;
                        result.MatchedProductName = match.ProductName;
                        result.MatchedUnitId = match.BaseUnitId;
                        result.MatchType = ProductMatchType.Auto;
                        result.MatchReason = "Barkod/GTIN";
                        LearnMatch(result, learnedSellerCodes, matchesToLearn, supplierId);
                        results.Add(result);
                        continue;
                    }
                }

                var gtinMatch = products.FirstOrDefault(p => p.GTIN != null && p.GTIN == line.SellerProductCode);
                if (gtinMatch != null)
                {
                    result.MatchedProductId = gtinMatch.Id;
                    result.MatchedProductCode = gtinMatch.ProductCode;
                    result.MatchedProductName = gtinMatch.ProductName;
                    result.MatchedUnitId = gtinMatch.BaseUnitId;
                    result.MatchType = ProductMatchType.Auto;
                    result.MatchReason = "GTIN";
                    LearnMatch(result, learnedSellerCodes, matchesToLearn, supplierId);
                    results.Add(result);
                    continue;
                }
            }

            // AD BENZERLIGI: urun adi bos/kisa ise kalem aciklamasi ile denenir.
            var nameForMatch = !string.IsNullOrEmpty(line.ProductName) && line.ProductName.Length > 3
                ? line.ProductName
                : (!string.IsNullOrWhiteSpace(line.Description) ? line.Description : line.ProductName);
            // A product name of three characters or fewer is swapped for the description. For
            // example, "Su" with the description "Maden suyu 200ml" scores the description. If
            // both are short, name matching is skipped.
            if (!string.IsNullOrEmpty(nameForMatch) && nameForMatch.Length > 3)
            {
                // Every product is scored against the chosen text, and survivors are sorted best
                // first.
                var scored = products
                    .Select(p => new { p, s = NameSimilarity.Score(nameForMatch, p.ProductName) })
                    .Where(x => x.s >= CandidateThreshold)
                    .OrderByDescending(x => x.s)
                    .ToList();

                var best = scored.FirstOrDefault();
                // %99.9 ve uzeri skor kesin eslesme sayilir; digerlerinde esik ve
                // ikinci adaya gore fark aranir.
                var isBarcodeMatch = best != null && best.s >= 0.999;
                // A score of 0.999 or more wins outright. Otherwise the best score needs at least
                // 0.78 and must either be the only candidate or lead the second by 0.10. A lone
                // 0.78 auto-matches, while 0.90 against 0.85 stays unmatched with candidates.
                var isStrong = best != null
                    && (isBarcodeMatch
                        || (best.s >= StrongMatchThreshold && (scored.Count == 1 || (best.s - scored[1].s) >= DominanceMargin)));

                // Up to five candidates are attached even when the line auto-matches. A missing
                // list price is replaced with the standard cost.
                result.Candidates = scored
                    .Take(5)
                    .Select(x => new ProductMatchCandidate
                    {
                        ProductId = x.p.Id,
                        ProductCode = x.p.ProductCode,
                        ProductName = x.p.ProductName,
                        GTIN = x.p.GTIN,
                        BaseUnitId = x.p.BaseUnitId,
                        ListPrice = x.p.ListPrice ?? x.p.StandardCost,
                        Score = x.s,
                        MasterProductId = x.p.MasterProductId
                    })
                    .ToList();

                if (isStrong)
                {
                    result.MatchedProductId = best!.p.Id;
                    result.MatchedProductCode = best.p.ProductCode;
                    result.MatchedProductName = best.p.ProductName;
                    result.MatchedUnitId = best.p.BaseUnitId;
                    result.MatchType = ProductMatchType.Auto;
                    result.MatchReason = $"Ad benzerligi %{best.s * 100:N0}";
                    LearnMatch(result, learnedSellerCodes, matchesToLearn, supplierId);
                    results.Add(result);
                    continue;
                }
            }

            // Lines that reach this point keep MatchType None, possibly with candidates for manual
            // choice.
            results.Add(result);
        }

        // Master urun adaylarinin adlarini doldur.
        var allMids = results.SelectMany(r => r.Candidates).Where(c => c.MasterProductId.HasValue)
            .Select(c => c.MasterProductId!.Value).Distinct().ToList();
        // All candidates share one lookup query. Master products are read without the active
        // filter, so inactive masters still get their names.
        if (allMids.Count > 0)
        {
            var midsLocal = allMids;
            var mp = await ctx.Set<Product>().Where(p => midsLocal.Contains(p.Id))
                .Select(p => new { p.Id, p.ProductName }).AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.ProductName);
            foreach (var c in results.SelectMany(r => r.Candidates))
            {
                if (c.MasterProductId.HasValue && mp.TryGetValue(c.MasterProductId.Value, out var mn))
                    c.MasterProductName = mn;
            }
        }

        // Birimi belirlenmeyen kalemlerde kalemin kendi birim kodu, bulunamazsa C62/AD kullanilir.
        foreach (var r in results)
        {
            // Lines matched to a product already carry its base unit and are skipped here.
            if (r.MatchedUnitId != null || r.SourceLine == null) continue;
            // The line's own unit code is tried first, ignoring case. Otherwise the first unit
            // coded C62 or AD is used, and MatchedUnitId stays null when neither exists.
            var unitMatch = units.FirstOrDefault(u => u.UnitCode.Equals(r.SourceLine.UnitCode, StringComparison.OrdinalIgnoreCase));
            if (unitMatch != null)
                r.MatchedUnitId = unitMatch.Id;
            else
                r.MatchedUnitId = units.FirstOrDefault(u => u.UnitCode == "C62" || u.UnitCode == "AD")?.Id;
        }

        // Taxes are loaded only after matching, since every line needs one regardless of how it
        // matched.
        var taxes = await ctx.Set<Tax>()
            .Where(t => t.IsActive && !t.IsDeleted)
            .Select(t => new { t.Id, t.Rate, t.TaxType })
            .AsNoTracking()
            .ToListAsync();

        foreach (var result in results)
        {
            if (result.SourceLine != null)
            {
                var rate = result.SourceLine.TaxPercent;
                // A KDV tax with the exact rate is preferred, and any tax type with that rate is
                // the fallback. For example, rate 10 with a KDV 10 and another 10 present picks
                // KDV. If no rate matches, MatchedTaxId is null.
                var taxMatch = taxes.FirstOrDefault(t => t.TaxType == "KDV" && t.Rate == rate)
                             ?? taxes.FirstOrDefault(t => t.Rate == rate);
                result.MatchedTaxId = taxMatch?.Id;
            }
        }

        // With autoLearn off, matches are still returned but nothing is written.
        if (autoLearn && supplierId.HasValue && matchesToLearn.Count > 0)
        {
            foreach (var m in matchesToLearn)
            {
                // Each queued key costs one existence query. Existing records are left unchanged,
                // not updated to the new product.
                var exists = await ctx.EDocumentProductMatches.AnyAsync(x =>
                    x.BusinessPartnerId == supplierId.Value &&
                    x.SupplierProductCode == m.SellerCode);
                if (!exists)
                {
                    // New records are always stored as product lines without an account code.
                    ctx.EDocumentProductMatches.Add(new EDocumentProductMatch
                    {
                        BusinessPartnerId = supplierId.Value,
                        SupplierProductCode = m.SellerCode,
                        SupplierProductName = m.Name,
                        ProductId = m.ProductId,
                        LineType = "Product",
                        AccountCode = null
                    });
                }
            }
            // All inserts are committed in one save at the end.
            await ctx.SaveChangesAsync();
        }

        // Each input line appends exactly one result, so the results list lines up with the input
        // by position.
        return results;
    }
}
