/*
 * Contract that fetches ProductLinkMetadata for a given URL, with optional cancellation.
 */
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

public interface IProductLinkMetadataService
{
    Task<ProductLinkMetadata> FetchAsync(string url, CancellationToken ct = default);
}
