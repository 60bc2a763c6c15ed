/*
 * Checks the payment receipt form and then saves it through the finance service, either as a draft
 * or confirmed at once. The checks run in a fixed order: confirm permission, party selection, at
 * least one real line, required fields on each line, then the exchange rate. Each check reports
 * the first problem through SetError and stops. When all checks pass, the form state becomes a
 * single multi-line request. The request updates an existing receipt when _editingId is set, or
 * creates a new one otherwise, and then returns to the receipt list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Cari tahsilat / tediye makbuz oluşturma ekranı.
/// ReceiptMode: Tahsilat veya Tediye — aynı ekran iki moda hizmet verir.
///
/// Birden çok ödeme yöntemi aynı anda girilebilir.
/// Her yöntem ayrı bir satır olarak Lines koleksiyonuna eklenir.
/// </summary>
public partial class CreatePaymentReceiptViewModel : PageViewModel
{
    // ── Create / Edit ──────────────────────────────────────────────

    [RelayCommand]
    private void GoBack() =>
        _serviceProvider.GetRequiredService<MainViewModel>().NavigateToPaymentReceipts();

    /// <summary>
    /// When confirm is true, the request asks the service to auto-confirm the receipt. Every
    /// validation failure returns before the try block, so IsLoading is never switched on for it.
    /// </summary>
    private async Task SaveAsync(bool confirm)
    {
        // Onaylı kayıt için onay yetkisi gerekir; yetkiler yüklenemediyse ayrı uyarı verilir.
        if (confirm && !OnaylayabilirMi())
        {
            // GetService can return null here. The property pattern on the next line is false for
            // null, so a missing service gives the plain "no permission" message.
            var auth = _serviceProvider.GetService<IAuthorizationService>();
            SetError(auth is { YuklemeBasarisiz: true }
                ? "Yetkileriniz yüklenemedi (veritabanına ulaşılamadı). Lütfen çıkış yapıp yeniden giriş yapın."
                : "Makbuzu onaylama yetkiniz yok. \"Taslak Kaydet\" ile kaydedin; satış müdürü veya muhasebe müdürü onay kuyruğundan onaylayacaktır.");
            return;
        }

        // SelectedCustomerId holds the supplier in payment mode and the customer otherwise. Both
        // null and 0 count as nothing selected.
        if (SelectedCustomerId == null || SelectedCustomerId == 0)
        {
            SetError("Lütfen " + (IsPaymentMode ? "satıcı" : "müşteri") + " seçiniz.");
            return;
        }

        // Satırlar içinden yalnızca gerçek satırlara odaklan
        var realLines = Lines.Where(l => l.IsRealLine).ToList();

        // Lines that are not real lines are dropped without a warning. This error appears only
        // when no real line remains.
        if (realLines.Count == 0)
        {
            SetError("En az bir " + (IsPaymentMode ? "tediye" : "tahsilat") + " satırı (tutar > 0) girilmelidir.");
            return;
        }

        // Her satır için zorunlu alan kontrolü
        foreach (var line in realLines)
        {
            // The line checks run in the order cash, bank-like, instrument. The first line that
            // fails any of them ends the whole save.
            if (line.IsCash && string.IsNullOrWhiteSpace(line.GlAccountCode))
            {
                SetError("Nakit satırı için kasa seçiniz.");
                return;
            }
            if (line.IsBankLike && string.IsNullOrWhiteSpace(line.GlAccountCode))
            {
                SetError("Havale/EFT/POS satırı için hesap seçiniz.");
                return;
            }
            if (line.IsInstrument && string.IsNullOrWhiteSpace(line.InstrumentNumber))
            {
                SetError("Çek/Senet satırı için belge no giriniz.");
                return;
            }
        }

        // Dövizli makbuz: kur girilmiş olmalı
        if (IsForeignCurrency &&
            (ExchangeRate <= 0 || ExchangeRate == 1))
        {
            // A rate of exactly 1 is rejected along with zero and negative rates. If
            // SelectedCurrency is null, the message starts with no currency code.
            SetError(SelectedCurrency?.CurrencyCode + " makbuzunda güncel kur zorunludur — 'Kur Getir' ile çekin veya elle girin.");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // Each line keeps its type-specific fields only when its matching flag is set. For
            // example, a cash line of 500 sends its CashRegisterId, while BankAccountId, the
            // installment count and every instrument field are sent as null. GlAccountCode,
            // ReferenceNo, CommissionAmount and Description are sent for every line. Endorsers are
            // copied into a new list, or sent as null when the list is empty. The receipt-level
            // fields set only one of CustomerId or SupplierId, according to the mode. A receipt
            // that is not in a foreign currency always sends a rate of 1, whatever ExchangeRate
            // holds.
            var multiLineRequest = new MultiLineReceiptRequest
            {
                ReceiptType      = ReceiptMode,
                CustomerId       = IsPaymentMode ? null : SelectedCustomerId,
                SupplierId       = IsPaymentMode ? SelectedCustomerId : null,
                ReceiptDate      = ReceiptDate,
                CurrencyId       = SelectedCurrency?.Id,
                ExchangeRate     = IsForeignCurrency ? ExchangeRate : 1m,
                Description      = ReceiptDescription,
                AutoConfirm      = confirm,
                Lines            = realLines.Select(l => new MultiLineReceiptLineDto
                {
                    PaymentMethod   = l.PaymentMethod,
                    Amount          = l.Amount,
                    CashRegisterId  = l.IsCash     ? l.CashRegisterId  : null,
                    BankAccountId   = l.IsBankLike ? l.BankAccountId   : null,
                    GlAccountCode   = l.GlAccountCode,
                    ReferenceNo     = l.ReferenceNo,
                    CommissionAmount = l.CommissionAmount,
                    InstallmentCount = l.IsPos ? l.InstallmentCount : null,
                    InstrumentNumber = l.IsInstrument ? l.InstrumentNumber : null,
                    BankName         = l.IsInstrument ? l.BankName         : null,
                    BranchName       = l.IsInstrument ? l.BranchName       : null,
                    PortfolioNumber  = l.IsInstrument ? l.PortfolioNumber  : null,
                    Phone            = l.IsInstrument ? l.Phone            : null,
                    DrawerName       = l.IsInstrument ? l.DrawerName       : null,
                    DueDate          = l.IsInstrument ? l.DueDate          : null,
                    Endorsers        = l.IsInstrument && l.Endorsers.Count > 0 ? l.Endorsers.ToList() : null,
                    Description      = l.Description
                }).ToList()
            };

            // A value in _editingId means an existing receipt is being edited, so it is updated
            // rather than created again.
            if (_editingId.HasValue)
            {
                var updateResult = await _service.UpdateMultiLineReceiptAsync(
                    _editingId.Value, multiLineRequest, CurrentUserId);

                if (!updateResult.IsSuccess)
                {
                    SetError(updateResult.ErrorMessage ?? "Makbuz güncellenemedi.");
                    return;
                }
            }
            else
            {
                var createResult = await _service.CreateMultiLineReceiptAsync(
                    multiLineRequest, CurrentUserId);

                if (!createResult.IsSuccess)
                {
                    SetError(createResult.ErrorMessage ?? "Makbuz oluşturulamadı.");
                    return;
                }
            }

            // IsSubmitted is set only after the service reports success, and before navigating
            // away.
            IsSubmitted = true;
            _serviceProvider.GetRequiredService<MainViewModel>().NavigateToPaymentReceipts();
        }
        catch (Exception ex)
        {
            // Any exception, including one from the service call, becomes a visible error, and the
            // user stays on the form.
            SetError($"Kayıt hatası: {ex.Message}");
        }
        finally
        {
            // This also runs after the early returns inside the try block, so the loading state is
            // cleared on every path.
            IsLoading = false;
        }
    }
}
