/*
 * Switches the imported invoice between its two ledger sides for the same tax number. From posting
 * target "120" it looks for a supplier record and moves to "320"; otherwise it looks for a
 * customer and moves to "120". The found partner replaces the current one, and the posting target
 * is marked explicit. A flag records whether yet another record exists to switch back to, and then
 * the label, product matches and accounting preview are rebuilt from the new state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEInvoicesViewModel : PageViewModel
{
    private async Task DetectAndApplySupplierCariAsync()
    {
        var vkn = ImportSupplierVkn;
        if (string.IsNullOrWhiteSpace(vkn))
        {
            SetError("VKN yok — geçiş yapılamaz.");
            return;
        }

        // Example: target "120" gives Supplier, so both the search and the new target land on
        // "320".
        var initialType = ImportPostingTarget == "120"
            ? BusinessPartnerType.Supplier
            : BusinessPartnerType.Customer;

        try
        {
            using var ctx = await _contextFactory.CreateDbContextAsync();
            var alt = await ctx.BusinessPartners
                .Where(bp => bp.TaxNumber == vkn && bp.IsActive && !bp.IsDeleted
                             && (bp.PartnerType == initialType || bp.PartnerType == BusinessPartnerType.Both)
                             && bp.Id != (ImportSupplierId ?? 0))
                .Select(bp => new { bp.Id, bp.CompanyName, bp.PartnerCode, bp.PartnerType })
                .AsNoTracking()
                .FirstOrDefaultAsync();
            if (alt == null)
            {
                SetError($"Bu VKN'de {(initialType == BusinessPartnerType.Customer ? "müşteri (120)" : "satıcı (320)")} kaydı yok.");
                return;
            }

            ImportSupplierId = alt.Id;
            ImportSupplierName = alt.CompanyName;
            ImportSupplierCode = alt.PartnerCode;
            ImportSupplierPartnerType = alt.PartnerType;
            ImportPostingTarget = initialType == BusinessPartnerType.Customer
                ? "120" : "320";
            ImportPostingExplicit = true;

            var oppositeOfAlt = initialType == BusinessPartnerType.Customer
                ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
            HasCounterpartCari = await ctx.BusinessPartners.AnyAsync(bp => bp.TaxNumber == vkn && bp.IsActive && !bp.IsDeleted
                && bp.Id != alt.Id
                && (bp.PartnerType == oppositeOfAlt || bp.PartnerType == BusinessPartnerType.Both || alt.PartnerType == BusinessPartnerType.Both));
            UpdateCariLabel();
            // These run after the supplier fields are updated, so they work from the new partner.
            await RematchProductsForSupplierAsync();
            await RebuildAccountingPreviewAsync();
        }
        catch (Exception ex)
        {
            SetError($"Cari geçiş hatası: {ex.Message}");
        }
    }
}
