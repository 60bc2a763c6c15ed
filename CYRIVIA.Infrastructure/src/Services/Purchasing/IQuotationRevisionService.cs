using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

// =================================================================
// Müşteri revizyon talebi → yeni teklif (+ sürüm zinciri) + satıcıya bildirim.
// =================================================================

public interface IQuotationRevisionService
{
    /// <summary>Müşteri revize ister: yeni rev-zincirli teklif taslak olarak açılır, satıcıya bildirim gider.</summary>
    Task<RevizyonTalepSonucu> RevizyonIsteAsync(int quotationId, string? not, int? requestedById, CancellationToken ct = default);

    /// <summary>Nakit/Mail kanalı: iskonto teklif ekranında elle değiştirilir; sürüm zinciri açılır + satıcıya bildirim gider.</summary>
    Task<RevizyonTalepSonucu> RevizyonElleIsleAsync(int quotationId, decimal iskontoYuzde, string? saticiNotu, CancellationToken ct = default);
}
