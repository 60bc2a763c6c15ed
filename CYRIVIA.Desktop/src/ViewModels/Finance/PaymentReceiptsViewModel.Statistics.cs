/*
 * Fills the receipt dashboard statistics from three read-only database queries. The first groups
 * receipts by type, status and payment method, and the counts and totals are then split in memory.
 * The second sums today's confirmed receipts for each type. The third counts confirmed receipts
 * that have no ledger transaction. Any exception is traced and then swallowed. Properties assigned
 * before the failure keep their new values, and later ones keep their previous values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using DomainPaymentMethod = CYRIVIA.Domain.Entities.Finance.PaymentMethod;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class PaymentReceiptsViewModel : Base.ModernListPageViewModel<PaymentReceipt>
    {
        protected override async Task LoadStatisticsAsync()
        {
            try
            {
                // A new context comes from the factory for each call and is disposed when the
                // method returns, so nothing is shared between refreshes.
                await using var db = await _contextFactory.CreateDbContextAsync();

                // Each row holds one type/status/method combination with its count and amount sum.
                // The filters below add up the matching rows, and an empty match sums to 0.
                // Example: confirmed cash collections of 100 and 50 plus a draft bank collection
                // of 30 give rows (Collection, Confirmed, CASH, 2, 150) and (Collection, Draft,
                // BANK_TRANSFER, 1, 30). That makes CollectionCount 3, CollectionTotal 180,
                // CollectionConfirmedTotal 150, CollectionCashTotal 150 and CollectionDraftCount
                // 1.
                var receiptTypeStats = await db.PaymentReceipts.AsNoTracking()
                    .GroupBy(r => new { r.ReceiptType, r.Status, r.PaymentMethod })
                    .Select(g => new { g.Key.ReceiptType, g.Key.Status, g.Key.PaymentMethod, Count = g.Count(), Total = g.Sum(x => x.Amount) })
                    .ToListAsync();

                // This bucket covers every status, cancelled receipts included.
                CollectionCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection).Sum(s => s.Count);
                CollectionTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection).Sum(s => s.Total);

                CollectionDraftCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Draft).Sum(s => s.Count);
                CollectionDraftTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Draft).Sum(s => s.Total);

                CollectionConfirmedCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed).Sum(s => s.Count);
                CollectionConfirmedTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed).Sum(s => s.Total);

                // The cash and bank buckets take only confirmed receipts. Receipts with any other
                // payment method fall into neither bucket, so cash plus bank can be less than the
                // confirmed total.
                CollectionCashCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.CASH).Sum(s => s.Count);
                CollectionCashTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.CASH).Sum(s => s.Total);

                CollectionBankCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.BANK_TRANSFER).Sum(s => s.Count);
                CollectionBankTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Collection && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.BANK_TRANSFER).Sum(s => s.Total);

                // These payment figures repeat the collection breakdown above, filtered on the
                // Payment type.
                PaymentCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment).Sum(s => s.Count);
                PaymentTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment).Sum(s => s.Total);

                PaymentDraftCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Draft).Sum(s => s.Count);
                PaymentDraftTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Draft).Sum(s => s.Total);

                PaymentConfirmedCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed).Sum(s => s.Count);
                PaymentConfirmedTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed).Sum(s => s.Total);

                PaymentCashCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.CASH).Sum(s => s.Count);
                PaymentCashTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.CASH).Sum(s => s.Total);

                PaymentBankCount = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.BANK_TRANSFER).Sum(s => s.Count);
                PaymentBankTotal = receiptTypeStats.Where(s => s.ReceiptType == PaymentReceiptType.Payment && s.Status == PaymentReceiptStatus.Confirmed && s.PaymentMethod == DomainPaymentMethod.BANK_TRANSFER).Sum(s => s.Total);

                // The headline amounts use confirmed totals only. The headline counts on the next
                // lines include every status, so a count and its amount can describe different
                // sets of receipts.
                TotalCollections = CollectionConfirmedTotal;
                TotalPayments = PaymentConfirmedTotal;

                TotalCollectionCount = CollectionCount;
                TotalPaymentCount = PaymentCount;

                // Pending adds the drafts of the two types. Cancelled is summed across all receipt
                // types.
                PendingCount = CollectionDraftCount + PaymentDraftCount;
                CancelledCount = receiptTypeStats.Where(s => s.Status == PaymentReceiptStatus.Cancelled).Sum(s => s.Count);

                // DateTime.Today is local midnight. The half-open range from today up to but not
                // including tomorrow matches any time of day on today's date.
                var today = DateTime.Today;
                var tomorrow = today.AddDays(1);

                // This query filters on the Confirmed status.
                var dailyStats = await db.PaymentReceipts.AsNoTracking()
                    .Where(r => r.Status == PaymentReceiptStatus.Confirmed && r.ReceiptDate >= today && r.ReceiptDate < tomorrow)
                    .GroupBy(r => r.ReceiptType)
                    .Select(g => new { g.Key, Total = g.Sum(x => x.Amount) })
                    .ToListAsync();

                // If no receipts of a type were confirmed today, that type has no row, and the sum
                // is 0.
                DailyCollections = dailyStats.Where(s => s.Key == PaymentReceiptType.Collection).Sum(s => s.Total);
                DailyPayments = dailyStats.Where(s => s.Key == PaymentReceiptType.Payment).Sum(s => s.Total);

                // Uses the same Confirmed status. Receipts with no ledger transaction are
                // counted.
                ConfirmedWithoutVoucherCount = await db.PaymentReceipts.AsNoTracking()
                    .CountAsync(r => r.Status == PaymentReceiptStatus.Confirmed && r.LedgerTransactionId == null);

                // The numbered statistic slots copy the collection and payment counts, which
                // include all statuses.
                Statistic1Count = TotalCollectionCount;
                Statistic2Count = TotalPaymentCount;
            }
            catch (Exception ex) { System.Diagnostics.Trace.TraceError(ex.ToString()); }
        }
    }
}
