/*
 * Contract for producing a quote-request link that covers selected lines of one requisition,
 * returned as a LinkUretimSonucu.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// CreateAsync takes optional supplier, contact and creator ids alongside a required company name
/// and optional contact details, plus gecerlilikGun and maxResponses as integers.
/// </summary>
public interface IQuoteRequestLinkService
{
    /// <summary>Talebin seçili satırları için teklif linki üretir.</summary>
    Task<LinkUretimSonucu> CreateAsync(int requisitionId, IReadOnlyList<int> requisitionDetailIds, int? supplierId, int? supplierContactId,
                                        string companyName, string? contactName, string? phone, string? email,
                                        int gecerlilikGun, int maxResponses, int? createdByUserId, CancellationToken ct = default);
}
