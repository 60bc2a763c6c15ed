using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.UseCases;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.Messages;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.ViewModels.Common;
using CYRIVIA.Desktop.Windows.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Application.Interfaces.Finance;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, CYRIVIA.Desktop.ViewModels.INavigationGuard
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly DocumentRenderingService _renderingService;
    private readonly CYRIVIA.Desktop.Services.PrintSettingsService _printSettings;
    private readonly CYRIVIA.Application.Interfaces.Services.ICurrentUserService _currentUserService;
    private readonly SettingsViewModel _settingsViewModel;
    private readonly CYRIVIA.Infrastructure.Edonusum.BelgeOlusturucu _belgeOlusturucu;
    private readonly CYRIVIA.Infrastructure.Edonusum.EDonusumServisi _eDonusumService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly CYRIVIA.Infrastructure.Services.ExcelService _excelService;
    private readonly CYRIVIA.Desktop.Services.ExceptionHandlingService _exceptionHandling;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISalesInvoiceService _invoiceService;
    private readonly ICrudApiClient _crud;
    private readonly IFileService _fileService;
    private readonly ITcmbService? _tcmbService;

    partial void OnInvoiceDateChanged(DateTime value)
    {
        // A date change before lookups have loaded starts loading them. The refresh calls below
        // still run right away, without waiting for it.
        if (Currencies.Count == 0)
        {
            LoadAllAsync().FireAndForget();
        }
        WithholdingReference = Sale.GenerateWithholdingReference();
        OnPropertyChanged(nameof(IsWithholdingFormSupported));
        RefreshVatExemptionsAsync().FireAndForget();
        FetchExchangeRateAsync().FireAndForget();
    }

    /// <summary>Önizlemeden (D6.1) fiili PDF basıldığında IsPrinted işaretlenir.</summary>
    public static void MarkInvoicePrinted(SalesInvoice inv)
    {
        inv.IsPrinted = true;
    }

    /// <summary>Fatura muhasebe fişini denetime açan ekran, rapora otomatik geçer.</summary>
    [RelayCommand(CanExecute = nameof(CanPrintSelected))]
    private Task ViewAccountingVoucherAsync()
    {
        if (SelectedRecord is null) return CYRIVIA.Desktop.ViewModels.Shared.FormFlow.NothingSelectedAsync();
        WeakReferenceMessenger.Default.Send(new NavigateMessage(
            typeof(CYRIVIA.Desktop.ViewModels.Reports.AccountMovementsViewModel),
            new object?[] { SelectedRecord.Id }));
        return Task.CompletedTask;
    }

    private bool CanOpenActiveUbl() => InvoiceReferenceForOperation() is not null;

    private Task OpenActiveUblAsync()
    {
        var invoice = InvoiceReferenceForOperation();
        return invoice is null
            ? CYRIVIA.Desktop.ViewModels.Shared.FormFlow.NothingSelectedAsync()
            : UblViewerHelper.OpenSavedUblAsync(invoice, _contextFactory, _fileService);
    }

    private bool CanValidateActiveUbl() => InvoiceReferenceForOperation() is not null;

    private async Task ValidateActiveUblAsync()
    {
        var inv = InvoiceReferenceForOperation();
        if (inv is null) { _ = CYRIVIA.Desktop.ViewModels.Shared.FormFlow.NothingSelectedAsync(); return; }
        IsSending = true;
        ClearError();
        try
        {
            // The UBL document is built from a fresh context with full includes, not from the
            // edited in-memory object. It therefore reflects the last saved state, and First
            // throws if the row no longer exists.
            await using var db = new CyriviaDbContext();
            var db2 = db.SalesInvoices
                .Include(i => i.BillingAddress).Include(i => i.Customer)
                .Include(i => i.Details).ThenInclude(d => d.Product).ThenInclude(p => p!.Unit)
                .Include(i => i.Details).ThenInclude(d => d.TaxDefinition)
                .First(i => i.Id == inv.Id);
            var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(true);
            var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(true);
            var doc = await _belgeOlusturucu.OlusturAsync(db2, company!, supplier)
                            .ConfigureAwait(true);
            var engine = new CYRIVIA.Infrastructure.Edonusum.UblValidator.UblTemelDogrulama();
            var sonuc = new System.Text.StringBuilder($"--- UBL Kural Doğrulama: {inv.InvoiceNumber} ---");
            // Each finding is tagged "HATA" when it is an error and "uyarı" when it is a warning.
            // Even when there are errors, the result is reported through the success status.
            foreach (var i in engine.Dogrula(doc)) sonuc.AppendLine((i.Agirlik == CYRIVIA.Infrastructure.Edonusum.UblValidator.UblDogrulamaAgirlik.Hata ? "HATA " : "uyarı ") + i.Kural + ": " + i.Mesaj);
            UblValidationResult = sonuc.ToString();
            SetStatusSuccess(sonuc.ToString());
        }
        catch (Exception ex) { SetError($"UBL doğrulaması hazırlanamadı: {ex.Message}"); }
        finally { IsSending = false; }
    }

    private bool CanValidateActiveUblOnline() => InvoiceReferenceForOperation() is not null;

    private async Task ValidateActiveUblOnlineAsync()
    {
        var inv = InvoiceReferenceForOperation();
        if (inv is null) { _ = CYRIVIA.Desktop.ViewModels.Shared.FormFlow.NothingSelectedAsync(); return; }
        IsSending = true;
        ClearError();
        try
        {
            await using var db = new CyriviaDbContext();
            var db2 = db.SalesInvoices
                .Include(i => i.BillingAddress).Include(i => i.Customer)
                .Include(i => i.Details).ThenInclude(d => d.Product).ThenInclude(p => p!.Unit)
                .Include(i => i.Details).ThenInclude(d => d.TaxDefinition)
                .First(i => i.Id == inv.Id);
            var company = await db.Companies.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(true);
            var supplier = await db.Suppliers.AsNoTracking().FirstOrDefaultAsync().ConfigureAwait(true);
            var doc = await _belgeOlusturucu.OlusturAsync(db2, company!, supplier).ConfigureAwait(true);
            var ubl = await _belgeOlusturucu.UretUblAsync(doc);
            var validator = new CYRIVIA.Infrastructure.Edonusum.UblValidator.UblResmiSemaDogrulayici();
            var result = await validator.ValidateAsync(ubl, default);
            UblValidationResult = result.Output.Trim();
            // A zero exit code from the official schema validator means it passed; any other code
            // counts as a failure, and its output is kept for display.
            if (result.ExitCode == 0) SetStatusSuccess("Resmi UBL XSD/Schematron doğrulaması geçti.");
            else SetError("Resmi UBL XSD/Schematron doğrulaması başarısız.");
        }
        catch (Exception ex) { SetError($"Resmi UBL doğrulaması hazırlanamadı: {ex.Message}"); }
        finally { IsSending = false; }
    }

    private SalesInvoice? InvoiceReferenceForOperation()
    {
        // A saved selected row takes priority over the record being edited. Ids of zero or less
        // count as unsaved, so such records are never offered for UBL operations.
        if (SelectedRecord?.Id > 0) return SelectedRecord;
        return Sale?.Id > 0 ? Sale : null;
    }

    private async Task PrintInvoiceAsync()
    {
        if (SelectedRecord is null) { await CYRIVIA.Desktop.ViewModels.Shared.FormFlow.NothingSelectedAsync(); return; }
        IsPrinting = true;
        ClearError();
        try
        {
            // Sorgu bu VM'in kendi bağlamıyla bitince IQueryable kapanıyordu (dispose edilmiş bağlam);
            // döküman motoru nesne yığınını gezdiği için sessiz başarısız oluyordu. Bağımsız liste.
            var lines = Sale.Details.Where(d => !Sale.IsBelgeSatiri(d)).ToList();

            var inv = await ((IInvoicePrintingService)_invoiceService).BuildDispatchPdfAsync(SelectedRecord, lines, HideLineTax);
            var path = _renderingService.GeneratePdf(inv, "Sales");
            var svc = System.Windows.Application.Current?.MainWindow?.FindName("ContentHost") as System.Windows.Controls.ContentControl;
            // The navigation service of a hosted CRUD window is preferred over the shell's own.
            var nav = svc?.Content is CYRIVIA.Desktop.Windows.Settings.ModernCrudWindow cw ? cw.NavigationService
                : System.Windows.Application.Current?.MainWindow?.DataContext is ShellViewModel sh ? sh.NavigationService : null;
            // The printed flag is set only through the preview callback, when an actual PDF is
            // printed, not when the preview opens. If no navigation service is found, nothing is
            // shown.
            nav?.Navigate(new PdfPreviewViewModel(_fileService, path, "Satış Faturası", () =>
                MarkInvoicePrinted(SelectedRecord), SelectedRecord.Id));
            WeakReferenceMessenger.Default.Send(new InfoBarMessage("Sevk/ödeme özetiyle baskı hazır. Basmadan çıkardığınız faturayı \"Baskı yazdırılmadı\" sayacından takip edebilirsiniz."));
        }
        catch (Exception ex) { _exceptionHandling.Handle(ex, "Satış faturası baskısı hazırlanamadı"); }
        finally { IsPrinting = false; }
    }

    private CYRIVIA.Domain.Entities.MDM.BusinessPartner? GetSelectedCustomer()
    {
        return SelectedCustomer ?? _sourceCustomerForExport;
    }

    private bool EnsureBranchExportCustomer()
    {
        var customer = GetSelectedCustomer();
        if (customer is null || customer.BusinessPartnerType is not
            (CYRIVIA.Domain.Enums.BusinessPartnerType.ParentCustomer or
             CYRIVIA.Domain.Enums.BusinessPartnerType.Affiliate or
             CYRIVIA.Domain.Enums.BusinessPartnerType.Both))
        {
            var message = customer is null
                ? "Yurt dışı fatura başlatmak için önce bir müşteri/şube seçin."
                : $"'{customer.PartnerName}' bir müşteri firma veya şube değil. Yurt dışı fatura için müşteri/şube cariyi seçin.";
            SetError(message);
            System.Windows.MessageBox.Show(message, "Fatura Tipi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    partial void OnSelectedCurrencyChanged(CYRIVIA.Domain.Entities.MDM.Currency? value)
    {
        try
        {
            if (value?.CurrencyCode is { Length: > 0 } code)
            {
                if (new CYRIVIA.Application.Services.Sales.StandardVatExemptionResolver()
                    .RequiresForeignCurrency(SelectedInvoiceType?.Code))
                {
                    var domesticCurrency = Currencies.FirstOrDefault(c =>
                        string.Equals(c.CurrencyCode, "TRY", StringComparison.OrdinalIgnoreCase))
                        ?? Currencies.FirstOrDefault(c => c.IsDefault);

                    if (domesticCurrency is not null &&
                        domesticCurrency.Id != value.Id &&
                        !string.Equals(domesticCurrency.CurrencyCode, code, StringComparison.OrdinalIgnoreCase))
                    {
                        // Export invoice types require a foreign currency, yet here the selection
                        // is forced back to the domestic currency (TRY, else the default one) and
                        // the handler exits. The flag records that this was automatic, so
                        // EnsureCustomBranchInvoiceType can undo it later.
                        _currencyAutoSetForExport = true;
                        // Setting SelectedCurrency inside its own change handler runs this handler
                        // again with the domestic currency. The second pass takes the branch below
                        // instead, so the recursion stops after one level.
                        SelectedCurrency = domesticCurrency;
                        return;
                    }

                    // This runs once when an earlier export currency choice has to be cleared. It
                    // drops the exemption reason, resets the rate to 1 and recomputes totals; the
                    // flag is cleared first so the reset does not repeat.
                    if (_exportCurrencyApplied)
                    {
                        _exportCurrencyApplied = false;
                        VatExemptionReasonCode = null;
                        SelectedVatExemptionReason = null;
                        _exportCurrentsDefaulted = false;
                        ExchangeRate = 1m;
                        DetailsCollection.RecalculateTotals();
                        RefreshWaybillInvoices();
                    }

                    // For export types this return skips the rate fetch, the recalculation and the
                    // draft persist at the bottom of the handler.
                    return;
                }

                _exportCurrencyApplied = false;
            }

            if (IsForeignCurrency)
            {
                FetchExchangeRateAsync().FireAndForget();
            }
            else
            {
                ExchangeRate = 1m;
                ExchangeRateInfo = "";
            }

            DetailsCollection.RecalculateTotals();
            RefreshWaybillInvoices();
            PersistSalesInvoiceDraft();
        }
        catch (Exception ex)
        {
            // Any exception from the currency cascade is shown to the user with its stack trace
            // instead of rising out of the property setter.
            MessageBox.Show($"PARA BIRIMI ERROR: {ex.Message}\n\n{ex.StackTrace}");
        }
    }

    private bool _currencyAutoSetForExport;
    private bool _invoiceTypeAutoSetForExport;

    private void EnsureCustomBranchInvoiceType()
    {
        if (Currencies.Count == 0)
        {
            LoadAllAsync().FireAndForget();
        }

        // The invoice type is reverted only while it is still the automatically set "ISTISNA". A
        // type the user chose by hand is left alone.
        if (_invoiceTypeAutoSetForExport && InvoiceTypeCode == "ISTISNA")
        {
            InvoiceTypeCode = "SATIS";
            _invoiceTypeAutoSetForExport = false;
        }

        if (_currencyAutoSetForExport)
        {
            // This falls back to the first loaded currency when none is marked default. If
            // currencies are still loading, both calls return null and the currency is cleared.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.IsDefault) ?? Currencies.FirstOrDefault();
            _currencyAutoSetForExport = false;
        }
    }

    private async Task RefreshVatExemptionsAsync()
    {
        // Withholding invoices carry no VAT exemption reasons, so the list is emptied and nothing
        // is persisted.
        if (IsWithholdingInvoice) { VatExemptionReasons = new(); return; }
        var type = SelectedInvoiceType;
        // Yeni fatura anı: tarama sırasında girilmiş/yüklenmiş satırlar geçerli — sil-yeniden-yaz
        // sessizce hata verip eski muafiyet seçimini (SelectedVatExemptionReason) uçuruyordu.
        if (this.Record?.Id > 0)
        {
            var validationError = DetailsCollection.ValidateForVatExemption(type, SelectedVatExemptionReason);
            // The error is cleared only if it equals the validation result. Since that result is
            // null here, this clears only when no error message is set, so unrelated errors stay
            // visible.
            if (validationError is not null) SetError(validationError);
            else if (ErrorMessage == validationError) ClearError();
        }

        // Dayanak seçenekleri her zaman belge tarihine göre hazırlanır
        // (5422 limitleri tarihe bağlıdır), kod seçimiyle bağımsız olarak.
        VatExemptionReasons = await _invoiceService.GetVatExemptionsAsync(InvoiceDate);
        // A reason code handed over from a source document is applied once and then cleared, so
        // later refreshes go back to keeping the current selection.
        if (_sourceVatExemptionReasonCode is var synced && synced is not null)
        {
            _sourceVatExemptionReasonCode = null;
            VatExemptionReasonCode = synced;
        }
        else
        {
            // When the invoice type needs no exemption reason, the desired code is null. The
            // existing selection is then replaced only if the list holds an entry with a null
            // code.
            var desiredCode = type?.RequiresVatExemptionReason is true
                ? VatExemptionReasonCode
                : null;

            if (SelectedVatExemptionReason?.Code != desiredCode &&
                VatExemptionReasons.FirstOrDefault(r => r.Code == desiredCode) is { } preserved)
                SelectedVatExemptionReason = preserved;
        }

        PersistSalesInvoiceDraft();
    }

    private async Task FetchExchangeRateAsync()
    {
        var currencyCode = SelectedCurrency?.CurrencyCode;
        if (string.IsNullOrEmpty(currencyCode) || !IsForeignCurrency) return;

        IsLoading = true;
        ClearError();

        try
        {
            // 1) Önce TCMB'den canlı çekmeyi dene (ücretsiz, resmi kur).
            if (_tcmbService is not null)
            {
                // The live rate is requested for the invoice date, not today. A failed result
                // falls through to the stored-rate lookup instead of raising an error.
                var liveRate = await _tcmbService.GetRateAsync(currencyCode, InvoiceDate, CYRIVIA.Application.Interfaces.Finance.TcmbRateType.Forex, default);
                if (liveRate.IsSuccess && liveRate.Data is not null)
                {
                    ExchangeRate = liveRate.Data.Rate;
                    ExchangeRateInfo = $"TCMB {liveRate.Data.PublishDate:dd.MM.yyyy} Döviz Alış: {liveRate.Data.Rate:N4}";
                    return;
                }
            }

            // 2) TCMB'ye ulaşılamadıysa belge tarihine EN YAKIN yerel kuru bul (en geç
            // belge tarihinin gün sonuna kadar). Eskiden tam eşleşme aranıyordu ve
            // bulunamazsa kur sessizce 1,0'da kalıyordu — yanlış kurla resmi fatura.
            CYRIVIA.Infrastructure.Data.CyriviaDbContext? db = null;
            try
            {
                db = await _contextFactory.CreateDbContextAsync(default);
                var currencyId = SelectedCurrency!.Id;
                // The upper bound is exclusive, so rates stamped at any time on the invoice day
                // still qualify. For example, an invoice date of 05.03 gives a bound of 06.03
                // 00:00, so a rate at 05.03 17:30 is included.
                var invoiceDateEnd = InvoiceDate.Date.AddDays(1); // exklüsif üst sınır → gün sonu
                var rate = await db.Set<CYRIVIA.Domain.Entities.Finance.ExchangeRate>()
                    .Where(r => r.CurrencyId == currencyId && !r.IsDeleted && r.IsActive
                             && r.RateDate < invoiceDateEnd)
                    .OrderByDescending(r => r.RateDate)
                    .Select(r => new { r.Rate, r.RateDate, r.Source })
                    .FirstOrDefaultAsync(default);

                // A stored rate of zero or below is treated as missing, so ExchangeRate keeps its
                // previous value and the user is asked to enter it by hand.
                if (rate is not null && rate.Rate > 0)
                {
                    ExchangeRate = rate.Rate;
                    ExchangeRateInfo = $"Yerel kur {rate.RateDate:dd.MM.yyyy}"
                        + (string.IsNullOrEmpty(rate.Source) ? "" : $" ({rate.Source})")
                        + $": {rate.Rate:N4} — TCMB'ye ulaşılamadı";
                }
                else
                {
                    SetError("TCMB'ye ulaşılamadı ve kayıtlı kur bulunamadı — kuru elle giriniz.");
                }
            }
            finally
            {
                // A context created by the factory is owned here, so it is disposed even when the
                // query throws. The outer catch then reports the error.
                if (db != null) await db.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Kur getirilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili faturanın ödeme durumunu kaydet'ten bağımsız anında DB'ye yazar —
    /// ödeme toggle'ları listeden tıklanır, kaydedilmemiş kayıt düzenleme durumuna birikip
    /// Ctrl+S'e kadar sessizce kaybolmasın diye.</summary>
    private async Task PersistRecordPaymentStateAsync(SalesInvoice inv)
    {
        await using var db = await _contextFactory.CreateDbContextAsync();
        // If the invoice was deleted or never saved, the in-memory change stays but nothing is
        // written.
        var existing = await db.SalesInvoices.FindAsync(inv.Id);
        if (existing == null) return;
        existing.IsPaid = inv.IsPaid;
        existing.IsPartiallyPaid = inv.IsPartiallyPaid;
        existing.PartialPaymentRatio = inv.PartialPaymentRatio;
        await db.SaveChangesAsync();
    }

    [RelayCommand]
    private async Task TogglePaid(SalesInvoice? inv)
    {
        if (inv is null) return;
        inv.IsPaid = !inv.IsPaid;
        // Marking an invoice fully paid cancels any partial state, so the two flags are never both
        // true after this toggle.
        if (inv.IsPaid) { inv.IsPartiallyPaid = false; inv.PartialPaymentRatio = 0m; }
        await PersistRecordPaymentStateAsync(inv);
    }

    [RelayCommand]
    private async Task TogglePartiallyPaid(SalesInvoice? inv)
    {
        if (inv is null) return;
        inv.IsPartiallyPaid = !inv.IsPartiallyPaid;
        // Turning partial payment off also clears full payment and zeroes the ratio. Turning it on
        // keeps an existing positive ratio; otherwise it takes the default ratio or the first one,
        // if any exist.
        if (!inv.IsPartiallyPaid)
        {
            inv.PartialPaymentRatio = 0m;
            inv.IsPaid = false;
        }
        else if (inv.PartialPaymentRatio <= 0 && PartialPaymentRatios.Any())
        {
            var defaultRatio = PartialPaymentRatios.FirstOrDefault(x => x.IsDefault) ?? PartialPaymentRatios.First();
            inv.PartialPaymentRatio = defaultRatio.Value;
        }
        await PersistRecordPaymentStateAsync(inv);
    }

    [RelayCommand]
    private async Task OpenBranchSalesOrderCreate()
    {
        if (!EnsureBranchExportCustomer()) return;
        // For a saved invoice, the order screen opens as a module tab filtered to the invoice's
        // customer instead of a new blank order.
        if (Record is not null && Record.Id > 0)
        {
            WeakReferenceMessenger.Default.Send(new AppPageNavigationMessage(
                ModuleTabRequest.SalesOrder(cariId: Record.BusinessPartnerId)));
            return;
        }

        // Only one create-order window is allowed; a second request just focuses the existing one.
        var existing = OpenWindows.FirstOrDefault(i =>
            i.Operation == WorkWindowOperation.Create &&
            i.Content is CreateSalesOrderViewModel);
        if (existing is not null)
        {
            FocusWindow(existing);
            return;
        }

        var vm = _serviceProvider.GetRequiredService<CreateSalesOrderViewModel>();
        // When no warehouse or currency is marked default, Id 1 is used instead.
        var blank = new SalesOrder
        {
            InvoiceTypeCode = _settingsViewModel.DefaultSalesOrderTypeCode,
            SalesOrderStatus = "Açık",
            BusinessPartnerId = SelectedCustomer?.Id ?? _sourceCustomerForExport?.Id,
            WarehouseId = Warehouses.FirstOrDefault(w => w.IsDefault)?.Id ?? 1,
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? 1
        };

        await vm.InitializeForCreateAsync();
        vm.RecordEditCommand.Execute(blank);
        Open(vm, "Yeni Satış Siparişi");
    }
}
