/*
 * Turns a previewed multi-store order matrix into one confirmed sales order per selected store,
 * all for a single customer. It first runs a chain of checks: the customer exists and is not
 * credit-blocked, the file is not a duplicate, and every used product, price, branch, shipping
 * address and pallet setting is resolved. Any failed check returns a result carrying only
 * BlockedReason, before anything is written. Then it opens a batch record, creates and confirms
 * each store's order through ISalesOrderService, and learns store and product matches from
 * successful runs. Finally it fills pallet conversions on empty product cards and updates the
 * batch with the created orders and a store-to-order-number map.
 */
using System.Text.Json;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Toplu sipariş içe aktarma — çok mağazalı matris Excel'i. Commit mağaza başına bir satış
/// siparişi üretir ve onaylar.
///
/// Mağaza = müşteri şubesi. Birim "CASE" ise: koli miktarı × o ürünün koli-içi-miktarı
/// = sipariş satırı miktarı; satır koli sayısını ayrıca taşır.
/// </summary>
public partial class BulkOrderImportService : IBulkOrderImportService
{
    // ── Commit ────────────────────────────────────────────────────────────────
    public async Task<BulkOrderCommitResult> CommitAsync(
        BulkOrderImportPreview preview,
        BulkOrderCommitOptions options,
        IProgress<BulkOrderCommitProgress>? progress,
        CancellationToken ct)
    {
        // The same result object is returned from every exit, so callers must check BlockedReason
        // before reading store results; no batch is added until after all checks pass.
        var result = new BulkOrderCommitResult();
        await using var dbx = await _contextFactory.CreateDbContextAsync(ct);
        var customer = await dbx.Set<Domain.Entities.MDM.BusinessPartner>().AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == preview.CustomerId && !p.IsDeleted, ct);
        if (customer is null)
        {
            result.BlockedReason = "Müşteri bulunamadı.";
            return result;
        }
        if (customer.IsCreditBlocked)
        {
            result.BlockedReason = "Müşteri kredi bloklu — sipariş girilemez."
                + (string.IsNullOrWhiteSpace(customer.CreditBlockReason) ? "" : $" Neden: {customer.CreditBlockReason}");
            return result;
        }

        // Mükerrer içe aktarma — aynı dosya (aynı içerik hash'i) daha önce sipariş üretmişse
        // onay verilmeden tekrar aktarılmaz.
        var hashDuplicate = await dbx.BulkOrderImportBatches.AsNoTracking()
            .Where(b => b.CustomerId == preview.CustomerId
                && b.FileHash == preview.FileHash
                && !b.IsDeleted && b.OrderCount > 0)
            .OrderByDescending(b => b.ImportedAt)
            .FirstOrDefaultAsync(ct);
        // Only earlier batches with OrderCount > 0 count as duplicates, so a batch left at 0 by a
        // failed final update does not block a re-import; ForceDuplicate skips the check entirely.
        if (hashDuplicate is not null && !options.ForceDuplicate)
        {
            result.BlockedReason =
                $"Mükerrer içe aktarma: bu dosya {hashDuplicate.ImportedAt:dd.MM.yyyy HH:mm} tarihinde " +
                $"{hashDuplicate.OrderCount} siparişle aktarılmış. Devam etmek için onay verin.";
            return result;
        }

        // A store takes part only if it is selected and has at least one positive case count; a
        // selected store whose cells are all zero is silently left out rather than blocking.
        var selectedStores = preview.Stores
            .Where(s => s.IsSelected && s.CasesByColumn.Values.Any(v => v > 0))
            .ToList();
        if (selectedStores.Count == 0)
        {
            result.BlockedReason = "Sipariş üretilecek seçili mağaza yok.";
            return result;
        }

        // Keys are collected regardless of value, so a product column whose cell is zero in every
        // selected store is still required to be matched and priced below.
        var usedCols = selectedStores.SelectMany(s => s.CasesByColumn.Keys).ToHashSet();
        var usedProducts = preview.Products.Where(p => usedCols.Contains(p.ColumnIndex)).ToList();

