/*
 * Partial-method hooks run when the receipt's observable properties change. Switching mode
 * re-raises notifications for the mode-dependent texts. Date and currency changes start a foreign
 * rate recalculation without awaiting it. Picking a customer sets its id, which then starts the
 * open-summary load.
 */
using System;
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Tahsilat/Tediye Makbuzu. Müşteri öder → tahsilat; kendimiz ödeyiz →
    /// ödeme — aynı ekran, mod IsPaymentMode ile seçilir.
    /// </summary>
    public partial class CreatePaymentReceiptViewModel : PageViewModel
    {
        partial void OnIsPaymentModeChanged(bool value)
        {
            OnPropertyChanged(nameof(ReceiptMode));
            OnPropertyChanged(nameof(PartnerLabel));
            OnPropertyChanged(nameof(OpenInvoicesTitle));
            OnPropertyChanged(nameof(FormTitle));
            OnPropertyChanged(nameof(TotalLabel));
            OnPropertyChanged(nameof(LineCountFormat));
            OnPropertyChanged(nameof(LineCountText));
        }

        partial void OnReceiptDateChanged(DateTime value)
        {
            // Only a foreign currency needs its rate refreshed for the new date.
            if (IsForeignCurrency)
                _ = RecalculateForeignRate();
        }

        partial void OnSelectedCustomerChanged(BusinessPartner? value)
        {
            // Setting the id fires OnSelectedCustomerIdChanged, so clearing the customer passes
            // null on to the summary load.
            SelectedCustomerId = value?.Id;
            FillDrawerFromCustomer();
        }

        partial void OnSelectedCustomerIdChanged(int? value)
        {
            _ = LoadCustomerOpenSummaryAsync(value);
        }

        partial void OnSelectedCurrencyChanged(Currency? value)
        {
            OnPropertyChanged(nameof(IsForeignCurrency));
            ApplyCurrencyToLines();
            // A local currency gets a fixed rate of 1 and no rate info.
            if (!IsForeignCurrency)
            {
                ExchangeRate = 1;
                ExchangeRateInfo = null;
            }
            else
            {
                _ = RecalculateForeignRate();
            }
        }

        internal static string FormatAccountDisplay(string code, string name, string? currCode)
        {
            // ("100", "Kasa", "USD") gives "100 · Kasa (USD)"; a blank currency code gives "100 ·
            // Kasa".
            if (!string.IsNullOrWhiteSpace(currCode))
                return $"{code} · {name} ({currCode})";
            return code + " · " + name;
        }
    }
}
