/*
 * Fills the receipt form's exchange rate for foreign currencies and reloads a saved receipt into
 * the form for editing. RecalculateForeignRate tries the TCMB service's selling rate for the
 * receipt date, then the latest active stored rate up to that date, and otherwise asks for manual
 * entry. InitializeForEditAsync reads a receipt with its lines, refuses cancelled ones, reloads
 * lookups, resets the form and then copies header and line values into it. The _suppressRateFetch
 * flag is shared between them, so a stored rate restored during editing is not replaced by a fresh
 * lookup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Tahsilat (ALACAK) ve Ödeme (BORÇ) Makbuzu formu.
    /// </summary>
    public partial class CreatePaymentReceiptViewModel : PageViewModel
    {
        /// <summary>
        /// Writes ExchangeRate and ExchangeRateInfo and returns no value; each of its paths ends
        /// with a message in ExchangeRateInfo.
        /// </summary>
        private async System.Threading.Tasks.Task RecalculateForeignRate()
        {
            var code = SelectedCurrency?.CurrencyCode;
            // Does nothing when no currency is selected or the selected currency is the local one.
            if (string.IsNullOrEmpty(code) || !IsForeignCurrency) return;
            // Set by InitializeForEditAsync while it restores a saved receipt's currency and rate.
            if (_suppressRateFetch) return;
            try
            {
                // Clears any earlier form error before a fresh lookup starts.
                ClearError();
                // Önce TCMB resmi kurunu dene — sadece Dövizli modunda; aksi halde
                // yerel kura düşülür.
                if (_tcmbService != null)
                {
                    var tcmb = await _tcmbService.GetRateAsync(code, ReceiptDate, Application.Interfaces.Finance.TcmbRateType.Selling);
                    if (tcmb.IsSuccess && tcmb.Data != null)
                    {
                        // A successful TCMB result returns at once, so the stored-rate query below
                        // runs only when the service is absent or gives no data.
                        ExchangeRate = tcmb.Data.Rate;
                        ExchangeRateInfo = $"TCMB {tcmb.Data.PublishDate:dd.MM.yyyy} Döviz Alış: {tcmb.Data.Rate:N4}";
                        return;
                    }
                }

                // TCMB başarısız / hiç yüklü değil → exchange_rates'tan fallback
                // ReceiptDate'e en yakın geçmiş geçerli kur.
                using var ctx = await _contextFactory.CreateDbContextAsync();
                var currencyId = SelectedCurrency!.Id;
                // Next midnight as an exclusive bound, so rates stamped at any time on the receipt
                // date count: a receipt on 10.03 gives end 11.03 00:00, which takes a rate stamped
                // 10.03 15:30.
                var end = ReceiptDate.Date.AddDays(1);
                var rate = await ctx.Set<ExchangeRate>()
                    .Where(r => r.CurrencyId == currencyId && !r.IsDeleted && r.IsActive && r.RateDate < end)
                    .OrderByDescending(r => r.RateDate)
                    .Select(r => new { r.Rate, r.RateDate, r.Source })
                    .FirstOrDefaultAsync();
                // A zero or negative stored rate counts as no rate, and in that case ExchangeRate
                // keeps whatever value it already had.
                if (rate != null && rate.Rate > 0m)
                {
                    ExchangeRate = rate.Rate;
                    ExchangeRateInfo = $"Yerel kur {rate.RateDate:dd.MM.yyyy}: {rate.Rate:N4} — TCMB'ye ulaşılamadı";
                }
                else
                {
                    ExchangeRateInfo = "Kur bulunamadı — elle giriniz.";
                }
            }
            catch (Exception ex)
            {
                // Failures from either TCMB or the database only change the info text;
                // ExchangeRate is left as it was.
                ExchangeRateInfo = "Kur alınamadı: " + ex.Message;
            }
        }

        /// <summary>Makbuzu edit moduna çekip form'a doldurur — her seferinde lookup'lar yeniden okur.</summary>
        public async System.Threading.Tasks.Task InitializeForEditAsync(int id)
        {
            // Cleared first, so a missing, cancelled or failed load leaves the form outside edit
            // mode.
            IsSubmitted = false;
            _editingId = null;
            try
            {
                using var ctx = await _contextFactory.CreateDbContextAsync();
                // Read without tracking, with the lines loaded, because the data is only copied
                // into the form.
                var r = await ctx.PaymentReceipts
                    .AsNoTracking()
                    .Include(x => x.Lines)
                    .FirstOrDefaultAsync(x => x.Id == id);
                // Not found: the form is reset to a blank new receipt, an error is shown and a
                // single empty line is left for input.
                if (r == null) { await LoadLookupsAsync(); ResetForm(); SetError("Makbuz bulunamadı."); EnsureEmptyLine(); return; }

                // IPTAL EDILMIS makbuz tekrar kaydedilemez — kaydetmek onu yeniden onaylar
                // ve cari/kasa/banka/muhasebe kayitlarini tekrar olusturur.
                if (r.Status == PaymentReceiptStatus.Cancelled)
                {
                    await LoadLookupsAsync();
                    ResetForm();
                    SetError($"{r.ReceiptNumber} makbuzu İPTAL EDİLMİŞ; düzenlenemez. İptal edilmiş bir makbuzu kaydetmek onu yeniden onaylardı (cari, kasa/banka ve muhasebe kayıtları yeniden oluşurdu). Gerekiyorsa yeni bir makbuz düzenleyin.");
                    EnsureEmptyLine();
                    return;
                }

                // Set only after the cancelled check, so a cancelled receipt is never held as the
                // record being edited.
                _editingId = id;
                // Set before lookups and reset run, so those steps work with the receipt's own
                // type.
                IsPaymentMode = r.ReceiptType == PaymentReceiptType.Payment;
                await LoadLookupsAsync();
                // Runs before any field is filled, so the reset does not wipe the restored values.
                ResetForm();

                ReceiptNumber = r.ReceiptNumber;
                ReceiptDate = r.ReceiptDate;

                _suppressRateFetch = true;
                // If the saved currency is no longer in the list, the first currency is used.
                SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == r.CurrencyId) ?? Currencies.FirstOrDefault();
                // A saved rate of zero is not restored, and the rate stays as ResetForm left it.
                if (r.ExchangeRate > 0) ExchangeRate = r.ExchangeRate;
                _suppressRateFetch = false;

                ReceiptDescription = r.Description;
                SelectedCustomer = Customers.FirstOrDefault(c => c.Id == r.CustomerId);

                Lines.Clear();
                // Held while lines are added; the finally block clears it even if copying a line
                // throws.
                _bulkLoadingLines = true;
                try
                {
                    foreach (var ln in r.Lines.OrderBy(x => x.LineNumber))
                    {
                        var l = NewLine();
                        l.PaymentMethod = ln.PaymentMethod;
                        l.Amount = ln.Amount;
                        l.CommissionAmount = ln.CommissionAmount;

                        // Kasa seçimi (Nakit / Cari KK / Çek / Senet satırları)
                        if (ln.CashRegisterId.HasValue)
                            l.SelectedCash = CashRegisters.FirstOrDefault(o => o.CashRegisterId == ln.CashRegisterId);

                        // Cari KK POS seçimi — birden fazla POS aynı GL'yi paylaştığında
                        // (örn. MALZEME+POS) GlAccountCode tek başına YETERSİZ; tam bankAccountId gerekli.
                        // Önce tam BankAccountId eşleşmesi dene, eski kayıtlar için GlAccountCode fallback.
                        if (ln.BankAccountId.HasValue)
                            l.SelectedBankPos = l.BankPosOptions.FirstOrDefault(o => o.BankAccountId == ln.BankAccountId);
                        else if (ln.PaymentMethod == PaymentMethod.CREDIT_CARD && !string.IsNullOrEmpty(ln.GlAccountCode))
                            l.SelectedBankPos = PosAccounts.FirstOrDefault(o => o.AccountCode == ln.GlAccountCode);

                        // Çek/Senet özel alanları
                        l.ReferenceNo = ln.ReferenceNo;
                        l.InstallmentCount = ln.InstallmentCount;
                        l.InstrumentNumber = ln.InstrumentNumber;
                        l.BankName = ln.BankName;
                        l.BranchName = ln.BranchName;
                        l.PortfolioNumber = ln.PortfolioNumber;
                        l.Phone = ln.Phone;
                        l.DrawerName = ln.DrawerName;
                        l.DueDate = ln.DueDate;
                        if (!string.IsNullOrWhiteSpace(ln.Endorsers))
                        {
                            // Endorsers are stored newline-separated; empty entries are dropped
                            // and each name is trimmed, which also strips a trailing carriage
                            // return.
                            foreach (var en in ln.Endorsers.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                                l.Endorsers.Add(en.Trim());
                        }

                        Lines.Add(l);
                    }
                }
                finally
                {
                    _bulkLoadingLines = false;
                }
                // Adds the blank line at the end of the grid after the saved lines.
                EnsureEmptyLine();
                // Selects the first saved line, or the blank line if the receipt had none.
                SelectedLine = Lines.FirstOrDefault(l => l.IsRealLine) ?? Lines.FirstOrDefault();

                NotifyFormState();
            }
            catch (Exception ex)
            {
                // The load error is shown, and _editingId may already hold the id if the failure
                // came after the cancelled check.
                SetError("Makbuz yüklenemedi: " + ex.Message);
                EnsureEmptyLine();
            }
            finally
            {
                // Raised on every exit, including the not-found and cancelled returns, so the
                // bound edit-mode state and title always refresh.
                OnPropertyChanged(nameof(IsEditMode));
                OnPropertyChanged(nameof(FormTitle));
            }
        }
    }
}
