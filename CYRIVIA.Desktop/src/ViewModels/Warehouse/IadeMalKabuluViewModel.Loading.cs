/*
 * Loads the return lots received through sales invoice returns or return receipts, joins each lot
 * to its source document, its quality-control and disposal stock movements and the users who
 * recorded them, and builds the screen's rows from the result. One context serves every query, and
 * each lookup depends on Ids collected from the lot list fetched first. Totals are computed over
 * all rows before the filter is applied, and a one-time despatch refresh starts after loading.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// İade Mal Kabul ekranı.
/// </summary>
public partial class IadeMalKabuluViewModel : PageViewModel
{
    // ─── Veri yükleme ────────────────────────────────────────────────────────

    public async Task LoadAsync()
    {
        try
        {
            // The finally block resets the loading flag whatever happens, so the screen never
            // stays stuck in a loading state after an error.
            IsLoading = true;
            ClearError();

            // A fresh context per load is disposed at the end of the try block, so no tracked
            // state carries over between refreshes.
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            var from = StartDate?.Date;
            // Moves the end bound to the last tick of the chosen day, so a filter ending on the
            // 15th includes lots received at 15th 23:59.
            var to = EndDate?.Date.AddDays(1).AddTicks(-1);

            var query = ctx.Set<InventoryLot>()
                .Include(l => l.Product)
                .Include(l => l.Unit)
                .Include(l => l.Warehouse)
                .Where(l => l.IsActive
                            && (l.SourceType == "SalesInvoiceReturn" || l.SourceType == "ReturnReceipt"));

            // Each bound is optional; with both dates null every active return lot is loaded.
            if (from.HasValue) query = query.Where(l => l.ReceivedDate >= from.Value);
            if (to.HasValue) query = query.Where(l => l.ReceivedDate <= to.Value);

            // Ordering by Id after ReceivedDate keeps lots received at the same moment in a stable
            // order.
            var iadeLots = await query
                .OrderByDescending(l => l.ReceivedDate)
                .ThenByDescending(l => l.Id)
                .AsNoTracking()
                .ToListAsync();

            // Kaynak başlık bilgileri
            var invoiceIds = iadeLots
                .Where(l => l.SourceType == "SalesInvoiceReturn" && l.SourceReferenceId.HasValue)
                .Select(l => l.SourceReferenceId!.Value)
                .Distinct()
                .ToList();
            // Skipping the query when no invoice Ids exist avoids a round trip. A lot whose
            // invoice is not found simply has no entry in the map.
            var invoiceMap = invoiceIds.Count == 0
                ? new Dictionary<int, (string Number, string Customer)>()
                : (await ctx.Set<SalesInvoice>()
                        .Where(i => invoiceIds.Contains(i.Id))
                        .AsNoTracking()
                        .Select(i => new
                        {
                            i.Id,
                            i.InvoiceNumber,
                            CustomerName = i.Customer != null
                                ? i.Customer.CompanyName
                                : "-",
                        })
                        .ToListAsync())
                    .ToDictionary(i => i.Id, i => (i.InvoiceNumber, i.CustomerName ?? "-"));

            var receiptIds = iadeLots
                .Where(l => l.SourceType == "ReturnReceipt" && l.SourceReferenceId.HasValue)
                .Select(l => l.SourceReferenceId!.Value)
                .Distinct()
                .ToList();
            // The document number shown prefers DespatchNumber and falls back to ReceiptNumber
            // when the despatch number is blank or whitespace.
            var receiptMap = receiptIds.Count == 0
                ? new Dictionary<int, (string Number, string Customer)>()
                : (await ctx.Set<ReturnReceipt>()
                        .Where(r => receiptIds.Contains(r.Id))
                        .AsNoTracking()
                        .Select(r => new
                        {
                            r.Id,
                            r.ReceiptNumber,
                            r.DespatchNumber,
                            CustomerName = r.Customer != null
                                ? r.Customer.CompanyName
                                : "-",
                        })
                        .ToListAsync())
                    .ToDictionary(
                        r => r.Id,
                        r => (string.IsNullOrWhiteSpace(r.DespatchNumber) ? r.ReceiptNumber : r.DespatchNumber,
                            r.CustomerName ?? "-"));

            // QC ve stok imha hareketlerini parti bazında ReferenceType ile çek
            var lotIds = iadeLots.Select(l => (int?)l.Id).ToList();
            // These movements reference the lot's own Id, which is why lot Ids are matched against
            // ReferenceId here.
            List<InventoryTransaction> qcTxs = lotIds.Count == 0
                ? new List<InventoryTransaction>()
                : await ctx.Set<InventoryTransaction>()
                    .Where(t => lotIds.Contains(t.ReferenceId)
                                && (t.ReferenceType == "IadeMalKabul"
                                    || t.ReferenceType == "IadeHasarli"
                                    || t.ReferenceType == "StokImha"))
                    .AsNoTracking()
                    .ToListAsync();

            // ReferenceId is never null here, because only values equal to a lot Id pass the
            // query.
            var qcByLot = qcTxs
                .GroupBy(t => t.ReferenceId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // İade mal kabulünün onayı hareketlerini fiş Id'siyle yazar (ReturnReceipt, imhada
            // StokImha); bunlar fişin lotuna ürün ve parti numarasıyla bağlanır.
            var onayTxs = receiptIds.Count == 0
                ? new List<InventoryTransaction>()
                : await ctx.Set<InventoryTransaction>()
                    .Where(t => t.ReferenceId.HasValue && receiptIds.Contains(t.ReferenceId.Value)
                                && (t.ReferenceType == "ReturnReceipt" || t.ReferenceType == "StokImha"))
                    .AsNoTracking()
                    .ToListAsync();
            // For return-receipt lots this replaces any entry found by lot Id. Only movements with
            // the lot's receipt Id, product and lot number are kept, and the result can be an
            // empty list.
            foreach (var l in iadeLots.Where(l => l.SourceType == "ReturnReceipt"))
                qcByLot[l.Id] = onayTxs.Where(t => t.ReferenceId == l.SourceReferenceId && t.ProductId == l.ProductId && t.LotNumber == l.LotNumber).ToList();

            // Kim işlemi yaptı
            var userIds = qcByLot.Values.SelectMany(t => t).Select(t => t.TransactedBy).Where(id => id > 0).Distinct().ToList();
            // Users with a blank full name show their Username. Otherwise the names are joined and
            // trimmed, so a missing last name leaves no trailing space.
            var userMap = userIds.Count == 0
                ? new Dictionary<int, string>()
                : (await ctx.Set<User>()
                        .Where(u => userIds.Contains(u.Id))
                        .AsNoTracking()
                        .Select(u => new { u.Id, u.FirstName, u.LastName, u.Username })
                        .ToListAsync())
                    .ToDictionary(
                        u => u.Id,
                        u => string.IsNullOrWhiteSpace(u.FirstName + u.LastName)
                            ? u.Username
                            : (u.FirstName + " " + u.LastName).Trim());

            // Satırları oluştur
            var rows = iadeLots.Select(l =>
                    BuildRow(l, invoiceMap, receiptMap, qcByLot, userMap))
                .ToList();

            // The whole unfiltered row set is kept, so the counters below reflect every loaded lot
            // regardless of the active filter.
            _allRows = rows;

            ToplamIadeKalemi = _allRows.Count;
            BekleyenKalemSayisi = _allRows.Count(r => r.Durum == DurumBekliyor);
            BekleyenToplamMiktar = _allRows.Where(r => r.Durum == DurumBekliyor).Sum(r => r.BekleyenMiktar);

            ApplyFilter();
        }
        catch (Exception ex)
        {
            // Only the message is shown. Rows and counters keep their previous values because the
            // assignments above were not reached.
            SetError($"Yükleme hatası: {ex.Message}");
        }
        finally
        {
            // Marked as initialized even after a failure, so the screen leaves its initial state
            // either way.
            IsDataInitialized = true;
            IsLoading = false;
        }

        // İrsaliyeler arka planda yüklenir (UI'ı engellemez)
        if (!_irsaliyelerYuklendi && _despatchService is not null)
        {
            // The flag is set before starting, so later loads never start a second refresh.
            _irsaliyelerYuklendi = true;
            // The task is discarded, so LoadAsync returns without waiting, and nothing here
            // observes the refresh's failure.
            _ = IrsaliyeleriYenileAsync();
        }
    }
}
