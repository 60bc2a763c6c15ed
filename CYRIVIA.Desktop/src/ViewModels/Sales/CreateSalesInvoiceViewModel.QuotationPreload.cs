/*
 * Copies a sales quotation into the invoice form without changing the quotation.
 * PreloadFromQuotationAsync reads the quotation and its detail lines once, untracked. It then sets
 * the customer, payment term, branch, currency and notes. Finally it rebuilds InvoiceLines from
 * the details in LineNumber order and recalculates the totals once at the end.
 */
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Utilities;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Bir satış teklifini veritabanından çekip fatura formunu onun verileriyle doldurur.
/// Teklif doğrudan dokunulmaz, kopyalanır; kaynak teklifin durumu değiştirilmez.
/// </summary>
public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    public async Task PreloadFromQuotationAsync(int quotationId)
    {
        // Kaynak teklifi işaretle.
        _sourceQuotationId = quotationId;

        // The context lives only for this call; the reads use AsNoTracking, so nothing here is
        // written back to the quotation.
        await using var db = await _contextFactory.CreateDbContextAsync();

        var q = await db.Set<SalesQuotation>()
            .Include(x => x.Details).ThenInclude(d => d.Product)
            .Include(x => x.Details).ThenInclude(d => d.Unit)
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == quotationId);

        // If the id does not exist, the form is left untouched apart from the error and the stored
        // source id.
        if (q is null)
        {
            SetError("Teklif bulunamadı — faturaya dönüştürülemedi.");
            return;
        }

        // The invoice takes the MANUEL source type; the quotation link is kept only in
        // _sourceQuotationId.
        SourceType = "MANUEL";

        await ApplySourceCustomerAndTermAsync(q.CustomerId, q.PaymentTermId);

        // Party stats are started without being awaited, so they load alongside the remaining
        // steps.
        if (SelectedCustomerId > 0) _ = LoadPartyStatsAsync(SelectedCustomerId);

        if (SelectedCustomer != null)
        {
            await LoadCustomerBranchesAsync(SelectedCustomer.Id);
            await LoadCustomerAddressesAsync(SelectedCustomer.Id, true);
            // If the quotation's branch is not among the loaded branches, SelectedBranch becomes
            // null.
            if (q.CustomerBranchId.HasValue)
                SelectedBranch = CustomerBranches.FirstOrDefault(b => b.Id == q.CustomerBranchId.Value);
        }
        else
        {
            SetError("Teklifin müşterisi bulunamadı — faturayı kaydetmeden önce müşteriyi seçin.");
        }

        // An unknown currency leaves the current selection unchanged instead of clearing it.
        SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == q.CurrencyId) ?? SelectedCurrency;
        Notes = q.Notes;

        // The list is cleared first so that the new line numbers, taken from Count + 1, start at
        // 1.
        InvoiceLines.Clear();

        // Paket tanımlarını teklifteki ürünler için yükle.
        await EnsurePackageDefinitionsLoadedAsync(q.Details.Select(x => x.ProductId));

        foreach (var d in q.Details.OrderBy(x => x.LineNumber))
        {
            var product = Products.FirstOrDefault(p => p.Id == d.ProductId);
            var unit = Units.FirstOrDefault(u => u.Id == d.UnitId);
            // Tax matches on rate, then falls back to the default tax, then to the first one;
            // TaxRate below still keeps the quotation's rate even when TaxId is a fallback.
            var tax = Taxes.FirstOrDefault(t => t.Rate == d.TaxRate) ?? Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();

            // Kolideki birim sayısı önce satır kaydından (UnitsPerCase), yoksa ürünün paket miktarından (PackQuantity) alınır.
            var unitsPerCase = (d.UnitsPerCase is > 0 ? d.UnitsPerCase : product?.PackQuantity) ?? 1;

            var line = new InvoiceLineItem
            {
                LineNumber = InvoiceLines.Count + 1,
                ProductId = d.ProductId,
                ProductCode = product?.ProductCode ?? string.Empty,
                ProductName = product?.ProductName ?? string.Empty,
                UnitId = d.UnitId,
                UnitCode = unit?.UnitCode ?? string.Empty,
                UnitPrice = d.UnitPrice,
                DiscountPercent = d.DiscountPercent,
                TaxId = tax?.Id ?? 0,
                TaxRate = d.TaxRate,
                Notes = d.Notes,
                AvailableProducts = Products,
                AvailableUnits = Units,
                AvailableTaxes = Taxes
            };
            line.InitializeFilteredProducts();

            // Koli olarak girilmiş satırlarda fiyat yeniden hesaplanmaz.
            var isCaseLine = d.UnitsPerCase is > 0;
            var casePackageId = d.PackageDefinitionId ?? EslesenKoliTanimiId(d.ProductId, d.UnitsPerCase);
            // The default package option is used only for lines that were not entered as cases.
            ApplyPackageOptionsToInvoiceLine(line, casePackageId, varsayilanaDus: !isCaseLine);

            var selectedPackage = line.SelectedPackageOption;
            // A selected package with UnitsPerPackage 6 gives a step of 6; otherwise unitsPerCase
            // is used.
            var quantityStep = selectedPackage != null && selectedPackage.UnitsPerPackage > 0
                ? (int)selectedPackage.UnitsPerPackage
                : unitsPerCase;

            line.SetQuantityWithKoliAdet(d.Quantity, quantityStep);

            InvoiceLines.Add(line);
        }

        RenumberLines();
        RecalculateTotals();
    }
}
