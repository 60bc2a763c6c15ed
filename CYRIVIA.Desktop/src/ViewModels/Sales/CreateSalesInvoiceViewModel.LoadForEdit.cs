/*
 * Turns a stored sales invoice back into an editable form. Lookups load first, then the invoice is
 * fetched by id. Customer, branch, billing address, dates, tax, currency and export fields are
 * restored next. The stored detail rows are then regrouped into invoice lines with lot
 * allocations. Order matters because branch, address, currency and product selections are found by
 * id inside collections that must already be loaded.
 */
using System.Windows;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    private async Task LoadInvoiceForEditAsync(int invoiceId)
    {
        SourceStartDate = DateTime.Today;
        SourceEndDate = DateTime.Today;
        await LoadLookupsAsync();

        var r = await _invoiceService.GetInvoiceByIdAsync(invoiceId);
        // On a failed or empty result the error is shown and no edit state is set.
        if (!r.IsSuccess || r.Data == null)
        {
            SetError(r.ErrorMessage ?? "Fatura yüklenemedi!");
            return;
        }

        var inv = r.Data;
        _editingInvoiceId = invoiceId;
        _sourceSalesOrderId = inv.SalesOrderId;
        _sourceCustomerBranchId = inv.CustomerBranchId;
        SourceType = "MANUEL";

        await ApplySourceCustomerAndTermAsync(inv.CustomerId, inv.PaymentTermId);
        SelectedCustomerId = inv.CustomerId;
        SelectedCustomerName = inv.CustomerName;
        if (SelectedCustomerId > 0)
        {
            // Discarded task: the stats load runs without being awaited and may finish after this
            // method.
            _ = LoadPartyStatsAsync(SelectedCustomerId);
        }

        // Branches and addresses load only when SelectedCustomer is set; otherwise the branch and
        // billing-address lookups below find nothing and stay null.
        if (SelectedCustomer != null)
        {
            await LoadCustomerBranchesAsync(SelectedCustomer.Id);
            await LoadCustomerAddressesAsync(SelectedCustomer.Id, true);
        }

        if (_sourceCustomerBranchId.HasValue)
        {
            // The flag is raised only around this assignment and cleared right after, so the
            // branch selection runs without the behaviour that checks it.
            _suppressCustomerAutoLoad = true;
            SelectedBranch = CustomerBranches.FirstOrDefault(b => b.Id == _sourceCustomerBranchId.Value);
            _suppressCustomerAutoLoad = false;
            if (SelectedBranch != null && SelectedCustomerId > 0)
                _ = LoadPartyStatsAsync(SelectedCustomerId, SelectedBranch.Id);
        }
        SelectedBillingAddress = BillingAddresses.FirstOrDefault(a => a.Id == inv.BillingAddressId);

        InvoiceDate = inv.InvoiceDate;
        // An invoice dated day D with a 30-day term expects D+30. A stored due date of D+45
        // differs, so it is kept in _storedDueDateOverride. With no payment term, the expected due
        // date is the invoice date itself.
        var expectedDue = SelectedPaymentTerm == null ? InvoiceDate.Date : InvoiceDate.Date.AddDays(SelectedPaymentTerm.DueDays);
        if (inv.DueDate.Date != expectedDue)
        {
            _storedDueDateOverride = inv.DueDate.Date;
            OnPropertyChanged(nameof(DueDate));
        }

        InvoiceTypeCode = inv.InvoiceTypeCode;
        WithholdingTaxCode = inv.WithholdingTaxCode;
        WithholdingTaxRate = inv.WithholdingTaxRate;
        SelectedScenario = (EInvoiceScenario)inv.EInvoiceScenario;
        // If the stored currency id is not in Currencies, the current selection is kept.
        SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == inv.CurrencyId) ?? SelectedCurrency;
        ExchangeRate = inv.ExchangeRate > 0 ? inv.ExchangeRate : 1;

        DispatchDate = inv.DispatchDate;
        DispatchNumber = inv.DispatchNumber;
        Notes = inv.Notes;

        ExportIncoterm = inv.ExportIncoterm;
        ExportTransportMode = inv.ExportTransportMode;
        // A blank or whitespace origin falls back to "Türk".
        ExportOrigin = string.IsNullOrWhiteSpace(inv.ExportOrigin) ? "Türk" : inv.ExportOrigin!;
        ExportPaymentMethod = inv.ExportPaymentMethod;
        ExportPackageKap = inv.ExportPackageKap;
        // _isAutoFillingExport stays true only while these three values are assigned. The manual
        // flags after it record which of them had stored values.
        _isAutoFillingExport = true;
        ExportPackageKoli = inv.ExportPackageKoli;
        ExportGrossWeight = inv.ExportGrossWeight;
        ExportNetWeight = inv.ExportNetWeight;
        _isAutoFillingExport = false;
        _exportKoliManual = inv.ExportPackageKoli.HasValue;
        _exportGrossManual = inv.ExportGrossWeight.HasValue;
        _exportNetManual = inv.ExportNetWeight.HasValue;
        ExportFreightAmount = inv.ExportFreightAmount;

        if (IsExportInvoice)
            await LoadCompanyBankAccountsAsync(inv.ExportBankAccountId);

        await EnsurePackageDefinitionsLoadedAsync(inv.Details.Select(d => d.ProductId));

        InvoiceLines.Clear();

        // Rows that share product, order detail and delivery-note detail become one line. For
        // example, two rows of one product with lot quantities 4 and 6 give a single line with
        // quantity 10 and two lot allocations.
        foreach (var grp in inv.Details.GroupBy(d => new { d.ProductId, d.SalesOrderDetailId, d.DeliveryNoteDetailId }))
        {
            // Every field except quantity and lots comes from the group's first row.
            var first = grp.First();
            var product = Products.FirstOrDefault(p => p.Id == first.ProductId);
            // Uses the stored units per case when positive, then the product's PackQuantity, then
            // 1.
            var unitsPerCase = (first.UnitsPerCase > 0 ? first.UnitsPerCase : product?.PackQuantity) ?? 1;
            var line = new InvoiceLineItem
            {
                LineNumber = InvoiceLines.Count + 1,
                SalesOrderDetailId = first.SalesOrderDetailId,
                DeliveryNoteDetailId = first.DeliveryNoteDetailId,
                ProductId = first.ProductId,
                ProductCode = first.ProductCode,
                ProductName = first.ProductName,
                UnitId = first.UnitId,
                UnitCode = first.UnitCode,
                UnitPrice = first.UnitPrice,
                DiscountPercent = first.DiscountPercent,
                TaxId = first.TaxId,
                TaxRate = first.TaxRate,
                InventoryLotId = first.InventoryLotId,
                LotNumber = first.LotNumber,
                ExpiryDate = first.ExpiryDate,
                Notes = first.Notes,
                AvailableProducts = Products,
                AvailableUnits = Units,
                AvailableTaxes = Taxes
            };
            line.InitializeFilteredProducts();
            ApplyPackageOptionsToInvoiceLine(line, first.PackageDefinitionId, true);
            // Only rows with a lot id add an allocation; a missing expiry becomes
            // DateTime.MinValue.
            foreach (var alloc in grp.Where(x => x.InventoryLotId.HasValue))
            {
                line.LotAllocations.Add(new LotAllocationDto
                {
                    InventoryLotId = alloc.InventoryLotId!.Value,
                    LotNumber = alloc.LotNumber,
                    QuantityToAllocate = alloc.Quantity,
                    ExpiryDate = alloc.ExpiryDate ?? DateTime.MinValue
                });
            }
            // The quantity is the sum over every row in the group, set after the allocations are
            // added.
            line.SetQuantityWithKoliAdet(grp.Sum(x => x.Quantity), unitsPerCase);
            InvoiceLines.Add(line);
        }

        EnsureEmptyLineExists();
        CurrentStep = 2;
        RecalculateTotals();
        RecomputeExportQuantitiesFromLines();

        // These notifications are raised once all state is restored, so bound views can refresh
        // their edit-dependent text and enablement.
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(CanEditCustomer));
        OnPropertyChanged(nameof(CanChooseSource));
        OnPropertyChanged(nameof(SaveButtonText));
        OnPropertyChanged(nameof(FormHeaderTitle));
    }
}
