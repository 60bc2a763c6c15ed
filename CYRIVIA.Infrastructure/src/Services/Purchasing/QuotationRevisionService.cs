/*
 * Runs the negotiation rounds for a purchase quotation, with each method working in its own
 * short-lived context. RevizyonIsteAsync opens a pending round that holds a snapshot of the
 * quotation and marks it RevisionRequested. RevizyonElleIsleAsync applies a percentage discount to
 * the live line items, recomputes the totals and closes the round. It uses the pending round if
 * one exists; otherwise it opens and closes a new round in the same save. EngelAsync decides
 * whether a new round may be opened, and YeniTur builds the snapshot row.
 */
using System.Text.Json;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>Revizyon isteğinin sonucu; Mesaj hem hata hem başarı metnidir.</summary>
public sealed record RevizyonTalepSonucu(bool Basarili, string Mesaj, int? RevisionId = null);

/// <summary>
/// Teklif pazarlık turları. Her tur bir PurchaseQuotationRevision satırıdır: teklifin o anki
/// değerleri (Previous*) saklanır, canlı teklif satırı üzerine yazılır. Yanıt bekleyen turda
/// RevisedAt boştur.
/// </summary>
public sealed class QuotationRevisionService : IQuotationRevisionService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public QuotationRevisionService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<RevizyonTalepSonucu> RevizyonIsteAsync(int quotationId, string? not, int? requestedById, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var teklif = await context.PurchaseQuotations.Include(q => q.Items)
            .FirstOrDefaultAsync(q => q.Id == quotationId && !q.IsDeleted, ct);
        // EngelAsync turns a null quotation into the not-found message, so past this check teklif
        // is non-null.
        var engel = await EngelAsync(context, teklif, ct);
        if (engel != null)
            return new RevizyonTalepSonucu(false, engel);

        var tur = YeniTur(teklif!);
        tur.RequestedById = requestedById;
        tur.RevisionRequestNote = string.IsNullOrWhiteSpace(not) ? null : not.Trim();
        context.PurchaseQuotationRevisions.Add(tur);
        teklif!.Status = QuotationStatus.RevisionRequested;
        teklif.ModifiedDate = DateTime.UtcNow;
        // The round's Id is assigned by this save and is returned in the result.
        await context.SaveChangesAsync(ct);
        return new RevizyonTalepSonucu(true,
            $"{teklif.QuotationNumber}: revizyon istendi (Tur {tur.RevisionNumber}), satıcının yanıtı bekleniyor.", tur.Id);
    }

    public async Task<RevizyonTalepSonucu> RevizyonElleIsleAsync(int quotationId, decimal iskontoYuzde, string? saticiNotu, CancellationToken ct = default)
    {
        // Both bounds are exclusive. For example, 10 gives a multiplier of 0.9 below, while 0 and
        // 100 are rejected.
        if (iskontoYuzde <= 0 || iskontoYuzde >= 100)
            return new RevizyonTalepSonucu(false, "İskonto yüzdesi 0 ile 100 arasında olmalı.");

        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var teklif = await context.PurchaseQuotations.Include(q => q.Items)
            .FirstOrDefaultAsync(q => q.Id == quotationId && !q.IsDeleted, ct);
        if (teklif == null)
            return new RevizyonTalepSonucu(false, "Teklif bulunamadı.");

        // Yanıt bekleyen tur varsa o tur işlenir; yoksa (telefon/mail pazarlığı) yeni tur açılır.
        var tur = await context.PurchaseQuotationRevisions
            .Where(r => r.QuotationId == quotationId && !r.IsDeleted && r.RevisedAt == null)
            .OrderByDescending(r => r.RevisionNumber)
            .FirstOrDefaultAsync(ct);
        // The status and pending-round guard runs only when a round has to be opened. A round that
        // is already pending is processed without it.
        if (tur == null)
        {
            var engel = await EngelAsync(context, teklif, ct);
            if (engel != null)
                return new RevizyonTalepSonucu(false, engel);
            // Created before any price changes, so its Previous* fields hold the pre-discount
            // values.
            tur = YeniTur(teklif);
            context.PurchaseQuotationRevisions.Add(tur);
        }

        // Captured before the recalculation for the before-and-after figures in the message.
        var onceki = teklif.GrandTotal;
        var carpan = 1 - iskontoYuzde / 100m;
        foreach (var kalem in teklif.Items.Where(i => !i.IsDeleted))
        {
            // Traced: unit price 12.3456 at 10% becomes 11.1110 (4 decimals), and quantity 3 gives
            // a line total of 33.33. Deleted items keep their prices.
            kalem.UnitPrice = Math.Round(kalem.UnitPrice * carpan, 4);
            kalem.LineTotal = Math.Round(kalem.Quantity * kalem.UnitPrice, 2);
        }
        var kalemler = teklif.Items.Where(i => !i.IsDeleted).ToList();
        teklif.TotalAmount = kalemler.Sum(i => i.LineTotal);
        // VAT is summed unrounded across lines and rounded once. For example, 33.33 at 20% gives
        // 6.666, which becomes 6.67, for a grand total of 40.00.
        teklif.VatAmount = Math.Round(kalemler.Sum(i => i.LineTotal * i.VatRate / 100m), 2);
        teklif.GrandTotal = teklif.TotalAmount + teklif.VatAmount;
        // Keeps the quotation's number in step with the round, so the next YeniTur yields the
        // number plus one. A request alone does not advance it: quotation 2 opens round 3, and
        // processing sets the quotation to 3.
        teklif.RevisionNumber = tur.RevisionNumber;
        teklif.Status = QuotationStatus.Revised;
        teklif.ModifiedDate = DateTime.UtcNow;

        // A non-null RevisedAt closes the round, so EngelAsync no longer sees it as pending.
        tur.RevisedAt = DateTime.UtcNow;
        tur.RevisionMethod = "manual";
        tur.AppliedPercentage = iskontoYuzde;
        tur.SupplierRevisionNote = string.IsNullOrWhiteSpace(saticiNotu) ? null : saticiNotu.Trim();
        await context.SaveChangesAsync(ct);

        return new RevizyonTalepSonucu(true,
            $"{teklif.QuotationNumber}: %{iskontoYuzde:0.##} iskonto işlendi (Tur {tur.RevisionNumber}) — {onceki:N2} → {teklif.GrandTotal:N2}.", tur.Id);
    }

    /// <summary>Seçilmiş, reddedilmiş, iptal veya süresi dolmuş teklif ve yanıtı bekleyen tur varken yeni tur açılmaz.</summary>
    private static async Task<string?> EngelAsync(CyriviaDbContext context, PurchaseQuotation? teklif, CancellationToken ct)
    {
        if (teklif == null)
            return "Teklif bulunamadı.";
        if (teklif.Status is QuotationStatus.Selected or QuotationStatus.Rejected
            or QuotationStatus.Cancelled or QuotationStatus.Expired)
            return $"{teklif.QuotationNumber} bu durumda revize edilemez ({teklif.Status}).";
        // A round counts as pending while RevisedAt is null.
        var bekleyen = await context.PurchaseQuotationRevisions
            .AnyAsync(r => r.QuotationId == teklif.Id && !r.IsDeleted && r.RevisedAt == null, ct);
        return bekleyen ? $"{teklif.QuotationNumber} için yanıt bekleyen bir revizyon turu zaten var." : null;
    }

    /// <summary>
    /// Only builds the row; the caller must add it to the context. The items JSON holds the
    /// non-deleted lines under short property names.
    /// </summary>
    private static PurchaseQuotationRevision YeniTur(PurchaseQuotation teklif) => new()
    {
        QuotationId = teklif.Id,
        RevisionNumber = teklif.RevisionNumber + 1,
        PreviousTotalAmount = teklif.TotalAmount,
        PreviousVatAmount = teklif.VatAmount,
        PreviousGrandTotal = teklif.GrandTotal,
        PreviousCurrencyId = teklif.CurrencyId,
        PreviousDeliveryDays = teklif.DeliveryDays,
        PreviousPaymentTerms = teklif.PaymentTerms,
        PreviousDeliveryTerms = teklif.DeliveryTerms,
        PreviousNotes = teklif.Notes,
        PreviousDiscountPercent = teklif.DiscountPercent,
        PreviousDiscountAmount = teklif.DiscountAmount,
        PreviousItemsJson = JsonSerializer.Serialize(teklif.Items.Where(i => !i.IsDeleted).Select(i => new
        {
            itemName = i.ItemName, qty = i.Quantity, unitPrice = i.UnitPrice, lineTotal = i.LineTotal, vatRate = i.VatRate
        })),
        RequestedAt = DateTime.UtcNow,
        CreatedDate = DateTime.UtcNow
    };
}
