/*
 * Partial view-model logic for the sales invoice editor covering lot assignment, unit changes,
 * line entry, totals, delivery-note selection, leave confirmation and building the save payload.
 * Lot data comes from the FEFO service or from modal dialogs whose view-models are resolved from
 * the service provider and loaded before the window is shown. Each result is written back onto
 * InvoiceLineItem objects in InvoiceLines, which every method here shares. After lines change,
 * RecalculateTotals raises change notifications for the aggregate totals. BuildInvoiceDetails
 * later turns the filled lines into detail DTOs. Leaving the page runs in two steps: RequestLeave
 * stores a callback, and one of the three leave commands later consumes it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Dialogs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// Assigns lots to every line that has a product and a positive quantity, asking the FEFO
    /// service one line at a time with the selected warehouse. A failure on one line does not stop
    /// the others. Only the failures are reported, with counts: for example, 5 eligible lines with
    /// 3 filled produce "3 satır lotlandı, 2 satır…". When every line succeeds, no message is set.
    /// </summary>
    [RelayCommand]
    private async Task AutoAllocateAllLotsAsync()
    {
        // Every lot query needs a warehouse id, so with no warehouse selected nothing runs.
        if (SelectedWarehouseItem?.Warehouse == null) { SetError("Depo bulunamadı!"); return; }

        // Rows with no product (ProductId 0) or no quantity are skipped, so the blank trailing
        // entry line never reaches the service.
        var linesWithProduct = InvoiceLines
            .Where(l => l.ProductId > 0 && l.Quantity > 0)
            .ToList();

        // This is only reached when no row qualifies, so the user is told to pick a product and
        // enter a quantity first.
        if (linesWithProduct.Count == 0)
        {
            SetError("Otomatik lot atanacak satır yok. Önce ürün seçin ve miktar girin.");
            return;
        }

        try
        {
            IsLoading = true; ClearError();
            int successCount = 0, failCount = 0;
            // The warehouse id is read once, so every line in this run is allocated against the
            // same warehouse.
            var warehouseId = SelectedWarehouseItem.Warehouse.Id;

            foreach (var line in linesWithProduct)
            {
                var alloc = await _fefoLotService.SelectLotsAsync(line.ProductId, warehouseId, line.Quantity);
                // The pattern check requires Data to be non-null and to hold at least one
                // allocation. A successful result with an empty list counts as a failure.
                if (alloc.IsSuccess && alloc.Data is { Count: > 0 })
                {
                    // Replacing the collection, rather than adding to the old one, drops any
                    // earlier allocation. The line's single-lot fields then mirror the first
                    // allocation, which is what the grid shows for a split line.
                    line.LotAllocations = new ObservableCollection<LotAllocationDto>(alloc.Data);
                    var first = alloc.Data[0];
                    line.InventoryLotId = first.InventoryLotId;
                    line.LotNumber = first.LotNumber;
                    line.ExpiryDate = first.ExpiryDate;
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }

            // The error is set only when at least one line failed. ClearError at the start has
            // already removed messages from earlier runs.
            if (failCount > 0)
                SetError($"{successCount} satır lotlandı, {failCount} satır için yeterli stok bulunamadı.");
        }
        catch (Exception ex)
        {
            SetError("Otomatik lot atama hatası: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Lets the user pick lots for one line by hand through the lot selection dialog. The
    /// requirements are a line, a warehouse and a quantity above zero. The dialog view-model is
    /// loaded with product, warehouse and quantity before the window opens.
    /// </summary>
    [RelayCommand]
    private async Task SelectLotsAsync(InvoiceLineItem? line)
    {
        if (line == null) { SetError("Lütfen bir satır seçiniz!"); return; }

        if (SelectedWarehouseItem?.Warehouse == null)
        {
            SetError("Depo bulunamadı!");
            return;
        }

        if (line.Quantity <= 0)
        {
            SetError("Miktar sıfırdan büyük olmalıdır!");
            return;
        }

        try
        {
            IsLoading = true; ClearError();

            var warehouse = SelectedWarehouseItem.Warehouse;

            // The view-model is taken from the service provider, and OpenDialogAsync is awaited so
            // its lot data is in place before the window binds to it.
            var dialogVm = _serviceProvider.GetRequiredService<LotSelectionDialogViewModel>();
            await dialogVm.OpenDialogAsync(
                line.ProductId, line.ProductCode, line.ProductName,
                warehouse.Id, warehouse.WarehouseName,
                line.Quantity);
            // The busy flag is cleared before the modal ShowDialog call blocks, so the page is not
            // marked busy while the user works in the dialog. The finally block clears it again on
            // the error path.
            IsLoading = false;

            var dialog = new CYRIVIA.Desktop.Views.Sales.LotSelectionDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current.MainWindow
            };

            // All three conditions must hold: the window closed with a true result, the view-model
            // marked success, and at least one lot was chosen. Cancelling, or confirming an empty
            // selection, leaves the line's existing lots as they were.
            if (dialog.ShowDialog() == true && dialogVm.WasSuccessful && dialogVm.SelectedLots.Count > 0)
            {
                line.LotAllocations = new ObservableCollection<LotAllocationDto>(dialogVm.SelectedLots);
                var first = dialogVm.SelectedLots.First();
                line.InventoryLotId = first.InventoryLotId;
                line.LotNumber = first.LotNumber;
                line.ExpiryDate = first.ExpiryDate;
                // Re-validation runs only when lots actually changed, since lot data may decide
                // whether the current step can proceed.
                ValidateCurrentStep();
            }
        }
        catch (Exception ex)
        {
            SetError("Lot seçiminde hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }


    // The invoice line's unit picker (same behaviour as the sales-order/proposal editor: the
    // packaging cascade — CaseQuantity ↔ UnitsPerCase ↔ Quantity — is driven by SetQuantityWithKoliAdet).
    // Source-locked lines (created from a delivery note / sales order) are not converted: their
    // amounts already match the source-quantity-capped invoiceable quantities, and converting
    // would desync the two tables server-side.
    [RelayCommand]
    private async Task OpenUnitQuantityPickerAsync(InvoiceLineItem? line)
    {
        // Blank lines and lines without a product have no unit conversions to offer, so the
        // command does nothing for them.
        if (line == null || line.ProductId <= 0) return;

        // Toplanan sevk (çoklu lot): miktar = lot toplamı, lot listesi tek satırlık birimi
        // taşıyor — birim dönüşümü ikisini uyumsuz bırakırdı.
        if (line.LotAllocations?.Count > 1)
        {
            SetError("Bu satırda çoklu lot dağılımı var. Önce lot seçimini temizleyin, sonra miktarı değiştirin.");
            return;
        }

        try
        {
            // A fresh, short-lived context reads the conversions without change tracking. It is
            // disposed at the end of the try block.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var conversions = await ctx.ProductUnitConversions.AsNoTracking()
                .Where(c => c.ProductId == line.ProductId && c.IsActive)
                .ToListAsync();

            // A line counts as source-locked if it carries either a delivery-note detail id or a
            // sales-order detail id. Its options are then filtered down to the line's current
            // unit.
            bool sourceLocked = line.DeliveryNoteDetailId.HasValue || line.SalesOrderDetailId.HasValue;
            var options = UnitConversionHelper.GetProductUnitOptions(line.UnitId, conversions, Units);
            if (sourceLocked)
                options = options.Where(o => o.Unit.Id == line.UnitId).ToList();

            // With one or no option left, there is nothing to switch to. The message says why:
            // either the line is source-locked or the product has no other active conversion.
            if (options.Count <= 1)
            {
                SetError(sourceLocked
                    ? "Bu satır irsaliye/siparişten geldiği için birimi değiştirilemez (kısmi faturalama tutarlılığı)."
                    : $"'{line.ProductCode}' için tanımlı başka birim yok — Ürün Birim Dönüşümleri sayfasından ekleyebilirsiniz.");
                return;
            }

            // The display code comes from the Units list first, then from the line's own UnitCode,
            // and finally an empty string.
            var currentUnitCode = Units.FirstOrDefault(u => u.Id == line.UnitId)?.UnitCode ?? line.UnitCode ?? "";
            var vm = new Dialogs.UnitQuantityDialogViewModel();
            vm.Initialize(line.ProductCode, line.ProductName, currentUnitCode, options, line.Quantity);
            var dlg = new CYRIVIA.Desktop.Views.Dialogs.UnitQuantityDialog
            {
                DataContext = vm,
                Owner = System.Windows.Application.Current?.MainWindow
            };
            // Closing or cancelling the dialog leaves the line untouched.
            if (dlg.ShowDialog() != true || !vm.WasSuccessful) return;

            var selected = vm.SelectedOption;
            if (selected == null) return;
            // Quantity is kept to three decimals, rounding away from zero, so 2.0005 becomes
            // 2.001. A result of zero or less is ignored.
            var newQty = Math.Round(vm.InputQuantity, 3, MidpointRounding.AwayFromZero);
            if (newQty <= 0) return;

            // Picking the current unit only changes the quantity. The existing PackQuantity is
            // passed back, so the case count is recomputed with the same box size.
            if (selected.Value.Unit.Id == line.UnitId)
            {
                line.SetQuantityWithKoliAdet(newQty, line.PackQuantity);
                return;
            }

            // SalesOrderEditorViewModel.ApplyUnitConversion two-factor logic.
            var factorToBase = selected.Value.FactorToBase;
            var product = Products.FirstOrDefault(p => p.Id == line.ProductId);
            var isBaseUnit = product != null && selected.Value.Unit.Id == product.BaseUnitId;

            // The unit price is multiplied by the selected option's FactorToBase and rounded to
            // four decimals. For example, 2.5 × 12 = 30.0000.
            line.UnitPrice = Math.Round(line.UnitPrice * factorToBase, 4, MidpointRounding.AwayFromZero);
            line.UnitId = selected.Value.Unit.Id;
            line.UnitCode = selected.Value.Unit.UnitCode;
            // Picking the product's base unit stores factor 1. Otherwise, when the product is
            // known, the factor is 1 of the selected unit converted to the base unit, falling back
            // to the option's FactorToBase if that conversion returns null. When the product is
            // not in Products, FactorToBase is used directly.
            line.UnitFactorToBase = isBaseUnit ? 1m
                : product != null
                    ? (UnitConversionHelper.Convert(1m, selected.Value.Unit.Id, product.BaseUnitId, conversions, Units) ?? factorToBase)
                    : factorToBase;

            // Koli adeti: in the product's base unit the box size comes from the line's package
            // definition or the product's own pack quantity (1 box of a 12-piece product = 12 units);
            // in other units case tracking resets and a carried package definition is cleared.
            PackageDefinitionDto? newDef = null;
            int newKoliIci;
            if (isBaseUnit)
            {
                // The AmbalajCozumu.Coz result supplies KoliIci and Tanim. A positive KoliIci
                // keeps Tanim as the new package definition. K.İÇİ never drops below 1, so a
                // result of 0 becomes 1 with no definition.
                var boxMult = AmbalajCozumu.Coz(line.PackageOptions, line.PackageDefinitionId, null,
                                                product?.PackQuantity);
                newDef = boxMult.KoliIci > 0 ? boxMult.Tanim : null;
                newKoliIci = Math.Max(1, boxMult.KoliIci);
            }
            else
            {
                newKoliIci = 1;
            }
            // The previous package option is captured before it is overwritten, because the
            // messages below depend on whether a package was lost or gained.
            var prevPackage = line.SelectedPackageOption;
            line.SetQuantityWithKoliAdet(newQty, newKoliIci);
            line.SelectedPackageOption = newDef;
            line.PackageDefinitionId = newDef?.Id;

            // A package that disappeared (non-base unit) is reported as an error, while a package
            // newly applied on return to the base unit is reported as success. Other combinations
            // give no message.
            if (prevPackage != null && newDef == null)
            {
                SetError($"'{line.ProductCode}' satırı {selected.Value.Unit.UnitCode} birimine geçti: " +
                         $"koli tipi ({prevPackage.PackageName}) bu birimde geçerli değil — " +
                         $"K.TİPİ temizlendi, K.İÇİ 1 yapıldı.");
            }
            else if (newDef != null && prevPackage == null)
            {
                // Back to the base unit — tell the user what happened so the K.TİPİ cell
                // populating isn't a surprise.
                SetSuccess($"'{line.ProductCode}' satırı ürün temel birimine döndü: " +
                           $"koli tipi '{newDef.PackageName}' uygulandı (K.İÇİ {newKoliIci}).");
            }
        }
        catch (Exception ex)
        {
            // This command has no busy flag, so it has nothing to reset in a finally block.
            SetError("Birim seçiminde hata: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Opens the line entry dialog for a line's product and writes the result back. A single lot,
    /// or none, updates the line in place. Several lots split into one line per lot, inserted
    /// directly after the original. Totals, validation and the blank trailing line are refreshed
    /// afterwards.
    /// </summary>
    [RelayCommand]
    private async Task OpenLineEntryDialogAsync(InvoiceLineItem? line)
    {
        if (line == null || line.ProductId <= 0) return;

        try
        {
            IsLoading = true;
            ClearError();

            // Only products in the loaded Products list can be opened. A line whose product is
            // missing there gets an error instead of the dialog.
            var product = Products.FirstOrDefault(p => p.Id == line.ProductId);
            if (product == null)
            {
                SetError("Ürün bilgisi bulunamadı!");
                return;
            }

            var dialogVm = _serviceProvider.GetRequiredService<InvoiceLineEntryDialogViewModel>();
            // The dialog gets the product's pack quantity, defaulting to 1 when null. It also gets
            // the base unit's code, or "AD" when that unit is not in Units.
            await dialogVm.OpenDialogAsync(
                product.Id,
                product.ProductCode,
                product.ProductName,
                product.PackQuantity ?? 1,
                product.BaseUnitId,
                Units.FirstOrDefault(u => u.Id == product.BaseUnitId)?.UnitCode ?? "AD"
            );

            // The busy flag is cleared before the modal dialog, for the same reason as in
            // SelectLotsAsync.
            IsLoading = false;

            var dialog = new CYRIVIA.Desktop.Views.Sales.InvoiceLineEntryDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (dialog.ShowDialog() == true && dialogVm.WasSuccessful)
            {
                // lot seçimi esnasında belirlenen koli carpanını koru
                var existingPackQty = line.PackQuantity > 0 ? line.PackQuantity : (product.PackQuantity ?? 1);

                // Sync the warehouse context to the warehouse picked in the dialog.
                var pickedWh = WarehouseItems.FirstOrDefault(w => w.Warehouse.Id == dialogVm.ResultWarehouseId);
                // The warehouse is switched only if the id from the dialog matches a loaded
                // warehouse item. Otherwise the current selection stays.
                if (pickedWh != null) SelectedWarehouseItem = pickedWh;

                // Eğer tek lot varsa, mevcut line üzerine set et
                if (dialogVm.SelectedLots.Count <= 1)
                {
                    // The line takes the dialog's total quantity, keeping the box size preserved
                    // above.
                    line.SetQuantityWithKoliAdet(dialogVm.TotalQuantity, existingPackQty);
                    if (dialogVm.SelectedLots.Count == 1)
                    {
                        var lot = dialogVm.SelectedLots.First();
                        line.LotAllocations = new ObservableCollection<LotAllocationDto> { lot };
                        line.InventoryLotId = lot.InventoryLotId;
                        line.LotNumber = lot.LotNumber;
                        line.ExpiryDate = lot.ExpiryDate;
                    }
                    else if (line.LotAllocations.Count > 1)
                    {
                        // No lots came back for a line that had been split across several
                        // allocations, so the stale split is cleared. Otherwise
                        // BuildInvoiceDetails would still expand it.
                        line.LotAllocations = new ObservableCollection<LotAllocationDto>();
                    }
                    line.Recalculate();
                }
                else
                {
                    // Çok lot varsa, ilk lot için mevcut line'ı kullan, diğerleri için yeni line'lar ekle
                    int insertIndex = InvoiceLines.IndexOf(line);
                    // The first selected lot reuses the original line, and each later lot gets a
                    // new line. For example, lots of 10, 5 and 3 leave the original at 10 with two
                    // new lines of 5 and 3 just below it.
                    bool isFirst = true;

                    foreach (var lot in dialogVm.SelectedLots)
                    {
                        if (isFirst)
                        {
                            line.SetQuantityWithKoliAdet(lot.QuantityToAllocate, existingPackQty);
                            line.LotAllocations = new ObservableCollection<LotAllocationDto> { lot };
                            line.InventoryLotId = lot.InventoryLotId;
                            line.LotNumber = lot.LotNumber;
                            line.ExpiryDate = lot.ExpiryDate;
                            line.Recalculate();
                            isFirst = false;
                        }
                        else
                        {
                            // Advancing the index before each insert keeps the new lines in lot
                            // order directly under the original line.
                            insertIndex++;
                            // The new line copies the original's product, unit, price, discount,
                            // tax and source links. It holds only its own lot, so it stays tied to
                            // the same delivery note or order detail.
                            var newLine = new InvoiceLineItem
                            {
                                ProductId = line.ProductId,
                                ProductCode = line.ProductCode,
                                ProductName = line.ProductName,
                                UnitId = line.UnitId,
                                UnitCode = line.UnitCode,
                                UnitPrice = line.UnitPrice,
                                DiscountPercent = line.DiscountPercent,
                                TaxId = line.TaxId,
                                TaxRate = line.TaxRate,
                                DeliveryNoteDetailId = line.DeliveryNoteDetailId,
                                SalesOrderDetailId = line.SalesOrderDetailId,
                                InventoryLotId = lot.InventoryLotId,
                                LotNumber = lot.LotNumber,
                                ExpiryDate = lot.ExpiryDate,
                                LotAllocations = new ObservableCollection<LotAllocationDto> { lot },
                                AvailableProducts = Products,
                                AvailableUnits = Units,
                                AvailableTaxes = Taxes
                            };
                            // Filtered products are initialised after AvailableProducts has been
                            // assigned in the initializer.
                            newLine.InitializeFilteredProducts();
                            // Paket listesini kopyala
                            newLine.PackageOptions = new ObservableCollection<CYRIVIA.Application.DTOs.MDM.PackageDefinitionDto>(line.PackageOptions);
                            // The package list is copied into a new collection, so the two lines
                            // do not share one list instance. The selected option and definition
                            // id are carried over as-is.
                            newLine.SelectedPackageOption = line.SelectedPackageOption;
                            newLine.PackageDefinitionId = line.PackageDefinitionId;
                            newLine.SetQuantityWithKoliAdet(lot.QuantityToAllocate, existingPackQty);
                            newLine.Recalculate();
                            InvoiceLines.Insert(insertIndex, newLine);
                        }
                    }

                    // Renumbering runs after all inserts, since each insert shifts the lines below
                    // it.
                    RenumberLines();
                }

                // Totals, step validation and the blank trailing line are refreshed for both the
                // single-lot path and the split path, but only when the dialog succeeded.
                RecalculateTotals();
                ValidateCurrentStep();
                EnsureEmptyLineExists();
            }
        }
        catch (Exception ex)
        {
            SetError("Satır giriş dialogunda hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Recalculates all lines and aggregates for bottom section (Excel-style)
    /// </summary>
    public void RecalculateTotals()
    {
        // Each line recomputes its own amounts first, so the aggregate properties read current
        // values when bindings refresh.
        foreach (var l in InvoiceLines)
        {
            l.Recalculate();
        }

        // Change notifications are raised by hand for each aggregate property, including the tax
        // rows and the filled and empty indicators. A new aggregate shown in the view needs its
        // own line here.
        OnPropertyChanged(nameof(InvoiceSubtotal));
        OnPropertyChanged(nameof(InvoiceDiscountTotal));
        OnPropertyChanged(nameof(InvoiceTaxTotal));
        OnPropertyChanged(nameof(InvoiceGrandTotal));
        OnPropertyChanged(nameof(InvoiceGrossTotal));
        OnPropertyChanged(nameof(TaxRows));
        OnPropertyChanged(nameof(FilledLineCount));
        OnPropertyChanged(nameof(IsInvoiceEmpty));
    }

    /// <summary>
    /// Rebuilds TaxBreakdown with one row per distinct TaxRate across all of InvoiceLines, in
    /// ascending rate order. Each row sums the net and tax amounts of its lines. For example, lines
    /// at 10 and 20 give two rows, 10 first.
    /// </summary>
    private void BuildTaxBreakdown()
    {
        TaxBreakdown.Clear();
        var groups = InvoiceLines.GroupBy(l => l.TaxRate).OrderBy(g => g.Key);
        foreach (var g in groups)
        {
            TaxBreakdown.Add(new TaxBreakdownItem
            {
                TaxRate = g.Key,
                TaxBase = g.Sum(l => l.NetAmount),
                TaxAmount = g.Sum(l => l.TaxAmount)
            });
        }
    }

    /// <summary>
    /// Adds or removes a delivery note from the selection and keeps its IsSelectedForPicking flag
    /// in sync. The first selected note sets the customer; a note for a different customer is
    /// refused.
    /// </summary>
    [RelayCommand]
    private void ToggleDeliveryNoteSelection(DeliveryNoteDto deliveryNote)
    {
        // A null parameter, for example from a command fired without an item, is ignored.
        if (deliveryNote == null) return;

        if (SelectedDeliveryNotes.Contains(deliveryNote))
        {
            SelectedDeliveryNotes.Remove(deliveryNote);
            deliveryNote.IsSelectedForPicking = false;
        }
        else
        {
            // Aynı fatura = tek müşteri. Zaten seçili irsaliyelerle farklı müşteriye
            // aitse bunu yalnız hatırlatıcı (sarı) mesajla değil fiilen engelle.
            if (SelectedDeliveryNotes.Count > 0 &&
                SelectedDeliveryNotes.First().CustomerId != deliveryNote.CustomerId)
            {
                // The flag is forced back to false so a bound checkbox does not stay ticked for
                // the refused note.
                deliveryNote.IsSelectedForPicking = false;
                SetError("Farklı müşterilere ait irsaliyeler aynı faturaya eklenemez!");
                return;
            }

            deliveryNote.IsSelectedForPicking = true;
            SelectedDeliveryNotes.Add(deliveryNote);
        }

        // The customer lock, errors and step validation are refreshed only after an add or remove
        // that went through. The refusal path returns before this.
        NotifyCustomerLockChanged();
        ClearError();
        ValidateCurrentStep();
    }

    /// <summary>
    /// Selection is decided by Contains on SelectedDeliveryNotes, using that collection's equality
    /// for DeliveryNoteDto.
    /// </summary>
    public bool IsDeliveryNoteSelected(DeliveryNoteDto deliveryNote)
    {
        return SelectedDeliveryNotes.Contains(deliveryNote);
    }

    /// <summary>
    /// Saves as a final invoice through the shared SaveAsync, with asDraft false.
    /// </summary>
    [RelayCommand]
    private Task SaveInvoiceAsync() => SaveAsync(asDraft: false);

    /// <summary>
    /// Saves the current invoice as a draft.
    /// </summary>
    [RelayCommand]
    private Task SaveDraft() => SaveAsync(asDraft: true);

    /// <summary>
    /// Back navigation is delegated to the main view-model, resolved from the service provider each
    /// time.
    /// </summary>
    [RelayCommand]
    private void GoBack() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();

    /// <summary>
    /// Cancel returns to the sales invoices page, or opens it, instead of just stepping back.
    /// </summary>
    [RelayCommand]
    private void Cancel() =>
        _serviceProvider.GetRequiredService<MainViewModel>().GoBackToOrNavigate(typeof(SalesInvoicesViewModel));

    /// <summary>
    /// Unsaved work is reported only when creating a new invoice and at least one line has a
    /// product. Edit mode never blocks leaving.
    /// </summary>
    public bool HasUnsavedWork => !IsEditMode && InvoiceLines.Any(l => l.ProductId > 0);

    /// <summary>
    /// The navigation callback is stored and the confirm prompt opened. Exactly one of
    /// LeaveWithSave, LeaveWithoutSave or CancelLeave later consumes or drops the callback.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        _pendingLeaveAction = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        // The draft is saved with navigateAfter false, so the stored callback decides where to go
        // next.
        await SaveAsync(asDraft: true, navigateAfter: false);
        IsLeaveConfirmOpen = false;
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        // If the save set an error, the user stays on the page. The pending callback was already
        // taken and cleared, so it is dropped.
        if (HasError) return;
        action?.Invoke();
        // If navigation landed on the invoices list, its data is reloaded so the new draft
        // appears.
        if (_serviceProvider.GetRequiredService<MainViewModel>().CurrentViewModel is SalesInvoicesViewModel inv)
            inv.LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private void LeaveWithoutSave()
    {
        // The lines are cleared and the blank line restored before the callback runs, so the
        // discarded entries are not kept on this view-model.
        InvoiceLines.Clear();
        EnsureEmptyLineExists();
        RecalculateTotals();
        IsLeaveConfirmOpen = false;
        var action = _pendingLeaveAction;
        _pendingLeaveAction = null;
        action?.Invoke();
    }

    [RelayCommand]
    private void CancelLeave()
    {
        // Closes the prompt and drops the stored callback, so a later confirm cannot run a stale
        // navigation.
        IsLeaveConfirmOpen = false;
        _pendingLeaveAction = null;
    }

    /// <summary>
    /// Turns lines with a product into save DTOs, numbering them from 1 in output order. A
    /// tax-exempt invoice sends TaxId and TaxRate as 0 on every detail.
    /// </summary>
    private List<CreateSalesInvoiceDetailDto> BuildInvoiceDetails()
    {
        var details = new List<CreateSalesInvoiceDetailDto>();
        int lineNumber = 1;
        bool exempt = IsTaxExemptInvoice;
        foreach (var inv in InvoiceLines.Where(l => l.ProductId > 0))
        {
            // Paket tanımı: satırdaki kimlik, yoksa seçili koli tipinin kimliği.
            int? resolvedDefId = inv.PackageDefinitionId ?? inv.SelectedPackageOption?.Id;

            // A line holding more than one allocation becomes one detail per lot, so numbering
            // counts details, not grid lines. Two lines where the first has three lots give
            // numbers 1–4.
            if (inv.LotAllocations.Count > 1)
            {
                foreach (var alloc in inv.LotAllocations)
                {
                    // The case count is computed only for box sizes above 1 and rounds down. For
                    // example, 30 units with 12 per box gives 2. A result of 0, or a null from box
                    // size 1, is sent as null.
                    decimal? caseQty = inv.PackQuantity > 1
                        ? Math.Floor(alloc.QuantityToAllocate / inv.PackQuantity)
                        : null;
                    details.Add(new CreateSalesInvoiceDetailDto
                    {
                        LineNumber           = lineNumber++,
                        SalesOrderDetailId   = inv.SalesOrderDetailId,
                        DeliveryNoteDetailId = inv.DeliveryNoteDetailId,
                        ProductId            = inv.ProductId,
                        Quantity             = alloc.QuantityToAllocate,
                        CaseQuantity         = caseQty > 0 ? caseQty : null,
                        UnitsPerCase         = (inv.PackQuantity > 0 ? inv.PackQuantity : (int?)null),
                        PackageDefinitionId  = resolvedDefId,
                        UnitId               = inv.UnitId,
                        UnitPrice            = inv.UnitPrice,
                        DiscountPercent      = inv.DiscountPercent,
                        TaxId                = exempt ? 0 : inv.TaxId,
                        TaxRate              = exempt ? 0 : inv.TaxRate,
                        InventoryLotId       = alloc.InventoryLotId,
                        LotNumber            = alloc.LotNumber,
                        ExpiryDate           = alloc.ExpiryDate,
                        Notes                = inv.Notes
                    });
                }
            }
            else
            {
                // A single-lot line sends its own quantity, lot fields and KoliCount. A count of
                // zero or less becomes a null CaseQuantity.
                details.Add(new CreateSalesInvoiceDetailDto
                {
                    LineNumber           = lineNumber++,
                    SalesOrderDetailId   = inv.SalesOrderDetailId,
                    DeliveryNoteDetailId = inv.DeliveryNoteDetailId,
                    ProductId            = inv.ProductId,
                    Quantity             = inv.Quantity,
                    CaseQuantity         = inv.KoliCount > 0 ? (decimal)inv.KoliCount : null,
                    UnitsPerCase         = (inv.PackQuantity > 0 ? inv.PackQuantity : (int?)null),
                    PackageDefinitionId  = resolvedDefId,
                    UnitId               = inv.UnitId,
                    UnitPrice            = inv.UnitPrice,
                    DiscountPercent      = inv.DiscountPercent,
                    TaxId                = exempt ? 0 : inv.TaxId,
                    TaxRate              = exempt ? 0 : inv.TaxRate,
                    InventoryLotId       = inv.InventoryLotId,
                    LotNumber            = inv.LotNumber,
                    ExpiryDate           = inv.ExpiryDate,
                    Notes                = inv.Notes
                });
            }
        }
        // Blank lines are skipped, so the list is empty when no line has a product.
        return details;
    }
}
