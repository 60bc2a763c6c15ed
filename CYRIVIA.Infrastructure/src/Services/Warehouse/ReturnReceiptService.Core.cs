/*
 * Defines the return-receipt contract, the candidate and reconciliation preview models, and the
 * shared core of ReturnReceiptService. Each method opens its own context from the factory unless
 * one is passed in. The despatch methods keep one non-cancelled receipt per e-despatch.
 * ExistsForDespatchAsync is the guard used before creating or linking.
 * FindLinkableForDespatchAsync offers unlinked receipts of the same customer near the despatch
 * date. LinkDespatchAsync writes despatch data onto one of those receipts without creating stock.
 * The private helpers normalise codes and lot numbers, append notes, and build unique lot and
 * receipt numbers.
 */
using System.Globalization;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Warehouse;

/// <summary>İade mal kabulü: oluşturma, onay (stoğa karantina girişi), e-İrsaliye bağlama ve fatura mutabakatı.</summary>
public interface IReturnReceiptService
{
    Task<Result<int>> ApproveAsync(int receiptId, int userId, bool imhaYetkisi = false, string? imhaGerekcesi = null, CancellationToken ct = default);
    Task<Result<int>> CreateReturnReceiptFromSalesInvoiceAsync(int salesInvoiceId, int warehouseId, int userId, string? notes, List<ProductMatchResult>? matchedLines, CancellationToken ct = default);
    Task<HashSet<string>> GetMevcutEIrsaliyeNumaralarıAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default);
    Task<ReturnReceiptMatchPreview> FaturaVeMakbuzUzlastirAsync(IEnumerable<string> despatchNumbers, IEnumerable<string> originalInvoiceNumbers,
        IEnumerable<int>? explicitReceiptIds, int customerId, DateTime invoiceDate, List<ProductMatchResult> invoiceLines, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other members, this one works on a context supplied by the caller.
    /// </summary>
    Task<List<ReturnReceiptCandidate>> GetPotentialReturnsAsync(int customerId, DateTime invoiceDate, CyriviaDbContext ctx, CancellationToken ct = default);
    Task<int> ExistsForDespatchAsync(string? uuid, string? despatchNumber, CancellationToken ct = default);
    Task<List<ReturnReceiptCandidate>> FindLinkableForDespatchAsync(int customerId, IReadOnlyCollection<int> productIds, DateTime despatchDate, CancellationToken ct = default);
    Task<Result<int>> CreateReturnReceiptFromDespatchAsync(int customerId, int warehouseId, string? uuid, string? despatchNumber, DateTime? despatchDate,
        string? vehiclePlate, string? driverName, int userId, List<(ProductMatchResult Line, decimal AcceptedQuantity)> lines, string? notes = null, CancellationToken ct = default);
    Task<Result> LinkDespatchAsync(int receiptId, string? uuid, string? despatchNumber, DateTime? despatchDate, string? vehiclePlate, string? driverName, int userId, CancellationToken ct = default);
}

/// <summary>Faturaya veya irsaliyeye bağlanabilecek iade mal kabulü.</summary>
public class ReturnReceiptCandidate
{
    public int Id { get; set; }
    public string ReceiptNumber { get; set; } = "";
    public string? DespatchNumber { get; set; }
    public DateTime ReceiptDate { get; set; }
    public string ReceivedByName { get; set; } = "—";
    public string Status { get; set; } = "";
    /// <summary>
    /// Built as the receipt number, then " / " and the despatch number only when one is present,
    /// then the date as day.month.year and the receiver name, joined by middle dots.
    /// </summary>
    public string DisplayText => $"{ReceiptNumber}{(string.IsNullOrWhiteSpace(DespatchNumber) ? "" : " / " + DespatchNumber)} · {ReceiptDate:dd.MM.yyyy} · {ReceivedByName}";
}

/// <summary>Mutabakattaki bir mal kabul belgesi; COMPLETED ise stok oluşmuştur.</summary>
public class ReturnReceiptMatchDocument : ReturnReceiptCandidate
{
    /// <summary>
    /// The status comparison is exact and case-sensitive.
    /// </summary>
    public bool StokOlustu => Status == "COMPLETED";
}

