using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Constants;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public sealed partial class SalesOrderShippingEditService : ISalesOrderShippingEditService
{
    public async Task<Result<List<SevkAdresiSecenekDto>>> SevkAdresleriniGetirAsync(
        int customerId,
        int? customerBranchId = null,
        CancellationToken ct = default)
    {
        // Ids of zero or below are rejected before any database access, which returns a failure
        // rather than an empty list.
        if (customerId <= 0)
            return Result<List<SevkAdresiSecenekDto>>.Failure("Geçersiz müşteri.");

        try
        {
            // The owner ids and the flag saying whether the main customer was dropped are taken
            // from SevkAdresiSahipleriAsync. Every returned row carries that flag.
            var (sahipler, anaCariyeDusuldu) = await SevkAdresiSahipleriAsync(customerId, customerBranchId, ct);

            // Active, non-deleted "BusinessPartner" addresses of every owner are listed, shipping
            // addresses first, then defaults, then by Id, so the order is stable across calls.
            // City and district names come from subqueries and fall back to "" when no row matches
            // or DistrictId is null.
            var secenekler = await _context.Addresses
                .AsNoTracking()
                .Where(a => a.EntityType == "BusinessPartner"
                         && sahipler.Contains(a.EntityId)
                         && a.IsActive
                         && !a.IsDeleted)
                .OrderByDescending(a => a.IsShippingAddress)
                .ThenByDescending(a => a.IsDefault)
                .ThenBy(a => a.Id)
                .Select(a => new SevkAdresiSecenekDto
                {
                    AddressId = a.Id,
                    SahipEntityId = a.EntityId,
                    SubeAdresi = a.EntityId != customerId,
                    AnaCariyeDusuldu = anaCariyeDusuldu,
                    IsShippingAddress = a.IsShippingAddress,
                    IsBillingAddress = a.IsBillingAddress,
                    IsDefault = a.IsDefault,
                    AddressLine1 = a.AddressLine1,
                    Neighborhood = a.Neighborhood,
                    StreetName = a.StreetName,
                    BuildingNumber = a.BuildingNumber,
                    PostalCode = a.PostalCode,
                    CityName = _context.Cities
                                .Where(c => c.Id == a.CityId)
                                .Select(c => c.CityName)
                                .FirstOrDefault() ?? "",
                    DistrictName = a.DistrictId == null ? "" : _context.Districts
                                .Where(d => d.Id == a.DistrictId)
                                .Select(d => d.DistrictName)
                                .FirstOrDefault() ?? ""
                })
                .ToListAsync(ct);

            return Result<List<SevkAdresiSecenekDto>>.Success(secenekler);
        }
        catch (Exception ex)
        {
            // Cancellation and load errors are caught here too and come back as a failure message
            // holding the exception text, never as a thrown exception.
            return Result<List<SevkAdresiSecenekDto>>.Failure($"Adres listesi yüklenirken hata: {ex.Message}");
        }
    }
}
