/*
 * Creates a new retail product as an alternative of a template product for a supplier product
 * line, all inside one database transaction. If the supplier already has a product match for the
 * same line key, it returns that product instead of creating one. Otherwise it loads the template
 * and its master, builds a new Product copying the template's attributes, and saves it with up to
 * three code attempts. Once the product has an Id, it can copy unit conversions and package
 * definitions, adds a barcode, creates or revives the supplier match and records a purchase price,
 * then commits. Any exception becomes a failure Result.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using ClosedXML.Excel;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Gartevia;


public partial class EDocumentImportService : IEDocumentImportService
{
    /// <summary>
    /// Returns Success with AlreadyExisted true for an existing match. It returns Failure when no
    /// name can be derived or the template is missing. If an exception occurs before CommitAsync,
    /// the transaction is disposed uncommitted, so none of its writes persist.
    /// </summary>
    public async Task<Result<AlternativeProductResult>> CreateAlternativeRetailProductAsync(AlternativeProductRequest request, CancellationToken ct = default)
    {
        try
        {
            var sellerName = (request.SellerProductName ?? "").Trim();
            var sellerCode = string.IsNullOrWhiteSpace(request.SellerProductCode) ? null : request.SellerProductCode.Trim();
            // The new name falls back to the trimmed seller name; a failure is returned only when
            // both the new name and the seller name are blank.
            var newName = string.IsNullOrWhiteSpace(request.NewProductName) ? sellerName : request.NewProductName.Trim();
            if (string.IsNullOrWhiteSpace(newName))
                return Result<AlternativeProductResult>.Failure("Yeni ürün adı boş (SellerProductName veya NewProductName verilmeli).");
            // The line key prefers the seller code over the seller name: code " A12 " gives "A12",
            // while a blank code with name "Milk 1L" gives "Milk 1L". Null skips both the
            // existing-match check and the match write further down.
            var effLineKey = sellerCode ?? (string.IsNullOrWhiteSpace(sellerName) ? null : sellerName);
            // This single context carries the guard query, the product insert, all copied rows and
            // the transaction.
            using var dbO = await _dbContextFactory.CreateDbContextAsync(ct);

            // SupplierId verilmisse ve ayni (BP + tedarikci kodu) icin urunlu EDocumentProductMatch varsa
            // o alternatif zaten var -> idempotent donus.
            if (request.SupplierId is > 0 && effLineKey is not null)
            {
                var sidGuard = request.SupplierId.Value;
                var codeGuard = effLineKey;
                // Only live matches that point to a product count here. The later lookup before
                // the match write does not filter IsDeleted, so a soft-deleted row is revived
                // there rather than duplicated.
                var mevcutPid = await dbO.EDocumentProductMatches
                    .Where(m => !m.IsDeleted && m.BusinessPartnerId == sidGuard && m.SupplierProductCode == codeGuard && m.ProductId != null)
                    .Select(m => m.ProductId).FirstOrDefaultAsync(ct);
                if (mevcutPid.HasValue && mevcutPid.Value > 0)
                {
                    var mevcut = await dbO.Products.AsNoTracking()
                        .Where(p => p.Id == mevcutPid.Value && !p.IsDeleted)
                        .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.BaseUnitId, p.MasterProductId })
                        .FirstOrDefaultAsync(ct);
                    // If the matched product is deleted, execution falls through and creates a new
                    // product, and the match is later repointed to it.
                    if (mevcut != null)
                    {
                        // A product with no MasterProductId is reported as its own master.
                        return Result<AlternativeProductResult>.Success(new AlternativeProductResult
                        {
                            ProductId = mevcut.Id, ProductCode = mevcut.ProductCode, ProductName = mevcut.ProductName,
                            BaseUnitId = mevcut.BaseUnitId, MasterProductId = mevcut.MasterProductId ?? mevcut.Id,
                            AlreadyExisted = true,
                        });
                    }
                }
            }

            var template = await dbO.Products.AsNoTracking()
                .Where(p => p.Id == request.TemplateProductId && !p.IsDeleted)
                .FirstOrDefaultAsync(ct);
            if (template is null)
                return Result<AlternativeProductResult>.Failure("Şablon ürün bulunamadı.");

            // The new product is attached to the template's master, not to the template itself.
            // For example, template 42 with master 7 gives masterId 7, and baseCode is then read
            // from product 7.
            int masterId = template.MasterProductId ?? template.Id;
            // If the master row cannot be read, the template's own code is used as the base for
            // generated codes.
            string baseCode = masterId == template.Id
                ? template.ProductCode
                : (await dbO.Products.AsNoTracking()
                    .Where(p => p.Id == masterId)
                    .Select(p => p.ProductCode)
                    .FirstOrDefaultAsync(ct) ?? template.ProductCode);
            var baseUnitIdForNew = request.BaseUnitIdOverride ?? template.BaseUnitId;
            // When the unit changes, the weight and pack fields stay null, and the copying of
            // conversions and packaging is skipped.
            var unitChanged = baseUnitIdForNew != template.BaseUnitId;

            // Barkod yalnizca 13/14 haneli sayisal ise GTIN olarak kullanilir.
            var e = (request.Barcode ?? "").Trim();
            // Only surrounding whitespace is trimmed. A 12-digit value, or one with an inner space
            // or a letter, yields no GTIN, so no barcode row is added.
            var validGtin = (e.Length == 13 || e.Length == 14) && e.All(char.IsDigit) ? e : null;

            // A caller-supplied code is used as given and is never retried: a save conflict falls
            // to the outer catch and becomes a Failure.
            bool kodKesin = !string.IsNullOrWhiteSpace(request.NewProductCode);

            await using var tx = await dbO.Database.BeginTransactionAsync(ct);
            Product? yeni = null;
            // Holds the numeric suffixes of generated codes that already failed to save, passed to
            // NextAlternativeCodeAsync on each attempt.
            var denenenKodlar = new HashSet<int>();
            for (int deneme = 1; deneme <= 3; deneme++)
            {
                // Without an explicit code, a code is requested from NextAlternativeCodeAsync
                // using baseCode and the failed suffixes.
                var currentCode = kodKesin
                    ? request.NewProductCode!.Trim()
                    : await NextAlternativeCodeAsync(dbO, baseCode, denenenKodlar, ct);
                // The entity is created and added only on the first attempt; later attempts change
                // the code on the same tracked instance.
                if (yeni is null)
                {
                    yeni = new Product
                    {
                        ProductCode = currentCode,
                        ProductName = newName,
                        StandardCost = request.CostHint,
                        GTIN = validGtin,
                        MasterProductId = masterId,
                        IsActive = true,
                        ProductType = template.ProductType,
                        ProductClass = template.ProductClass,
                        CategoryId = template.CategoryId,
                        BrandId = template.BrandId,
                        BaseUnitId = baseUnitIdForNew,
                CurrencyId = template.CurrencyId,
                        TaxId = template.TaxId,
                        GtipCode = template.GtipCode,
                        AccountingGroupId = template.AccountingGroupId,
                        RequiresLotTracking = template.RequiresLotTracking,
                        RequiresExpiryDate = template.RequiresExpiryDate,
                        RequiresTemperatureControl = template.RequiresTemperatureControl,
                        MinTemperature = template.MinTemperature,
                        MaxTemperature = template.MaxTemperature,
                        ContainsGluten = template.ContainsGluten,
                        ShelfLifeDays = template.ShelfLifeDays,
                        ShelfLifeDescription = template.ShelfLifeDescription,
                        NetWeight = unitChanged ? null : template.NetWeight,
                        GrossWeight = unitChanged ? null : template.GrossWeight,
                        PackQuantity = unitChanged ? null : template.PackQuantity,
                        InnerPackQuantity = unitChanged ? null : template.InnerPackQuantity,
                        CasesPerPallet = unitChanged ? null : template.CasesPerPallet,
                        IsDiscountExempt = template.IsDiscountExempt,
                        TargetMarkets = template.TargetMarkets,
                        SalesChannels = template.SalesChannels,
                        IsHalalCertified = template.IsHalalCertified,
                        IsOrganicCertified = template.IsOrganicCertified,
                    };
                    dbO.Products.Add(yeni);
                }
                else
                {
                    // Cakisma sonrasi ayni instance'a yeni kod verilir.
                    yeni.ProductCode = currentCode;
                }
                try
                {
                    // This save assigns yeni.Id, which every row added below depends on.
                    await dbO.SaveChangesAsync(ct);
                    break;
                }
                catch (DbUpdateException) when (!kodKesin && deneme < 3)
                {
                    // The suffix is read from index baseCode.Length + 2 onward. With a 4-character
                    // base and an 8-character code, the last two characters are parsed, e.g. "12"
                    // adds 12. A non-numeric or too-short code adds nothing. The catch filter lets
                    // a third failure escape, and any DbUpdateException is retried, not only code
                    // clashes.
                    if (int.TryParse(currentCode.Length > baseCode.Length + 2 ? currentCode[(baseCode.Length + 2)..] : "", out var su)) denenenKodlar.Add(su);
                    // currentCode bir sonraki dongude yeniden atanir
                }
            }

            // Conversions are copied from the template itself, not from the master.
            if (request.CopyUnitConversions && !unitChanged)
            {
                var kaynakPid = template.Id;
                var dscConv = await dbO.ProductUnitConversions.AsNoTracking()
                    .Where(c => c.ProductId == kaynakPid && !c.IsDeleted)
                    .ToListAsync(ct);
                foreach (var c in dscConv)
                    dbO.ProductUnitConversions.Add(new ProductUnitConversion
                    {
                        ProductId = yeni.Id, FromUnitId = c.FromUnitId, ToUnitId = c.ToUnitId,
                        ConversionFactor = c.ConversionFactor, Description = c.Description, IsActive = c.IsActive,
                    });
            }
            // Only active, non-deleted definitions are copied. Barcodes are cleared on the copies,
            // and all copies are set active.
            if (request.CopyPackaging && !unitChanged)
            {
                var kaynakPid = template.Id;
                var paketListesi = await dbO.ProductPackageDefinitions.AsNoTracking()
                    .Where(d => d.ProductId == kaynakPid && !d.IsDeleted && d.IsActive)
                    .ToListAsync(ct);
                // Maps each source definition Id to its copy so the parent links can be rebuilt
                // afterwards.
                var kopyalar = new Dictionary<int, ProductPackageDefinition>();
                foreach (var p in paketListesi)
                {
                    var kopya = new ProductPackageDefinition
                    {
                        ProductId = yeni.Id,
                        PackageTypeUnitId = p.PackageTypeUnitId, PackageCode = p.PackageCode, PackageName = p.PackageName,
                        ContentQuantity = p.ContentQuantity, TotalBaseQuantity = p.TotalBaseQuantity,
                        PackagingMaterialProductId = p.PackagingMaterialProductId, MaterialQuantity = p.MaterialQuantity,
                        SupplierId = p.SupplierId, Barcode = null,
                        GrossWeight = p.GrossWeight, TareWeight = p.TareWeight, Length = p.Length, Width = p.Width,
                        Height = p.Height, IsDefault = p.IsDefault, Description = p.Description, IsActive = true,
                    };
                    kopyalar[p.Id] = kopya;
                    dbO.ProductPackageDefinitions.Add(kopya);
                }
                if (kopyalar.Count > 0)
                {
                    // The copies must be saved to receive their own Ids before a child can
                    // reference its parent's copy.
                    await dbO.SaveChangesAsync(ct);
                    // A parent that was not copied (inactive or deleted) leaves the child's link
                    // null. The updated links are written by the final save.
                    foreach (var p in paketListesi.Where(x => x.ParentPackageDefinitionId is not null))
                    {
                        if (kopyalar.TryGetValue(p.Id, out var cocuk) && kopyalar.TryGetValue(p.ParentPackageDefinitionId!.Value, out var ebeveyn))
                            cocuk.ParentPackageDefinitionId = ebeveyn.Id;
                    }
                }
            }

            // A 14-digit GTIN is stored as ITF14 and a 13-digit one as EAN13, as the single
            // primary piece-level barcode.
            if (validGtin is not null)
                dbO.ProductBarcodes.Add(new ProductBarcode
                {
                    ProductId = yeni.Id, Barcode = validGtin,
                    BarcodeType = validGtin.Length == 14 ? BarcodeType.ITF14 : BarcodeType.EAN13,
                    PackagingLevel = PackagingLevel.Piece, Quantity = 1, IsPrimary = true, GTIN = validGtin, IsActive = true,
                });

            if (request.SupplierId is > 0 && effLineKey is not null)
            {
                var sidLocal = request.SupplierId.Value;
                var keyLocal = effLineKey;
                // This lookup has no IsDeleted filter, so an existing soft-deleted match is reused
                // and revived below.
                var match = await dbO.EDocumentProductMatches
                    .FirstOrDefaultAsync(m => m.BusinessPartnerId == sidLocal && m.SupplierProductCode == keyLocal, ct);
                if (match is not null)
                {
                    match.ProductId = yeni.Id;
                    // The match name uses the seller name, or the new product name when no seller
                    // name was given.
                    match.SupplierProductName = string.IsNullOrWhiteSpace(sellerName) ? newName : sellerName;
                    match.LineType = "Product";
                    // Pointing the line at a product clears any account code and reactivates the
                    // row.
                    match.AccountCode = null;
                    match.IsDeleted = false;
                    match.IsActive = true;
                }
                else
                {
                    dbO.EDocumentProductMatches.Add(new EDocumentProductMatch
                    {
                        BusinessPartnerId = sidLocal, SupplierProductCode = keyLocal,
                        SupplierProductName = string.IsNullOrWhiteSpace(sellerName) ? newName : sellerName,
                        ProductId = yeni.Id, LineType = "Product", AccountCode = null,
                    });
                }
            }

            // CostHint -> alim fiyat gecmisi.
            if (request.CostHint is { } maliyet)
            {
                // The history entry is a first price with no previous value, in the template's
                // currency and with no invoice reference.
                dbO.ProductPurchasePriceHistories.Add(new ProductPurchasePriceHistory
                {
                    ProductId = yeni.Id, SupplierId = request.SupplierId,
                    OldPrice = null, NewPrice = maliyet, CurrencyId = template.CurrencyId,
                    InvoiceNumber = null, InvoiceDate = null,
                });
            }

            // Writes the conversions, parent links, barcode, match and price history in one save
            // before committing.
            await dbO.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return Result<AlternativeProductResult>.Success(new AlternativeProductResult
            {
                ProductId = yeni.Id, ProductCode = yeni.ProductCode, ProductName = yeni.ProductName,
                BaseUnitId = yeni.BaseUnitId, MasterProductId = masterId, AlreadyExisted = false,
            });
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost message, such as a database error wrapped
            // inside a DbUpdateException.
            return Result<AlternativeProductResult>.Failure("Alternatif ürün oluşturma hatası: " + ex.GetBaseException().Message);
        }
    }
}