        // Eşleşmeyen ürün kalmış mı (kullanılan kolonlarda) → bloke, sessizce atlama yok.
        var unmatchedCols = usedProducts.Where(p => !p.IsMatched || p.UnitId is null).ToList();
        // A column counts as unmatched when IsMatched is false or no unit was resolved, because
        // each order line later dereferences UnitId and ProductId with the null-forgiving
        // operator.
        if (unmatchedCols.Count > 0)
        {
            result.BlockedReason =
                "Eşleşmeyen ürün kolonları: " + string.Join(", ", unmatchedCols.Select(p => p.ExternalCode))
                + " — önce elle eşleyin.";
            return result;
        }

        // Fiyatı çözülememiş ürün → bloke (aksi halde 0 TL sipariş olurdu).
        var unpriced = usedProducts.Where(p => p.UnitPrice <= 0).ToList();
        // Any non-positive price blocks, so a product priced 0 cannot slip through as a free line.
        if (unpriced.Count > 0)
        {
            result.BlockedReason =
                "Fiyatı çözülemeyen ürünler: " + string.Join(", ", unpriced.Select(p => p.ProductCode ?? p.ExternalCode))
                + " — fiyat listesini kontrol edin.";
            return result;
        }

        var unmatchedStores = selectedStores.Where(s => !s.IsMatched).ToList();
        if (unmatchedStores.Count > 0)
        {
            // At most eight store codes are listed, with an ellipsis when there are more; for
            // example, 11 unmatched stores show the first 8 followed by " …". An empty
            // ExternalCode falls back to ExternalName.
            result.BlockedReason =
                "Şubeyle eşleşmeyen mağazalar: "
                + string.Join(", ", unmatchedStores.Take(8).Select(s => s.ExternalCode.Length > 0 ? s.ExternalCode : s.ExternalName))
                + (unmatchedStores.Count > 8 ? " …" : "")
                + " — önce elle eşleyin veya seçimden çıkarın.";
            return result;
        }

        // Her seçili şubede sevk adresi olmalı.
        var noDispatch = selectedStores.Where(s => !s.HasShippingAddress).ToList();
        if (noDispatch.Count > 0)
        {
            result.BlockedReason =
                "SEVK adresi olmayan şubeler: "
                + string.Join(", ", noDispatch.Take(8).Select(s => s.BranchName))
                + (noDispatch.Count > 8 ? " …" : "")
                + " — şube kartından sevk adresi ekleyin veya seçimden çıkarın.";
            return result;
        }

        // Palet satırı: açıkken palet ürünü ZORUNLU, birimi çözülmüş ve palet-koli dönüşüm
        // değerleri girilmiş olmalı.
        var addPallet = preview.AddPalletLine && preview.PalletProductId is not null;
        // The pallet option switched on without a pallet product blocks here, whereas addPallet
        // above is simply false in that case, so the later pallet checks rely on this return.
        if (preview.AddPalletLine && preview.PalletProductId is null)
        {
            result.BlockedReason = "Palet satırı seçeneği açık ama palet ürünü seçilmedi — üstteki combo'dan seçin veya seçeneği kapatın.";
            return result;
        }
        if (addPallet && preview.PalletUnitId is null)
        {
            result.BlockedReason = "Palet ürününün birimi çözülemedi — ürün kartını kontrol edin.";
            return result;
        }
        if (addPallet)
        {
            // `is not > 0` matches both null and zero or negative values, so a product with no
            // cases-per-pallet figure blocks the pallet line.
            var palletInfos = usedProducts.Where(p => p.CasesPerPallet is not > 0).ToList();
            if (palletInfos.Count > 0)
            {
                result.BlockedReason =
                    "Palet satırı için palet-koli dönüşümü eksik ürünler: "
                    + string.Join(", ", palletInfos.Select(p => p.ProductCode ?? p.ExternalCode))
                    + " — değerleri girin veya palet seçeneğini kapatın.";
                return result;
            }
        }

