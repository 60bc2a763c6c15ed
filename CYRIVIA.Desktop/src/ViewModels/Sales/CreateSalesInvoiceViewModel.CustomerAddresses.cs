/*
 * Fills the billing address choices for a customer and, when updateScenario is set, derives the
 * e-invoice scenario, info text, invoice type and currency from that customer's stored defaults. A
 * single database context serves both queries and is disposed when the try block ends. For export
 * customers, flags record that the invoice type and currency were set automatically; the other
 * branches call ResetExportAutoSettings. Any exception is reported through SetError rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Entities.MDM;
using EInvoiceScenarioEntity = CYRIVIA.Domain.Entities.MDM.EInvoiceScenario;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
    {
        #region Customer Info Display
        /// <summary>
        /// Loads the customer's billing addresses and, when requested, the customer's e-invoice scenario.
        /// </summary>
        private async Task LoadCustomerAddressesAsync(int customerId, bool updateScenario)
        {
            try
            {
                await using CyriviaDbContext context = await _contextFactory.CreateDbContextAsync();

                // Addresses are matched by the EntityType and EntityId pair and read without
                // change tracking.
                List<Address> addresses = await context.Set<Address>()
                    .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId)
                    .AsNoTracking()
                    .ToListAsync();

                BillingAddresses = new ObservableCollection<Address>(addresses);
                // The address flagged as billing is preferred, then the first address; the result
                // is null when the customer has no addresses.
                SelectedBillingAddress = addresses.FirstOrDefault(a => a.IsBillingAddress) ?? addresses.FirstOrDefault();

                if (updateScenario)
                {
                    // The selected customer's Id takes precedence, and the parameter is used only
                    // when no customer is selected.
                    int scenarioCustomerId = SelectedCustomer?.Id ?? customerId;
                    BusinessPartner? customer = await context.Set<BusinessPartner>()
                        .Where(bp => bp.Id == scenarioCustomerId)
                        .AsNoTracking()
                        .FirstOrDefaultAsync();

                    // When no partner row matches, the scenario, info text and flags keep their
                    // previous values.
                    if (customer != null)
                    {
                        CustomerIsEInvoiceUser = customer.IsEInvoiceUser;

                        if (customer.DefaultEInvoiceScenario == EInvoiceScenarioEntity.Export)
                        {
                            SelectedScenario = EInvoiceScenarioEntity.Export;
                            CustomerEInvoiceInfo = $"İhracat faturası (Senaryo: {GetScenarioText(EInvoiceScenarioEntity.Export)})";

                            // The flag is raised only when this method actually changes the type,
                            // not when ISTISNA was already selected.
                            if (InvoiceTypeCode != "ISTISNA")
                            {
                                InvoiceTypeCode = "ISTISNA";
                                _invoiceTypeAutoSetForExport = true;
                            }

                            Currency? exportCurrency = Currencies.FirstOrDefault(currency => currency.Id == customer.CurrencyId);
                            // If the customer's currency is not in the loaded Currencies list, the
                            // selection and its flag stay unchanged.
                            if (exportCurrency != null)
                            {
                                SelectedCurrency = exportCurrency;
                                _currencyAutoSetForExport = true;
                            }
                        }
                        else if (customer.IsEInvoiceUser)
                        {
                            SelectedScenario = customer.DefaultEInvoiceScenario;
                            CustomerEInvoiceInfo = $"e-Fatura kullanıcısı (Senaryo: {GetScenarioText(customer.DefaultEInvoiceScenario)})";
                            ResetExportAutoSettings(customerId);
                        }
                        else
                        {
                            CustomerEInvoiceInfo = "e-Arşiv fatura düzenlenecek (Müşteri e-Fatura kullanıcısı değil)";
                            SelectedScenario = EInvoiceScenarioEntity.EArchive;
                            ResetExportAutoSettings(customerId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Addresses are assigned before the customer query, so a failure there leaves the
                // new addresses in place alongside the error.
                SetError($"Adres bilgileri yüklenirken hata: {ex.Message}");
            }
        }
        #endregion
    }
}
