/*
 * Keeps sales order lines consistent as products, package choices and quantities change, and
 * reprices lines asynchronously through the price and discount services. The partial also holds
 * the export, share and duplicate commands. A product pick flows through ApplyProductToLineAsync:
 * it loads package options, fills the line synchronously, then fetches a price.
 * ApplyServicePriceAndDiscountAsync guards each request with a per-line token and the customer
 * cascade token, so late results are dropped. Per-line state lives in dictionaries keyed by the
 * line object (_rowPackageSnapshot, _lineRepriceTokens, _lastResolvedPrice), which RemoveDetail
 * clears. The _pendingLineReprices counter lets DrainPendingLineRepricesAsync wait for in-flight
 * reprices.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Desktop.ViewModels.Dialogs;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Domain.Terminology;
using Microsoft.Extensions.DependencyInjection;
using MahApps.Metro.IconPacks;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Logistics;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel
    {
        // Satırın ambalaj tanımını snapshot'a yazar. PackageDefinitionId boşsa ve UnitsPerCase > 0 ise
        // ürünün ambalaj tanımlarından UnitsPerPackage'ı eşleşen tanım atanır.
        private void AmbalajSnapshotHizala(SalesOrderDetail detail)
        {
            // A line without a product can hold no package. Clearing both the line and its
            // snapshot keeps AmbalajSecimleriniEsitle from seeing a change later.
            if (detail.ProductId <= 0)
            {
                detail.PackageDefinitionId = null;
                _rowPackageSnapshot[detail] = null;
                return;
            }

            int koliIci = detail.UnitsPerCase ?? 0;
            // Inference runs only when no package is chosen. For example, UnitsPerCase 12 picks
            // the first option whose UnitsPerPackage truncates to 12. With no match the id stays
            // null.
            if (!detail.PackageDefinitionId.HasValue && koliIci > 0)
            {
                var eslesen = GetPackageOptionsForProduct(detail.ProductId)
                    .FirstOrDefault(o => (int)o.UnitsPerPackage == koliIci);
                if (eslesen != null)
                    detail.PackageDefinitionId = eslesen.Id;
            }

            // The snapshot is written even when the id is null, so the next sync treats this line
            // as unchanged.
            _rowPackageSnapshot[detail] = detail.PackageDefinitionId;
        }

        // Ambalaj seçimi snapshot'tan farklı olan satırlarda UnitsPerCase ve OrderedQuantity yeniden
        // hesaplanır; snapshot güncellenir, artık listede olmayan satırların snapshot'ı silinir.
        private void AmbalajSecimleriniEsitle()
        {
            bool degisti = false;

            // Lines without a product are skipped here. Their old snapshot entries are removed
            // only once the line leaves EditingDetails.
            foreach (var d in EditingDetails.Where(x => x.ProductId > 0))
            {
                // A line with no entry yields null. So a new line carrying a package id counts as
                // changed, while one with no package is skipped.
                _rowPackageSnapshot.TryGetValue(d, out var overkokoli);
                if (overkokoli == d.PackageDefinitionId) continue;

                // For example, CaseQuantity 3, a new option of 24 per package and ExtraQuantity 5
                // give UnitsPerCase 24 and OrderedQuantity 3*24+5 = 77. If the option is missing
                // or has zero units, the quantities stay as they are.
                var o = GetPackageOptionsForProduct(d.ProductId).FirstOrDefault(x => x.Id == d.PackageDefinitionId);
                if (o != null && o.UnitsPerPackage > 0)
                {
                    d.UnitsPerCase = (int)o.UnitsPerPackage;
                    d.OrderedQuantity = (d.CaseQuantity ?? 0) * d.UnitsPerCase.Value + d.ExtraQuantity;
                    RecalcLine(d);
                    degisti = true;
                }
                // The snapshot is updated even when no option applied, so the same selection is
                // not retried on every sync.
                _rowPackageSnapshot[d] = d.PackageDefinitionId;
            }

            // The keys are copied with ToList first, because a dictionary cannot be modified while
            // it is being enumerated.
            foreach (var k in _rowPackageSnapshot.Keys
                .Where(k => !EditingDetails.Contains(k)).ToList())
                _rowPackageSnapshot.Remove(k);

            // Totals and the view are refreshed only when at least one line's quantities were
            // recomputed.
            if (degisti)
            {
                RecalculateTotals();
                RefreshLinesRequested?.Invoke();
            }
        }

        public async Task ApplyProductToLineAsync(SalesOrderDetail detail) {
            if (detail == null || detail.ProductId <= 0) return;
            await EnsurePackageOptionsLoadedAsync(new[] { detail.ProductId });
            // The await above yields, so during it the line may have been removed or its product
            // cleared. Rechecking avoids filling a line that is no longer in the order.
            if (detail.ProductId <= 0 || !EditingDetails.Contains(detail)) return;
            ApplyProductToLine(detail);

            // The grid is refreshed before the price request, so product and package show before
            // the price arrives.
            RefreshLinesRequested?.Invoke();

            await LoadDetailPriceAsync(detail);
        }

        private void ApplyProductToLine(SalesOrderDetail detail)
        {
            var defaultQty = 1;
            // Falls back to the product already attached to the line when Products lacks the id.
            // With neither, the line is left untouched.
            var product = Products.FirstOrDefault(p => p.Id == detail.ProductId) ?? detail.Product;
            if (product == null) return;

            detail.Product = product;
            // When AmbalajCozumu.Coz returns no Tanim, the line keeps its existing package id.
            var coz = AmbalajCozumu.Coz(GetPackageOptionsForProduct(detail.ProductId), detail.PackageDefinitionId, null, product.PackQuantity);
            detail.PackageDefinitionId = coz.Tanim?.Id ?? detail.PackageDefinitionId;
            detail.UnitsPerCase = coz.KoliIci;
            // Aligning the snapshot right after UnitsPerCase is set keeps AmbalajSecimleriniEsitle
            // from recomputing this line again.
            AmbalajSnapshotHizala(detail);
            detail.UnitId = product.BaseUnitId;
            detail.Unit = Units.FirstOrDefault(u => u.Id == product.BaseUnitId);

            // One case is defaulted only when neither case nor extra quantity is set. For example,
            // CaseQuantity null with ExtraQuantity 4 stays null, giving OrderedQuantity 0*x+4 = 4.
            if (detail.CaseQuantity == null || detail.CaseQuantity == 0)
            {
                if (detail.ExtraQuantity <= 0)
                {
                    detail.CaseQuantity = defaultQty;
                }
            }
            // A missing UnitsPerCase counts as 1 unit per case.
            detail.OrderedQuantity = (detail.CaseQuantity ?? 0) * (detail.UnitsPerCase ?? 1) + detail.ExtraQuantity;
            // A product without a tax record gets a rate of 20.
            detail.TaxRate = product.Tax?.Rate ?? 20;

            RecalcLine(detail);
            RecalculateTotals();
        }

        [RelayCommand]
        private void RemoveDetail(SalesOrderDetail? detail)
        {
            // Removal is refused unless CanAddRemoveLines allows it. Removing the line's token
            // also makes any in-flight reprice for it discard its result.
            if (detail == null || !CanAddRemoveLines) return;

            EditingDetails.Remove(detail);
            _lineRepriceTokens.Remove(detail);
            _lastResolvedPrice.Remove(detail);
            _rowPackageSnapshot.Remove(detail);

            var lp = 1;
            foreach (var item in EditingDetails.OrderBy(x => x.LineNumber))
                item.LineNumber = lp++;

            RecalculateTotals();
            EnsureEmptyTemplateRow();
            RefreshLinesRequested?.Invoke();
        }

        public async Task LoadDetailPriceAsync(SalesOrderDetail detail)
        {
            // Without a selected customer no price is loaded, since the services price per
            // customer.
            if (detail == null || detail.ProductId <= 0 || SelectedCustomer == null) return;

            try
            {
                var selectedProduct = Products.FirstOrDefault(p => p.Id == detail.ProductId);

                // The price restarts from the list price, or 0 if the product is not in Products,
                // before the service lookup. Clearing _lastResolvedPrice together with passing
                // false means the service price is always applied and an unresolved discount is
                // reset to 0.
                detail.UnitPrice = selectedProduct?.ListPrice ?? 0;

                _lastResolvedPrice.Remove(detail);
                await ApplyServicePriceAndDiscountAsync(detail, keepDiscountWhenUnresolved: false);
                RecalcLine(detail);
                RecalculateTotals();
            }
            catch
            {
            }
        }

        public async Task ApplyServicePriceAndDiscountAsync(
            SalesOrderDetail detail, bool keepDiscountWhenUnresolved, decimal? previousQuantity = null)
        {
            if (detail == null || detail.ProductId <= 0 || SelectedCustomer == null) return;

            var customerId = SelectedCustomer.Id;
            // A zero or negative ordered quantity is priced as 1.
            var qty = detail.OrderedQuantity > 0 ? detail.OrderedQuantity : 1m;

            // Each call bumps the line's token. If two quick calls get tokens 1 and 2, the first
            // to finish late sees current 2 ≠ 1 and drops its result.
            var lineToken = _lineRepriceTokens.TryGetValue(detail, out var t) ? t + 1 : 1;
            _lineRepriceTokens[detail] = lineToken;
            var cascadeToken = _customerCascade.Current;

            // Satır için daha yeni bir fiyat isteği başladıysa, satır silindiyse ya da müşteri değiştiyse sonuç atılır.
            bool IsStale() =>
                !_lineRepriceTokens.TryGetValue(detail, out var current) || current != lineToken
                || !Equals(cascadeToken, _customerCascade.Current);

            var changed = false;
            // The counter is incremented before any await and decremented in finally, so early
            // returns on stale results are counted out too.
            Interlocked.Increment(ref _pendingLineReprices);
            try
            {
                try
                {
                    var keep = true;
                    // After a quantity edit, the service price is reapplied only if the current
                    // price is still one the service set. For example, if the service gave 10 and
                    // the user typed 9, keep is false and 9 stays.
                    if (previousQuantity.HasValue)
                    {
                        if (_lastResolvedPrice.TryGetValue(detail, out var lastPrice))
                        {
                            keep = detail.UnitPrice == lastPrice;
                        }
                        else
                        {
                            // With no recorded price, the service is asked what it would have
                            // charged at the old quantity, and that is compared with the current
                            // price. A failed or zero answer counts as a manual price.
                            var previousQty = previousQuantity.Value > 0 ? previousQuantity.Value : 1m;
                            var previousRes = await _priceService.GetProductPriceAsync(
                                customerId, detail.ProductId, previousQty);
                            if (IsStale()) return;
                            keep = previousRes.IsSuccess && previousRes.Data > 0 && detail.UnitPrice == previousRes.Data;
                        }
                    }

                    if (keep)
                    {
                        var resolved = await _priceService.GetProductPriceAsync(
                            customerId, detail.ProductId, qty);
                        if (IsStale()) return;
                        // Only successful positive prices are applied and recorded. Otherwise
                        // UnitPrice keeps its value.
                        if (resolved.IsSuccess && resolved.Data > 0)
                        {
                            _lastResolvedPrice[detail] = resolved.Data;
                            if (detail.UnitPrice != resolved.Data)
                            {
                                detail.UnitPrice = resolved.Data;
                                changed = true;
                            }
                        }
                    }
                }
                catch
                {
                }

                // Discounts are fetched only for products in _assignedProductIds with a positive
                // price. They are computed on the price just resolved, if any.
                if (_assignedProductIds.Contains(detail.ProductId) && detail.UnitPrice > 0)
                {
                    try
                    {
                        var discountRes = await _discountService.CalculateDiscountAsync(
                            customerId,
                            detail.ProductId,
                            detail.UnitPrice,
                            qty);
                        if (IsStale()) return;

                        if (discountRes.IsSuccess && discountRes.Data != null)
                        {
                            // A zero-percent result replaces an existing discount only when
                            // keepDiscountWhenUnresolved is false. For example, a quantity edit
                            // keeps an existing 5%.
                            if (discountRes.Data.TotalDiscountPercentage > 0 || !keepDiscountWhenUnresolved)
                            {
                                if (detail.DiscountPercentage != discountRes.Data.TotalDiscountPercentage)
                                {
                                    detail.DiscountPercentage = discountRes.Data.TotalDiscountPercentage;
                                    ApplyDiscountTiers(detail,
                                        discountRes.Data.AppliedTiers.Select(t => t.DiscountPercentage).ToList());
                                    changed = true;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else if (!keepDiscountWhenUnresolved && detail.DiscountPercentage != 0)
                {
                    detail.DiscountPercentage = 0m;
                    ApplyDiscountTiers(detail, null);
                    changed = true;
                }

                // Without a change, no recalculation or refresh happens.
                if (!changed) return;

                RecalcLine(detail);
                RecalculateTotals();
                RefreshLinesRequested?.Invoke();
            }
            finally
            {
                Interlocked.Decrement(ref _pendingLineReprices);
            }
        }

        private async Task<bool> DrainPendingLineRepricesAsync()
        {
            // Waits at most 20 × 100 ms, about two seconds. It returns true only if every pending
            // reprice has finished by then.
            for (var i = 0; i < 20 && Volatile.Read(ref _pendingLineReprices) > 0; i++)
                await Task.Delay(100);
            return Volatile.Read(ref _pendingLineReprices) == 0;
        }

        public void RefreshLineDiscountForQuantity(SalesOrderDetail detail, decimal? previousQuantity = null)
        {
            if (detail == null) return;
            // The line is recalculated at once with the current price, then repricing starts
            // without being awaited, keeping the existing discount if none resolves.
            RecalcLine(detail);
            RecalculateTotals();
            if (detail.ProductId > 0)
                _ = ApplyServicePriceAndDiscountAsync(detail, keepDiscountWhenUnresolved: true, previousQuantity: previousQuantity);
        }

        /// <summary>
        /// For example, quantity 10, price 5, discount 10% and tax 20% give subtotal 50, discount
        /// 5, line total 45, tax 9 and total with tax 54.
        /// </summary>
        private static void RecalcLine(SalesOrderDetail d)
        {
            var subtotal = d.OrderedQuantity * d.UnitPrice;
            d.DiscountAmount = subtotal * (d.DiscountPercentage / 100);
            d.LineTotal = subtotal - d.DiscountAmount;
            d.TaxAmount = d.LineTotal * (d.TaxRate / 100);
            d.LineTotalWithTax = d.LineTotal + d.TaxAmount;
        }

        // === PDF Export ===

        [RelayCommand]
        private void ExportPdf()
        {
            try
            {
                // The DTO is built before the dialog, so it reflects the form as it was when the
                // command ran.
                var dto = BuildCurrentOrderDto();
                var dialog = new SaveFileDialog
                {
                    Filter = "PDF Dosyası|*.pdf",
                    FileName = $"Siparis_{OrderNumber}_{DateTime.Now:yyyyMMdd}.pdf",
                    DefaultExt = ".pdf"
                };

                // ShowDialog returns a nullable bool, and only an explicit true proceeds.
                if (dialog.ShowDialog() == true)
                {
                    var pdfService = new CYRIVIA.Desktop.Services.SalesOrderPdfService();
                    pdfService.GeneratePdf(dto, dialog.FileName);

                    // UseShellExecute opens the saved PDF in the system's default viewer.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures from building, generating or opening the PDF are all reported through
                // SetError.
                SetError($"PDF oluşturulurken hata: {ex.Message}");
            }
        }

        // === Paylaş ===

        [RelayCommand]
        private void ShareWhatsApp()
        {
            // The whole message is escaped as one query value, so line breaks and ₺ survive in the
            // link. The link carries no phone number, only the text.
            var text = Uri.EscapeDataString(
                $"Sipariş: {OrderNumber}\n" +
                $"Müşteri: {SelectedCustomer?.CompanyName}\n" +
                $"Tarih: {OrderDate:dd.MM.yyyy}\n" +
                $"Toplam: {OrderGrandTotal:N2} ₺");
            Process.Start(new ProcessStartInfo
            {
                FileName = $"https://wa.me/?text={text}",
                UseShellExecute = true
            });
        }

        [RelayCommand]
        private void ShareEmail()
        {
            // Subject and body are escaped separately, so an & or line break in them cannot split
            // the mailto query.
            var subject = Uri.EscapeDataString($"Sipariş {OrderNumber}");
            var body = Uri.EscapeDataString(
                $"Sipariş No: {OrderNumber}\n" +
                $"Müşteri: {SelectedCustomer?.CompanyName}\n" +
                $"Tarih: {OrderDate:dd.MM.yyyy}\n" +
                $"Toplam: {OrderGrandTotal:N2} ₺");
            Process.Start(new ProcessStartInfo
            {
                FileName = $"mailto:?subject={subject}&body={body}",
                UseShellExecute = true
            });
        }

        // === Kopyala ===

        [RelayCommand]
        private async Task DuplicateOrderAsync()
        {
            try
            {
                var dialog = new DuplicateOrderDialog();
                var mainWindow = System.Windows.Application.Current.MainWindow;
                // The owner is set only to a loaded main window, because WPF rejects an owner
                // window that has not been shown.
                if (mainWindow != null && mainWindow.IsLoaded) dialog.Owner = mainWindow;

                var vm = new DuplicateOrderDialogViewModel(
                    _dbContextFactory, dialog,
                    OrderNumber,
                    SelectedCustomer?.CompanyName ?? "",
                    EditingDetails.Count,
                    OrderGrandTotal);
                dialog.DataContext = vm;

                var result = dialog.ShowDialog();
                // Both a true dialog result and the view model's confirmation are required before
                // anything is copied.
                if (result != true || !vm.IsConfirmed) return;

                IsLoading = true;

                // Only the order id and the chosen targets are passed, so the copy comes from the
                // stored order, not from unsaved form state.
                var response = await _salesOrderService.DuplicateOrderAsync(
                    EditingSalesOrderId, vm.TargetCustomerId, vm.TargetBranchId);

                if (response.IsSuccess && response.Data != null)
                {
                    SuccessMessage = $"Sipariş kopyalandı: {response.Data.OrderNumber}";
                    // MainViewModel is resolved from the service provider to open the new order's
                    // editor.
                    var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
                    await mainVm.NavigateToEditSalesOrder(response.Data.Id);
                }
                else
                {
                    SetError(response.ErrorMessage ?? "Kopyalama başarısız!");
                }
            }
            catch (Exception ex)
            {
                SetError($"Kopyalama hatası: {ex.Message}");
            }
            finally
            {
                // IsLoading is reset in finally, including on the paths that return before it was
                // set.
                IsLoading = false;
            }
        }

        /// <summary>Mevcut form verilerinden SalesOrderDto oluşturur</summary>
        private SalesOrderDto BuildCurrentOrderDto()
        {
            // Order totals come from the view model's totals rather than being recomputed from the
            // lines, and currency defaults to TRY. Each line total excludes tax. For example, 10 ×
            // 5 × (1 − 0.10) = 45, and a product missing from Products gets empty code and name.
            return new SalesOrderDto
            {
                Id = EditingSalesOrderId,
                OrderNumber = OrderNumber,
                OrderDate = OrderDate,
                SalesChannel = SalesChannel,
                CustomerName = SelectedCustomer?.CompanyName ?? "",
                CustomerCode = SelectedCustomer?.PartnerCode,
                CustomerBranchName = SelectedBranch?.CompanyName,
                PaymentTermName = SelectedPaymentTerm?.TermName,
                CurrencyCode = SelectedCurrency?.CurrencyCode ?? "TRY",
                ExchangeRate = ExchangeRate,
                Status = OrderStatus,
                StatusText = SalesOrderStatusText.Coz(OrderStatus),
                Subtotal = OrderSubtotal,
                DiscountAmount = OrderDiscountTotal,
                TaxAmount = OrderTaxTotal,
                TotalAmount = OrderGrandTotal,
                Notes = Notes,
                ApprovedByName = ApprovedByName,
                ApprovedByTitle = ApprovedByTitle,
                ApprovedByPhone = ApprovedByPhone,
                ApprovedByEmail = ApprovedByEmail,
                Details = EditingDetails.Select(d => new SalesOrderDetailDto
                {
                    LineNumber = d.LineNumber,
                    ProductCode = Products?.FirstOrDefault(p => p.Id == d.ProductId)?.ProductCode ?? "",
                    ProductName = Products?.FirstOrDefault(p => p.Id == d.ProductId)?.ProductName ?? "",
                    OrderedQuantity = d.OrderedQuantity,
                    UnitPrice = d.UnitPrice,
                    DiscountPercentage = d.DiscountPercentage,
                    LineTotal = d.OrderedQuantity * d.UnitPrice * (1m - d.DiscountPercentage / 100m)
                }).ToList()
            };
        }
    }
}