        // Ödeme koşulu: müşteriye özel (bugün geçerli, varsayılan) → carinin vade günü → varsayılan koşul.
        var paymentTerms = await dbx.Set<PaymentTerm>()
            .Where(t => t.IsActive && !t.IsDeleted)
            .AsNoTracking()
            .ToListAsync(ct);
        var today = DateTime.Today;
        var specificTerm = await dbx.Set<CustomerPaymentTerm>()
            .Where(t => t.CustomerId == preview.CustomerId && t.IsDefault && t.IsActive && !t.IsDeleted
                && t.EffectiveDate <= today && (t.ExpiryDate == null || t.ExpiryDate >= today))
            .OrderByDescending(t => t.EffectiveDate)
            .AsNoTracking()
            .FirstOrDefaultAsync(ct);
        // The customer-specific term is used only if its PaymentTermId is among the active,
        // non-deleted terms loaded above; otherwise resolution falls through to the next step.
        var paymentTerm = specificTerm is not null
            ? paymentTerms.FirstOrDefault(t => t.Id == specificTerm.PaymentTermId)
            : null;
        if (paymentTerm is null)
        {
            // Second choice is the first active term whose DueDays equals the customer's due days
            // (e.g. 30 picks the first 30-day term), then any term marked IsDefault; if none
            // apply, orders carry a null PaymentTermId.
            paymentTerm = customer.PaymentDueDays.HasValue
                ? paymentTerms.FirstOrDefault(t => t.DueDays == customer.PaymentDueDays)
                : null;
            paymentTerm ??= paymentTerms.FirstOrDefault(t => t.IsDefault);
        }
        int? paymentTermId = paymentTerm?.Id;

        const decimal exchangeRate = 1m;   // TRY siparişi: kur 1
        var currencyId = await dbx.Set<Currency>()
            .Where(c => c.CurrencyCode == "TRY" && !c.IsDeleted)
            .Select(c => c.Id).FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync yields 0 when no TRY currency row exists, which is taken as "not
        // found" and replaced by the customer's own currency while the rate stays 1.
        if (currencyId == 0) currencyId = customer.CurrencyId;   // TRY kaydı bilinmiyorsa müşterinin

        // Parti kaydı — önce açılır, siparişler oluştuktan sonra güncellenir.
        var batch = new BulkOrderImportBatch
        {
            CustomerId = preview.CustomerId,
            FileName = preview.FileName,
            FileHash = preview.FileHash,
            ImportedAt = DateTime.Now,
            OrderCount = 0,
            CreatedBy = options.CreatedBy,
            IsActive = true
        };
        dbx.Set<BulkOrderImportBatch>().Add(batch);
        // The batch is saved before any order is created so that batch.Id is known for
        // result.BatchId and for the final update and audit call.
        await dbx.SaveChangesAsync(ct);
        result.BatchId = batch.Id;

        // The order service is resolved from a fresh scope that lives until the method returns,
        // and is shared by every store in the loop.
        using var flow = _scopeFactory.CreateScope();
        var orders = flow.ServiceProvider.GetRequiredService<ISalesOrderService>();

        // Siparişin Referans (CustomerPOReference) alanı: içe aktarma ekranındaki sipariş
        // referansından gelir; boşsa Excel dosyasının adı.
        var orderReference = string.IsNullOrWhiteSpace(options.CustomerReference)
            ? preview.FileName
            : options.CustomerReference.Trim();

