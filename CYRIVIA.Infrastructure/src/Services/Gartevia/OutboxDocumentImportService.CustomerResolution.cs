/*
 * Maps an invoice counterparty to a business partner id, or creates one. It first matches an
 * active partner by tax number, then by exact company name. A customs-office tax number returns
 * (0, false) at once. On export invoices, the result of a title-only lookup is returned and
 * nothing is created. Otherwise a new customer is saved with a generated code based on a city
 * code, and helpers then add its account and address rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    public async Task<(int CariId, bool CreatedNew)> ResolveOrCreateCustomerCoreAsync(
        CyriviaDbContext ctx,
        string? vkn,
        string? title,
        AddressDto? postalAddress,
        string? taxOffice,
        string? phone,
        string? email,
        CancellationToken ct,
        bool ihracat = false)
    {
        vkn = vkn?.Trim();
        var digits = DigitsOnly(vkn);
        if (digits == GumrukVkn)
            return default; // Resmi Gümrük Müdürlüğü — otomatik VAZGEÇ

        // The foreign placeholder number is dropped, so there is no tax-number lookup and the new
        // partner is stored without a tax number.
        if (digits == YurtDisiDummyVkn)
            vkn = null;

        var title2 = !string.IsNullOrWhiteSpace(title) ? title.Trim() : (vkn ?? "Bilinmeyen Müşteri");
        // A bare number as the title, e.g. "1234567890", becomes "VKN 1234567890 (GARTEVIA)"; this
        // applies to both a missing title and a supplied title equal to the tax number.
        if (!string.IsNullOrWhiteSpace(vkn) && title2 == vkn)
            title2 = $"VKN {vkn} (GARTEVIA)";
        title = title2;

        // Önce VKN
        if (!string.IsNullOrWhiteSpace(vkn))
        {
            var idByVkn = await ctx.BusinessPartners
                .Where(bp => bp.TaxNumber == vkn && !bp.IsDeleted)
                .Select(bp => bp.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefault yields 0 when nothing matches, so only a positive id counts as found.
            if (idByVkn > 0) return (idByVkn, false);
        }

        var idByTitle = await ctx.BusinessPartners
            .Where(bp => bp.CompanyName == title && !bp.IsDeleted)
            .Select(bp => bp.Id)
            .FirstOrDefaultAsync(ct);
        if (idByTitle > 0) return (idByTitle, false);

        // Export invoices never create a partner, and CreatedNew is false even when the lookup
        // finds nothing.
        if (ihracat)
        {
            var justTitle = await IhracatUnvanEslesmesiAsync(ctx, title, ct);
            return (justTitle, false);
        }

        var cityName = postalAddress?.CityName?.Trim();
        const string defaultCityCode = "34";

        var cityCode = defaultCityCode;
        if (!string.IsNullOrWhiteSpace(cityName))
        {
            var cityCodeDb = await ctx.Cities
                .Where(c => c.CityName == cityName)
                .Select(c => c.CityCode)
                .FirstOrDefaultAsync(ct);

            // A stored code "6" is padded to "06".
            if (!string.IsNullOrWhiteSpace(cityCodeDb))
                cityCode = cityCodeDb.PadLeft(2, '0');
        }

        if (!_codeGenerator.IsValidCityCode(cityCode))
            cityCode = defaultCityCode;

        // An 11-character tax number is treated as a personal id, while a 10-digit one stays a
        // company tax number.
        var isRealPerson = vkn is { Length: 11 };

        var currencyId = await ctx.Currencies.Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
        // With no default currency row, id 1 is assumed.
        if (currencyId == 0) currencyId = 1;

        var partnerCode = await _codeGenerator.GenerateCodeAsync(cityCode);

        var cari = new BusinessPartner
        {
            PartnerCode = partnerCode,
            PartnerType = BusinessPartnerType.Customer,
            CompanyName = title,
            TaxNumber = vkn,
            TaxOffice = taxOffice,
            IdentificationType = isRealPerson ? IdentificationType.TCKN : IdentificationType.VKN,
            IsRealPerson = isRealPerson,
            IsEInvoiceUser = true,
            CurrencyId = currencyId,
            IsActive = true,
            Phone = phone,
            Email = email
        };

        ctx.BusinessPartners.Add(cari);
        // Saving first gives cari its generated Id, which the two helpers and the return value
        // use.
        await ctx.SaveChangesAsync(ct);

        await EnsureCariAccountAsync(ctx, cari, ct);
        await EnsureDetailedAddressAsync(ctx, cari, postalAddress, ct);

        return (cari.Id, true);
    }
}
