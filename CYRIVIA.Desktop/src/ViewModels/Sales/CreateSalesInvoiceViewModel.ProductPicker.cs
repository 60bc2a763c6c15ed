/*
 * Handles the "select product" command when creating an invoice. It first requires a selected
 * customer. If that customer is restricted to assigned products, it limits the picker to those
 * products. It then shows a modal dialog and inserts one invoice line per picked product in front
 * of the empty placeholder line. Customer prices for those lines are resolved concurrently and
 * then applied one line at a time, after which lines are renumbered, a placeholder is guaranteed
 * and totals are recalculated.
 */
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.CRM;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared;
using Microsoft.EntityFrameworkCore;
using NetTopologySuite.Geometries;
using System.Linq;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Fatura oluşturma ViewModel'i - SQL tabanlı.
/// </summary>
public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    #region Commands
    /// <summary>
    /// "Ürün Seç" butonu - Fiyatı müşteriye göre otomatik olarak alır.
    /// Seçilen her ürün için ayrı bir satır eklenir.
    /// </summary>
    [RelayCommand]
    private async Task OpenProductPickerAsync()
    {
        // Prices and assignments are looked up by the customer's Id, so nothing proceeds without a
        // selected customer.
        if (SelectedCustomer == null)
        {
            SetError("Önce müşteri seçin.");
            return;
        }

        try
        {
            var pickerVm = new ProductPickerDialogViewModel(_contextFactory, _priceService);

            if (SelectedCustomer.RestrictToAssignedProducts)
            {
                // The context is disposed when this if block ends, so the query runs only for
                // restricted customers.
                using var context = await _contextFactory.CreateDbContextAsync();
                var today = DateTime.Today;
                var assignments = context.CustomerProductAssignments
                    .Where(a => a.CustomerId == SelectedCustomer.Id && a.IsActive && !a.IsDeleted && a.EffectiveDate <= today && a.ExpiryDate >= today);
                // An assignment counts only if it is active, not deleted and today falls between
                // EffectiveDate and ExpiryDate inclusive. Union merges direct product assignments
                // with active items of assigned product lists and drops duplicate Ids.
                pickerVm.AllowedProductIds = await assignments.Where(a => a.ProductId != null).Select(a => a.ProductId!.Value)
                    .Union(assignments.Where(a => a.ProductListId != null).SelectMany(a => a.ProductList!.Items.Where(i => i.IsActive && !i.IsDeleted).Select(i => i.ProductId))).ToListAsync();
            }

            await pickerVm.InitializeAsync(SelectedCustomer.Id, false);

            var pickerWindow = new ProductPickerDialog
            {
                DataContext = pickerVm,
                Owner = System.Windows.Application.Current?.MainWindow
            };

            var pickerResult = pickerWindow.ShowDialog();
            // ShowDialog returns a nullable bool, so the dialog being closed or cancelled, or an
            // empty selection, leaves the invoice unchanged.
            if (pickerResult == true && pickerVm.WasSuccessful && pickerVm.PickedProducts.Count > 0)
            {
                // If no tax is marked default, the first tax is used. If Taxes is empty, lines get
                // TaxId 0 and a rate of 20.
                var taxForPickedLines = Taxes.FirstOrDefault(t => t.IsDefault) ?? Taxes.FirstOrDefault();

                // Package definitions are loaded once for every picked product before any line is
                // created.
                await EnsurePackageDefinitionsLoadedAsync(pickerVm.PickedProducts.Select(r => r.ProductId));

                var newLines = new List<InvoiceLineItem>();
                foreach (var row in pickerVm.PickedProducts)
                {
                    // Yeni satırlar boş yer tutucu satırın önüne eklenir.
                    var emptyLineForInsert = InvoiceLines.FirstOrDefault(l => l.ProductId == 0);
                    // The placeholder is searched for again on each pass because inserting shifts
                    // it. For example, with the placeholder at index 2, the first product goes to
                    // index 2, the placeholder moves to 3 and the next product goes to 3, which
                    // keeps the pick order.
                    var insertIndex = emptyLineForInsert != null ? InvoiceLines.IndexOf(emptyLineForInsert) : InvoiceLines.Count;

                    var line = new InvoiceLineItem
                    {
                        TaxId = taxForPickedLines?.Id ?? 0,
                        TaxRate = taxForPickedLines?.Rate ?? 20m,
                        AvailableProducts = Products,
                        AvailableUnits = Units,
                        AvailableTaxes = Taxes
                    };
                    line.InitializeFilteredProducts();
                    InvoiceLines.Insert(insertIndex, line);
                    line.ProductId = row.ProductId; // her seçilen ürün için ayrı satır
                    line.KoliCount = 1;             // tek içerik: 1 koli
                    newLines.Add(line);
                }

                // Task.WhenAll returns results in the same order as newLines, so resolvedPrices[i]
                // belongs to newLines[i]. A null price is applied as 0.
                var resolvedPrices = await Task.WhenAll(newLines.Select(l => ResolveLinePriceAsync(SelectedCustomer!.Id, l.ProductId, l.Quantity)));
                for (var i = 0; i < newLines.Count; i++)
                    await ApplyCustomerPriceAndDiscountToLineAsync(newLines[i], resolvedPrices[i] ?? 0m, InvoiceLineRepriceMode.ProductSelected);

                // Numbering, the placeholder line and totals are refreshed only after all lines
                // are priced.
                RenumberLines();
                EnsureEmptyLineExists();
                RecalculateTotals();
            }
        }
        catch (Exception ex)
        {
            // Any failure from the query, the dialog or pricing is shown as an error message
            // instead of being thrown.
            SetError($"Ürün seçim penceresi açılırken hata: {ex.Message}");
        }
    }
    #endregion
}
