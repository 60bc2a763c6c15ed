/*
 * Imports one outbox e-invoice as a sales invoice, with helpers for the import and for an
 * accounting preview. The import skips invoices already recorded by UUID or by number. It then
 * resolves the customer, currency and rate, billing address and a fallback VAT, and links delivery
 * notes, some of them pulled first by number. Finally it hands everything to BuildLinkIssueAsync
 * and, on success, learns the product matches. Each early exit returns the same result object with
 * either Error set or Success and Skipped set. The helpers below extract party identity, find
 * customers, pick candidate delivery notes and convert invoice lines.
 */
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Giden kutusundaki (Outbox) faturayı satış faturası olarak içeri aktarır.
/// </summary>
public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    /// <summary>
    /// Duplicates come back as Success plus Skipped rather than an error. Any exception is caught
    /// and its message becomes Error, so callers only inspect the result.
    /// </summary>
    public async Task<OutboxImportResult> ImportOutboxInvoiceWithMatchesAsync(
        string uuid,
        List<ProductMatchResult> matchedLines,
        List<int> linkedDeliveryNoteIds,
        List<string> pullDespatchNumbers,
        int? overrideCustomerId,
        string summaryVkn,
        string summaryTitle,
        int userId,
        CancellationToken ct = default)
    {
        // res is passed into ParaBirimiVeKurCozAsync and BuildLinkIssueAsync, which receive it and
        // may write to it, so it is shared across the whole import.
        var res = new OutboxImportResult();
        try
        {
            if (string.IsNullOrWhiteSpace(uuid)) { res.Error = "UUID boş."; return res; }

            // A short-lived context checks for the UUID before the remote detail call. Deleted or
            // cancelled invoices don't count, so a cancelled import can be brought in again.
            await using (var pre = await _contextFactory.CreateDbContextAsync(ct))
            {
                if (await pre.SalesInvoices.AnyAsync(i => i.EInvoiceUUID == uuid && !i.IsDeleted && i.Status != InvoiceStatus.Cancelled, ct))
                { res.Skipped = true; res.Success = true; return res; }
            }

            var dr = await _eInvoiceService.GetOutboxInvoiceDetailAsync(uuid, ct);
            if (!dr.IsSuccess || dr.Data == null) { res.Error = dr.Message ?? "Fatura detayı alınamadı."; return res; }
            var dto = dr.Data;

            // A missing Id becomes an empty string, which makes the number-based duplicate check
            // below not run.
            var invoiceNumber = (dto.Id ?? "").Trim();
            res.InvoiceNumber = invoiceNumber;
            // An unparsable or missing issue date falls back to today. That date then drives the
            // exchange rate.
            var invoiceDate = DateTime.TryParse(dto.IssueDate, out var dt) ? dt : DateTime.Today;
            var tip = FaturaTipiniCoz(dto);

            // This context serves every remaining lookup and is also passed to
            // BuildLinkIssueAsync.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Aynı evrak numarası zaten kayıtlı mı (UUID dışı, ör. taslak) → duplicate önle
            if (!string.IsNullOrEmpty(invoiceNumber)
                && await ctx.SalesInvoices.AnyAsync(i => i.InvoiceNumber == invoiceNumber && !i.IsDeleted && i.Status != InvoiceStatus.Cancelled, ct))
            { res.Skipped = true; res.Success = true; return res; }

            // Cari (ihracat: yurt dışı alıcı)
            var (party, fbVkn, fbTitle, ihracat) = CariPartisiniSec(dto, summaryVkn, summaryTitle);
            int customerId;
            // The manual choice is used only if it is positive and names an undeleted partner.
            // Otherwise the code falls back to automatic resolution, and CustomerCreated is set
            // only on that path.
            if (overrideCustomerId.HasValue && overrideCustomerId.Value > 0
                && await ctx.BusinessPartners.AnyAsync(b => b.Id == overrideCustomerId.Value && !b.IsDeleted, ct))
            {
                customerId = overrideCustomerId.Value; // kullanıcı manuel seçti
            }
            else
            {
                var (cid, created) = await ResolveOrCreateCustomerAsync(ctx, party, fbVkn, fbTitle, ct, ihracat);
                customerId = cid;
                res.CustomerCreated = created;
            }
            // Zero means neither the override nor resolution produced a customer. Export invoices
            // get their own message because the buyer must be chosen by hand.
            if (customerId == 0)
            { res.Error = ihracat ? "İhracat faturası: yurt dışı alıcı cari kartıyla eşleştirilemedi — 'Müşteri Değiştir' ile gerçek alıcıyı seçin (Gümrük Bakanlığı carisi AÇILMAZ)." : "Müşteri çözülemedi/oluşturulamadı."; return res; }

            // Para birimi + kur
            var (curOk, currencyId, kur, curCode) = await ParaBirimiVeKurCozAsync(ctx, dto, invoiceDate, res, ct);
            // res is returned as the currency helper left it; that helper received res.
            if (!curOk) return res;

            var billingAddressId = await ResolveBillingAddressIdAsync(ctx, customerId, ct);
            // Zero from the address helper means no billing address could be assigned.
            if (billingAddressId == 0) { res.Error = "Müşteriye fatura adresi atanamadı (şehir/ülke tanımı eksik)."; return res; }

            // Yedek KDV: en düşük oranlı aktif KDV
            var fallbackTaxId = await ctx.Set<Tax>().Where(t => t.IsActive && !t.IsDeleted).OrderBy(t => t.Rate).Select(t => t.Id).FirstOrDefaultAsync(ct);
            if (fallbackTaxId == 0) { res.Error = "Aktif KDV tanımı yok — içeri aktarım yapılamaz."; return res; }

            // Unmatched lines are dropped but still counted and passed on; the import needs at
            // least one matched line.
            var matched = matchedLines.Where(m => m.MatchedProductId.HasValue).ToList();
            var unmatchedCount = matchedLines.Count(m => !m.MatchedProductId.HasValue);
            if (matched.Count == 0) { res.Error = "Eşleşmiş kalem yok — en az bir ürün eşleştirin."; return res; }

            // İrsaliye numaraları önce e-Dönüşüm'den çekilip DB'ye yazılır.
            var dnIds = new List<int>();
            if (pullDespatchNumbers != null)
            {
                // Blank numbers and repeats are skipped. A pull that fails or returns a
                // non-positive id is dropped without an error.
                foreach (var dn in pullDespatchNumbers.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())
                {
                    var (ok, idn, _) = await PullDespatchByNumberAsync(dn.Trim(), userId, customerId, ct);
                    if (ok && idn > 0) dnIds.Add(idn);
                }
            }
            // Caller-supplied ids are appended and may repeat pulled ones; the query below removes
            // those repeats.
            if (linkedDeliveryNoteIds != null) dnIds.AddRange(linkedDeliveryNoteIds);
            // Re-reading the database keeps only existing, non-cancelled notes and removes
            // duplicate ids. An empty list skips the query.
            var linkedDnIds = dnIds.Count > 0
                ? await ctx.Set<DeliveryNote>().Where(d => dnIds.Contains(d.Id) && d.Status != DeliveryNoteStatus.Cancelled).Select(d => d.Id).Distinct().ToListAsync(ct)
                : new List<int>();

            var sonuc = await BuildLinkIssueAsync(ctx, dto, customerId, currencyId, matched, unmatchedCount,
                billingAddressId, fallbackTaxId, uuid, invoiceNumber, invoiceDate, tip, curCode, kur,
                linkedDnIds, userId, res, ct);

            // Başarılı aktarımda ürün eşleşmelerini öğren
            if (sonuc.Success && !sonuc.Skipped && string.IsNullOrEmpty(sonuc.Error))
                await EslesmeleriOgrenAsync(customerId, matched);

            return sonuc;
        }
        catch (Exception ex) { res.Error = ex.Message; return res; }
    }

    /// <summary>
    /// Read-only preview on its own context; unmatched lines are left out, as in the import.
    /// </summary>
    public async Task<AccountingPreview> ComputeSalesAccountingPreviewAsync(
        List<ProductMatchResult> matchedLines, int customerId, string customerName, bool isExport = false, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var matched = matchedLines.Where(m => m.MatchedProductId.HasValue).ToList();
        return await BuildSalesAccountingPreviewAsync(ctx, customerId, customerName, matched, ct, isExport);
    }

    // ── Yardımcılar ──────────────────────────────────────────────────────────

    private static void WriteDespatchDebug(string line)
    {
        // Appends debug lines under the application's base directory. Any IO failure is swallowed
        // so logging can't break the caller.
        try
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "VeriGocLog");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "despatch_match_debug.log"), "\n" + line);
        }
        catch { }
    }

    /// <summary>
    /// Falls back to the code itself when the account is missing or its name is blank.
    /// </summary>
    private static async Task<string> AccountNameAsync(CyriviaDbContext ctx, string code, CancellationToken ct)
    {
        var name = await ctx.GeneralLedgerAccounts.Where(a => a.AccountCode == code).Select(a => a.AccountName).FirstOrDefaultAsync(ct);
        return string.IsNullOrWhiteSpace(name) ? code : name;
    }

    /// <summary>
    /// Candidates delivered from 45 days before to 2 days after the invoice date, e.g. an invoice
    /// on the 50th day of a year gives days 5–52. Fully invoiced and cancelled notes are excluded;
    /// at most 25 are returned, newest first.
    /// </summary>
    private async Task<List<DeliveryNoteOption>> FindMatchingDeliveryNotesAsync(
        CyriviaDbContext ctx, int customerId, DateTime invoiceDate, CancellationToken ct)
    {
        var from = invoiceDate.AddDays(-45);
        var to = invoiceDate.AddDays(2);
        return await ctx.Set<DeliveryNote>()
            .Where(dn => dn.CustomerId == customerId
                && !dn.IsFullyInvoiced
                && dn.Status != DeliveryNoteStatus.Cancelled
                && dn.DeliveryDate >= from && dn.DeliveryDate <= to)
            .OrderByDescending(dn => dn.DeliveryDate)
            .Select(dn => new DeliveryNoteOption
            {
                Id = dn.Id,
                DeliveryNoteNumber = dn.DeliveryNoteNumber,
                DeliveryDate = dn.DeliveryDate,
                ItemCount = dn.Details.Count
            })
            .Take(25)
            .ToListAsync(ct);
    }

    private static (string? vkn, string title) ExtractVknTitle(PartyDto? party)
    {
        if (party == null) return (null, "Bilinmeyen Müşteri");
        // Önce VKN/TCKN şemalı kimlik; yoksa ilk kimlik (yalnız rakamlardan oluşuyorsa)
        var first = party.PartyIdentifications?.FirstOrDefault()?.Id.Value?.Trim();
        // The first identifier is kept only if it is non-empty and all digits, so "AB123" becomes
        // null.
        if (first != null && (first.Length == 0 || !first.All(char.IsDigit))) first = null;
        // A VKN or TCKN scheme identifier wins over the first-identifier fallback.
        var vkn = party.PartyIdentifications?.FirstOrDefault(x => x.Id.SchemeId == "VKN" || x.Id.SchemeId == "TCKN")?.Id.Value?.Trim() ?? first;
        var title = party.PartyName?.Name?.Trim() ?? "";
        // Title falls back from party name to person name, then to the VKN, then to the default
        // text.
        if (string.IsNullOrWhiteSpace(title) && party.Person != null)
            title = $"{party.Person.FirstName} {party.Person.FamilyName}".Trim();
        if (string.IsNullOrWhiteSpace(title)) title = vkn ?? "Bilinmeyen Müşteri";
        return (vkn, title);
    }

    private static async Task<int> FindCustomerIdAsync(CyriviaDbContext ctx, string vkn, string title, CancellationToken ct, bool ihracat = false)
    {
        // Both constants are compared after DigitsOnly; if either matches, the tax number is
        // ignored and only the title lookup runs.
        var dv = DigitsOnly(vkn);
        if (dv == GumrukVkn || dv == YurtDisiDummyVkn) vkn = null;
        if (!string.IsNullOrWhiteSpace(vkn))
        {
            // The lookup compares the tax number as passed in, not its digit-only form.
            var id = await ctx.BusinessPartners.Where(b => b.TaxNumber == vkn && !b.IsDeleted).Select(b => b.Id).FirstOrDefaultAsync(ct);
            if (id > 0) return id;
        }
        // Exact company-name match; only export invoices go on to IhracatUnvanEslesmesiAsync,
        // others return 0.
        var idByTitle = await ctx.BusinessPartners.Where(b => b.CompanyName == title && !b.IsDeleted).Select(b => b.Id).FirstOrDefaultAsync(ct);
        if (idByTitle > 0) return idByTitle;
        return ihracat ? await IhracatUnvanEslesmesiAsync(ctx, title, ct) : 0;
    }

    /// <summary>
    /// Cari hesap kodu: "120" ile başlayıp "." ya da "-" içeren alt hesap kodu aynen kalır;
    /// diğer durumlarda toplam 120 kullanılır.
    /// </summary>
    private static string ResolveCariSub120(string partnerCode)
    {
        // "120.01.005" and "120-3" are kept. "120", "1201" and "320-01" all become "120"; null
        // becomes "120".
        var c = (partnerCode ?? "").Trim();
        var underscore120 = c.Length > 3 && c.StartsWith("120") && (c.Contains('.') || c.Contains('-'));
        return underscore120 ? c : "120"; // toplam 120 (kodsuz / 120-dışı)
    }

    // ── Kalem dönüştürme ─────────────────────────────────────────────────────
    private static List<IncomingLineItem> ConvertLines(InvoiceDto invoice)
    {
        var items = new List<IncomingLineItem>();
        // A null line collection yields an empty list.
        if (invoice.InvoiceLines == null) return items;
        int lineNo = 1;
        foreach (var line in invoice.InvoiceLines)
        {
            var tax = line.TaxTotal?.TaxSubtotals?.FirstOrDefault();
            // Ad alanı çoğu REST yanıtında SKU ile aynı: ad boşsa ya da SKU ile aynıysa
            // gerçek ürün adı Açıklama'dadır — açıklama ada alınır.
            var parsedName = line.Item?.Name?.Trim();
            var rawDesc = line.Item?.Description?.Trim();
            var itemSku = line.Item?.SellersItemIdentification?.Id?.Trim();
            var productName = (string.IsNullOrWhiteSpace(parsedName)
                || (!string.IsNullOrEmpty(itemSku) && string.Equals(parsedName, itemSku, StringComparison.OrdinalIgnoreCase)))
                && !string.IsNullOrWhiteSpace(rawDesc)
                ? rawDesc
                : (string.IsNullOrWhiteSpace(parsedName) ? (rawDesc ?? $"Kalem {lineNo}") : parsedName);
            // Satır iskontoları (Cac:AllowanceCharge ChargeIndicator=false) ve satır masrafları (true) ayrı ayrı
            var discount = line.AllowanceCharges?.Where(a => !a.ChargeIndicator).Sum(a => a.Amount) ?? 0m;
            var charge = line.AllowanceCharges?.Where(a => a.ChargeIndicator).Sum(a => a.Amount) ?? 0m;
            var qty = line.InvoicedQuantity?.Value ?? 0m;
            var price = line.Price?.PriceAmount ?? 0m;

            // Satır toplamı: LineExtensionAmount brüt tutara (miktar × fiyat) eşitse
            // net = brüt − iskonto + masraf; değilse LineExtensionAmount net kabul edilir.
            var lineExt = line.LineExtensionAmount;
            // Example: qty 10, price 5, discount 5. If the extension is 50, it matches the gross
            // amount within 0.05, so gross is 50 and net is 45. If the extension is 45, it is
            // taken as net, so gross is 45+5=50 and net is 45. A non-positive qty×price is treated
            // as gross.
            var brutExt = qty * price;
            var isGross = brutExt <= 0m || Math.Abs(lineExt - brutExt) <= 0.05m;
            var grossTotal = isGross ? lineExt : lineExt + discount - charge;
            var lineTotal = discount + charge > 0m
                ? (isGross ? lineExt - discount + charge : lineExt)
                : lineExt;

            // lineNo advances inside the initializer, so lines are numbered 1, 2, 3 in document
            // order.
            items.Add(new IncomingLineItem
            {
                LineNumber = lineNo++,
                SellerProductCode = line.Item?.SellersItemIdentification?.Id,
                BuyerProductCode = line.Item?.BuyersItemIdentification?.Id,
                ProductName = productName,
                Description = (rawDesc != null && !string.Equals(rawDesc, productName, StringComparison.OrdinalIgnoreCase))
                    ? rawDesc : null,
                // Kalem bazlı not (ilk dolu not)
                LineNote = line.Notes?.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim(),
                Quantity = qty,
                UnitCode = line.InvoicedQuantity?.UnitCode ?? "C62",
                UnitPrice = price,
                LineTotal = lineTotal,          // net (satır iskonto/masraf sonrası)
                GrossLineTotal = grossTotal,    // brüt
                DiscountAmount = discount,      // satır iskonto
                ChargeAmount = charge,          // satır masraf
                TaxAmount = line.TaxTotal?.TaxAmount ?? 0m,
                TaxPercent = tax?.Percent ?? 0m,
            });
        }
        // Every invoice line produces one item; none are filtered. Description is filled only when
        // it differs from the chosen name. The unit defaults to C62, the UN/ECE code for "one".
        // The tax percent comes from the first subtotal only.
        return items;
    }
}
