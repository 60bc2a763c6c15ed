/*
 * Resolves a free-text company title to a business partner Id by scoring it against every active,
 * non-deleted partner's company name, returning 0 when no single match stands out.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    // ─── 62: Firma adından BP eşleştirme ───
    private static async Task<int> MatchBusinessPartnerByNameAsync(CyriviaDbContext ctx, string? title, CancellationToken ct)
    {
        // Blank titles and the literal placeholder title skip the database query and return 0.
        if (string.IsNullOrWhiteSpace(title) || title == "Bilinmeyen Müşteri") return 0;

        // All candidates are loaded untracked because scoring runs in memory; a null company name
        // is scored as an empty string.
        var allPartners = await ctx.BusinessPartners.AsNoTracking()
            .Where(b => b.IsActive && !b.IsDeleted)
            .Select(b => new { b.Id, b.CompanyName })
            .ToListAsync(ct);

        // Ad benzerliği (NameSimilarity) ile en iyi eşleşme
        var scored = allPartners
            .Select(bp => new
            {
                bp.Id,
                Score = StringSimilarity(title.ToUpperInvariant().Trim(), bp.CompanyName?.ToUpperInvariant() ?? "")
            })
            .Where(x => x.Score >= 0.90) // %90 üstü eşleşme
            .OrderByDescending(x => x.Score)
            .Take(2)
            .ToList();

        // Güvenli eşleşme: en iyi skor %90+ VE ikincisinden belirgin yüksek
        if (scored.Count == 1 || (scored.Count > 1 && scored[0].Score - scored[1].Score >= 0.05))
            return scored[0].Id;

        // Zero means no confident match, for example top scores 0.96 and 0.93 differ by only 0.03.
        return 0;
    }
}
