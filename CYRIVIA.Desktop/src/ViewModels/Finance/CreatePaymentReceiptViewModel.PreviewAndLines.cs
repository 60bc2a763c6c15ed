/*
 * Builds the accounting voucher preview for a receipt or payment from its real lines, then derives
 * per-account balance rows, due-date analytics and a risk label, and provides commands that put an
 * amount on an entry line or save the form. RebuildAccountingPreview replaces VoucherRows and then
 * calls RefreshBalances. RefreshBalances applies the cached GL balances at once and starts a
 * background reload only when the set of account codes changes. When that reload finishes, it
 * applies the balances again. The fill commands share one pattern: they reuse the first non-real
 * line, or create one, overwrite its amount, then call EnsureEmptyLine and NotifyFormState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Desktop.Views.Finance;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class CreatePaymentReceiptViewModel : PageViewModel
    {
        /// <summary>
        /// Muhasebe önizlemesi: gerçek satırlardan fiş satırlarını kurar, cari karşı bacağını
        /// (ve yabancı para tahsilatında FIFO + kur farkı satırlarını) ekler, borç/alacak dengesini hesaplar.
        /// </summary>
        private void RebuildAccountingPreview()
        {
            // Rows are first built in the line currency; lineTotal collects the gross amount of
            // every real line and becomes the opposite leg of the voucher.
            var rows = new List<CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow>();
            decimal lineTotal = 0;
            foreach (var l in Lines.Where(x => x.IsRealLine))
            {
                // The line's own GL account wins; otherwise the control account is mapped to its
                // leaf through _ctrlLeaf, falling back to the raw control code.
                var (ctrlCode, ctrlName) = MethodAccount(l.PaymentMethod);
                // Kullanıcı seçimi önceliklidir: satırda seçilmiş hesap varsa o kullanılır,
                // yoksa kontrol hesabının yaprağı ya da ham metod kodu.
                string code = !string.IsNullOrWhiteSpace(l.GlAccountCode) ? l.GlAccountCode
                            : (_ctrlLeaf.TryGetValue(ctrlCode, out var leaf) ? leaf : ctrlCode);
                // A POS collection with commission splits the debit: an amount of 1000 with
                // commission 25 gives 975 net on the line account and 25 on 653.
                if (!IsPaymentMode && l.IsPos && l.CommissionAmount > 0)
                {
                    rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = code, AccountName = ctrlName + " (net)", Debit = l.Amount - l.CommissionAmount });
                    rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = "653", AccountName = "Komisyon Gideri", Debit = l.CommissionAmount });
                }
                else if (IsPaymentMode) rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = code, AccountName = ctrlName, Credit = l.Amount });
                else rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = code, AccountName = ctrlName, Debit = l.Amount });
                // The gross amount is added even when commission is split off, so the opposite
                // credit covers the net and commission debits together.
                lineTotal += l.Amount;
            }
            // Yabancı para tahsilatı: FIFO dağıtımı + kur farkı önizlemesi.
            // Yalnız tahsilat modunda, YABANCI + geçerli kur + aktif satır + seçili para birimi/müşteri varken.
            if (!IsPaymentMode && (lineTotal > 0) && IsForeignCurrency && ExchangeRate > 1 && SelectedCurrency != null && SelectedCustomer != null)
            {
                // Allocates the foreign-currency total over the open invoices using the receipt
                // rate, currency id and receipt year.
                var allocs = CYRIVIA.Application.Services.Accounting.FxFifoAllocator.Allocate(
                    OpenInvoices.Select(o => new CYRIVIA.Application.Services.Accounting.FxFifoAllocator.OpenInvoice(
                        o.InvoiceId, o.InvoiceNumber, o.InvoiceDate, o.DueDate,
                        o.CurrencyId, o.ExchangeRate, o.TotalAmount, o.PaidAmount, o.IsExport)),
                    lineTotal, ExchangeRate, SelectedCurrency.Id, ReceiptDate.Year);

                // Satır bacakları receiptRate ile TRY — FIFO table-TL ile aynı şemada kalsın.
                foreach (var r in rows)
                {
                    // Each line leg is converted to TRY at the receipt rate and rounded to 2
                    // decimals, e.g. 100 at a rate of 30 becomes 3000.00.
                    r.Debit = Math.Round(r.Debit * ExchangeRate, 2);
                    r.Credit = Math.Round(r.Credit * ExchangeRate, 2);
                }
                // In collection mode every row built so far is a debit, so this sum is the TRY
                // amount collected.
                var receiptTotal = rows.Sum(r => r.Debit); // fiilî tahsilat TL
                var allocInv = allocs.Sum(a => a.AmountAtInvoiceRate);
                var allocRct = allocs.Sum(a => a.AmountAtReceiptRate);
                // receivableTl is the TRY part not covered by allocations valued at the receipt
                // rate.
                var receivableTl = receiptTotal - allocRct;

                // The customer's partner code is used only if it starts with "120"; otherwise the
                // plain "120" account is used.
                var acctCode = SelectedCustomer?.PartnerCode is { Length: > 0 } pc && pc.StartsWith("120") ? pc : "120";
                // Allocated parts are credited at invoice rates: with receiptTotal 3000, allocRct
                // 3000 and allocInv 2800, this credit is 2800, leaving 200 for the
                // exchange-difference rows to cover if the voucher is to balance.
                var recTot = allocInv + receivableTl;
                if (recTot > 0)
                    rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow
                        { AccountCode = acctCode, AccountName = "Alıcılar (tahsilat)", Credit = recTot });

                // Keying by account code and income flag merges all allocations that resolve to
                // the same account into a single row.
                var diffGroups = new Dictionary<(string Code, bool Income), decimal>();
                foreach (var a in allocs)
                    if (CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.IsSignificant(a.FxDifference))
                    {
                        // Only allocations whose difference passes IsSignificant are resolved; the
                        // export flag and same-year flag select the account.
                        var (c, inc, amt) = CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.Resolve(
                            isReceipt: true, a.IsExportDocument, a.IsSameYear, a.FxDifference);
                        var k = (c, inc);
                        diffGroups[k] = diffGroups.TryGetValue(k, out var prev) ? prev + amt : amt;
                    }
                foreach (var kvp in diffGroups)
                {
                    // Groups keyed as income are written on the debit side; all others are written
                    // on the credit side.
                    var leaf = CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.LeafCode(kvp.Key.Code);
                    rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow
                    {
                        AccountCode = leaf,
                        AccountName = CYRIVIA.Application.Services.Accounting.FxDifferenceResolver.LeafName(kvp.Key.Code),
                        Debit = kvp.Key.Income ? kvp.Value : 0,
                        Credit = kvp.Key.Income ? 0 : kvp.Value,
                    });
                }
            }
            else if (!IsPaymentMode && lineTotal > 0)
            {
                // This branch handles a collection without the foreign-currency conditions: one
                // credit of lineTotal to the customer account.
                var acctCode = SelectedCustomer?.PartnerCode is { Length: > 0 } pc && pc.StartsWith("120") ? pc : "120";
                rows.Add(new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = acctCode, AccountName = "Alıcılar (tahsilat)", Credit = lineTotal });
            }
            else if (IsPaymentMode && lineTotal > 0)
            {
                // In payment mode the supplier debit goes to a code starting with "320" and is
                // inserted first, ahead of the line credits.
                var acctCode = SelectedCustomer?.PartnerCode is { Length: > 0 } pc && pc.StartsWith("320") ? pc : "320";
                rows.Insert(0, new CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow { AccountCode = acctCode, AccountName = "Satıcılar (tediye)", Debit = lineTotal });
            }

            // VoucherRows is assigned before the totals and RefreshBalances, because
            // RefreshBalances reads it.
            VoucherRows = new ObservableCollection<CYRIVIA.Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow>(rows);
            VoucherDebit = rows.Sum(r => r.Debit);
            VoucherCredit = rows.Sum(r => r.Credit);
            // Rounding the difference to 2 decimals keeps sub-cent drift from the currency
            // conversion from marking the voucher unbalanced.
            VoucherBalanced = Math.Round(VoucherDebit - VoucherCredit, 2) == 0;
            RefreshBalances();
        }

        /// <summary>Yaprak satırları için GL bakiye tablosu — önce cache, sonra async yenile.</summary>
        private void RefreshBalances()
        {
            var sim = VoucherRows.ToList();
            // With no rows, the key is reset so the next non-empty preview always triggers a
            // reload.
            if (sim.Count == 0) { BalanceRows.Clear(); _glBalanceCacheKey = ""; return; }
            // Sorting the distinct codes makes the key independent of row order: rows on 120, 100,
            // 120 give "100|120".
            var codes = sim.Select(r => r.AccountCode).Distinct().OrderBy(x => x).ToList();
            var key = string.Join("|", codes);
            if (key != _glBalanceCacheKey)
            {
                _glBalanceCacheKey = key;
                // The call is not awaited, so the ApplyBalanceRows below uses the previous cache
                // and Before values may be stale until the load completes.
                _ = LoadGlBalancesAsync(codes);
            }
            ApplyBalanceRows();
        }

        private async Task LoadGlBalancesAsync(List<string> codes)
        {
            // Exceptions are swallowed; the cache and the displayed rows keep their previous
            // values.
            try
            {
                var r = await _service.GetGlBalancesAsync(codes);
                // A failed result or null data empties the cache, so every Before shows 0.
                _glBalanceCache = r.IsSuccess && r.Data != null ? r.Data : new Dictionary<string, decimal>();
                ApplyBalanceRows();
            }
            catch { }
        }

        private void ApplyBalanceRows()
        {
            var rows = new List<AccountBalanceRow>();
            foreach (var grp in VoucherRows.GroupBy(r => r.AccountCode))
            {
                // Each account's delta is debit minus credit; a Before of 500 with debit 300 and
                // credit 100 gives an After of 700.
                var delta = grp.Sum(r => r.Debit - r.Credit);
                var before = _glBalanceCache.TryGetValue(grp.Key, out var b) ? b : 0m;
                rows.Add(new AccountBalanceRow
                {
                    AccountCode = grp.Key,
                    AccountName = grp.First().AccountName,
                    Before = before,
                    After = before + delta,
                });
            }
            // The bound collection is cleared and refilled in place rather than replaced.
            BalanceRows.Clear();
            foreach (var x in rows) BalanceRows.Add(x);
        }

        private void RecalcAnalytics()
        {
            var real = Lines.Where(l => l.IsRealLine).ToList();
            // Only instrument lines with a due date count as checks.
            var checks = real.Where(l => l.IsInstrument && l.DueDate.HasValue).ToList();
            HasChecks = checks.Count > 0;

            decimal total = real.Sum(l => l.Amount);
            if (total > 0)
            {
                // This is an amount-weighted average of days to due date. Lines that are not dated
                // instruments count as due today, so 1000 due in 30 days plus 1000 undated gives
                // 15 days.
                var WAdays = (int)Math.Round(real.Sum(l => (double)l.Amount * ((l.IsInstrument && l.DueDate.HasValue ? l.DueDate.Value.Date : DateTime.Today) - DateTime.Today).TotalDays) / (double)total);
                AvgDueText = $"Ortalama vade: {DateTime.Today.AddDays(WAdays):dd.MM.yyyy} (~{WAdays} gün)";
            }
            else AvgDueText = "";

            var checkTotal = checks.Sum(l => l.Amount);
            if (checkTotal > 0)
            {
                // Same weighting restricted to checks; the null-forgiving operator is valid
                // because checks were filtered on DueDate.HasValue.
                var WAdays = (int)Math.Round(checks.Sum(l => (double)l.Amount * (l.DueDate!.Value.Date - DateTime.Today).TotalDays) / (double)checkTotal);
                CheckWeightedDueText = $"Çek ağırlıklı vade: {DateTime.Today.AddDays(WAdays):dd.MM.yyyy} (~{WAdays} gün) · {checkTotal:N2} ₺";
            }
            else CheckWeightedDueText = "";

            var g = GrandTotal;
            // The overdue amount counts as uncovered only when it is positive and the grand total
            // is smaller.
            var coversOverdue = !(OverdueTotal > 0 && g < OverdueTotal);
            // This equals the check-weighted days above, or 0 when there are no checks.
            var WAdaysAll = checkTotal > 0
                ? (int)Math.Round(checks.Sum(l => (double)l.Amount * (l.DueDate!.Value.Date - DateTime.Today).TotalDays) / (double)checkTotal)
                : 0;
            var rating = SelectedCustomer?.CreditStatus;
            var blockedByRating = rating == CreditStatus.Blocked || rating == CreditStatus.OverLimit;
            // Any one of blocked or over-limit credit status, uncovered overdue, or check days
            // over 90 makes the form risky.
            IsRisky = blockedByRating || !coversOverdue || WAdaysAll > 90;

            // A non-positive total clears both the text and the risky flag, overriding the result
            // above.
            if (g <= 0) { RiskText = ""; IsRisky = false; return; }
            var verb = IsPaymentMode ? "tediye" : "tahsilat";
            // Messages follow a fixed priority: credit status, then overdue coverage, then long
            // check due days, else suitable.
            if (blockedByRating) RiskText = IsPaymentMode
                ? "RİSKLİ — satıcı kredi durumu kısıtlı/limit aşımı."
                : "RİSKLİ — müşteri kredi durumu kısıtlı/limit aşımı.";
            else if (!coversOverdue) RiskText = $"RİSKLİ — vadesi geçen ({OverdueTotal:N2} ₺) tam kapanmıyor ({verb} {g:N2} ₺).";
            else if (WAdaysAll > 90) RiskText = $"DİKKAT — çek ortalama vadesi uzun (~{WAdaysAll} gün).";
            else RiskText = $"UYGUN — {verb} {g:N2} ₺ vadesi geçeni kapatıyor.";
        }

        private void UpdateSelectedInvoiceTotal()
        {
            SelectedInvoiceTotal = OpenInvoices.Where(i => i.IsSelected).Sum(i => i.OpenAmount);
        }

        // ─── Fatura'dan doldur ───
        [RelayCommand]
        private void AddSelectedInvoices()
        {
            var total = OpenInvoices.Where(i => i.IsSelected).Sum(i => i.OpenAmount);
            // With nothing selected (or selections summing to zero), the command reports an error
            // and changes no line.
            if (total <= 0) { SetError("Önce açık fatura(lar) işaretleyin."); return; }
            // The Contains check keeps an existing empty line from being added twice; its amount
            // is overwritten, not added to.
            var line = Lines.FirstOrDefault(l => !l.IsRealLine) ?? NewLine();
            if (!Lines.Contains(line)) Lines.Add(line);
            line.Amount = total;
            EnsureEmptyLine();
            NotifyFormState();
        }

        [RelayCommand]
        private void RemoveLine(PaymentReceiptLineItem line)
        {
            // A null parameter is ignored; EnsureEmptyLine then keeps an entry line available
            // after removal.
            if (line == null) return;
            Lines.Remove(line);
            EnsureEmptyLine();
            NotifyFormState();
        }

        [RelayCommand]
        private void AddInvoiceAmount(OpenInvoiceDto inv)
        {
            // Invoices with no open amount are ignored.
            if (inv == null || inv.OpenAmount <= 0) return;
            var line = Lines.FirstOrDefault(l => !l.IsRealLine) ?? NewLine();
            if (!Lines.Contains(line)) Lines.Add(line);
            line.Amount = inv.OpenAmount;
            EnsureEmptyLine();
            NotifyFormState();
        }

        [RelayCommand]
        private void FillOverdue()
        {
            // Does nothing when nothing is overdue.
            if (OverdueTotal <= 0) return;
            var line = Lines.FirstOrDefault(l => !l.IsRealLine) ?? NewLine();
            if (!Lines.Contains(line)) Lines.Add(line);
            line.Amount = OverdueTotal;
            EnsureEmptyLine();
            NotifyFormState();
        }

        [RelayCommand]
        private void FillAllOpen()
        {
            // Does nothing when there is no open balance.
            if (TotalOpen <= 0) return;
            var line = Lines.FirstOrDefault(l => !l.IsRealLine) ?? NewLine();
            if (!Lines.Contains(line)) Lines.Add(line);
            line.Amount = TotalOpen;
            EnsureEmptyLine();
            NotifyFormState();
        }

        // ─── Taslak Kaydet / Kaydet & Onayla ───
        [RelayCommand]
        private async Task SaveDraftAsync()
        {
            // false saves as draft; the confirm command passes true.
            await SaveAsync(false);
        }

        [RelayCommand]
        private async Task SaveAndConfirmAsync()
        {
            await SaveAsync(true);
        }

        private bool OnaylayabilirMi()
        {
            // Approval is refused when no authorization service is registered; otherwise admins or
            // holders of the "FIN.RECEIPTS.VIEW" approval right qualify.
            var auth = _serviceProvider.GetService<IAuthorizationService>();
            return auth != null && (auth.IsAdmin || auth.CanApprove("FIN.RECEIPTS.VIEW"));
        }
    }
}