/// <summary>Ürün bazında fatura ve mal kabul miktarı; fark = kabul − fatura.</summary>
public class ReturnReceiptMatchLine
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public decimal InvoiceQuantity { get; set; }
    public decimal AcceptedQuantity { get; set; }
    public decimal ReceivedQuantity { get; set; }
    public bool MissingInReceipt { get; set; }
    /// <summary>
    /// Example: 8 accepted against 10 invoiced gives −2, so HasDifference is true.
    /// </summary>
    public decimal Difference => AcceptedQuantity - InvoiceQuantity;
    /// <summary>
    /// A product missing from the receipt is flagged even when the quantity difference is zero.
    /// </summary>
    public bool HasDifference => MissingInReceipt || Difference != 0;
}

/// <summary>İade faturası ile iade mal kabullerinin mutabakat ön izlemesi.</summary>
public class ReturnReceiptMatchPreview
{
    public List<ReturnReceiptMatchDocument> Receipts { get; set; } = new();
    public List<int> ReceiptIds { get; set; } = new();
    public string ReceiptInfoText { get; set; } = "";
    public bool HasPendingReceipt { get; set; }
    public List<ReturnReceiptMatchLine> Lines { get; set; } = new();
    public List<ReturnReceiptCandidate> Candidates { get; set; } = new();
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string Summary { get; set; } = "";
}

public partial class ReturnReceiptService
{
    /// <summary>İade lotlarının ve stok hareketlerinin kaynak tipi.</summary>
    private const string SourceTypeKey = "ReturnReceipt";
    /// <summary>
    /// Taken from ReceiptConditionCodes, so both places share one limit.
    /// </summary>
    private const int ImhaGerekceMaxUzunluk = ReceiptConditionCodes.GerekceMaxUzunluk;

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<ReturnReceiptService>? _logger;