        var createdOrders = new List<int>();
        var storeMap = new Dictionary<string, string>();
        var done = 0;
        // The layout's quantity unit is passed through TrUpper before the comparison, so the
        // case-unit mode depends only on that text equalling "CASE" afterwards.
        var quantityIsCase = TrUpper(preview.Layout.QuantityUnit) == "CASE";
        // Her mağaza kendi siparişi; bir hata diğerlerini durdurmaz
        foreach (var store in selectedStores)
        {
            // Cancellation stops before the next store starts; orders already created stay, and
            // the batch update below still runs.
            if (ct.IsCancellationRequested) break;
            progress?.Report(new BulkOrderCommitProgress
            {
                Processed = done,
                Total = selectedStores.Count,
                Current = $"{store.ExternalCode} {store.BranchName}".Trim()
            });
            var storeResult = new BulkOrderStoreResult
            {
                ExternalCode = store.ExternalCode,
                StoreName = store.BranchName ?? store.ExternalName
            };
            // The store result is added before the order is attempted, so failed stores also
            // appear in the result with their message.
            result.StoreResults.Add(storeResult);
            try
            {
                var details = new List<CreateSalesOrderDetailDto>();
                var lineNo = 0;
                foreach (var kv in store.CasesByColumn.Where(k => k.Value > 0).OrderBy(k => k.Key))
                {
                    // First throws if no product has this column index; the exception is caught
                    // below and only fails this store.
                    var col = preview.Products.First(p => p.ColumnIndex == kv.Key);
                    var cases = kv.Value;
                    // A zero or negative units-per-case falls back to 1. Example in case mode: 5
                    // cases × 12 units gives an ordered quantity of 60, with CaseQuantity 5 and
                    // UnitsPerCase 12; otherwise the cell value 5 is ordered as-is and both case
                    // fields are null.
                    var unitsPerCase = col.UnitsPerCase > 0 ? col.UnitsPerCase : 1m;
                    var stockQty = quantityIsCase
                        ? cases * unitsPerCase
                        : cases;
                    // Lines are numbered 1, 2, 3… in ascending column order. UnitsPerCase uses
                    // Math.Round's default rounding to even, so 12.5 becomes 12.
                    details.Add(new CreateSalesOrderDetailDto
                    {
                        LineNumber = ++lineNo,
                        ProductId = col.ProductId!.Value,
                        OrderedQuantity = stockQty,
                        CaseQuantity = quantityIsCase
                            ? cases : (decimal?)null,
                        UnitsPerCase = quantityIsCase
                            ? (int)Math.Round(unitsPerCase) : (int?)null,
                        UnitId = col.UnitId!.Value,
                        UnitPrice = col.UnitPrice,
                        DiscountPercentage = 0,   // Excel fiyatı NET birim fiyat — sipariş tarafında indirim YOK
                        TaxRate = col.TaxRate,
                        WarehouseId = options.WarehouseId,
                        RequestedDeliveryDate = options.RequestedDeliveryDate,
                    });
                }
                // The pallet line goes after the product lines. Its quantity is used as both
                // ordered and case quantity with one unit per case, and it is added only when the
                // store's PalletLineQty is positive.
                if (addPallet && store.PalletLineQty > 0)
                {
                    details.Add(new CreateSalesOrderDetailDto
                    {
                        LineNumber = ++lineNo,
                        ProductId = preview.PalletProductId!.Value,
                        OrderedQuantity = store.PalletLineQty,
                        CaseQuantity = store.PalletLineQty,
                        UnitsPerCase = 1,
                        UnitId = preview.PalletUnitId!.Value,
                        UnitPrice = preview.PalletUnitPrice,
                        DiscountPercentage = 0,   // Excel fiyatı NET birim fiyat — sipariş tarafında indirim YOK
                        TaxRate = preview.PalletTaxRate,
                        WarehouseId = options.WarehouseId,
                        RequestedDeliveryDate = options.RequestedDeliveryDate,
                    });
                }

                // PricesAreAuthoritative is set together with zero discount so that the net prices
                // taken from the preview are passed to the order unchanged.
                var cap = new CreateSalesOrderDto
                {
                    OrderDate = options.OrderDate,
                    SalesChannel = "Yurt İçi",
                    CustomerId = preview.CustomerId,
                    CustomerBranchId = store.BranchPartnerId,
                    ShippingAddressId = store.ShippingAddressId,   // şubenin SEVK adresi
                    RequestedDeliveryDate = options.RequestedDeliveryDate,
                    PaymentTermId = paymentTermId,
                    CurrencyId = currencyId,
                    ExchangeRate = exchangeRate,
                    CustomerPOReference = orderReference,
                    Notes = $"Toplu içe aktarma: {preview.FileName} — {store.ExternalCode} {store.ExternalName}".Trim(),
                    CreatedBy = options.CreatedBy,
                    PricesAreAuthoritative = true,
                    Details = details,
                };

                var createResult = await orders.CreateOrderAsync(cap, ct);

                // A failed creation records the error on both the store result and the preview
                // row, then continues; the finally block still advances the progress counter.
                if (!createResult.IsSuccess || createResult.Data is null)
                {
                    storeResult.Message = createResult.ErrorMessage ?? "Sipariş oluşturulamadı.";
                    store.CommitInfo = "HATA: " + storeResult.Message;
                    continue;
                }

                storeResult.OrderId = createResult.Data.Id;
                storeResult.OrderNumber = createResult.Data.OrderNumber;
                storeResult.OrderTotal = createResult.Data.TotalAmount;
                createdOrders.Add(createResult.Data.Id);
                // The map key is the external code, or the external name when the code is blank.
                // Two stores with the same key leave only the later order number in the map.
                var propId = string.IsNullOrWhiteSpace(store.ExternalCode) ? store.ExternalName : store.ExternalCode;
                storeMap[propId] = createResult.Data.OrderNumber;
                // Confirmation is a separate step after creation. If it fails, the order remains
                // as a draft but is still listed in createdOrders and the store map.
                var confirmResult = await orders.ConfirmOrderAsync(createResult.Data.Id, ct);
                if (confirmResult.IsSuccess)
                {
                    storeResult.IsConfirmed = true;
                    store.CommitInfo = $"✓ {createResult.Data.OrderNumber}";
                }
                else
                {
                    storeResult.Message = "Sipariş oluştu ama onaylanamadı (taslak kaldı): " + confirmResult.ErrorMessage;
                    store.CommitInfo = $"⚠ {createResult.Data.OrderNumber} (taslak)";
                }

                // Mağaza→şube eşlemesini öğren; bir kez öğrenildikten sonra tekrar yazılmaz.
                if (store.LearnOnCommit && store.BranchPartnerId is int learnBranch)
                {
                    await LearnBranchMatchAsync(
                        preview.CustomerId, propId, store.ExternalName,
                        learnBranch, ct);
                    // Clearing the flag prevents a second commit of the same preview from saving
                    // the same branch match again.
                    store.LearnOnCommit = false;
                }
            }
            catch (Exception ex)
            {
                storeResult.Message = ex.Message;
                store.CommitInfo = "HATA: " + ex.Message;
            }
            finally { done++; }
        }

