/*
 * Creates a supplier quote link for chosen rows of a purchase requisition. CreateAsync checks the
 * requisition, keeps only the requested rows that belong to it and are not deleted, and generates
 * a random token. It stores only the token's lowercase hex SHA-256 hash, together with one item
 * per row. The plain token is returned once, inside the URL, which is built from the configured
 * portal base address. Both an unknown requisition and the absence of any valid rows throw
 * InvalidOperationException.
 */
using System.Security.Cryptography;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Üretilen teklif linki. Token yalnız bu sonuçta ve Url'de bulunur; veritabanına SHA-256 özeti yazılır.
/// </summary>
public sealed record LinkUretimSonucu(int LinkId, string Url, string Token, DateTime ExpiresAtUtc, string HedefAd);

/// <summary>
/// Talep satırları için tedarikçiye iletilecek teklif linki üretir. Linkin kök adresi
/// "Purchasing:QuotePortalBaseUrl" ayarından okunur.
/// </summary>
public sealed class QuoteRequestLinkService : IQuoteRequestLinkService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IConfiguration? _configuration;

    public QuoteRequestLinkService(IDbContextFactory<CyriviaDbContext> contextFactory, IConfiguration? configuration = null)
    {
        _contextFactory = contextFactory;
        _configuration = configuration;
    }

    public async Task<LinkUretimSonucu> CreateAsync(int requisitionId, IReadOnlyList<int> requisitionDetailIds, int? supplierId, int? supplierContactId,
                                                   string companyName, string? contactName, string? phone, string? email,
                                                   int gecerlilikGun, int maxResponses, int? createdByUserId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var talep = await context.PurchaseRequisitions.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == requisitionId && !r.IsDeleted, ct)
            ?? throw new InvalidOperationException($"Talep bulunamadı: {requisitionId}");

        // Yalnız bu talebe ait, silinmemiş satırlar linke girer.
        var istenen = requisitionDetailIds?.Distinct().ToList() ?? new List<int>();
        // Ids from other requisitions or deleted rows are dropped silently; the call fails only if
        // none remain.
        var satirlar = await context.Set<PurchaseRequisitionDetail>().AsNoTracking()
            .Where(d => d.RequisitionId == requisitionId && !d.IsDeleted && istenen.Contains(d.Id))
            .Select(d => d.Id)
            .ToListAsync(ct);
        if (satirlar.Count == 0)
            throw new InvalidOperationException("Linke eklenecek talep satırı yok.");

        string? tedarikciAdi = null;
        // The name is used only as a fallback for the display target; an unknown supplier id
        // yields null.
        if (supplierId.HasValue)
            tedarikciAdi = await context.BusinessPartners.AsNoTracking()
                .Where(b => b.Id == supplierId.Value).Select(b => b.CompanyName).FirstOrDefaultAsync(ct);

        // Takes 32 random bytes, which Base64 encodes as 44 characters with one '=' of padding.
        // Trimming the padding and swapping '+' and '/' gives a 43-character URL-safe token.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The stored hash is 64 lowercase hex characters of the UTF-8 token. A validity of zero or
        // fewer days becomes 1 day, and a response limit below 1 becomes 1.
        var link = new QuoteRequestLink
        {
            RequisitionId = talep.Id,
            SupplierId = supplierId,
            SupplierContactId = supplierContactId,
            CompanyName = string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            ContactName = contactName,
            Phone = phone,
            Email = email,
            TokenHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token))).ToLowerInvariant(),
            ExpiresAt = DateTime.UtcNow.AddDays(Math.Max(1, gecerlilikGun)),
            Status = "Active",
            MaxResponses = Math.Max(1, maxResponses),
            CreatedByUserId = createdByUserId,
            CreatedBy = createdByUserId,
        };
        foreach (var id in satirlar)
            link.Items.Add(new QuoteRequestLinkItem { RequisitionDetailId = id });
        context.Set<QuoteRequestLink>().Add(link);
        // link.Id is assigned by this save and is returned in the result.
        await context.SaveChangesAsync(ct);

        var kok = (_configuration?["Purchasing:QuotePortalBaseUrl"] ?? "http://localhost/teklif").TrimEnd('/');
        // A company name typed in for the link wins over the supplier's stored name.
        var hedef = link.CompanyName ?? tedarikciAdi ?? "açık link";
        return new LinkUretimSonucu(link.Id, $"{kok}/{token}", token, link.ExpiresAt, hedef);
    }
}
