/*
 * Supports bulk order import from Excel sheets. It fills price, tax and discount data into shared
 * product column objects. RecalculateTotals then turns each store's per-column quantities into
 * case, unit, pallet and money totals from whatever prices those columns hold at that moment. Each
 * database method opens and disposes its own context from the factory. The learning path only
 * stages changes in the internal method and commits them in the public wrapper. The cell helpers
 * turn read or parse failures into empty text or zero, and all text comparisons use Turkish
 * upper-casing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.Sales;

public partial class BulkOrderImportService : IBulkOrderImportService
{
    private const double StrongMatchThreshold = 0.78;
    private const double CandidateThreshold = 0.40;
    private const double DominanceMargin = 0.10;
    private const int MinBranchCodeLengthForContainment = 3;

    // Türkçe büyük harf kuralı: i→İ, ı→I (CultureInfo.InvariantCulture bunu yapmıyor).
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Property names are matched case-insensitively, so stored layout JSON binds whatever casing
    /// its keys use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // Şube adı eşleştirmesinde ayırt edici sayılmayan kelimeler (bkz. BuildTokenSet).
    private static readonly HashSet<string> BranchNoiseTokens = new(StringComparer.Ordinal)
    {
        "DEPO", "DEPOSU", "ŞUBE", "SUBE", "ŞUBESİ", "SUBESI", "MAĞAZA", "MAGAZA", "MAĞAZASI", "MAGAZASI", "MARKET"
    };

    /// <summary>
    /// The factory lets each method create a short-lived context instead of sharing one across
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPriceService _priceService;
    private readonly ICustomerDiscountService _discountService;
    private readonly IEDocumentImportService _importService;
    private readonly IServiceScopeFactory _scopeFactory;

    public BulkOrderImportService(IDbContextFactory<CyriviaDbContext> contextFactory, IPriceService priceService, ICustomerDiscountService discountService, IEDocumentImportService importService, IServiceScopeFactory scopeFactory)
    {
        _contextFactory = contextFactory;
        _priceService = priceService;
        _discountService = discountService;
        _importService = importService;
        _scopeFactory = scopeFactory;
    }

    // ---- Şablon / kolon yerleşimi ------------------------------------------------------
    private static BulkOrderTemplateLayout DefaultLayout => new()
    {
        SignatureCells = new() { new BulkOrderSignatureCell { Cell = "A3", Contains = "ÜRÜN KODU" }, new BulkOrderSignatureCell { Cell = "A5", Contains = "KOLİ" } },
    };

    // ---- Fiyat / iskonto ---------------------------------------------------------------
    private async Task ResolvePriceAndDiscountAsync(int customerId, BulkImportProductColumn col, decimal totalQuantity, List<string> warnings, CancellationToken ct)
    {
        // A column with no resolved product is left untouched.
        if (col.ProductId is not int pid) return;

        // The total quantity is passed so that quantity-dependent prices can apply.
        var price = await _priceService.GetSalesPriceAsync(customerId, pid, totalQuantity, ct);
        if (price.IsSuccess && price.Data != null)
        {
            col.UnitPrice = price.Data.UnitPrice;
            col.TaxRate = price.Data.TaxRate;
            col.TaxId = price.Data.TaxId;
            col.PriceSource = price.Data.PriceSource;
            // A zero price is kept on the column but flagged, so totals for that product come out
            // as zero.
            if (col.UnitPrice <= 0m)
                warnings.Add($"'{col.ProductName}' için fiyat 0 döndü ({col.PriceSource}) — fiyat listesini kontrol edin.");
        }
        else
        {
            // Returning here skips the discount reset below, so DiscountPercentage and
            // EffectiveUnitPrice keep whatever values they held before.
            warnings.Add("'" + col.ProductName + "' için fiyat çözülemedi: " + price.ErrorMessage);
            return;
        }

        // These are reset so that RecalculateTotals falls back to UnitPrice whenever no discount
        // applies, because it treats an EffectiveUnitPrice of 0 as "no discount".
        col.DiscountPercentage = 0m;
        col.EffectiveUnitPrice = 0m;
        if (col.UnitPrice > 0m)
        {
            try
            {
                var discount = await _discountService.CalculateDiscountAsync(customerId, pid, col.UnitPrice, totalQuantity, ct);
                // Only a positive total discount is applied; a failed or zero result leaves the
                // list price in effect.
                if (discount.IsSuccess && discount.Data != null && discount.Data.TotalDiscountPercentage > 0m)
                {
                    col.DiscountPercentage = discount.Data.TotalDiscountPercentage;
                    col.EffectiveUnitPrice = discount.Data.FinalPrice;
                    warnings.Add($"'{col.ProductName}': müşteri iskontosu %{col.DiscountPercentage:0.##} uygulanacak (siparişe motor yazar).");
                }
            }
            catch
            {
                // İskonto hesaplanamazsa liste fiyatıyla devam edilir.
            }
        }
    }

    // ---- Toplamlar ---------------------------------------------------------------------
    public void RecalculateTotals(BulkOrderImportPreview preview)
    {
        // The unit comparison ignores case, so "case" and "Case" both mean the quantities are
        // cases; any other value means they are units.
        var quantityIsCases = TrUpper(preview.Layout.QuantityUnit) == "CASE";
        var addPallet = preview.AddPalletLine && preview.PalletProductId.HasValue;
        // ToDictionary throws if two products share a ColumnIndex.
        var productsByColumn = preview.Products.ToDictionary(p => p.ColumnIndex);

        foreach (var store in preview.Stores)
        {
            decimal cases = 0m, units = 0m, pallets = 0m, net = 0m, tax = 0m;
            var palletLines = 0;
            foreach (var entry in store.CasesByColumn)
            {
                // Quantities in columns with no matching product add nothing to any total.
                if (!productsByColumn.TryGetValue(entry.Key, out var product)) continue;

                var qty = entry.Value;
                // A UnitsPerCase of zero or less counts as 1. With 12 units per case, 5 cases give
                // 60 units; in unit mode, 30 units give 2.5 cases.
                var lineUnits = quantityIsCases ? qty * (product.UnitsPerCase > 0m ? product.UnitsPerCase : 1m) : qty;
                var lineCases = quantityIsCases ? qty : qty / (product.UnitsPerCase > 0m ? product.UnitsPerCase : 1m);
                cases += lineCases;
                units += lineUnits;
                // Fractional pallets are summed, but pallet lines are rounded up per product. For
                // example, 30 cases at 40 per pallet add 0.75 pallets and 1 pallet line, so two
                // such products give 1.5 pallets but 2 pallet lines.
                if (product.CasesPerPallet is decimal perPallet && perPallet > 0m)
                {
                    pallets += lineCases / perPallet;
                    palletLines += (int)Math.Ceiling(lineCases / perPallet);
                }
                // The discounted price wins when it is set; otherwise the list price is used.
                var unitPrice = product.EffectiveUnitPrice > 0m ? product.EffectiveUnitPrice : product.UnitPrice;
                var lineNet = lineUnits * unitPrice;
                net += lineNet;
                // TaxRate is a percentage, so 18 adds 18% of the line net.
                tax += lineNet * product.TaxRate / 100m;
            }

            // PalletLineQty is recorded even when no pallet charge is added.
            store.PalletLineQty = palletLines;
            // A pallet charge is added only when the pallet line is enabled, a pallet product is
            // chosen and at least one pallet line exists.
            if (addPallet && palletLines > 0)
            {
                var palletNet = palletLines * preview.PalletUnitPrice;
                net += palletNet;
                tax += palletNet * preview.PalletTaxRate / 100m;
            }

            store.TotalCases = cases;
            store.TotalUnits = units;
            // Rounding happens once per store. Total is rounded from the unrounded net plus tax,
            // so it can differ by a cent from SubtotalNet plus TaxAmount.
            store.TotalPallets = Math.Round(pallets, 1);
            store.SubtotalNet = Math.Round(net, 2);
            store.TaxAmount = Math.Round(tax, 2);
            store.Total = Math.Round(net + tax, 2);
        }
    }

    // ---- Palet ürünü -------------------------------------------------------------------
    public async Task<List<BulkImportPalletProductInfo>> GetPalletProductCandidatesAsync(CancellationToken ct = default)
    {
        // Returns active, not-deleted products whose name contains PALET, sorted by code and read
        // without tracking.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.Set<Product>()
            .Where(p => p.IsActive && !p.IsDeleted && p.ProductName.Contains("PALET"))
            .OrderBy(p => p.ProductCode)
            .Select(p => new BulkImportPalletProductInfo { Id = p.Id, ProductCode = p.ProductCode, ProductName = p.ProductName })
            .AsNoTracking()
            .ToListAsync(ct);
    }

    // ---- Şube kodu öğrenme -------------------------------------------------------------
    public async Task LearnBranchMatchAsync(int customerId, string externalBranchCode, string externalBranchName, int branchPartnerId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        try
        {
            // The internal method only stages the insert or update; it is saved here right away.
            await LearnBranchMatchInternalAsync(context, customerId, externalBranchCode, externalBranchName, branchPartnerId, ct);
            await context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Öğrenilen eşleşme yazılamazsa akış bozulmaz.
        }
    }

    private static async Task LearnBranchMatchInternalAsync(CyriviaDbContext context, int customerId, string externalBranchCode, string externalBranchName, int branchPartnerId, CancellationToken ct)
    {
        // externalBranchCode must not be null, and a blank code is ignored.
        var code = externalBranchCode.Trim();
        if (code.Length == 0) return;
        // Codes are cut to 50 characters, the same limit BranchKey uses, so two codes that differ
        // only after that point share one match.
        if (code.Length > 50) code = code.Substring(0, 50);

        var name = externalBranchName?.Trim();
        if (name?.Length > 200) name = name.Substring(0, 200);

        // Aynı bağlamda henüz kaydedilmemiş bir eşleşme varsa önce o güncellenir.
        var match = context.ChangeTracker.Entries<CYRIVIA.Domain.Entities.Customer.CustomerBranchCodeMatch>()
                        .Select(e => e.Entity)
                        .FirstOrDefault(m => m.CustomerId == customerId && string.Equals(m.ExternalBranchCode, code, StringComparison.OrdinalIgnoreCase))
                    ?? await context.CustomerBranchCodeMatches
                        .FirstOrDefaultAsync(m => m.CustomerId == customerId && m.ExternalBranchCode == code, ct);

        // An existing match, even a soft-deleted one, is revived and pointed at the new branch. A
        // blank name keeps the stored name.
        if (match != null)
        {
            match.BranchPartnerId = branchPartnerId;
            if (!string.IsNullOrWhiteSpace(name))
                match.ExternalBranchName = name;
            match.IsDeleted = false;
            match.IsActive = true;
            match.ModifiedDate = DateTime.UtcNow;
        }
        else
        {
            // The added entity is visible through the change tracker to later calls on the same
            // context, so a repeated code in one batch updates this entity instead of adding a
            // duplicate.
            context.CustomerBranchCodeMatches.Add(new CYRIVIA.Domain.Entities.Customer.CustomerBranchCodeMatch
            {
                CustomerId = customerId,
                ExternalBranchCode = code,
                ExternalBranchName = name,
                BranchPartnerId = branchPartnerId,
                IsActive = true
            });
        }
    }

    // ---- Ürün atamaları ----------------------------------------------------------------
    public async Task<List<BulkImportMissingAssignment>> GetMissingProductAssignmentsAsync(int customerId, List<int> productIds, CancellationToken ct = default)
    {
        var result = new List<BulkImportMissingAssignment>();
        // A null or empty list returns no missing assignments without touching the database.
        if (productIds == null || productIds.Count == 0) return result;

        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Müşteri atanmış ürünlerle sınırlı değilse eksik atama yoktur.
        var restricted = await context.Set<BusinessPartner>()
            .Where(p => p.Id == customerId)
            .Select(p => p.RestrictToAssignedProducts)
            .FirstOrDefaultAsync(ct);
        // If the customer is not found, the flag reads as false, so nothing is reported missing.
        if (!restricted) return result;

        // Assignments count only when today falls inside the effective and expiry dates, with both
        // ends included.
        var today = DateTime.Today;
        // Products come in two ways: through items of an assigned product list, or through direct
        // product assignments.
        var listProducts = await context.CustomerProductAssignments
            .Where(a => a.CustomerId == customerId && a.ProductListId != null && a.IsActive && !a.IsDeleted && a.EffectiveDate <= today && a.ExpiryDate >= today)
            .SelectMany(a => a.ProductList.Items.Where(i => i.IsActive && !i.IsDeleted).Select(i => i.ProductId))
            .ToListAsync(ct);
        var directProducts = await context.CustomerProductAssignments
            .Where(a => a.CustomerId == customerId && a.ProductId != null && a.IsActive && !a.IsDeleted && a.EffectiveDate <= today && a.ExpiryDate >= today)
            .Select(a => a.ProductId.Value)
            .ToListAsync(ct);

        var allowed = listProducts.Union(directProducts).ToHashSet();
        // Duplicates are removed first. For example, ids [5, 5, 7] with {5} allowed give [7].
        var missingIds = productIds.Distinct().Where(id => !allowed.Contains(id)).ToList();
        if (missingIds.Count == 0) return result;

        // Ids with no product row are left out of the result.
        return await context.Set<Product>().AsNoTracking()
            .Where(p => missingIds.Contains(p.Id))
            .OrderBy(p => p.ProductCode)
            .Select(p => new BulkImportMissingAssignment { ProductId = p.Id, ProductCode = p.ProductCode, ProductName = p.ProductName })
            .ToListAsync(ct);
    }

    // ---- Yardımcılar -------------------------------------------------------------------
    private static string BranchKey(string raw)
    {
        // Null becomes empty. For example, " izmir " becomes "İZMİR" under Turkish casing.
        var key = (raw ?? "").Trim();
        if (key.Length > 50) key = key.Substring(0, 50);
        return TrUpper(key);
    }

    private static HashSet<string> BuildTokenSet(string name, HashSet<string> noiseTokens)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        // The name is split on every run of characters that are neither letters nor digits.
        foreach (var token in Regex.Split(TrUpper(name ?? ""), @"[^\p{L}\p{Nd}]+"))
        {
            if (token.Length == 0) continue;

            var allDigits = token.All(char.IsDigit);
            // Numbers with three or more digits and single letters are dropped, but one- or
            // two-digit numbers are kept. For example, "Kadıköy Şubesi 12" yields KADIKÖY and 12.
            if (allDigits && token.Length >= 3) continue;
            if (!allDigits && token.Length == 1) continue;
            if (BranchNoiseTokens.Contains(token)) continue;
            // Extra noise tokens are compared ordinally against upper-cased tokens, so they must
            // already be upper-cased with Turkish rules.
            if (noiseTokens != null && noiseTokens.Contains(token)) continue;

            tokens.Add(token);
        }
        return tokens;
    }

    private static BulkOrderTemplateLayout DeserializeLayout(string json)
    {
        try
        {
            // Malformed JSON gives null, and so does the literal null, so callers must check the
            // result.
            return JsonSerializer.Deserialize<BulkOrderTemplateLayout>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    private static bool SignatureMatches(IXLWorksheet ws, BulkOrderTemplateLayout layout)
    {
        // A layout with no signature cells never matches any sheet.
        if (layout.SignatureCells.Count == 0) return false;

        foreach (var signature in layout.SignatureCells)
        {
            string text;
            try
            {
                // An invalid cell address throws, and the sheet is treated as not matching.
                text = ws.Cell(signature.Cell).GetString() ?? "";
            }
            catch
            {
                return false;
            }
            // The containment test ignores case under Turkish rules, and an empty Contains value
            // matches any cell.
            if (!TrUpper(text).Contains(TrUpper(signature.Contains))) return false;
        }
        return true;
    }

    private static string CellText(IXLWorksheet ws, int row, int col)
    {
        try
        {
            // Any read failure gives empty text.
            return ws.Cell(row, col).GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static decimal CellDecimal(IXLWorksheet ws, int row, int col, List<string> warnings = null)
    {
        try
        {
            var cell = ws.Cell(row, col);
            if (cell.IsEmpty()) return 0m;

            var value = cell.Value;
            // Numeric cells are cast directly; a value too large for decimal throws and ends up as
            // 0.
            if (value.IsNumber) return (decimal)value.GetNumber();

            var text = cell.GetString().Trim();
            if (text.Length == 0) return 0m;

            var hasDot = text.Contains('.');
            var hasComma = text.Contains(',');
            // Text with both separators, such as "1.234,5", is ambiguous and is not guessed.
            if (hasDot && hasComma)
            {
                warnings?.Add($"Hücre {XLHelper.GetColumnLetterFromNumber(col)}{row}: muğlak sayı biçimi '{text}' — 0 sayıldı, hücreyi düzeltin.");
                return 0m;
            }

            const NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            // With a comma, Turkish rules apply, so "12,5" gives 12.5. Thousands separators are
            // not allowed, so "1,000" gives 1.
            if (hasComma && decimal.TryParse(text, styles, Tr, out var trValue)) return trValue;
            // Text with a dot or no separator is parsed with invariant rules, so "12.5" gives
            // 12.5.
            if (!hasComma && decimal.TryParse(text, styles, CultureInfo.InvariantCulture, out var invariantValue)) return invariantValue;

            warnings?.Add($"Hücre {XLHelper.GetColumnLetterFromNumber(col)}{row}: metin '{text}' sayıya çevrilemedi — 0 sayıldı.");
            return 0m;
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>
    /// Null becomes empty, and i and ı upper-case to İ and I.
    /// </summary>
    private static string TrUpper(string s) => (s ?? "").ToUpper(Tr);
}