        progress?.Report(new BulkOrderCommitProgress
        {
            Processed = done, Total = selectedStores.Count, Current = "Tamamlandı"
        });

        if (result.SuccessCount > 0)
        {
            // Ürün eşlemelerini öğren: sonraki Excel kendiliğinden tanınır.
            foreach (var pc in usedProducts.Where(p => p.LearnOnCommit && p.ProductId.HasValue))
            {
                try
                {
                    // Product matches are saved only after at least one order succeeded. A failure
                    // for one product is swallowed so that it neither stops the others nor changes
                    // the order outcome.
                    await _importService.SaveProductMatchAsync(preview.CustomerId, pc.ExternalCode, pc.ExternalName, pc.ProductId!.Value, null);
                    pc.LearnOnCommit = false;
                }
                catch { }
            }

            // Koli→palet dönüşümü: Excel'den okunan koli/palet değeri yalnız BOŞ ürün kartlarına
            // yazılır (girilmiş değeri ezmez).
            try
            {
                var palletInfos = usedProducts.Where(p => p.ProductId.HasValue && p.CasesPerPallet > 0).ToList();
                if (palletInfos.Count > 0)
                {
                    var pids = palletInfos.Select(p => p.ProductId!.Value).Distinct().ToList();
                    // This reads which of the products still have no positive CasesPerPallet on
                    // their card, so values already entered on a card are never overwritten.
                    var empty = (await dbx.Set<Product>().AsNoTracking()
                            .Where(p => pids.Contains(p.Id) && (p.CasesPerPallet == null || p.CasesPerPallet <= 0))
                            .Select(p => p.Id)
                            .ToListAsync(ct))
                        .ToHashSet();
                    foreach (var pc in palletInfos.Where(p => empty.Contains(p.ProductId!.Value)))
                    {
                        // The preview's decimal value is rounded to a whole number of cases; a
                        // value such as 0.4 rounds to 0 and is skipped.
                        var cpc = (int)Math.Round(pc.CasesPerPallet!.Value);
                        if (cpc <= 0) continue;
                        await SavePalletConversionAsync(pc.ProductId!.Value, cpc, ct);
                        result.Notes.Add($"'{pc.ProductName}' kartına palet dönüşümü yazıldı: {cpc} koli/palet (Excel'den).");
                    }
                }
            }
            catch { }
        }