    public ReturnReceiptService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<ReturnReceiptService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>Aynı e-İrsaliye (UUID veya numara) ile açılmış, iptal edilmemiş belgenin Id'si; yoksa 0.</summary>
    public async Task<int> ExistsForDespatchAsync(string? uuid, string? despatchNumber, CancellationToken ct = default)
    {
        // The inputs are trimmed, but the stored UUID and number are compared as stored.
        var u = (uuid ?? "").Trim();
        var n = (despatchNumber ?? "").Trim();
        // With neither key given there is nothing to match, so 0 is returned without a query.
        if (u == "" && n == "") return 0;
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // A blank key is left out of the OR, so an empty input never matches on that field.
        // Cancelled and deleted receipts do not block reuse of a despatch.
        return await ctx.Set<ReturnReceipt>().AsNoTracking()
            .Where(r => !r.IsDeleted && r.Status != "CANCELLED"
                        && ((u != "" && r.EDespatchUUID == u) || (n != "" && r.DespatchNumber == n)))
            .Select(r => r.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Müşterinin irsaliyesiz açılmış (bağsız), iptal edilmemiş ve verilen ürünlerden birini içeren,
    /// irsaliye tarihinin ±15 günündeki iade mal kabulleri; yeniden eskiye.
    /// </summary>
    public async Task<List<ReturnReceiptCandidate>> FindLinkableForDespatchAsync(int customerId, IReadOnlyCollection<int> productIds,
        DateTime despatchDate, CancellationToken ct = default)
    {
        // An invalid customer or an empty product list gives an empty list without a query.
        if (customerId <= 0 || productIds.Count == 0) return new List<ReturnReceiptCandidate>();
        // For a despatch on day D, the window runs from the start of D−15 to just before the start
        // of D+16, so receipts at any time on D+15 still qualify. The time of day on the despatch
        // date is dropped.
        var bas = despatchDate.Date.AddDays(-15);
        var son = despatchDate.Date.AddDays(16);
        var urunler = productIds.ToList();
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // "Unlinked" means both the UUID and the number are null; a receipt holding an empty but
        // non-null value is not offered.
        var adaylar = await ctx.Set<ReturnReceipt>().AsNoTracking()
            .Where(r => !r.IsDeleted && r.Status != "CANCELLED" && r.CustomerId == customerId
                        && r.EDespatchUUID == null && r.DespatchNumber == null
                        && r.ReceiptDate >= bas && r.ReceiptDate < son
                        && r.Details.Any(d => urunler.Contains(d.ProductId)))
            .OrderByDescending(r => r.ReceiptDate).ThenByDescending(r => r.Id)
            .Select(r => new { r.Id, r.ReceiptNumber, r.ReceiptDate, r.ReceivedBy, r.Status })
            .ToListAsync(ct);
        // Receivers whose name cannot be resolved are shown as "—".
        var adlar = await KullaniciAdlariAsync(ctx, adaylar.Select(a => a.ReceivedBy), ct);
        return adaylar.Select(a => new ReturnReceiptCandidate
        {
            Id = a.Id, ReceiptNumber = a.ReceiptNumber, ReceiptDate = a.ReceiptDate, Status = a.Status,
            ReceivedByName = adlar.GetValueOrDefault(a.ReceivedBy, "—")
        }).ToList();
    }

    /// <summary>
    /// Gelen e-İrsaliyeyi mevcut bağsız belgeye işler (numara, UUID, tarih, plaka, şoför); yeni stok
    /// oluşmaz. Başka bir irsaliyeye bağlı belge veya başka belgede kullanılmış irsaliye reddedilir.
    /// </summary>
    public async Task<Result> LinkDespatchAsync(int receiptId, string? uuid, string? despatchNumber, DateTime? despatchDate,
        string? vehiclePlate, string? driverName, int userId, CancellationToken ct = default)
    {
        try
        {
            // This check runs before the receipt is loaded and in its own context; a hit on this
            // same receipt is let through.
            var mevcut = await ExistsForDespatchAsync(uuid, despatchNumber, ct);
            if (mevcut > 0 && mevcut != receiptId)
                return Result.Failure($"Bu irsaliye başka bir iade mal kabulüne bağlı (#{mevcut}).");
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var receipt = await ctx.Set<ReturnReceipt>().FirstOrDefaultAsync(r => r.Id == receiptId && !r.IsDeleted, ct);
            if (receipt == null)
                return Result.Failure("İade mal kabulü bulunamadı.");
            // Cancelled receipts and receipts already linked are refused, so an existing link is
            // never overwritten here.
            if (receipt.Status == "CANCELLED")
                return Result.Failure("İptal edilmiş mal kabulüne irsaliye bağlanamaz.");
            if (!string.IsNullOrWhiteSpace(receipt.EDespatchUUID) || !string.IsNullOrWhiteSpace(receipt.DespatchNumber))
                return Result.Failure($"{receipt.ReceiptNumber} zaten bir irsaliyeye bağlı.");

            // Blank values are stored as null, so a receipt left unlinked stays detectable by the
            // null checks in FindLinkableForDespatchAsync.
            receipt.EDespatchUUID = string.IsNullOrWhiteSpace(uuid) ? null : uuid.Trim();
            receipt.DespatchNumber = string.IsNullOrWhiteSpace(despatchNumber) ? null : despatchNumber.Trim();
            receipt.DespatchDate = despatchDate;
            receipt.VehiclePlate = vehiclePlate;
            receipt.DriverName = driverName;
            receipt.ModifiedBy = userId;
            receipt.ModifiedDate = DateTime.UtcNow;
            // The note uses local time, while ModifiedDate is in UTC.
            NotEkle(receipt, $"[e-İrsaliye bağlandı: {receipt.DespatchNumber ?? receipt.EDespatchUUID} · {DateTime.Now:dd.MM.yyyy HH:mm}]");
            await ctx.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "İrsaliye iade mal kabulüne bağlanamadı (#{Id})", receiptId);
            return Result.Failure("İrsaliye bağlanamadı: " + ex.Message);
        }
    }

    /// <summary>Kullanıcı Id → "Ad Soyad" (yoksa kullanıcı adı); bilinmeyen Id sözlükte yer almaz.</summary>
    private static async Task<Dictionary<int, string>> KullaniciAdlariAsync(CyriviaDbContext ctx, IEnumerable<int> userIds, CancellationToken ct)
    {
        // Ids of zero or less are dropped and duplicates removed; if none are left, no query runs.
        var idler = userIds.Where(i => i > 0).Distinct().ToList();
        if (idler.Count == 0) return new Dictionary<int, string>();
        var kullanicilar = await ctx.Users.AsNoTracking().Where(u => idler.Contains(u.Id))
            .Select(u => new { u.Id, u.FirstName, u.LastName, u.Username }).ToListAsync(ct);
        // Example: empty first and last names trim to an empty string, so the username is used
        // instead.
        return kullanicilar.ToDictionary(u => u.Id,
            u => string.IsNullOrWhiteSpace($"{u.FirstName} {u.LastName}".Trim()) ? u.Username : $"{u.FirstName} {u.LastName}".Trim());
    }

    /// <summary>Karar kodu: satılabilir (SALEABLE), imha (SCRAP), karantina (QUARANTINE); tanınmayan kod null.</summary>
    private static string? NormalizeDisposition(string? kod)
    {
        // Input passes through TurkishText.Katla, then is trimmed and upper-cased before matching.
        // For example, text that comes out as IMHA maps to SCRAP, while null becomes an empty
        // string and maps to null.
        var k = TurkishText.Katla(kod ?? "").Trim().ToUpperInvariant();
        return k switch
        {
            "SALEABLE" or "SATILABILIR" or "SATIS" or "STOK" or "RESTOCK" => "SALEABLE",
            "SCRAP" or "IMHA" or "HURDA" or "DESTROY" => "SCRAP",
            "QUARANTINE" or "KARANTINA" or "BEKLET" => "QUARANTINE",
            _ => null
        };
    }

    /// <summary>
    /// Example: " ab1 " and "AB1" both become "AB1".
    /// </summary>
    private static string? NormalizeLotNo(string? lotNo) => string.IsNullOrWhiteSpace(lotNo) ? null : lotNo.Trim().ToUpperInvariant();

    /// <summary>Belge notuna yeni satır ekler; not 1000 karakterle sınırlıdır.</summary>
    private static void NotEkle(ReturnReceipt receipt, string metin)
    {
        var not = string.IsNullOrWhiteSpace(receipt.Notes) ? metin : receipt.Notes + "\n" + metin;
        // Keeps the first 1000 characters, so once the limit is reached it is the newest text that
        // gets cut.
        receipt.Notes = not.Length > 1000 ? not[..1000] : not;
    }

    /// <summary>
    /// Aynı depo ve üründe başka bir kaynaktan aynı numaralı lot varsa numaraya belge eki (-I{Id})
    /// eklenir; böylece iade lotu mevcut stokla karışmaz.
    /// </summary>
    private static async Task<string> EnsureUniqueLotNumberAsync(CyriviaDbContext ctx, int warehouseId, int productId, string lotNumber,
        int receiptId, CancellationToken ct)
    {
        // Lots created from this same receipt do not count as a clash, so calling again for the
        // same receipt keeps the plain number.
        var cakisma = await ctx.Set<InventoryLot>().AnyAsync(l => l.WarehouseId == warehouseId && l.ProductId == productId
            && l.LotNumber == lotNumber && !(l.SourceType == SourceTypeKey && l.SourceReferenceId == receiptId), ct);
        // Example: lot "L5" on receipt 42 that clashes with existing stock becomes "L5-I42".
        return cakisma ? $"{lotNumber}-I{receiptId}" : lotNumber;
    }

    /// <summary>İade lotlarının konacağı raf: deponun karantina alanı, yoksa kabul alanı.</summary>
    private static async Task<int?> CozIadeLokasyonuAsync(CyriviaDbContext ctx, int warehouseId, CancellationToken ct)
        => await WarehouseZoneResolver.ResolveAsync(ctx, warehouseId, SpecialAreas.KeyQuarantine, null, ct)
           ?? await WarehouseZoneResolver.ResolveAsync(ctx, warehouseId, SpecialAreas.KeyReceiving, null, ct);

    /// <summary>Faturadan açılan belge numarası: IMK-{fatura no}, çakışırsa -2, -3 … eklenir.</summary>
    private static async Task<string> GenerateInvoiceReceiptNumberAsync(CyriviaDbContext ctx, string? invoiceNumber, CancellationToken ct)
    {
        // Without an invoice number, the root uses the local timestamp to the second.
        var kok = $"IMK-{(string.IsNullOrWhiteSpace(invoiceNumber) ? DateTime.Now.ToString("yyyyMMddHHmmss") : invoiceNumber.Trim())}";
        // StartsWith also returns longer numbers, such as IMK-F10 for the root IMK-F1, but only
        // the exact matches below decide the suffix.
        var mevcut = await ctx.Set<ReturnReceipt>().AsNoTracking().Where(r => r.ReceiptNumber.StartsWith(kok))
            .Select(r => r.ReceiptNumber).ToListAsync(ct);
        if (!mevcut.Contains(kok)) return kok;
        // Example: with IMK-F1 and IMK-F1-2 already taken, the loop stops at 3 and returns
        // IMK-F1-3.
        var sira = 2;
        while (mevcut.Contains($"{kok}-{sira}")) sira++;
        return $"{kok}-{sira}";
    }

    /// <summary>
    /// Formats with up to three decimals and Turkish separators, so 1.5 becomes "1,5" and 2.000
    /// becomes "2".
    /// </summary>
    private static string Bicim(decimal miktar) => miktar.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));
}
