/*
 * Saves a sales invoice from this form. It first checks required fields, then, for final
 * (non-draft) saves, checks credit and checks return quantities against the original invoice. It
 * then builds a CreateSalesInvoiceDto and sends it to _invoiceService through either the update
 * path or the create path. After a successful save it issues the invoice unless it is a draft,
 * links any source quotation, resets the lines and can navigate back to the invoice list. Two
 * small option records give the combo boxes a display label alongside a code.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel : PageViewModel, INavigationGuard
{
    private async Task SaveAsync(bool asDraft, bool navigateAfter = true)
    {
        // Only rows with both a product and a positive quantity count. With three rows, one of
        // them the blank placeholder and one with quantity 0, only one row is effective.
        var effectiveLines = InvoiceLines.Where(l => l.ProductId > 0 && l.Quantity > 0).ToList();
        // These checks run for drafts as well as final saves. Each Ekle call pairs a failing
        // condition with a label.
        var eksik = new EksikAlanlar()
            .Ekle(effectiveLines.Count == 0, "Fatura Kalemi (ürün + miktar)")
            .Ekle(SelectedCustomerId <= 0, "Müşteri (kaynak irsaliye/sipariş seçin ya da manuel belirleyin)")
            .Ekle(SelectedCurrency is null, "Para Birimi")
            .Ekle(SelectedPaymentTerm is null, "Vade (bu carinin vade tanımı yok — önce cari kartına vade girin)")
            .Ekle(IsForeignCurrency && ExchangeRate <= 0, "Kur (Kur Getir ile alın)")
            .Ekle(IsTevkifatInvoice && (string.IsNullOrWhiteSpace(WithholdingTaxCode) || WithholdingTaxRate is not > 0), "Tevkifat Kodu/Oranı (ör. 604 — Yemek servisi, 5/10)");

        // Stopping here leaves IsLoading untouched and sends nothing to the service.
        if (eksik.VarMi) { SetError(eksik.Mesaj); return; }

        // Dövizli faturada kur 1 olamaz.
        if (!asDraft && IsForeignCurrency && ExchangeRate == 1.0m)
        {
            // A rate of exactly 1 is rejected only on final saves. A draft with rate 1 passes, and
            // the DTO then carries 1.
            SetError("Dövizli faturada kur 1 olamaz — 'Kur Getir' ile güncel kuru alın veya kuru elle girin.");
            return;
        }

        // Drafts and invoices with type code IADE skip both credit checks.
        if (!asDraft && InvoiceTypeCode != "IADE")
        {
            // Bloke müşteriye yeni fatura kesilemez — açık alacak kapanana kadar. (İade faturası istisna — alacağı düşürür.)
            if (Credit.IsBlocked)
            {
                SetError($"⛔ Kredisi bloke müşteriye fatura kesilemez: {Credit.BlockReason ?? "blokaj nedeni belirtilmemiş"}");
                return;
            }

            // Manuel faturada kredi limiti aşılırsa kayıt durdurulur.
            // (Sipariş/irsaliye/iade faturalarında sipariş/sevk aşamasında zaten kontrol edilmiş — burada yalnız manuel.)
            if (IsManual && Credit.AvailableCredit.HasValue && InvoiceGrandTotal > Credit.AvailableCredit.Value)
            {
                // The limit is only enforced when AvailableCredit has a value; null skips the
                // check. With 10,000 available and a 12,500 total, the save stops.
                SetError($"⚠️ Kredi limiti aşılıyor! Kullanılabilir: {Credit.AvailableCredit:N2} ₺, Fatura toplamı: {InvoiceGrandTotal:N2} ₺");
                return;
            }
        }

        // İade faturasında mükerrer/aşırı iade uyarısı — toplam iade satılan miktarı
        // aşıyorsa stok+cari fazla girer.
        if (!asDraft && IsReturnInvoice && _iadeOrijinalSatirlar.Count > 0)
        {
            // Collects one message per product whose returned quantity looks wrong.
            var asanlar = new List<string>();
            // Grouping by product sums split rows, so two rows of 60 for one product are checked
            // as 120.
            foreach (var grup in effectiveLines.GroupBy(l => l.ProductId))
            {
                var iadeMik = grup.Sum(x => x.Quantity);
                if (!_iadeOrijinalSatirlar.TryGetValue(grup.Key, out var orj))
                {
                    // A product missing from the original invoice is reported at any quantity.
                    asanlar.Add($"• {grup.First().ProductName}: orijinal faturada YOK ({iadeMik:N2} iade ediliyor)");
                    continue;
                }
                // The tolerance is 2% of the sold quantity. For 100 sold, 102 returned passes
                // because the excess of 2 is not greater than 2, while 102.5 is flagged.
                var tolerans = orj.SatilanMiktar * 2m / 100m;
                if (iadeMik - orj.SatilanMiktar > tolerans)
                    asanlar.Add($"• {grup.First().ProductName}: satılan {orj.SatilanMiktar:N2}, iade {iadeMik:N2} → {iadeMik - orj.SatilanMiktar:N2} fazla");
            }

            if (asanlar.Count > 0)
            {
                var nl = Environment.NewLine;
                // The default button is No, and any answer other than Yes cancels the save.
                var sonuc = MessageBox.Show(
                    $"İADE AŞIMI — orijinal fatura {OriginalInvoiceNumber}:{nl}{nl}{string.Join(nl, asanlar)}{nl}{nl}" +
                    "Satılmayan mal iade edilirse 610 Satıştan İadeler fazla borçlanır, stoğa olmayan mal girer" + nl +
                    "ve müşteri carisi fazla kapanır." + nl + nl + "Yine de kaydedilsin mi?",
                    "İade Aşımı", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (sonuc != MessageBoxResult.Yes) return;
            }
        }

        try
        {
            // The loading flag is set only after validation, so the early returns above need no
            // reset.
            IsLoading = true;
            ClearError();

            // Customer branch falls back to _sourceCustomerBranchId. A missing billing address or
            // currency becomes 0. Domestic invoices, and foreign ones with a non-positive rate,
            // are sent with rate 1.
            var dto = new CreateSalesInvoiceDto
            {
                InvoiceDate = InvoiceDate,
                DueDate = DueDate,
                SourceType = SourceType,
                CustomerId = SelectedCustomerId,
                CustomerBranchId = SelectedBranch?.Id ?? _sourceCustomerBranchId,
                BillingAddressId = SelectedBillingAddress?.Id ?? 0,
                InvoiceTypeCode = InvoiceTypeCode,
                WithholdingTaxCode = IsTevkifatInvoice ? WithholdingTaxCode : null,
                WithholdingTaxRate = IsTevkifatInvoice ? WithholdingTaxRate : null,
                EInvoiceScenario = (int)SelectedScenario,
                CurrencyId = SelectedCurrency?.Id ?? 0,
                ExchangeRate = IsForeignCurrency && ExchangeRate > 0 ? ExchangeRate : 1.0m,
                PaymentTermId = SelectedPaymentTerm?.Id,
                DispatchDate = DispatchDate,
                DispatchNumber = DispatchNumber,
                Notes = Notes,

                // İhracat alanları — yerli faturada clear (UI zaten visible değil, ama defansif)
                ExportIncoterm = IsExportInvoice ? ExportIncoterm : null,
                ExportTransportMode = IsExportInvoice ? ExportTransportMode : null,
                ExportOrigin = IsExportInvoice ? ExportOrigin : null,
                ExportPaymentMethod = IsExportInvoice ? ExportPaymentMethod : null,
                ExportBankAccountId = IsExportInvoice ? SelectedExportBankAccount?.Id : null,
                ExportPackageKap = IsExportInvoice ? ExportPackageKap : null,
                ExportPackageKoli = IsExportInvoice ? ExportPackageKoli : null,
                ExportGrossWeight = IsExportInvoice ? ExportGrossWeight : null,
                ExportNetWeight = IsExportInvoice ? ExportNetWeight : null,
                ExportFreightAmount = IsExportInvoice ? ExportFreightAmount : null,

                // İade faturaları için orijinal fatura bilgileri
                OriginalInvoiceNumber = OriginalInvoiceNumber,
                OriginalInvoiceDate = OriginalInvoiceDate,

                // Sipariş / irsaliye zinciri — fatura detay ekranından geri gecilebilsin.
                // Siparişten faturalandırmada sipariş de faturaya basılır (tek/çok irsaliye fark etmez);
                // kaynak sipariş bağlamıyla açıldıysa o korunur.
                SalesOrderId = IsFromOrder ? SelectedOrder?.Id : _sourceSalesOrderId,
                SourceQuotationId = _sourceQuotationId,
                DeliveryNoteId = IsFromDeliveryNote && SelectedDeliveryNotes.Count == 1 ? SelectedDeliveryNotes.First().Id : null,
                DeliveryNoteIds = IsFromDeliveryNote && SelectedDeliveryNotes.Count > 1 ? SelectedDeliveryNotes.Select(d => d.Id).ToList() : null,
                Details = BuildInvoiceDetails()
            };

            // Exactly one delivery note goes into DeliveryNoteId; more than one go into
            // DeliveryNoteIds; the unused field stays null.
            CYRIVIA.Application.Common.Result<SalesInvoiceDto> result;

            // Düzenleme modu ise UpdateInvoiceAsync, değilse CreateInvoiceAsync
            if (IsEditMode)
            {
                // Edit mode expects _editingInvoiceId to hold the id of the invoice being changed.
                result = await _invoiceService.UpdateInvoiceAsync(_editingInvoiceId!.Value, dto, CancellationToken.None);
            }
            else
            {
                result = await _invoiceService.CreateInvoiceAsync(dto, CancellationToken.None);
            }

            // Success also requires Data, because its Id is needed for issuing and for the
            // quotation link.
            if (result.IsSuccess && result.Data != null)
            {
                // Yeni fatura kaydı varsayılan olarak onaylanır;
                // asDraft=true ise kullanıcı bilinçli olarak TASLAK kaydetmek istedi.
                if (!asDraft)
                {
                    // A failed issue only shows a warning. The invoice stays saved as a draft, and
                    // the clear and navigation steps below still run.
                    var issue = await _invoiceService.IssueInvoiceAsync(result.Data.Id);
                    if (!issue.IsSuccess)
                        MessageBox.Show(
                            $"Fatura kaydedildi ancak ONAYLANAMADI — TASLAK olarak kaldı.\n\n{issue.ErrorMessage}\n\nListede 'Taslak' durumunda görünecek; düzeltip tekrar onaylayabilirsiniz.",
                            "Fatura onaylanamadı", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Teklif→Fatura: kaynak teklif bu faturaya bağlanır.
                if (_sourceQuotationId.HasValue)
                {
                    var quotationId = _sourceQuotationId.Value;
                    try
                    {
                        // The short-lived context from the factory is disposed when this block
                        // ends.
                        await using var invCtx = await _contextFactory.CreateDbContextAsync();
                        var quo = await invCtx.Set<SalesQuotation>().FirstOrDefaultAsync(x => x.Id == quotationId);
                        // A quotation that already has a ConvertedToInvoiceId keeps it, so the
                        // first invoice made from it stays linked.
                        if (quo != null && quo.ConvertedToInvoiceId == null)
                        {
                            quo.ConvertedToInvoiceId = result.Data.Id;
                            await invCtx.SaveChangesAsync();
                        }
                    }
                    catch { /* Teklif durumu güncellenemese de fatura oluştu — sessiz */ }
                }

                // Başarılı kayıt — belgeyi serbest bırak (temizle)
                InvoiceLines.Clear();
                // After the clear, a blank row is added back and the totals are recomputed, so the
                // form shows an empty invoice.
                EnsureEmptyLineExists();
                RecalculateTotals();

                // navigateAfter ise fatura listesine dön, değilse ekranda kal
                if (navigateAfter)
                {
                    // MainViewModel is resolved from the service provider at the point of
                    // navigation.
                    var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
                    mainVm.GoBackToOrNavigate(typeof(SalesInvoicesViewModel));
                }
            }
            else
            {
                // A failed result with no message still shows a generic error.
                SetError(result.ErrorMessage ?? "Fatura kaydedilemedi!");
            }
        }
        catch (Exception ex)
        {
            // Exceptions from saving or issuing end up here, but quotation-link errors are
            // swallowed above.
            SetError($"Fatura kaydedilirken hata oluştu: {ex.Message}");
        }
        finally
        {
            // Runs on every path once the try block has started, including after an exception.
            IsLoading = false;
        }
    }
}

// Fatura Tipi (UBL InvoiceTypeCode) combo değerleri
public record InvoiceTypeOption(string Code, string Display)
{
    /// <summary>
    /// Returning Display makes the combo show the label, while Code is the value used for the
    /// invoice.
    /// </summary>
    public override string ToString() => Display;
}

// Tevkifat Kodu (UBL WithholdingTaxTypeCode) combo değerleri
public record WithholdingCodeOption(string Code, string Display)
{
    /// <summary>
    /// Same pattern as InvoiceTypeOption: the combo shows Display and Code is the stored
    /// withholding code.
    /// </summary>
    public override string ToString() => Display;
}