        // Parti kaydı: oluşan siparişler + her mağaza→Sipariş Numarası eşlemesi.
        try
        {
            batch.OrderCount = result.SuccessCount;
            // Created order ids and the store-to-order-number map are stored as JSON on the batch,
            // and OrderCount becomes the success count that the duplicate check reads.
            batch.CreatedOrderIdsJson = JsonSerializer.Serialize(createdOrders);
            batch.StoreResultsJson = JsonSerializer.Serialize(storeMap);
            batch.ModifiedDate = DateTime.UtcNow;

            // Şablonsuz aktarılan yerleşim sonraki aktarımlar için şablon olarak saklanır.
            if (preview.TemplateId is null && result.SuccessCount > 0)
            {
                // An existing template is detected by exact string equality of the serialized
                // layout, so any difference in the JSON adds a new automatic template.
                var layoutJson = JsonSerializer.Serialize(preview.Layout, JsonOpts);
                // CancellationToken.None is used here and in the final save so that bookkeeping
                // for orders already created is not abandoned when the caller cancels.
                var alreadySaved = await dbx.CustomerOrderImportTemplates.AnyAsync(t =>
                    t.CustomerId == preview.CustomerId && !t.IsDeleted && t.LayoutJson == layoutJson, CancellationToken.None);
                if (!alreadySaved)
                {
                    dbx.CustomerOrderImportTemplates.Add(new CustomerOrderImportTemplate
                    {
                        CustomerId = preview.CustomerId,
                        TemplateName = $"Matris şablonu (otomatik — {DateTime.Today:dd.MM.yyyy})",
                        FileType = "XLSX",
                        LayoutJson = layoutJson,
                        CreatedBy = options.CreatedBy,
                        IsActive = true
                    });
                }
            }
            if (result.SuccessCount > 0)
            {
                // The line count passed here sums positive cells over stores whose CommitInfo is
                // set and does not start with "HATA", so stores left as drafts are included.
                dbx.Denetle("Satış", "Import", "BulkOrderImportBatches", batch.Id,
                    $"Mavikent Excel toplu sipariş içe aktarma ({preview.FileName} — {customer.CompanyName}): {result.SuccessCount} sipariş, {selectedStores.Where(s => s.CommitInfo is not null && !s.CommitInfo.StartsWith("HATA")).Sum(s => s.CasesByColumn.Count(kv => kv.Value > 0))} satır",
                    preview.FileName, "INFO");
            }
            await dbx.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A batch update failure is reported as an extra pseudo store entry with code "-", and
            // the orders created above remain in place.
            result.StoreResults.Add(new BulkOrderStoreResult
            {
                ExternalCode = "-",
                StoreName = "Parti kaydı",
                Message = "Parti kaydı güncellenemedi (siparişler etkilenmedi): " + ex.Message
            });
        }
        // This runs after all saves, so a cancelled run throws to the caller even though the
        // orders and the batch record already exist.
        ct.ThrowIfCancellationRequested();
        return result;
    }
}
