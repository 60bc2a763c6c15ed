/*
 * Runs a four-step wizard for creating a sales invoice. It loads lookup lists from the database,
 * lists delivery notes and confirmed orders that can serve as sources, builds invoice lines from
 * the chosen source, and controls movement between steps through CanGoNext, CanGoPrevious and
 * CanSave. NextStepAsync does the work for the step being left, then increments CurrentStep, and
 * ValidateCurrentStep recomputes the flags for the new step. Adding or removing a line renumbers
 * the lines and re-adds a trailing empty line for entry. The loaders share the IsLoading flag and
 * the error state.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// CreateSalesInvoiceViewModel - Yeni Satış Faturası Oluştur
/// </summary>
public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Fills each lookup collection from one short-lived context using no-tracking queries, then
    /// picks defaults and loads the source lists. An exception here sets one error message and
    /// leaves the remaining lookups unloaded; IsLoading is reset in finally either way.
    /// </summary>
    private async Task LoadLookupsAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Müşteriler (aktif, üst firması olmayan)
            var customers = await context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive &&
                      (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both) &&
                      bp.ParentCustomerId == null)
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking()
                .ToListAsync();

            await PartnerSearchStamp.StampAsync(context, customers);
            Customers = new ObservableCollection<BusinessPartner>(customers);

            // Ürünler
            var products = await context.Set<Product>()
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            Products = new ObservableCollection<Product>(products);

            // Ürünlerin ambalaj tanımlarını önceden yükle
            try
            {
                // If this load fails, the exception is swallowed and _packageOptionsByProduct
                // keeps whatever value it held before.
                var packageDefinitions = await _packageDefinitionProvider.GetActiveDefinitionsAsync(
                    products.Select(p => p.Id).ToList());
                _packageOptionsByProduct = AmbalajCozumu.KoliSozluguKur(packageDefinitions);
            }
            catch (Exception)
            {
                // Ambalaj yükleme hatası fatura oluşturmaya engel değil.
            }

            // Birimler
            var units = await context.Set<Unit>()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            // Vergi oranları
            var taxes = await context.Set<Tax>()
                .Where(t => t.IsActive)
                .OrderBy(t => t.Rate)
                .AsNoTracking()
                .ToListAsync();
            Taxes = new ObservableCollection<Tax>(taxes);

            // Para birimleri
            var currencies = await context.Set<Currency>()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .AsNoTracking()
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);
            // The currency marked as default wins; otherwise the first by currency code is used.
            // With no active currencies it stays null, and step 3 can then never advance, because
            // it requires SelectedCurrency.
            SelectedCurrency =
                currencies.FirstOrDefault(c => c.IsDefault) ?? currencies.FirstOrDefault();

            // Ödeme vadeleri
            var paymentTerms = await context.Set<PaymentTerm>()
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.DueDays)
                .AsNoTracking()
                .ToListAsync();
            PaymentTerms = new ObservableCollection<PaymentTerm>(paymentTerms);
            // Unlike currency, there is no fallback to the first term: when no term is marked
            // default, SelectedPaymentTerm becomes null.
            SelectedPaymentTerm = paymentTerms.FirstOrDefault(pt => pt.IsDefault);

            // Depolar
            var warehouses = await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                .Where(w => w.IsActive)
                .OrderBy(w => w.WarehouseCode)
                .AsNoTracking()
                .ToListAsync();
            // Each warehouse is wrapped in a WarehouseStockItem. The default (main warehouse, else
            // the first by code) is applied only when nothing is selected yet, so an existing
            // selection is not overwritten on reload.
            WarehouseItems = new ObservableCollection<WarehouseStockItem>(
                warehouses.Select(w => new WarehouseStockItem { Warehouse = w }));
            if (SelectedWarehouseItem == null)
                SelectedWarehouseItem = WarehouseItems.FirstOrDefault(w => w.Warehouse.IsMainWarehouse)
                    ?? WarehouseItems.FirstOrDefault();

            // İrsaliye ve Sipariş kaynaklarını yükle
            await LoadDeliveryNotesAsync();
            await LoadSalesOrdersAsync();
        }
        catch (Exception ex)
        {
            SetError($"Veri yüklenirken hata oluştu: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Kaynak listesi yükleme ─────────────────────────

    [RelayCommand]
    private async Task LoadDeliveryNotesAsync()
    {
        try
        {
            // EndDate is sent one day later, so an end of the 10th goes as the 11th; a null end
            // date stays null. Only the first page of 200 rows is requested, so matches beyond 200
            // are not listed.
            var filter = new DeliveryNoteFilterDto
            {
                CustomerId = DeliveryNoteCustomerFilter,
                StartDate = SourceStartDate,
                EndDate = SourceEndDate?.AddDays(1),
                PageNumber = 1,
                PageSize = 200
            };
            var result = await _deliveryNoteService.GetDeliveryNotesAsync(filter);
            // When Items is null, the previous DeliveryNotes collection stays in place.
            if (result.Items != null)
            {
                // Taslak, iptal edilen veya tamamen faturalanmış olanları filtrele — yeni
                // faturaya kaynak gösterilmesin
                DeliveryNotes = new ObservableCollection<DeliveryNoteDto>(
                    result.Items.Where(d => d.Status != DeliveryNoteStatus.Draft
                                          && d.Status != DeliveryNoteStatus.Cancelled
                                          && !d.IsFullyInvoiced));
            }
        }
        catch (Exception ex)
        {
            SetError($"İrsaliyeler yüklenirken hata: {ex.Message}");
        }
    }

    private async Task LoadSalesOrdersAsync()
    {
        try
        {
            // Status and invoicing state are filtered by the service. Unlike delivery notes, there
            // is no customer filter and no filtering on the client side.
            var filter = new OrderFilterDto
            {
                Status = OrderStatus.Confirmed,
                IsFullyInvoiced = false,
                StartDate = SourceStartDate,
                EndDate = SourceEndDate?.AddDays(1),
                PageNumber = 1,
                PageSize = 200
            };
            var result = await _salesOrderService.GetOrdersAsync(filter);
            if (result.Items != null)
            {
                // Onaylı, henüz tamamen faturalanmamış siparişler listelenir.
                SalesOrders = new ObservableCollection<SalesOrderDto>(result.Items);
            }
        }
        catch (Exception ex)
        {
            SetError($"Siparişler yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// The step checks use the step being left, so they must run before CurrentStep++. Leaving step
    /// 1 rebuilds the lines from the source, which clears InvoiceLines. Going back to step 1 and
    /// forward again therefore discards manual line edits.
    /// </summary>
    [RelayCommand]
    private async Task NextStepAsync()
    {
        if (!CanGoNext) return;

        if (CurrentStep == 1)
        {
            await PopulateInvoiceLinesFromSourceAsync();
        }

        // 2. adımda fatura adresleri henüz yüklenmediyse müşteriden yükle.
        if (CurrentStep == 2 && BillingAddresses.Count == 0 && SelectedCustomerId > 0)
        {
            await LoadCustomerAddressesAsync(SelectedCustomerId, true);
        }

        // 3. adımdan 4. adıma geçerken vergi dağılımını hesapla
        if (CurrentStep == 3)
        {
            // The tax breakdown is built before the preview step. Raising FilledInvoiceLines makes
            // the preview re-read the lines.
            BuildTaxBreakdown();
            OnPropertyChanged(nameof(FilledInvoiceLines));
        }

        // At step 4 nothing changes, since 4 is the last step and CanGoNext is false there.
        if (CurrentStep < 4)
        {
            CurrentStep++;
            ValidateCurrentStep();
        }
    }

    [RelayCommand]
    private void PreviousStep()
    {
        if (CurrentStep > 1)
        {
            CurrentStep--;
            ValidateCurrentStep();
        }
    }

    /// <summary>
    /// Recomputes the navigation flags for the current step; CanSave is true only at step 4. This
    /// method is also called after each line add or remove, not just on step changes.
    /// </summary>
    private void ValidateCurrentStep()
    {
        switch (CurrentStep)
        {
            case 1: // Kaynak + Müşteri Seçimi
                // Source modes are checked in priority order: delivery note, then order, then
                // manual customer choice.
                if (IsFromDeliveryNote)
                    CanGoNext = SelectedDeliveryNotes.Count > 0;
                else if (IsFromOrder)
                    CanGoNext = SelectedOrder != null;
                else
                    CanGoNext = SelectedCustomer != null;
                CanGoPrevious = false;
                CanSave = false;
                break;

            case 2: // Fatura Satırları
                // Empty rows (ProductId of 0 or below) are ignored. Each filled row needs a
                // positive quantity, so filled rows with quantities 5 and 0 block the next step.
                var filledLines = InvoiceLines.Where(l => l.ProductId > 0).ToList();
                CanGoNext = filledLines.Count > 0 && filledLines.All(l => l.Quantity > 0);
                CanGoPrevious = true;
                CanSave = false;
                break;

            case 3: // Tutar ve Ayarlar
                CanGoNext = SelectedBillingAddress != null && SelectedCurrency != null;
                CanGoPrevious = true;
                CanSave = false;
                break;

            case 4: // Önizleme
                CanGoNext = false;
                CanGoPrevious = true;
                CanSave = true;
                break;
        }
    }

    /// <summary>
    /// Seçili kaynaktan (irsaliye/sipariş) fatura satırlarını oluşturur.
    /// </summary>
    private async Task PopulateInvoiceLinesFromSourceAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // Clearing first keeps lines from an earlier pass from mixing in. With neither source
            // mode active, only the trailing empty line is left.
            InvoiceLines.Clear();

            if (IsFromDeliveryNote)
                await LoadFromDeliveryNotesAsync();
            else if (IsFromOrder)
                await LoadFromSalesOrderAsync();

            await LoadSourceBranchNameAsync();

            // The exemption is applied before totals are recalculated, so the totals reflect zero
            // tax. The empty line is added last, so it numbers after the source lines.
            if (IsTaxExemptInvoice)
                ApplyTaxExemptionToLines();

            RecalculateTotals();
            RecomputeExportQuantitiesFromLines();
            EnsureEmptyLineExists();
            NotifyCustomerLockChanged();
        }
        catch (Exception ex)
        {
            SetError($"Fatura satırları oluşturulurken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Kaynak belgedeki şubenin adını yükler.
    /// </summary>
    private async Task LoadSourceBranchNameAsync()
    {
        // With no source branch id, the name is cleared. A missing row or any query error also
        // leaves SourceBranchName null.
        if (_sourceCustomerBranchId is not int branchId)
        {
            SourceBranchName = null;
            return;
        }

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            SourceBranchName = await context.Set<BusinessPartner>()
                .AsNoTracking()
                .Where(bp => bp.Id == branchId)
                .Select(bp => bp.CompanyName)
                .FirstOrDefaultAsync();
        }
        catch
        {
            SourceBranchName = null;
        }
    }

    /// <summary>
    /// İrsaliye/Sipariş'ten gelen müşteri Customers listesinde yoksa veritabanından yükle
    /// ve listeye ekle.
    /// </summary>
    private async Task<BusinessPartner> ResolveSourceCustomerAsync(int customerId)
    {
        // Ids of zero or below return null. Customers holds only active top-level customers, so a
        // branch or inactive partner named by the source is fetched and appended here. Load errors
        // are swallowed and return null.
        if (customerId <= 0) return null;
        var existing = Customers.FirstOrDefault(c => c.Id == customerId);
        if (existing != null) return existing;

        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var p = await ctx.Set<BusinessPartner>()
                .AsNoTracking()
                .FirstOrDefaultAsync(bp => bp.Id == customerId);
            if (p != null) Customers.Add(p);
            return p;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Kaynak müşteriyi otomatik yükleme tetiklenmeden seçer; ödeme vadesini
    /// kaynaktan, bulunamazsa müşteriden doldurur.
    /// </summary>
    private async Task<BusinessPartner> ApplySourceCustomerAndTermAsync(int customerId, int? sourceTermId)
    {
        var customer = await ResolveSourceCustomerAsync(customerId);
        // The flag is set around the assignment so that changing SelectedCustomer does not trigger
        // its automatic loading; the source sets the term instead.
        _suppressCustomerAutoLoad = true;
        SelectedCustomer = customer;
        _suppressCustomerAutoLoad = false;

        // The source term is used only if it is among the loaded active terms. Otherwise the term
        // is cleared and then resolved from the customer, if there is one.
        var term = sourceTermId.HasValue
            ? PaymentTerms.FirstOrDefault(p => p.Id == sourceTermId.Value)
            : null;
        if (term != null)
        {
            SelectedPaymentTerm = term;
        }
        else
        {
            SelectedPaymentTerm = null;
            if (customer != null) await AutoFillPaymentTermAsync(customer);
        }

        return customer;
    }

    /// <summary>Müşterinin geçerli ödeme vadesi seçilir; çözüm başarısızsa vade boş kalır.</summary>
    private async Task AutoFillPaymentTermAsync(BusinessPartner? customer)
    {
        if (customer is null) return;
        // ResolveAsync returns a term and a found flag. When found is false, the term is cleared
        // and the user is asked to pick the customer again.
        var (term, found) = await PaymentTermAutoFill.ResolveAsync(_contextFactory, customer.Id, PaymentTerms);
        SelectedPaymentTerm = found ? term : null;
        if (!found)
            SetError("Vade çözümü başarısız oldu (bağlantı hatası olabilir) — müşteriyi yeniden seçin.");
    }

    [RelayCommand]
    private void AddLine()
    {
        EnsureEmptyLineExists();
    }

    /// <summary>
    /// Vergi oranından Tax.Id bulur (eşleşme yoksa varsayılanı döner).
    /// Faturaya yazılan TaxRate ile FK uyumsuz kaydı engeller.
    /// </summary>
    private int VergiIdOranaGore(decimal oran, Tax varsayilan)
    {
        // Exact rate match first. If none, the default's id is used, or 0 when there is no
        // default. Example: with taxes at 0, 10 and 20, rate 10 gives that tax's id, while rate 8
        // gives the default's id.
        var eslesen = Taxes.FirstOrDefault(t => t.Rate == oran);
        return eslesen?.Id ?? varsayilan?.Id ?? 0;
    }

    private void EnsureEmptyLineExists()
    {
        // Only the last line is checked, and a line counts as empty when its ProductId is 0 or
        // below.
        var lastLine = InvoiceLines.LastOrDefault();
        if (lastLine != null && lastLine.ProductId <= 0)
        {
            // Sonuncu satır zaten boş — gerek yok
            return;
        }
        
        // The new number comes from the maximum, not the count, so lines numbered 1, 2 and 5 give
        // 6.
        int nextLineNumber = InvoiceLines.Count > 0 ? InvoiceLines.Max(l => l.LineNumber) + 1 : 1;
        // The tax marked default wins, else the lowest rate, since Taxes is ordered by rate. With
        // no taxes, TaxId is 0 and the rate is 20. Tax-exempt invoices get 0 for both.
        var defaultTax = Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();
        var newLine = new InvoiceLineItem
        {
            LineNumber = nextLineNumber,
            TaxId = IsTaxExemptInvoice ? 0 : (defaultTax?.Id ?? 0),
            TaxRate = IsTaxExemptInvoice ? 0m : (defaultTax?.Rate ?? 20),
            AvailableProducts = Products,
            AvailableUnits = Units,
            AvailableTaxes = Taxes
        };
        newLine.InitializeFilteredProducts();
        InvoiceLines.Add(newLine);
        LastAddedLine = newLine;
        RecalculateTotals();
        ValidateCurrentStep();
    }

    [RelayCommand]
    private void RemoveLine(InvoiceLineItem line)
    {
        // Lines are renumbered right after removal so numbers stay consecutive.
        // EnsureEmptyLineExists runs last, so removing the trailing empty line, or every line,
        // brings back an empty row.
        if (line == null) return;
        InvoiceLines.Remove(line);
        RenumberLines();
        RecalculateTotals();
        RecomputeExportQuantitiesFromLines();
        ValidateCurrentStep();
        EnsureEmptyLineExists();
    }

    private void RenumberLines()
    {
        int ln = 1;
        foreach (var line in InvoiceLines)
        {
            line.LineNumber = ln++;
        }
    }
}
