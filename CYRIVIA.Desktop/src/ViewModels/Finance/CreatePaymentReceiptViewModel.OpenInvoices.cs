/*
 * Loads the unpaid invoices of the selected partner and fills the page's open-invoice list, totals
 * and urgency message. In payment mode it queries purchase invoices straight from a new database
 * context and builds the summary in memory. In receipt mode it takes the summary from the finance
 * service. Both paths end in one summary, which is copied into OpenInvoices and the summary
 * properties. Each invoice row is wired to recompute the selected total.
 */
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class CreatePaymentReceiptViewModel : PageViewModel
    {
        // ----------------------------------------------------------------
        // Load open invoices of the selected partner (payment or receipt mode)
        // ----------------------------------------------------------------
        /// <summary>
        /// Belirtilen cari hesaba ait açık fatura özetini yükler.
        /// </summary>
        /// <param name="customerId">Müşteri kimliği.</param>
        /// <returns>Asenkron işlem sonucu.</returns>
        public async Task LoadCustomerOpenSummaryAsync(int? customerId)
        {
            // All displayed state is reset first, so an empty id, a failed service result or an
            // exception never leaves the previous partner's figures on screen.
            OpenInvoices.Clear();
            OverdueTotal = 0m;
            TotalOpen = 0m;
            OldestDueDate = null;
            MaxOverdueDays = 0;
            HasOpenInvoices = false;
            UrgencyText = "";

            // Both null and 0 mean no partner is selected.
            if (!customerId.HasValue || customerId == 0)
                return;

            try
            {
                CustomerOpenSummary summary;
                if (IsPaymentMode)
                {
                    // PAYMENT MODE: Use PurchaseInvoices (supplier/tedarikçi invoices)
                    await using var ctx = await _contextFactory.CreateDbContextAsync();
                    int supplierId = customerId.Value;
                    // An invoice counts as open only if it is not cancelled and TotalAmount
                    // exceeds PaidAmount. Ordering by DueDate puts the earliest due invoices
                    // first.
                    List<OpenInvoiceDto> openInvoices = await ctx.PurchaseInvoices
                        .AsNoTracking()
                        .Where(i => i.SupplierId == supplierId
                             && i.Status != CYRIVIA.Domain.Entities.Purchasing.PurchaseInvoiceStatus.Cancelled
                             && i.TotalAmount > i.PaidAmount)
                        .OrderBy(i => i.DueDate)
                        .Select(i => new OpenInvoiceDto
                        {
                            InvoiceId = i.Id,
                            InvoiceNumber = i.InvoiceNumber,
                            InvoiceDate = i.InvoiceDate,
                            DueDate = i.DueDate,
                            TotalAmount = i.TotalAmount,
                            PaidAmount = i.PaidAmount
                        }).ToListAsync();

                    // Min over nullable dates returns null when no invoice has a due date. The
                    // Count check gives 0 for MaxOverdueDays when the list is empty.
                    summary = new CustomerOpenSummary
                    {
                        OpenInvoices = openInvoices,
                        TotalOpen = openInvoices.Sum(x => x.OpenAmount),
                        OverdueTotal = openInvoices.Where(x => x.IsOverdue).Sum(x => x.OpenAmount),
                        OldestDueDate = openInvoices.Where(x => x.DueDate.HasValue).Min(x => x.DueDate),
                        MaxOverdueDays = openInvoices.Count > 0 ? openInvoices.Max(x => x.OverdueDays) : 0
                    };
                }
                else
                {
                    // RECEIPT MODE: Use SalesInvoices (customer invoices)
                    var result = await _service.GetCustomerOpenSummaryAsync(customerId.Value);
                    // A failed or empty result exits with the reset state and sets no error.
                    if (!result.IsSuccess || result.Data == null) return;
                    summary = result.Data;
                }

                foreach (var inv in summary.OpenInvoices)
                {
                    var invVm = new OpenInvoiceVM(inv, inv.IsOverdue);
                    // Ticking or changing a row recomputes the selected total through this
                    // callback.
                    invVm.Changed = UpdateSelectedInvoiceTotal;
                    OpenInvoices.Add(invVm);
                }
                TotalOpen = summary.TotalOpen;
                OverdueTotal = summary.OverdueTotal;
                OldestDueDate = summary.OldestDueDate;
                MaxOverdueDays = summary.MaxOverdueDays;
                HasOpenInvoices = OpenInvoices.Count > 0;

                // The text has three cases: overdue amount with the oldest due date and days late,
                // open balance with nothing overdue, or no open invoices.
                UrgencyText = OverdueTotal > 0
                    ? $"Vadesi geçen: {OverdueTotal:N2} ₺  ·  en eski vade {OldestDueDate:dd.MM.yyyy} ({MaxOverdueDays} gün geçti)"
                    : TotalOpen > 0
                        ? $"Açık bakiye: {TotalOpen:N2} ₺  ·  vadesi geçen yok"
                        : "Açık fatura yok";
                // These run after the list and totals are replaced, so the selection total,
                // HasOverdue and analytics reflect the new partner.
                UpdateSelectedInvoiceTotal();
                OnPropertyChanged(nameof(HasOverdue));
                RecalcAnalytics();
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user. Rows already added before the failure stay
                // in the list.
                SetError($"Açık faturalar yüklenemedi: {ex.Message}");
            }
        }
    }
}
