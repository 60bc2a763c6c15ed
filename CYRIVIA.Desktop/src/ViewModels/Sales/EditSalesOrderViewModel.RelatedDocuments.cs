/*
 * Loads every document linked to one sales order through a single short-lived database context,
 * without tracking, and puts each kind into its Related* collection. Delivery notes and invoices
 * are read first, because the e-delivery note, e-invoice and payment queries are keyed off their
 * ids and invoice numbers. From these lists it then sets the timeline step flags, the step dates
 * and the balance totals. Any exception is swallowed, so properties assigned before the failure
 * keep their new values and the rest keep their old ones.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class EditSalesOrderViewModel
{
    /// <summary>
    /// Siparişe bağlı irsaliye, fatura, iade, e-fatura, e-irsaliye ve ödemeleri
    /// DB'den çekip timeline'a dağıtır. Hata olursa zincir görselsiz kalır ama
    /// sipariş düzenleme sürer — kritik akış değil, salt zincir gösterimi.
    /// </summary>
    private async Task LoadRelatedDocumentsAsync(int salesOrderId)
    {
        try
        {
            // A new context is created for each call and disposed when the method ends. Every
            // query uses AsNoTracking because the results are only shown, never saved back.
            await using var context = await _dbContextFactory.CreateDbContextAsync();

            // İrsaliyeler
            var deliveryNotes = await context.DeliveryNotes
                .Where(dn => dn.SalesOrderId == salesOrderId && !dn.IsDeleted)
                .OrderByDescending(dn => dn.DeliveryDate)
                .AsNoTracking()
                .ToListAsync();
            // Sorted newest first, so FirstOrDefault in the step-date section picks the latest
            // delivery.
            RelatedDeliveryNotes = new ObservableCollection<DeliveryNote>(deliveryNotes);

            // Faturalar
            var invoices = await context.SalesInvoices
                .Where(inv => inv.SalesOrderId == salesOrderId && !inv.IsDeleted)
                .OrderByDescending(inv => inv.InvoiceDate)
                .AsNoTracking()
                .ToListAsync();
            // These invoices feed two later lookups: their Ids are used for e-invoices and their
            // InvoiceNumbers for payments.
            RelatedInvoices = new ObservableCollection<SalesInvoice>(invoices);

            // İadeler (SalesReturn)
            var returns = await context.SalesReturns
                .Where(r => r.SalesOrderId == salesOrderId && !r.IsDeleted)
                .OrderByDescending(r => r.ReturnDate)
                .AsNoTracking()
                .ToListAsync();
            RelatedReturns = new ObservableCollection<SalesReturn>(returns);
            // HasReturns is derived from every non-deleted return, whatever its status.
            // TotalReturned below only sums the processed ones.
            HasReturns = returns.Count > 0;

            // E-Faturalar
            var invoiceIds = invoices.Select(i => i.Id).ToList();
            if (invoiceIds.Count > 0)
            {
                // E-invoices are loaded only when there is at least one invoice. If there is none,
                // RelatedEInvoices is reset to an empty collection.
                var eInvoices = await context.EInvoices
                    .Where(ei => ei.InvoiceId != null && invoiceIds.Contains(ei.InvoiceId.Value) && !ei.IsDeleted)
                    .OrderByDescending(ei => ei.InvoiceDate)
                    .AsNoTracking()
                    .ToListAsync();
                RelatedEInvoices = new ObservableCollection<EInvoice>(eInvoices);
            }
            else
            {
                RelatedEInvoices = new ObservableCollection<EInvoice>();
            }

            // E-İrsaliyeler
            var dnIds = deliveryNotes.Select(d => d.Id).ToList();
            // E-delivery notes are matched on a non-null DeliveryNoteId that belongs to one of
            // this order's delivery notes. With no delivery notes the query is skipped and the
            // collection is reset to empty.
            if (dnIds.Count > 0)
            {
                var eDeliveryNotes = await context.EDeliveryNotes
                    .Where(edn => edn.DeliveryNoteId != null && dnIds.Contains(edn.DeliveryNoteId.Value) && !edn.IsDeleted)
                    .OrderByDescending(edn => edn.NoteDate)
                    .AsNoTracking()
                    .ToListAsync();
                RelatedEDeliveryNotes = new ObservableCollection<EDeliveryNote>(eDeliveryNotes);
            }
            else
            {
                RelatedEDeliveryNotes = new ObservableCollection<EDeliveryNote>();
            }

            // Ödemeler/Tahsilatlar (fatura numaralarıyla eşleştir)
            var invoiceNumbers = invoices.Select(i => i.InvoiceNumber).ToList();
            // Payments are matched by document number text, not by id. Only customer-account
            // transactions whose DocumentNumber equals one of the invoice numbers are loaded. For
            // example, invoices "A1" and "A2" select transactions with DocumentNumber "A1" or
            // "A2".
            if (invoiceNumbers.Count > 0)
            {
                var transactions = await context.CurrentAccountTransactions
                    .Where(t => t.AccountType == CurrentAccountType.Customer
                        && invoiceNumbers.Contains(t.DocumentNumber)
                        && !t.IsDeleted)
                    .OrderByDescending(t => t.TransactionDate)
                    .AsNoTracking()
                    .ToListAsync();
                RelatedTransactions = new ObservableCollection<CurrentAccountTransaction>(transactions);
            }
            else
            {
                RelatedTransactions = new ObservableCollection<CurrentAccountTransaction>();
            }

            // === GÖRSEL ZİNCİR ===
            HasDeliveryStep = deliveryNotes.Count > 0;
            // The delivery and invoice steps use the local lists, which hold the same rows as the
            // collections assigned above.
            HasInvoiceStep = invoices.Count > 0;
            // These three use the Related* collections, not local lists. If the queries above were
            // skipped, those collections were reset to empty.
            HasEInvoiceStep = RelatedEInvoices.Count > 0;
            // Only transactions with a positive CreditAmount count as payments. Transactions that
            // carry only a debit do not light the payment step.
            HasPaymentStep = RelatedTransactions.Any(t => t.CreditAmount > 0);

            // Adım tarihleri
            DeliveryStepDate = deliveryNotes.FirstOrDefault()?.DeliveryDate;
            InvoiceStepDate = invoices.FirstOrDefault()?.InvoiceDate;
            // This takes the SendDate of the newest e-invoice, ordered by InvoiceDate, so it can
            // be null even when the step is shown.
            EInvoiceStepDate = RelatedEInvoices.FirstOrDefault()?.SendDate;
            // Unlike the other steps, the payment date is the earliest credit rather than the
            // latest. Credits on the 3rd and the 10th give the 3rd.
            PaymentStepDate = RelatedTransactions.Where(t => t.CreditAmount > 0).OrderBy(t => t.TransactionDate).FirstOrDefault()?.TransactionDate;

            // Özet bakiye
            TotalInvoiced = invoices.Sum(i => i.TotalAmount);
            // TotalPaid is the sum of each invoice's PaidAmount. It does not use the transactions
            // loaded above.
            TotalPaid = invoices.Sum(i => i.PaidAmount);
            // İade toplamı: stoğa işlenmiş iadelerin tutarı
            TotalReturned = returns
                .Where(r => r.Status == Domain.Enums.ReturnStatus.Processed)
                .Sum(r => r.TotalAmount);
            // TotalRemaining is raised by name after all three totals have been set, so listeners
            // read it only once its inputs are final.
            OnPropertyChanged(nameof(TotalRemaining));
        }
        catch (Exception)
        {
            // Zincir gösterimi sekonder — sipariş düzenleme akar
        }
    }
}
