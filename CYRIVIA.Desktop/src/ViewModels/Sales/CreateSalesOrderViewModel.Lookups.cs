/*
 * Loads the lookup lists that the sales-order form binds to (customers, sellable products, units,
 * payment terms and currencies) through one database context, replacing each bound collection with
 * a new one. Each list has its own try block, so a failed query leaves that collection as it was
 * while the others still load. Most of these failures are swallowed without a message. Products
 * are the exception: they retry without related entities and report diagnostics if that retry also
 * fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using S = CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        private async Task LoadLookupsAsync()
        {
            try
            {
                IsLoading = true;
                ClearError();
                
                // One context serves every query, and queries run one after another because a
                // DbContext does not allow concurrent operations; it is disposed when the method
                // exits.
                await using var context = await _contextFactory.CreateDbContextAsync();

                try
                {
                    var cust = await FetchCustomersAsync(context);
                    // If fetching fails, Customers keeps its previous value and no error is shown.
                    Customers = new ObservableCollection<BusinessPartner>(cust);
                }
                catch (Exception) { }

                try
                {
                    // Loads tax, category and brand with each product. The product type must
                    // exactly equal one of the three listed strings.
                    var prod = await context.Set<Product>()
                        .Include(p => p.Tax)
                        .Include(p => p.Category)
                        .Include(p => p.Brand)
                        .Where(p => p.IsActive && !p.IsDeleted && (p.ProductType == "Mamul" || p.ProductType == "Ticari" || p.ProductType == "TICARI MAL"))
                        .OrderBy(p => p.ProductCode)
                        .AsNoTracking()
                        .ToListAsync();
                    Products = new ObservableCollection<Product>(prod);
                }
                catch (Exception primEx)
                {
                    // Fallback: Include'lar olmadan dene
                    try
                    {
                        // Uses the same filter and order as the first query, but the Tax, Category
                        // and Brand navigations stay unloaded.
                        var prodAll = await context.Set<Product>()
                            .Where(p => p.IsActive && !p.IsDeleted && (p.ProductType == "Mamul" || p.ProductType == "Ticari" || p.ProductType == "TICARI MAL"))
                            .OrderBy(p => p.ProductCode)
                            .AsNoTracking()
                            .ToListAsync();
                        Products = new ObservableCollection<Product>(prodAll);
                    }
                    catch (Exception fallbackEx)
                    {
                        try
                        {
                            // Debug for empty product list
                            var totalCount = await context.Set<Product>().IgnoreQueryFilters().CountAsync();
                            // totalCount ignores global query filters while visibleCount applies
                            // them, so any gap between the two counts rows hidden by those
                            // filters.
                            var visibleCount = await context.Set<Product>().CountAsync();
                            var types = await context.Set<Product>().IgnoreQueryFilters()
                                .GroupBy(p => p.ProductType)
                                .Select(g => new { Type = g.Key, Count = g.Count() })
                                .ToListAsync();
                            // For example, type groups A with 3 rows and B with 5 rows give "A:3,
                            // B:5".
                            var typeStr = string.Join(", ", types.Select(t => $"{t.Type}:{t.Count}"));
                            SetError($"Ürünler yüklenemedi: {fallbackEx.Message} | DB toplam: {totalCount}, aktif: {visibleCount}, tipler: [{typeStr}]");
                        }
                        catch
                        {
                            // If the diagnostic queries also throw, the message falls back to the
                            // first query's exception rather than the fallback's.
                            SetError($"Ürünler yüklenemedi: {primEx.Message}");
                        }
                        // Yine de boş devam et — kullanıcı yeniden dener
                    }
                }

                try
                {
                    var u = await context.Set<Unit>().Where(u => u.IsActive).OrderBy(u => u.UnitCode).AsNoTracking().ToListAsync();
                    Units = new ObservableCollection<Unit>(u);
                }
                catch (Exception) { }

                try
                {
                    var pt = await context.Set<PaymentTerm>().Where(pt => pt.IsActive).OrderBy(pt => pt.TermCode).AsNoTracking().ToListAsync();
                    PaymentTerms = new ObservableCollection<PaymentTerm>(pt);
                }
                catch (Exception) { }
                
                try
                {
                    var c = await context.Set<Currency>().Where(c => c.IsActive).OrderBy(c => c.CurrencyCode).AsNoTracking().ToListAsync();
                    Currencies = new ObservableCollection<Currency>(c);
                    // Prefers the currency flagged IsDefault, otherwise the first by code. For
                    // example, with TRY, USD and EUR where only USD is default, USD is selected.
                    // An empty list yields null.
                    SelectedCurrency = Currencies.FirstOrDefault(c => c.IsDefault) ?? Currencies.FirstOrDefault();
                }
                catch (Exception) { }
                
            }
            catch (Exception ex)
            {
                // Reached mainly when creating the context fails, since each lookup catches its
                // own errors.
                SetError($"Veri yüklenirken hata oluştu: {ex.Message}");
            }
            finally
            {
                // Runs on success and on error alike, so the loading flag is always cleared.
                IsLoading = false;
            }
        }
    }
}
