/*
 * Reads the first worksheet of a customer's Excel order matrix into a preview of product columns
 * and store rows, then links each column to a catalog product and each store row to one of the
 * customer's branches. ParseAsync hashes the file to find an earlier batch, then picks a layout: a
 * forced template, the first active XLSX template whose signature matches, or DefaultLayout. It
 * reads columns left to right and rows top to bottom. Products are matched through _importService;
 * branches go through a ladder of learned codes, exact names, embedded codes, word sets and fuzzy
 * similarity. Found branch matches are saved, addresses and a pallet product attached, totals
 * recalculated and warnings added.
 */
using ClosedXML.Excel;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    /// <summary>
    /// Needs an existing file and a non-deleted customer, otherwise it throws; a templateId must
    /// name an active XLSX template of this customer. Most failures end in
    /// InvalidOperationException; softer problems are collected in preview.Warnings and the preview
    /// is still returned.
    /// </summary>
    public async Task<BulkOrderImportPreview> ParseAsync(
        int customerId,
        string filePath,
        CancellationToken ct = default,
        int? templateId = null)
    {
        if (!File.Exists(filePath)) throw new FileNotFoundException("Dosya bulunamadı.", filePath);
        // The bytes are read once and used both for the hash and for the workbook, so both see
        // identical content.
        var fileBytes = await File.ReadAllBytesAsync(filePath, ct);
        // Hex SHA-256 of the raw bytes; any byte change, even a re-save with the same cells, gives
        // a different hash and so no duplicate hit.
        var hash = Convert.ToHexString(SHA256.HashData(fileBytes));

        // One context serves the whole parse, including the save of learned branch matches further
        // down.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        var customer = await db.Set<BusinessPartner>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == customerId && !p.IsDeleted, ct)
            ?? throw new InvalidOperationException($"Müşteri bulunamadı (Id={customerId}).");

        var preview = new BulkOrderImportPreview
        {
            CustomerId   = customerId,
            CustomerName = customer.CompanyName,
            FilePath     = filePath,
            FileName     = Path.GetFileName(filePath),
            FileHash     = hash,
        };

        // Aynı dosya daha önce (tüm aktarımlardan) içe aktarıldı mı?
        var dupBatch = await db.BulkOrderImportBatches.AsNoTracking()
            .Where(b => b.CustomerId == customerId && b.FileHash == hash
                     && !b.IsDeleted && b.OrderCount > 0)
            .OrderByDescending(b => b.ImportedAt)
            .FirstOrDefaultAsync(ct);
        // Keyed by store row id (external code, or name when the code is empty) and used near the
        // end to deselect rows already imported; stays null when there is no earlier batch, no
        // stored JSON or unreadable JSON.
        Dictionary<string, string>? prevResults = null;
        if (dupBatch != null)
        {
            preview.DuplicateBatchInfo = $"Bu dosya {dupBatch.ImportedAt:dd.MM.yyyy HH:mm} tarihinde " +
                                         $"{dupBatch.OrderCount} siparişle içe aktarılmış.";
            if (!string.IsNullOrWhiteSpace(dupBatch.StoreResultsJson))
            {
                try
                {
                    // A failed deserialization is swallowed, so the duplicate notice is still
                    // shown but no rows are marked.
                    prevResults = System.Text.Json.JsonSerializer
                        .Deserialize<Dictionary<string, string>>(dupBatch.StoreResultsJson);
                }
                catch { /* eski/bozuk kayıt — satır işaretçileri kullanılmaz */ }
            }
        }

        // No ordering is applied, so when several templates' signatures match, the one the
        // database returns first wins.
        var templates = await db.CustomerOrderImportTemplates.AsNoTracking()
            .Where(t => t.CustomerId == customerId && t.IsActive && !t.IsDeleted
                     && t.FileType == "XLSX")
            .ToListAsync(ct);

        // Only the first worksheet is read; any other sheets are ignored.
        using var wb = new XLWorkbook(new MemoryStream(fileBytes));
        var ws = wb.Worksheets.First();
        BulkOrderTemplateLayout? layout = null;

        // The forced id is looked up in the filtered list, so an inactive, deleted, non-XLSX or
        // other customer's template throws here.
        if (templateId.HasValue)
        {
            // Belirlenmiş şablon — imza doğrulaması atlanır.
            var forced = templates.FirstOrDefault(t => t.Id == templateId.Value)
                ?? throw new InvalidOperationException($"Şablon bulunamadı (Id={templateId}).");
            layout = DeserializeLayout(forced.LayoutJson)
                      ?? throw new InvalidOperationException(
                          $"'{forced.TemplateName}' şablonunun düzeni okunamadı.");
            preview.TemplateId   = forced.Id;
            preview.TemplateName = forced.TemplateName;
        }
        else
        {
            foreach (var tpl in templates)
            {
                var l = DeserializeLayout(tpl.LayoutJson);
                // Templates with unreadable layout JSON are skipped silently rather than failing
                // the parse.
                if (l is null) continue;
                if (!SignatureMatches(ws, l)) continue;
                layout = l;
                preview.TemplateId   = tpl.Id;
                preview.TemplateName = tpl.TemplateName;
                break;
            }

            // Built-in fallback, tried only after every customer template failed; TemplateId stays
            // null in this case.
            if (layout is null && SignatureMatches(ws, DefaultLayout))
            {
                layout = DefaultLayout;
                preview.TemplateName = "Yerleşik Matris (Örnekmarket düzeni)";
            }

            if (layout is null)
                throw new InvalidOperationException(
                    "Dosya, müşterinin kayıtlı şablonlarıyla veya yerleşik matris şablonuyla eşleşmedi. " +
                    "Beklenen düzen: A3=ÜRÜN KODU, A5=KOLİ İÇİ, 7. satırdan itibaren mağaza satırları.");
        }
        preview.Layout = layout;

        // --- Ürün kolonları (soldan sağa, boş hücreyle dur) ---
        int storeCol = XLHelper.GetColumnNumberFromLetter(layout.StoreColumn);
        // Clamped to at least 1 so a zero or negative step cannot make the loop stand still.
        int step = Math.Max(1, layout.ProductColumnStep);
        // Stops at the first empty code cell or after 200 steps; e.g. first column 3 with step 2
        // reads columns 3, 5, 7 and so on.
        for (int c = layout.FirstProductColumn; c < layout.FirstProductColumn + step * 200; c += step)
        {
            string code = CellText(ws, layout.ProductCodeRow, c).Trim();
            if (string.IsNullOrWhiteSpace(code)) break;

            // A row number of 0 or less means the layout has no such row, giving 0, which the
            // product card may replace after matching.
            decimal upc = layout.UnitsPerCaseRow > 0
                ? CellDecimal(ws, layout.UnitsPerCaseRow, c, preview.Warnings) : 0m;
            decimal cpp = layout.CasesPerPalletRow > 0
                ? CellDecimal(ws, layout.CasesPerPalletRow, c, preview.Warnings) : 0m;

            // A zero pallet count is stored as null so the product card's value can fill it in
            // later through ??=.
            preview.Products.Add(new BulkImportProductColumn
            {
                ColumnIndex  = c,
                ExternalCode = code,
                ExternalName = CellText(ws, layout.ProductNameRow, c).Trim(),
                UnitsPerCase = upc,
                CasesPerPallet = cpp > 0 ? cpp : null,
            });
        }
        if (preview.Products.Count == 0)
            throw new InvalidOperationException($"Ürün kolonu bulunamadı (satır {layout.ProductCodeRow}, kolon {layout.FirstProductColumn}+).");

        // --- Mağaza satırları ---
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        // Counts named rows with no positive quantity; they only produce one summary warning.
        int emptyQtyRows = 0;
        // LastRowUsed is null on an empty sheet, giving 0 so the loop does not run.
        for (int r = layout.DataStartRow; r <= lastRow; r++)
        {
            // Checked per row because large sheets can have many rows.
            ct.ThrowIfCancellationRequested();
            string name = CellText(ws, r, storeCol).Trim();

            // Yalnız miktar > 0 olan hücreler; boş/sıfırlar "talep yok" demek
            var cases = new Dictionary<int, decimal>();
            // Quantities are read before the name check so an unnamed row that still holds
            // quantities can be reported; zero and negative values are dropped.
            foreach (var p in preview.Products)
            {
                var q = CellDecimal(ws, r, p.ColumnIndex, preview.Warnings);
                if (q > 0) cases[p.ColumnIndex] = q;
            }

            // Rows without a name are skipped; a warning is added only when they carry quantities.
            if (string.IsNullOrWhiteSpace(name))
            {
                if (cases.Count > 0)
                    preview.Warnings.Add($"Satır {r}: mağaza adı boş ama miktar var — satır ATLANDI.");
                continue;
            }

            // Atlanacak satır işaretçileri
            var upperName = TrUpper(name);
            // Both sides go through TrUpper and are compared as substrings, so a marker matches
            // anywhere in the store text.
            if (layout.SkipRowMarkers.Any(m => upperName.Contains(TrUpper(m))))
                continue;

            // Named rows with no positive quantity produce no order and are only counted.
            if (cases.Count == 0)
            {
                emptyQtyRows++;
                continue;
            }

            // Mağaza kodu düzenin regex'iyle ayrılır, geri kalanı mağaza adıdır.
            // Format uymazsa tüm ad ham olarak kalır.
            string extCode;
            string extName;
            // Group 1 of the layout's regex is the store code; the name is whatever follows the
            // whole match, trimmed of spaces, hyphens and en dashes.
            var mShop = Regex.Match(name, layout.StoreCodeRegex);
            // A pattern with no capturing group counts as no match, so the whole text stays the
            // name.
            if (mShop.Success && mShop.Groups.Count > 1)
            {
                extCode = mShop.Groups[1].Value.Trim();
                extName = name[(mShop.Index + mShop.Length)..].Trim(' ', '-', '–');
                // When nothing follows the code, the full original text is kept as the name.
                if (string.IsNullOrWhiteSpace(extName)) extName = name; // güvenlik
            }
            else
            {
                // An empty code makes later lookups and row ids fall back to the name.
                extCode = "";
                extName = name;
            }

            preview.Stores.Add(new BulkImportStoreRow
            {
                RowNumber    = r,
                ExternalCode = extCode,
                ExternalName = extName,
                CasesByColumn = cases,
            });
        }
        // Every row may have been skipped, e.g. only marker rows or rows with blank names.
        if (preview.Stores.Count == 0)
            throw new InvalidOperationException("Miktar içeren mağaza satırı bulunamadı.");
        if (emptyQtyRows > 0)
            preview.Warnings.Add($"{emptyQtyRows} mağaza satırında hiç miktar yok — sipariş üretilmeyecek.");

        // --- Ürün eşleme ---
        var pseudoRows = preview.Products.Select((p, i) => new IncomingLineItem
        {
            LineNumber        = i + 1,
            SellerProductCode = p.ExternalCode,
            ProductName       = p.ExternalName,
            Quantity          = 1m,
            UnitCode          = "C62",
        }).ToList();

        // Each product column was turned into a one-unit line item numbered from 1 so the existing
        // line matcher can be reused; RowNumber i + 1 maps each result back to its column below.
        var matches = await _importService.MatchProductsAsync(pseudoRows, customerId, false);
        // Distinct ids let one query load the catalog data for all matched columns.
        var matchedIds = matches.Where(m => m.MatchedProductId != null)
            .Select(m => m.MatchedProductId!.Value).Distinct().ToList();

        // Eşleşen ürünler tek sorguda çekilir — birim için BaseUnitId,
        // koli içi ve palet varsayılanları için PackQuantity / CasesPerPallet.
        var productInfo = await db.Set<CYRIVIA.Domain.Entities.MDM.Product>()
            .Where(p => matchedIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.PackQuantity, p.CasesPerPallet })
            .AsNoTracking()
            .ToListAsync(ct);

        for (int i = 0; i < preview.Products.Count; i++)
        {
            var col = preview.Products[i];
            // A column with no result keeps its Excel values untouched, including a zero
            // units-per-case.
            var m = matches.FirstOrDefault(x => x.RowNumber == i + 1);
            if (m is not null)
            {
                // The matcher's candidates, or a new empty list, replace the column's list so a
                // rejected match can be inserted at its front.
                col.Candidates = m.Candidates ?? new();
                if (m.MatchedProductId is int pid)
                {
                    var prod         = productInfo.FirstOrDefault(x => x.Id == pid);
                    var resultReason = m.MatchReason;

                    // "Onceki eslestirme" = ogrenilmis referans, atlamaz.
                    // Diger her esleme ayrica ad benzerligi kontrolunden gecer.
                    var trusted      = m.MatchReason == "Onceki eslestirme";
                    // Only a previously learned match skips the name check; such columns are also
                    // not learned again on commit.
                    if (!trusted)
                    {
                        var name = m.MatchedProductName ?? prod?.ProductName ?? "";
                        // A code hit whose names score below CandidateThreshold is demoted to the
                        // first candidate and the column stays unmatched.
                        var sim  = NameSimilarity.Score(col.ExternalName, name);
                        if (sim < CandidateThreshold)
                        {
                            // Adlar benzemiyor: ürün bağlanmaz, yalnız aday olarak gösterilir
                            col.Candidates.Insert(0, new ProductMatchCandidate
                            {
                                ProductId       = pid,
                                ProductCode     = m.MatchedProductCode ?? prod?.ProductCode ?? "",
                                ProductName     = name,
                                BaseUnitId      = m.MatchedUnitId ?? prod?.BaseUnitId,
                                Score           = sim,
                            });
                            preview.Warnings.Add(
                                $"'{col.ExternalCode}' kodu '{name}' ürünüyle eşleşti ama adlar benzemiyor " +
                                $"({m.MatchReason}) — kod çakışması olabilir, elle doğrulayın.");
                            // Skips binding and price resolution; the column keeps only its
                            // candidates.
                            continue; // ürünü bağlama, kullanıcı elle seçsin
                        }
                    }

                    col.ProductId       = pid;
                    col.ProductCode     = m.MatchedProductCode ?? prod?.ProductCode;
                    col.ProductName     = m.MatchedProductName ?? prod?.ProductName;
                    col.UnitId          = m.MatchedUnitId ?? prod?.BaseUnitId;
                    col.MatchReason     = resultReason;
                    // Non-learned matches are flagged so the commit step can record them.
                    col.LearnOnCommit   = !trusted;
                    // Excel'de koli içi girilmemişse ürünün PackQuantity'sini kullan
                    if (col.UnitsPerCase <= 0)
                        col.UnitsPerCase = prod?.PackQuantity ?? 1m;
                    else if (prod?.PackQuantity is > 0 and int packQty
                             && col.UnitsPerCase != packQty
                             && TrUpper(layout.QuantityUnit) == "CASE")
                    {
                        // Warned only for case quantities with a positive card value, because only
                        // then does units-per-case scale the order; e.g. Excel 12 against card 6
                        // keeps 12.
                        col.PackMismatchWarning = $"Excel koli içi {col.UnitsPerCase:0.##} ≠ ürün kartı {packQty} — Excel değeri esas alındı.";
                    }
                    // Excel'den palet değeri gelmediyse ürün kartındakini al
                    col.CasesPerPallet ??= prod?.CasesPerPallet is int cpPallet ? (decimal?)cpPallet : null;

                    // Fiyat ve iskonto çözümlemesi
                    var totalCases = preview.Stores.Sum(s => s.CasesByColumn.TryGetValue(col.ColumnIndex, out var q) ? q : 0m);
                    // Summed over all stores; in CASE layouts cases become units, e.g. 10 cases at
                    // 12 per case give 120, otherwise the cell values are used directly.
                    var totalQty = TrUpper(layout.QuantityUnit) == "CASE"
                        ? totalCases * col.UnitsPerCase
                        : totalCases;

                    // Price and discount are resolved once per column on the whole file's
                    // quantity, not per store.
                    await ResolvePriceAndDiscountAsync(customerId, col, totalQty, preview.Warnings, ct);
                }
                else if (col.UnitsPerCase <= 0)
                {
                    // Eşleşme yoksa kullanıcı önizlemede seçebilsin diye koli içi 1 kabul edilir.
                    col.UnitsPerCase = 1m;
                }
            }
        }

        // --- Şube eşleme ---
        // Öğrenilmiş eşleme: daha önce onaylanmış harici kod → şube eşlemesi varsa öncelikli kullanılır.
        var branchRefs = await db.CustomerBranchCodeMatches.AsNoTracking()
            .Where(m => m.CustomerId == customerId && m.IsActive && !m.IsDeleted)
            .ToListAsync(ct);

        // Branches are active, non-deleted partners whose parent is this customer.
        var branches = await db.Set<BusinessPartner>()
            .Where(p => p.ParentCustomerId == customerId && !p.IsDeleted && p.IsActive)
            .Select(p => new { p.Id, p.PartnerCode, p.CompanyName })
            .AsNoTracking()
            .ToListAsync(ct);
        var branchSet = branches.Select(b => b.Id).ToHashSet();

        var learnedByKey = new Dictionary<string, CustomerBranchCodeMatch>();
        foreach (var branchRef in branchRefs)
        {
            // Learned entries pointing at branches outside this set are dropped; TryAdd keeps the
            // first entry when two share a key.
            if (branchSet.Contains(branchRef.BranchPartnerId))
                learnedByKey.TryAdd(BranchKey(branchRef.ExternalBranchCode), branchRef);
        }

        // Ad → şube lookup'ı (aynı adı taşıyan birden fazla şube birebir eşlenmez)
        var branchByName = new Dictionary<string, (int Id, string Name)>();
        // Names seen more than once are recorded so step 2 never binds them, even though the first
        // one stays in branchByName.
        var duplicateBranchNames = new HashSet<string>();
        foreach (var branch in branches)
        {
            // Same TrUpper and Trim normalisation as the store name gets in step 2, so the keys
            // compare equal.
            var nameKey = TrUpper(branch.CompanyName.Trim());
            if (!branchByName.TryAdd(nameKey, (branch.Id, branch.CompanyName)))
                duplicateBranchNames.Add(nameKey);
        }

        // Kelime kümesi eşleyicisi: sıra bağımsız tam küme eşleşmesi, kapsama, bulanık aday
        var customerNoiseSet = BuildTokenSet(preview.CustomerName, null);
        // Words of the customer's own name are passed as noise; branches left with no words take
        // no part in steps 4 and 5.
        var branchWordSets = branches
            .Select(b => (Id: b.Id, Name: b.CompanyName.Trim(), Set: BuildTokenSet(b.CompanyName, customerNoiseSet)))
            .Where(x => x.Set.Count > 0)
            .ToList();

        // Collects only rule-based matches from steps 2 to 5; fuzzy matches from step 6 are
        // flagged with LearnOnCommit instead.
        var toLearn = new List<(string Code, string Name, int PartnerId)>();
        foreach (var store in preview.Stores)
        {
            // Same code-or-name key as the row id used for earlier batch results.
            var key = string.IsNullOrWhiteSpace(store.ExternalCode) ? store.ExternalName : store.ExternalCode;

            // 1. Öğrenilmiş eşleme (DB)
            if (learnedByKey.TryGetValue(BranchKey(key), out var learned))
            {
                // First always finds the branch, since learnedByKey holds only entries whose
                // branch is in branches.
                var match = branches.First(x => x.Id == learned.BranchPartnerId);
                store.BranchPartnerId = match.Id;
                store.BranchName      = match.CompanyName;
                store.MatchReason     = "Öğrenilmiş eşleme";
                continue;
            }

            // 2. Tam ad eşleşmesi (tek eşleşen cari varsa)
            if (!string.IsNullOrWhiteSpace(store.ExternalName)
                && TrUpper(store.ExternalName.Trim()) is var extUpper
                && !duplicateBranchNames.Contains(extUpper)
                && branchByName.TryGetValue(extUpper, out var byName))
            {
                store.BranchPartnerId = byName.Id;
                store.BranchName      = byName.Name;
                store.MatchReason     = "Ad birebir eşleşti";
                toLearn.Add((key, store.ExternalName, byName.Id));
                continue;
            }

            // 3. Excel adında " AA-NN" kodu varsa, cari adlarında aynı kod geçen aramalar (tek eşleşme)
            if (store.ExternalCode.Length >= 3)
            {
                // Kelime sınırı korunur: "AA-1" kodu "AA-12" şubesine yapışmasın
                var codePattern = @"(?<!\d)" + Regex.Escape(store.ExternalCode) + @"(?!\d)";
                // Lookarounds stop a shorter code matching inside a longer number, as the comment
                // above says.
                var codeMatches = branches
                    .Where(b => Regex.IsMatch(TrUpper(b.CompanyName), codePattern))
                    .ToList();

                // Exactly one hit binds; none or several leave the row for the word-set steps.
                if (codeMatches.Count == 1)
                {
                    store.BranchPartnerId = codeMatches[0].Id;
                    store.BranchName      = codeMatches[0].CompanyName;
                    store.MatchReason     = "Kod eşleşmesi";
                    toLearn.Add((key, store.ExternalName, codeMatches[0].Id));
                    continue;
                }

                // Several hits become candidates with a fixed 0.9 score; later steps may still
                // bind the row.
                if (codeMatches.Count > 1)
                {
                    store.Candidates = codeMatches
                        .Select(b => new BulkImportBranchCandidate { BranchPartnerId = b.Id, BranchName = b.CompanyName, Score = 0.9 })
                        .ToList();
                }
            }

            // 4-5. Kelime kümesi: sıra bağımsız tam küme / tam kapsama
            if (store.BranchPartnerId is null && !string.IsNullOrWhiteSpace(store.ExternalName))
            {
                // Built with the same noise words as the branch sets so the customer's name does
                // not inflate overlap.
                var extSet = BuildTokenSet(store.ExternalName, customerNoiseSet);

                // 4. Tam küme eşleşmesi
                if (extSet.Count > 0)
                {
                    // SetEquals ignores word order and repeats, so two names with the same words
                    // in another order are equal.
                    var setMatches = branchWordSets
                        .Where(b => b.Set.SetEquals(extSet))
                        .ToList();
                    if (setMatches.Count == 1)
                    {
                        store.BranchPartnerId = setMatches[0].Id;
                        store.BranchName      = setMatches[0].Name;
                        store.MatchReason     = "Ad kelime eşleşmesi";
                        toLearn.Add((key, store.ExternalName, setMatches[0].Id));
                        continue;
                    }

                    // 5. Tam kapsama: kümelerden biri diğerini tamamen içeriyor
                    if (setMatches.Count == 0)
                    {
                        // Containment in either direction counts, so a shorter store name can
                        // match a longer branch name and vice versa.
                        var supersetMatches = branchWordSets
                            .Where(b => b.Set.IsSubsetOf(extSet) || extSet.IsSubsetOf(b.Set))
                            .ToList();
                        if (supersetMatches.Count == 1)
                        {
                            store.BranchPartnerId = supersetMatches[0].Id;
                            store.BranchName      = supersetMatches[0].Name;
                            store.MatchReason     = "Ad kelime eşleşmesi (kısmi)";
                            toLearn.Add((key, store.ExternalName, supersetMatches[0].Id));
                            continue;
                        }

                        if (supersetMatches.Count > 1 && store.Candidates.Count == 0)
                        {
                            // Candidate score is Jaccard overlap; e.g. store words {A, B} and
                            // branch words {A, B, C} give 2 / 3 ≈ 0.67.
                            store.Candidates = supersetMatches
                                .Select(b => new BulkImportBranchCandidate
                                {
                                    BranchPartnerId = b.Id,
                                    BranchName      = b.Name,
                                    Score           = (double)extSet.Intersect(b.Set).Count() / extSet.Union(b.Set).Count(),
                                })
                                .OrderByDescending(c => c.Score)
                                .ToList();
                        }
                    }
                    else if (store.Candidates.Count == 0)
                    {
                        // Several branches with identical word sets are ambiguous, so they are
                        // offered at 0.95 instead of being bound.
                        store.Candidates = setMatches
                            .Select(b => new BulkImportBranchCandidate
                            {
                                BranchPartnerId = b.Id,
                                BranchName      = b.Name,
                                Score           = 0.95,
                            })
                            .ToList();
                    }
                }
            }

            // 6. Bulanık ad eşleme: eşik üstündeki adaylar gösterilir,
            // yeterince güçlü ve baskın tek aday otomatik bağlanır.
            if (store.BranchPartnerId is null && !string.IsNullOrWhiteSpace(store.ExternalName))
            {
                // Scored against all branches, including ones dropped from branchWordSets for
                // having no words.
                var scored = branches
                    .Select(b => new { b, score = CYRIVIA.Shared.Extensions.NameSimilarity.Score(store.ExternalName, b.CompanyName) })
                    .Where(x => x.score >= CandidateThreshold)
                    .OrderByDescending(x => x.score)
                    .ToList();

                // The top five become candidates only if no earlier step supplied any.
                if (store.Candidates.Count == 0)
                    store.Candidates = scored.Take(5).Select(x => new BulkImportBranchCandidate
                    {
                        BranchPartnerId = x.b.Id, BranchName = x.b.CompanyName, Score = x.score,
                    }).ToList();

                var first = scored.FirstOrDefault();
                if (first is not null && first.score >= StrongMatchThreshold)
                {
                    // The leader binds only if it stands alone or beats the runner-up by
                    // DominanceMargin; e.g. 0.92 against 0.85 is a gap of 0.07.
                    if (scored.Count == 1 || (first.score - scored[1].score) >= DominanceMargin)
                    {
                        store.BranchPartnerId = first.b.Id;
                        store.BranchName = first.b.CompanyName;
                        store.MatchReason = $"Ad benzerliği %{first.score * 100:N0}";
                        // Fuzzy matches are not saved during parse; the flag leaves that to the
                        // commit.
                        store.LearnOnCommit = true;
                    }
                }
            }
        }

        // --- Yeni eşleşmeleri kaydet (ad → şube, bir daha elle eşlenmesin) ---
        if (toLearn.Count > 0)
        {
            try
            {
                foreach (var (code, name, partnerId) in toLearn)
                    await LearnBranchMatchInternalAsync(db, customerId, code, name, partnerId, ct);

                // One SaveChanges for all learned matches; if it fails none are stored, the
                // tracker is cleared and the rows keep their matches in the preview.
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Eşzamanlı aktarımda aynı eşleme zaten kaydedilmiş olabilir — geç
                db.ChangeTracker.Clear();
            }
        }

        var resolvedBranchIds = preview.Stores
            .Where(s => s.BranchPartnerId.HasValue)
            .Select(s => s.BranchPartnerId!.Value)
            .Distinct()
            .ToList();

        // Only active shipping addresses attached to the resolved branches as BusinessPartner
        // entities are loaded, in one query.
        var resolvedAddresses = await db.Set<Domain.Entities.MDM.Address>()
            .AsNoTracking()
            .Where(a => a.EntityType == "BusinessPartner"
                     && resolvedBranchIds.Contains(a.EntityId)
                     && a.IsShippingAddress
                     && a.IsActive && !a.IsDeleted)
            .Select(a => new { a.Id, a.EntityId, a.IsDefault })
            .ToListAsync(ct);

        foreach (var store in preview.Stores.Where(s => s.BranchPartnerId.HasValue))
        {
            // The default address is preferred; without one any shipping address is taken, and
            // null leaves the row without a shipping address.
            var addr = resolvedAddresses
                .Where(a => a.EntityId == store.BranchPartnerId!.Value)
                .OrderByDescending(a => a.IsDefault)
                .FirstOrDefault();
            store.ShippingAddressId = addr?.Id;
        }

        // --- Zaten aktarılmış satırları işaretle (yeniden aktarımı önlemek için) ---
        // Önceki aktarımda kaydedilen sonuç satır kimliğine göre gösterilir.
        if (prevResults is { Count: > 0 })
        {
            foreach (var s in preview.Stores)
            {
                var rowId = string.IsNullOrWhiteSpace(s.ExternalCode) ? s.ExternalName : s.ExternalCode;
                // Uses the same code-or-name id as the branch lookup key.
                if (prevResults.TryGetValue(rowId, out var info))
                {
                    s.CommitInfo = "Önceki aktarım: " + info;
                    // Rows already imported are deselected so they are not imported again by
                    // default.
                    s.IsSelected = false;
                }
            }
        }

        // --- Palet ürünü: öğrenilmiş eşleme, yoksa tek "PALET" ürünü ---
        var palletProducts = await db.Set<Product>()
            .Where(p => p.IsActive && !p.IsDeleted && p.ProductName.Contains("PALET"))
            .Select(p => new { p.Id, p.ProductCode, p.ProductName })
            .AsNoTracking()
            .ToListAsync(ct);
        // Candidates are any active products whose name contains PALET.
        if (palletProducts.Count > 0)
        {
            var palletIds = palletProducts.Select(p => p.Id).ToList();
            // A product this customer was previously matched to among those candidates takes
            // priority.
            var learnedPalletId = await db.EDocumentProductMatches
                .Where(m => m.BusinessPartnerId == customerId && m.ProductId != null
                         && palletIds.Contains(m.ProductId.Value))
                .Select(m => m.ProductId)
                .FirstOrDefaultAsync(ct);
            // Without a learned match the pallet product is chosen only when exactly one candidate
            // exists.
            var palletId = learnedPalletId ?? (palletProducts.Count == 1 ? (int?)palletProducts[0].Id : null);
            if (palletId.HasValue)
                await ApplyPalletProductAsync(preview, palletId.Value, ct);
        }

        // Warned only when a pallet line is requested and no pallet product could be chosen.
        if (preview.AddPalletLine && preview.PalletProductId is null)
            preview.Warnings.Add("Palet ürünü otomatik belirlenemedi — palet satırı için üstteki combo'dan seçin (veya seçeneği kapatın).");

        // Run after every product, branch and pallet decision so the totals reflect them.
        RecalculateTotals(preview);

        var unmatched = preview.Products.Where(p => !p.IsMatched).ToList();
        if (unmatched.Count > 0)
            preview.Warnings.Add($"Eşleşmeyen ürün kodu ({unmatched.Count}): {string.Join(", ", unmatched.Select(p => p.ExternalCode))} — önizlemede elle eşleyin.");
        // Counts stores that every matching step left without a branch.
        var unmatchedBranch = preview.Stores.Count(s => !s.IsMatched);
        if (unmatchedBranch > 0)
            preview.Warnings.Add($"{unmatchedBranch} mağaza satırı şubeyle eşleşmedi — önizlemede elle eşleyin.");
        // Matched stores without a shipping address are counted separately, as they cannot become
        // orders.
        var noShipCount = preview.Stores.Count(s => s.IsMatched && !s.HasShippingAddress);
        if (noShipCount > 0)
            preview.Warnings.Add($"{noShipCount} şubede SEVK adresi yok — sipariş oluşturulamaz, şube kartından adres ekleyin.");
        // Pack mismatches are repeated in the shared list, prefixed with the column's Excel name.
        foreach (var mismatch in preview.Products.Where(p => p.PackMismatchWarning != null))
            preview.Warnings.Add($"'{mismatch.ExternalName}': {mismatch.PackMismatchWarning}");

        return preview;
    }
}
