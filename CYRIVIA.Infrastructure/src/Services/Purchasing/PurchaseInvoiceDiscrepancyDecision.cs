/*
 * Records a decision on a purchase invoice whose amount differs from what was expected: accept the
 * difference, reject and cancel the invoice, mark a supplementary invoice as awaited, generate a
 * difference invoice, or link one received from the supplier. Each public method opens its own
 * short-lived context from the factory, loads the invoice by id, writes a DiscrepancyDecision code
 * from the constants below along with an amount or note, and saves. Rejection and
 * difference-invoice creation also call the optional posting service to reverse or post a voucher.
 * Difference invoices, whether generated or linked, point to the main invoice through
 * RelatedInvoiceId in both directions.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>Alış faturası fark kararı. Kabul: fark işaretlenir. Red: fatura iptal edilir, satıcıdan düzeltilmiş belge beklenir.</summary>
public sealed class PurchaseInvoiceDiscrepancyDecision
{
    /// <summary>
    /// These four values are what gets written to DiscrepancyDecision; FARK_FATURASI is set on both
    /// the main invoice and its difference invoice.
    /// </summary>
    public const string KABUL = "KABUL";
    public const string RED = "RED";
    public const string FARK_FATURASI = "FARK_FATURASI";           // bu fatura fark faturasıdır
    public const string FARK_BEKLENIYOR = "FARK_BEKLENIYOR";       // satıcıdan ek fatura bekleniyor

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; when null, rejection does not reverse a voucher and new difference invoices are
    /// not posted.
    /// </summary>
    private readonly IAccountingPostingService? _posting;

    public PurchaseInvoiceDiscrepancyDecision(IDbContextFactory<CyriviaDbContext> contextFactory, IAccountingPostingService? posting = null)
    {
        _contextFactory = contextFactory;
        _posting = posting;
    }

    /// <summary>Alış faturası redi — fatura iptal edilir (fiş varsa ters kayıt), satıcıdan düzeltilmiş belge beklenir.</summary>
    public async Task<(bool Success, string Message)> RejectAsync(int invoiceId, string gerekce, int userId,
        CancellationToken ct = default)
    {
        // The reason is trimmed before its length is checked, so "  abcd  " counts as 4 characters
        // and fails before any database work.
        if (string.IsNullOrWhiteSpace(gerekce) || gerekce.Trim().Length < 5)
            return (false, "Red gerekçesi en az 5 karakter olmalıdır (satıcıya bildirilecek).");
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var pi = await ctx.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (pi is null) return (false, "Fatura bulunamadı.");
        // Rejecting an already cancelled invoice returns success without changing, auditing or
        // saving anything.
        if (pi.Status == PurchaseInvoiceStatus.Cancelled) return (true, "Fatura zaten reddedilmiş/iptal.");
        // muhasebe fişi varsa önce ters kayıt
        if (pi.IsAccounted && _posting is not null)
        {
            // The reversal runs before the status change, so on failure the method returns without
            // saving and the invoice stays active and accounted. If IsAccounted is true but no
            // posting service was supplied, the invoice is cancelled and its voucher is left as it
            // is.
            var rev = await _posting.ReverseVoucherAsync("Alış-Fatura", pi.Id, userId, ct);
            if (!rev.Success) return (false, "Muhasebe fişi storno edilemedi: " + rev.Error + " — fatura reddedilmedi.");
            pi.IsAccounted = false;
        }
        pi.Status = PurchaseInvoiceStatus.Cancelled;
        pi.DiscrepancyDecision = RED;
        pi.DiscrepancyNote = gerekce.Trim();
        ctx.Denetle("Depo", "Reject", "PurchaseInvoice", pi.Id, "Alış faturası fark nedeniyle REDDEDİLDİ: " + pi.InvoiceNumber + " — " + gerekce.Trim(), pi.InvoiceNumber, "INFO");
        // A single save writes the IsAccounted reset, the cancellation and the decision together.
        await ctx.SaveChangesAsync(ct);
        return (true, $"{pi.InvoiceNumber} reddedildi. Satıcıdan düzeltilmiş fatura bekleniyor.");
    }

    /// <summary>Satıcıdan ek (fark) fatura bekleniyor işareti.</summary>
    public async Task<(bool Success, string Message)> MarkWaitingForDifferenceAsync(int invoiceId, decimal beklenenFark, string? not, int userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var pi = await ctx.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (pi is null) return (false, "Fatura bulunamadı.");
        // There is no status check here, so any earlier decision and note on the invoice, even a
        // cancelled one, is overwritten.
        pi.DiscrepancyDecision = FARK_BEKLENIYOR;
        // The stored amount keeps its sign, but the texts show the absolute value: -150.456 is
        // stored as -150.46 and displayed as 150.46.
        pi.DiscrepancyAmount = Math.Round(beklenenFark, 2);
        pi.DiscrepancyNote = string.IsNullOrWhiteSpace(not)
            ? $"Satıcıdan {Math.Abs(beklenenFark):N2} TL tutarında fark faturası bekleniyor."
            : not.Trim();
        ctx.Denetle("Depo", "Update", "PurchaseInvoice", pi.Id, $"Fark faturası BEKLENİYOR: {pi.InvoiceNumber} — {Math.Abs(beklenenFark):N2} TL", pi.InvoiceNumber, "INFO");
        await ctx.SaveChangesAsync(ct);
        return (true, $"{pi.InvoiceNumber}: {Math.Abs(beklenenFark):N2} TL fark faturası bekleniyor olarak işaretlendi.");
    }

    /// <summary>
    /// Ana faturaya bağlı, fark tutarı kadar YENİ bir alış faturası (gider satırı, stok hareketi yok)
    /// oluşturur ve varsa muhasebe fişini keser.
    /// </summary>
    public async Task<(bool Success, string Message, int? FarkFaturasiId)> CreateDifferenceInvoiceAsync(
        int invoiceId, decimal farkTutari, decimal kdvOrani, string aciklama, int userId,
        CancellationToken ct = default)
    {
        // Only zero is refused. Negative amounts pass: the new invoice uses the absolute value,
        // while DiscrepancyAmount keeps the sign.
        if (farkTutari == 0) return (false, "Fark tutarı sıfır — fark faturası üretilmez.", null);
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The transaction spans both SaveChanges calls, so the header, the detail line and the
        // main-invoice update commit together. An early return disposes the uncommitted
        // transaction, which rolls it back.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        var ana = await ctx.PurchaseInvoices.Include(i => i.Details).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (ana is null) return (false, "Fatura bulunamadı.", null);
        // An existing non-deleted, non-cancelled invoice that already points at this one is
        // returned as success with its id, so a repeated call does not create a second difference
        // invoice.
        var zatenVar = await ctx.PurchaseInvoices.AsNoTracking()
            .Where(i => i.RelatedInvoiceId == invoiceId && !i.IsDeleted && i.Status != PurchaseInvoiceStatus.Cancelled)
            .Select(i => new { i.Id, i.InvoiceNumber }).FirstOrDefaultAsync(ct);
        if (zatenVar is not null) return (true, $"Bu faturanın fark faturası zaten var: {zatenVar.InvoiceNumber}.", zatenVar.Id);

        // kdvOrani is a percentage. For example, farkTutari -1000 with kdvOrani 20 gives tutar
        // 1000.00, kdv 200.00 and a total of 1200.00.
        var tutar = Math.Round(Math.Abs(farkTutari), 2);
        var kdv = Math.Round(tutar * kdvOrani / 100m, 2);
        // karşı hesap: ana faturanın hesap kodu dolu ilk satırı
        var muhasebeKod = ana.Details.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.AccountCode))?.AccountCode;
        // Supplier, currency, exchange rate, dates and order are copied from the main invoice. The
        // new invoice is created already Approved, with no discount.
        var fark = new PurchaseInvoice
        {
            InvoiceNumber = await DocSequence.NextAsync(ctx, "AFF", ana.InvoiceDate),
            SupplierInvoiceNumber = ana.SupplierInvoiceNumber,
            InvoiceDate = ana.InvoiceDate,
            DueDate = ana.DueDate,
            SupplierId = ana.SupplierId,
            SupplierBranchId = ana.SupplierBranchId,
            CurrencyId = ana.CurrencyId,
            ExchangeRate = ana.ExchangeRate,
            InvoiceTypeCode = ana.InvoiceTypeCode,
            CariAccountCode = ana.CariAccountCode,
            PurchaseOrderId = ana.PurchaseOrderId,
            SubTotal = tutar,
            DiscountAmount = 0,
            TaxAmount = kdv,
            TotalAmount = tutar + kdv,
            Status = PurchaseInvoiceStatus.Approved,
            MatchingStatus = InvoiceMatchingStatus.NotMatched,
            RelatedInvoiceId = ana.Id,
            DiscrepancyDecision = FARK_FATURASI,
            DiscrepancyAmount = Math.Round(farkTutari, 2),
            DiscrepancyNote = string.IsNullOrWhiteSpace(aciklama) ? $"{ana.InvoiceNumber} faturasının sipariş farkı" : aciklama.Trim(),
            Notes = $"FİYAT FARKI FATURASI — ana belge: {ana.InvoiceNumber}",
            IsActive = true,
        };
        ctx.PurchaseInvoices.Add(fark);
        // This first save assigns fark.Id, which the detail line and the main invoice's
        // RelatedInvoiceId both need.
        await ctx.SaveChangesAsync(ct);

        // A single expense line: no product, quantity 1, unit price and line total equal to the
        // net amount, and UnitId fixed at 1.
        ctx.PurchaseInvoiceDetails.Add(new PurchaseInvoiceDetail
        {
            InvoiceId = fark.Id,
            LineNumber = 1,
            ProductId = null,                 // stok HAREKETİ YOK — fark stok girişi değil
            LineType = "Expense",
            AccountCode = muhasebeKod,
            Description = $"Fiyat farkı — {ana.InvoiceNumber}",
            Quantity = 1,
            UnitId = 1,
            UnitPrice = tutar,
            LineTotal = tutar,
            TaxAmount = kdv,
            IsActive = true,
        });

        // ana faturaya bağla
        ana.DiscrepancyDecision = FARK_FATURASI;
        ana.DiscrepancyAmount = Math.Round(farkTutari, 2);
        // The main invoice now points to the new difference invoice, replacing any earlier
        // RelatedInvoiceId.
        ana.RelatedInvoiceId = fark.Id;
        ana.DiscrepancyNote = $"Fark faturası kesildi: {fark.InvoiceNumber} ({tutar + kdv:N2} TL)";
        ctx.Denetle("Depo", "Create", "PurchaseInvoice", fark.Id, $"FİYAT FARKI faturası üretildi: {fark.InvoiceNumber} ({tutar + kdv:N2} TL) — ana belge {ana.InvoiceNumber}", fark.InvoiceNumber, "INFO");
        await ctx.SaveChangesAsync(ct);
        // The commit comes before posting, so a failed or throwing post does not undo the invoice;
        // the returned message reports the problem instead.
        await tx.CommitAsync(ct);

        // muhasebe fişi
        var fisNotu = "";
        if (_posting is not null)
        {
            // An exception from posting is turned into message text, so the method still returns
            // success together with the new id.
            try
            {
                var fis = await _posting.PostPurchaseInvoiceAsync(fark.Id, userId, ct);
                fisNotu = fis.Success ? " Muhasebe fişi kesildi." : " 🔴 Fiş üretilemedi: " + fis.Error;
            }
            catch (Exception ex) { fisNotu = " 🔴 Fiş üretilemedi: " + ex.Message; }
        }
        return (true, $"Fiyat farkı faturası oluşturuldu: {fark.InvoiceNumber} — {tutar + kdv:N2} TL.{fisNotu}", fark.Id);
    }

    /// <summary>
    /// Satıcıdan gelen fark faturasını ana faturaya elle bağlar.
    /// </summary>
    public async Task<(bool Success, string Message)> LinkDifferenceInvoiceAsync(
        int anaFaturaId, int farkFaturaId, int userId, CancellationToken ct = default)
    {
        // A self-link is refused before any database access.
        if (anaFaturaId == farkFaturaId) return (false, "Fatura kendisine bağlanamaz.");
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var ana = await ctx.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == anaFaturaId, ct);
        var fark = await ctx.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == farkFaturaId, ct);
        if (ana is null || fark is null) return (false, "Fatura(lar) bulunamadı.");
        // Only the supplier is compared here; amounts, statuses and existing links are not checked
        // before the two invoices are tied together.
        if (ana.SupplierId != fark.SupplierId) return (false, "Fark faturası AYNI satıcıya ait olmalıdır.");
        // The link is set in both directions, matching what CreateDifferenceInvoiceAsync produces,
        // and the note quotes the linked invoice's TotalAmount as stored.
        fark.RelatedInvoiceId = ana.Id;
        fark.DiscrepancyDecision = FARK_FATURASI;
        ana.RelatedInvoiceId = fark.Id;
        ana.DiscrepancyDecision = FARK_FATURASI;
        ana.DiscrepancyNote = $"Beklenen fark faturası geldi ve bağlandı: {fark.InvoiceNumber} ({fark.TotalAmount:N2} TL)";
        ctx.Denetle("Depo", "Update", "PurchaseInvoice", ana.Id, $"Fark faturası bağlandı: {ana.InvoiceNumber} ile {fark.InvoiceNumber}", ana.InvoiceNumber, "INFO");
        await ctx.SaveChangesAsync(ct);
        return (true, $"{fark.InvoiceNumber}, {ana.InvoiceNumber} faturasına bağlandı.");
    }

    /// <summary>
    /// Accepting only sets the decision, the rounded amount and the trimmed note, which becomes
    /// null when not is null. The status and accounting state are not touched.
    /// </summary>
    public async Task<(bool Success, string Message)> AcceptAsync(int invoiceId, decimal fark, string? not, int userId,
        CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var inv = await ctx.PurchaseInvoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
        if (inv is null) return (false, "Fatura bulunamadı.");
        inv.DiscrepancyDecision = KABUL;
        inv.DiscrepancyAmount = Math.Round(fark, 2);
        inv.DiscrepancyNote = not?.Trim();
        await ctx.SaveChangesAsync(ct);
        return (true, "Fark kabul edildi olarak işaretlendi.");
    }
}
