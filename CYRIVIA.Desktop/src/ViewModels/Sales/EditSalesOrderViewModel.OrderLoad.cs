/*
 * Loads one sales order into this view model's bindable state for editing, using a fresh database
 * context. The order comes with its customer, branch, currency, payment term and detail lines, and
 * each line with its product, tax and unit. It also counts live delivery notes and invoices, asks
 * the shipping edit service for a lock message, and fills the customer-dependent lists through the
 * branch, address and contact loaders. Each line then has its case packing, leftover quantity, tax
 * amounts and discount tiers normalised. Only after that are the original line values stored,
 * totals recalculated and, when allowed, an empty template row appended.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel
    {
        /// <summary>
        /// If no order has the given ID, only the error is set and the method returns before any
        /// other property or collection is touched.
        /// </summary>
        private async Task LoadOrderCoreAsync(int orderId)
        {
            // The context lives until the method ends, and all reads are AsNoTracking, so edits
            // made later to the loaded detail entities are not tracked by it.
            await using var db = await _dbContextFactory.CreateDbContextAsync();

            var order = await db.SalesOrders
                .Include(o => o.Customer)
                .Include(o => o.CustomerBranch)
                .Include(o => o.Currency)
                .Include(o => o.PaymentTerm)
                .Include(o => o.Details).ThenInclude(d => d.Product).ThenInclude(p => p.Tax)
                .Include(o => o.Details).ThenInclude(d => d.Unit)
                .AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order == null)
            {
                SetError($"Sipariş bulunamadı! ID: {orderId}");
                return;
            }

            // Both counts leave out soft-deleted documents, so a note or invoice with IsDeleted
            // set does not count.
            var deliveryNoteCount = await db.DeliveryNotes
                .CountAsync(dn => dn.SalesOrderId == orderId && !dn.IsDeleted);
            var invoiceCount = await db.SalesInvoices
                .CountAsync(inv => inv.SalesOrderId == orderId && !inv.IsDeleted);

            HasDeliveryNotes = deliveryNoteCount > 0;
            HasInvoices = invoiceCount > 0;
            DeliveryNoteCount = deliveryNoteCount;
            InvoiceCount = invoiceCount;

            // The lock message is set only when the call succeeds and its data reports Kilitli as
            // true; a failed call or an unlocked order leaves it null.
            var kilitSonucu = await new SalesOrderShippingEditService(db, "Sipariş Düzenleme")
                .SevkKilidiAsync(orderId);
            CikisListesiKilitMesaji = kilitSonucu.IsSuccess && kilitSonucu.Data is { Kilitli: true } kilit
                ? kilit.Mesaj
                : null;

            // These fields hold the order's stored IDs apart from the Selected properties, which
            // are reassigned further down.
            _loadedCustomerId = order.CustomerId;
            _loadedCustomerBranchId = order.CustomerBranchId;
            _loadedShippingAddressId = order.ShippingAddressId;

            OrderNumber = order.OrderNumber;
            OrderStatus = order.Status;
            OrderDate = order.OrderDate;
            SalesChannel = order.SalesChannel;
            SalespersonCode = order.SalespersonCode;
            SalespersonName = order.SalespersonName;
            RequestedDeliveryDate = order.RequestedDeliveryDate;
            ConfirmedDeliveryDate = order.ConfirmedDeliveryDate;
            ExchangeRate = order.ExchangeRate;
            CustomerPOReference = order.CustomerPOReference;
            CostCenterId = order.CostCenterId;
            Notes = order.Notes;
            ApprovedByName = order.ApprovedByName;
            ApprovedByTitle = order.ApprovedByTitle;
            ApprovedByPhone = order.ApprovedByPhone;
            ApprovedByEmail = order.ApprovedByEmail;

            // A customer missing from the loaded list is fetched and appended so it can still be
            // selected; a CustomerId of 0 or less skips the fetch.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == order.CustomerId);
            if (SelectedCustomer == null && order.CustomerId > 0)
            {
                var customer = await db.BusinessPartners
                    .AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == order.CustomerId);
                if (customer != null)
                {
                    Customers.Add(customer);
                    SelectedCustomer = customer;
                }
            }

            // Currency and payment term are matched only against the lists already loaded, with no
            // fallback fetch, so either stays null when absent.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == order.CurrencyId);
            SelectedPaymentTerm = PaymentTerms.FirstOrDefault(p => p.Id == order.PaymentTermId);

            // The branch, address and contact loaders run first so that the matching below finds
            // their items; with no customer, none of them run.
            if (order.CustomerId > 0)
            {
                await LoadCustomerBranchesAsync(order.CustomerId);
                await LoadShippingAddressesAsync(order.CustomerId, order.CustomerBranchId, order.ShippingAddressId);
                await LoadCustomerContactsAsync(order.CustomerId);

                SelectedBranch = CustomerBranches.FirstOrDefault(b => b.Id == order.CustomerBranchId);
                SelectedShippingAddress = ShippingAddresses.FirstOrDefault(a => a.Id == order.ShippingAddressId);

                // As with the customer, a shipping address missing from the loaded list is fetched
                // with its city and district and inserted at the top.
                if (SelectedShippingAddress == null && order.ShippingAddressId > 0)
                {
                    var address = await db.Addresses
                        .AsNoTracking()
                        .Include(a => a.City)
                        .Include(a => a.District)
                        .FirstOrDefaultAsync(a => a.Id == order.ShippingAddressId);
                    if (address != null)
                    {
                        ShippingAddresses.Insert(0, address);
                        SelectedShippingAddress = address;
                    }
                }

                // The contact is matched by ApprovedByContactId against the loaded contacts only.
                SelectedContact = CustomerContacts.FirstOrDefault(c => c.Id == order.ApprovedByContactId);
            }

            // Lines are put in LineNumber order in a new collection that replaces the previous
            // one.
            EditingDetails = new ObservableCollection<SalesOrderDetail>(order.Details.OrderBy(d => d.LineNumber));

            // Package options for every line's product are loaded up front because the packing
            // step below reads them through GetPackageOptionsForProduct.
            await EnsurePackageOptionsLoadedAsync(EditingDetails.Where(d => d.ProductId > 0).Select(d => d.ProductId));

            foreach (var detail in EditingDetails)
            {
                // A line with a quantity but no case count gets one. For example, with 12 units
                // per case, 24 ordered gives 2 cases of 12, while 25 ordered is not divisible and
                // becomes 25 cases of 1.
                if (detail.OrderedQuantity > 0 && (!detail.CaseQuantity.HasValue || detail.CaseQuantity == 0))
                {
                    var koliIci = detail.UnitsPerCase is > 0
                        ? detail.UnitsPerCase.Value
                        : AmbalajCozumu.Coz(
                            GetPackageOptionsForProduct(detail.ProductId),
                            detail.PackageDefinitionId,
                            null,
                            Products.FirstOrDefault(p => p.Id == detail.ProductId)?.PackQuantity).KoliIci;

                    if (koliIci > 1 && detail.OrderedQuantity % koliIci == 0)
                    {
                        detail.UnitsPerCase = koliIci;
                        detail.CaseQuantity = detail.OrderedQuantity / koliIci;
                    }
                    else
                    {
                        detail.UnitsPerCase = 1;
                        detail.CaseQuantity = detail.OrderedQuantity;
                    }
                }
                else if (!detail.UnitsPerCase.HasValue || detail.UnitsPerCase == 0)
                {
                    detail.UnitsPerCase = 1;
                }

                // Runs once UnitsPerCase and CaseQuantity are settled and before ExtraQuantity is
                // derived from them.
                AmbalajSnapshotHizala(detail);

                // A null case count counts as 0 and a null units-per-case as 1. For example, 25
                // ordered with 2 cases of 12 leaves 1 extra, and a negative result is clamped to
                // 0.
                detail.ExtraQuantity = detail.OrderedQuantity
                    - detail.CaseQuantity.GetValueOrDefault() * detail.UnitsPerCase.GetValueOrDefault(1);
                if (detail.ExtraQuantity < 0)
                    detail.ExtraQuantity = 0;

                // A zero tax rate on a line with no stored gross total is treated as not set, so
                // that line is given the product's rate or 20% here, while a line saved at 0% with
                // its amounts keeps them. Its amounts are then recomputed from a
                // single flat discount. For example, 10 × 50 at 10% gives a net of 450, tax of 90
                // at 20%, and a gross of 540.
                if (detail.TaxRate == 0 && detail.LineTotalWithTax == 0)
                {
                    var product = detail.Product ?? Products.FirstOrDefault(p => p.Id == detail.ProductId);
                    detail.TaxRate = product?.Tax?.Rate ?? 20m;

                    var brut = detail.OrderedQuantity * detail.UnitPrice;
                    detail.DiscountAmount = brut * (detail.DiscountPercentage / 100m);
                    detail.LineTotal = brut - detail.DiscountAmount;
                    detail.TaxAmount = detail.LineTotal * (detail.TaxRate / 100m);
                    detail.LineTotalWithTax = detail.LineTotal + detail.TaxAmount;
                }

                // Stored discount JSON with tiers fills up to five percentages in tier order and
                // ignores any beyond the fifth. Without tiers, three single fields are read.
                // Malformed JSON is swallowed, and the line keeps whatever tier values it already
                // had.
                if (!string.IsNullOrEmpty(detail.DiscountDetails))
                {
                    try
                    {
                        var applied = JsonSerializer.Deserialize<AppliedDiscountDto>(detail.DiscountDetails);
                        if (applied != null)
                        {
                            if (applied.AppliedTiers?.Count > 0)
                            {
                                detail.Discount1Pct = applied.AppliedTiers.ElementAtOrDefault(0)?.DiscountPercentage ?? 0;
                                detail.Discount2Pct = applied.AppliedTiers.ElementAtOrDefault(1)?.DiscountPercentage ?? 0;
                                detail.Discount3Pct = applied.AppliedTiers.ElementAtOrDefault(2)?.DiscountPercentage ?? 0;
                                detail.Discount4Pct = applied.AppliedTiers.ElementAtOrDefault(3)?.DiscountPercentage ?? 0;
                                detail.Discount5Pct = applied.AppliedTiers.ElementAtOrDefault(4)?.DiscountPercentage ?? 0;
                            }
                            else
                            {
                                detail.Discount1Pct = applied.Discount1Percentage.GetValueOrDefault();
                                detail.Discount2Pct = applied.Discount2Percentage.GetValueOrDefault();
                                detail.Discount3Pct = applied.Discount3Percentage.GetValueOrDefault();
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // When the first three tiers are all zero, the flat discount percentage becomes
                // tier 1.
                if (detail.Discount1Pct == 0 && detail.Discount2Pct == 0 && detail.Discount3Pct == 0
                    && detail.DiscountPercentage > 0)
                {
                    detail.Discount1Pct = detail.DiscountPercentage;
                }
            }

            // Counts the non-zero tiers on each line rather than the highest tier position, so a
            // line with tiers 1 and 3 set counts as 2. The maximum is taken across lines, and it
            // is never below 1, even when there are no lines.
            MaxDiscountTier = EditingDetails.Count > 0
                ? EditingDetails.Max(d =>
                    (d.Discount1Pct > 0 ? 1 : 0) +
                    (d.Discount2Pct > 0 ? 1 : 0) +
                    (d.Discount3Pct > 0 ? 1 : 0) +
                    (d.Discount4Pct > 0 ? 1 : 0) +
                    (d.Discount5Pct > 0 ? 1 : 0))
                : 1;
            if (MaxDiscountTier == 0)
                MaxDiscountTier = 1;

            // Originals are stored after all normalisation, so the adjusted lines, not the raw
            // database values, become the baseline.
            StoreOriginalDetailValues();
            RecalculateTotals();

            // The empty template row is added only when lines may be added or removed.
            if (CanAddRemoveLines)
                EnsureEmptyTemplateRow();
        }
    }
}
