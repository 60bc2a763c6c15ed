/*
 * Matches free-text city and district names to database record IDs for the e-invoice inbox view
 * model. Each name is first looked up by exact match in a query, and only on a miss does the code
 * load candidate rows and compare names through WarehouseAddressComparer.Norm. The district is
 * looked up only once a city ID is known, and only within that city.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Warehouse;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration
{
    public partial class InboxEInvoicesViewModel : PageViewModel
    {
        /// <summary>Şehir ve ilçe adlarından kayıt kimliklerini bulur; tam eşleşme yoksa normalize edilmiş adlarla karşılaştırır.</summary>
        private static async Task<(int? CityId, int? DistrictId)> ResolveCityDistrictIdsAsync(string? cityName, string? districtName, CyriviaDbContext context)
        {
            // A blank or whitespace city name returns both IDs as null, even if a district name is
            // given.
            if (string.IsNullOrWhiteSpace(cityName))
                return (null, null);

            int? cityId = await context.Cities
                .Where(c => c.CityName == cityName)
                .Select(c => (int?)c.Id)
                .FirstOrDefaultAsync();

            if (!cityId.HasValue)
            {
                // This fallback loads every city into memory because Norm runs in C#, not in the
                // database query.
                var katli = WarehouseAddressComparer.Norm(cityName);
                var cities = await context.Cities
                    .Select(c => new { c.Id, c.CityName })
                    .AsNoTracking()
                    .ToListAsync();
                cityId = cities.FirstOrDefault(c => WarehouseAddressComparer.Norm(c.CityName) == katli)?.Id;
            }

            // Without a city, districts are not searched, since they are filtered by CityId.
            if (!cityId.HasValue)
                return (null, null);

            int? districtId = null;
            // If the district name is blank, the city ID is still returned with a null district
            // ID.
            if (!string.IsNullOrWhiteSpace(districtName))
            {
                districtId = await context.Set<District>()
                    .Where(d => d.CityId == cityId.Value && d.DistrictName == districtName)
                    .Select(d => (int?)d.Id)
                    .FirstOrDefaultAsync();

                if (!districtId.HasValue)
                {
                    var katliIlce = WarehouseAddressComparer.Norm(districtName);
                    var districts = await context.Set<District>()
                        .Where(d => d.CityId == cityId.Value)
                        .Select(d => new { d.Id, d.DistrictName })
                        .AsNoTracking()
                        .ToListAsync();
                    // When several districts normalize to the same text, the first one in the
                    // loaded list is used.
                    districtId = districts.FirstOrDefault(d => WarehouseAddressComparer.Norm(d.DistrictName) == katliIlce)?.Id;
                }
            }

            return (cityId, districtId);
        }
    }
}
