using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Finance;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class CreateSalesInvoiceViewModel
{
    /// <summary>
    /// İhracat müşterisi için otomatik seçilen fatura tipi (ISTISNA) ve döviz, ihracat dışı bir
    /// müşteriye geçilince geri alınır.
    /// </summary>
    private void ResetExportAutoSettings(int customerId)
    {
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

    /// <summary>Kur Getir: önce TCMB'den, ulaşılamazsa belge tarihine en yakın kayıtlı kur.</summary>
    [RelayCommand]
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
                var liveRate = await _tcmbService.GetRateAsync(currencyCode, InvoiceDate, TcmbRateType.Forex, default);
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
}
