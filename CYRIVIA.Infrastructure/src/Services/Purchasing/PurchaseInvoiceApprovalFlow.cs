/*
 * Approves a purchase invoice inside one database transaction, then, after the commit, optionally
 * asks the posting service for an accounting voucher and runs a discrepancy analysis, folding both
 * outcomes into the returned message. Inside the transaction the invoice is loaded with its
 * details, checked, marked approved, posted to the supplier account, matched, tracked in price
 * history and audited. Failures in posting or analysis are caught and do not undo the committed
 * approval.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Alış faturasının ONAYLANMASI:
/// durum→Onaylandı + cari geçir + PO↔Mal Kabul eşleştir + fiyat geçmişi + işlem günlüğü
/// + cari bakiye güncelleme, tek transaction içinde. Commit sonrasında
/// <see cref="IAccountingPostingService.PostPurchaseInvoiceAsync"/> ile muhasebe fişi üretilir.
/// Fiş üretimi başarısız olsa da onay geri ALINMAZ.
/// </summary>
public static class PurchaseInvoiceApprovalFlow
{
    /// <summary>Onay sonucu — UI rozeti + mesaj + fark bilgisi için.</summary>
    public sealed record Sonuc(
        bool Basarili,
        bool ZatenOnayli,
        InvoiceMatchingStatus EslesmeDurumu,
        bool FisUretildi,
        string? Hata,
        string? Mesaj,
        decimal FarkTutari = 0m,
        int FarkYonu = 0,
        string? FarkOzeti = null);

    public static async Task<Sonuc> ApproveAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        int invoiceId,
        int userId,
        IAccountingPostingService? posting,
        CancellationToken ct = default)
    {
        var matching = new PurchaseInvoiceMatchingService();

        // Declared outside the context block so the match result is still available for the
        // message once the context is disposed.
        InvoiceMatchingStatus eslesme;
        await using (var ctx = await contextFactory.CreateDbContextAsync(ct))
        await using (var tx = await ctx.Database.BeginTransactionAsync(ct))
        {
            var pi = await ctx.PurchaseInvoices
                .Include(i => i.Details)
                .FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
            // Early returns leave the using blocks without a commit, so the transaction is
            // discarded; nothing has been modified yet at these points.
            if (pi == null)
                return new Sonuc(false, false, default, false, "Fatura bulunamadı.", "Fatura bulunamadı.");
            if (pi.Status == PurchaseInvoiceStatus.Iptal)
                return new Sonuc(false, false, default, false, "İptal edilmiş fatura onaylanamaz.",
                    "İptal edilmiş fatura onaylanamaz.");
            // An already-approved invoice reports success with ZatenOnayli set and echoes its
            // stored match status and accounted flag, changing nothing.
            if (pi.Status == PurchaseInvoiceStatus.Onaylandi)
                return new Sonuc(true, true, pi.MatchingStatus, pi.IsAccounted, null,
                    "Bu fatura zaten onaylı.");

            pi.Status = PurchaseInvoiceStatus.Onaylandi;
            pi.ApprovalDate = DateTime.Now;

            await PurchaseSupplierCariHelper.AddSupplierCariAsync(ctx, pi);

            eslesme = await matching.MatchAndReconcileAsync(ctx, pi);

            var kalemler = await ctx.PurchaseInvoiceDetails
                .Where(d => d.InvoiceId == pi!.Id).ToListAsync(ct);
            await PurchasePriceHistoryHelper.TrackAsync(ctx, pi, kalemler);

            // The audit amount converts to TL by ExchangeRate, with a non-positive rate treated as
            // 1: 1,000 at rate 32.5 logs 32,500.00 TL, and at rate 0 logs 1,000.00.
            ctx.Denetle("Depo", "Approve", "PurchaseInvoice", pi.Id,
                $"Alış faturası onaylandı: {pi.InvoiceNumber} " +
                $"({decimal.Round(pi.TotalAmount * (pi.ExchangeRate > 0 ? pi.ExchangeRate : 1m), 2):N2} TL) · eşleşme: {eslesme}",
                pi.InvoiceNumber);
            // The first save writes the approval, cari entry and audit changes; the balance
            // recalculation then runs on the same context and transaction, and the second save
            // stores its changes.
            await ctx.SaveChangesAsync(ct);
            await CurrentAccountBalanceUpdater.RecalculateAsync(
                ctx, CurrentAccountType.Supplier, pi.SupplierId, pi.CurrencyId, ct);
            await ctx.SaveChangesAsync(ct);

            // An exception before this point escapes uncaught and disposes the transaction
            // uncommitted, rolling back every change above.
            await tx.CommitAsync(ct);
        }

        // Muhasebe fişi commit sonrasında üretilir; başarısız olsa da onay geçerli kalır.
        bool fis = false;
        string? fisHata = null;
        // With no posting service, fis stays false and fisHata null, so the message says nothing
        // about a voucher.
        if (posting != null)
        {
            try
            {
                var r = await posting.PostPurchaseInvoiceAsync(invoiceId, userId, ct);
                fis = r.Success;
                if (!r.Success) fisHata = r.Error;
            }
            catch (Exception pex) { fisHata = pex.Message; }
        }

        // Fark analizi — sonuç mesajda ve UI'da gösterilir.
        decimal farkTutari = 0m; int farkYonu = 0; string? farkOzeti = null;
        try
        {
            // The analysis takes the factory rather than ctx, and runs only after the commit.
            var analiz = await new PurchaseInvoiceDiscrepancyService(contextFactory)
                .AnalyzeAsync(invoiceId, ct);
            farkTutari = analiz.ToplamFark;
            farkYonu = analiz.Yon;
            if (analiz.FarkVar) farkOzeti = analiz.Ozet;
        }
        catch { /* analiz başarısızsa yine de onay geçerli kalsın */ }

        var mesaj = eslesme switch
        {
            InvoiceMatchingStatus.FullMatch =>
                "Fatura onaylandı ✓ (PO/Mal Kabul ile tam eşleşti; lot maliyeti faturaya hizalandı).",
            InvoiceMatchingStatus.MismatchOrWarning =>
                "Fatura onaylandı — ⚠ 3-yönlü eşleştirmede TUTARSIZLIK (miktar/fiyat farkı) var, gözden geçirin.",
            _ => "Fatura onaylandı.",
        };
        // A failure reported with a null Error leaves fisHata null and fis false, so neither
        // voucher suffix is appended.
        if (fisHata != null)
            mesaj +=
                $"  🔴 Muhasebe fişi ÜRETİLEMEDİ: {fisHata}  Listeden sağ-tık → Muhasebeleştir ile tamamlayabilirsiniz.";
        else if (fis) mesaj += "  Muhasebe fişi kesildi.";
        if (farkOzeti != null)
            mesaj += $"  ⚠ {farkOzeti} Karar için: sağ-tık → Fark Yönetimi.";

        // Basarili is true even when the voucher failed; Hata then carries only the posting error.
        return new Sonuc(true, false, eslesme, fis, fisHata, mesaj, farkTutari, farkYonu, farkOzeti);
    }
}
