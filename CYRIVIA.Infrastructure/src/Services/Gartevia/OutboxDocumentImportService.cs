/*
 * Previews one outgoing e-invoice, identified by UUID, before it is imported into the local sales
 * records. It returns a result object instead of throwing. The preview first rejects a UUID or
 * invoice number already held by a live invoice. It then fetches the UBL detail, resolves the
 * customer and matches the lines to products. Finally it totals the amounts, builds an accounting
 * preview and links despatch references to local or remote delivery notes. The private static
 * helpers resolve the invoice type, currency and rate, due date, unit conversion and warehouse
 * guesses.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Despatch;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Infrastructure.Services.Warehouse;
using IhracatKategori = CYRIVIA.Domain.Entities.MDM.EInvoiceScenario;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// OUTBOX (SatisFaturalari) → yerel sistem "İçeri Al".
/// UUID ile tek fatura önizlemesi.
/// </summary>
public partial class OutboxDocumentImportService : IOutboxDocumentImportService
{
    /// <summary>
    /// Carries the resolved invoice type code, the profile category and, for withholding invoices,
    /// the withholding percent and tax type code. Both withholding values stay null when they do
    /// not apply.
    /// </summary>
    private sealed record FaturaTipi(string TypeCode, IhracatKategori Kategori, decimal? TevkifatOrani, string? TevkifatKodu);

    private static FaturaTipi FaturaTipiniCoz(InvoiceDto dto)
    {
        var tip = (dto.InvoiceTypeCode ?? "").Trim().ToUpperInvariant();
        // Checks run in this order, so a type text containing both IADE and TEVKIFAT resolves to
        // IADE. Unknown or empty text falls through to SATIS.
        var typeCode = tip.Contains("IADE") ? "IADE"
                     : tip.Contains("TEVKIFAT") ? "TEVKIFAT"
                     : tip.Contains("IHRACKAYITLI") ? "IHRACKAYITLI"
                     : tip.Contains("ISTISNA") ? "ISTISNA"
                     : tip.Contains("OZELMATRAH") ? "OZELMATRAH"
                     : "SATIS";

        var profile = (dto.ProfileId ?? "").Trim().ToUpperInvariant();
        // The profile is matched the same way, by substring in a fixed order, with Ticari as the
        // default for an empty or unrecognised profile.
        var kategori = profile.Contains("IHRACAT") ? IhracatKategori.Ihracat
                     : profile.Contains("YOLCUBERABER") ? IhracatKategori.YolcuBeraberi
                     : profile.Contains("EARSIV") ? IhracatKategori.EArsiv
                     : profile.Contains("TEMEL") ? IhracatKategori.Temel
                     : IhracatKategori.Ticari;

        decimal? tevOran = null;
        string? tevKod = null;
        // The rate is read from the raw type text, not from typeCode. An IADE invoice whose text
        // also contains TEVKIFAT still gets a withholding rate.
        if (tip.Contains("TEVKIFAT") && dto.WithholdingTaxTotals != null)
        {
            // Only the first subtotal with a positive percent is taken. Zero percents are skipped,
            // so the rate and code stay null if every subtotal is zero.
            var sub = dto.WithholdingTaxTotals.SelectMany(t => t.TaxSubtotals).FirstOrDefault(s => s.Percent > 0);
            tevOran = sub?.Percent;
            tevKod = sub?.TaxCategory.TaxScheme.TaxTypeCode;
        }

        return new FaturaTipi(typeCode, kategori, tevOran, tevKod);
    }

    /// <summary>
    /// The caller must check ok before using the other values. On failure, res.Error is set and the
    /// tuple carries currency id 0 and rate 1.
    /// </summary>
    private static async Task<(bool ok, int currencyId, decimal kur, string curCode)> ParaBirimiVeKurCozAsync(
        CyriviaDbContext ctx, InvoiceDto dto, DateTime invoiceDate, OutboxImportResult res, CancellationToken ct)
    {
        // An empty code is treated as TRY. TRL is accepted as a TRY alias, and only these two may
        // fall back to the default currency.
        var curCode = (string.IsNullOrWhiteSpace(dto.DocumentCurrencyCode) ? "TRY" : dto.DocumentCurrencyCode).Trim().ToUpperInvariant();
        bool isTry = curCode == "TRY" || curCode == "TRL";
        var currency = await ctx.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == curCode, ct);
        if (currency == null && isTry)
            currency = await ctx.Currencies.FirstOrDefaultAsync(c => c.IsDefault, ct);
        if (currency == null)
        {
            res.Error = isTry
                ? "Varsayılan para birimi (TRY) tanımlı değil."
                : $"Para birimi '{curCode}' tanımlı değil — Tanımlar'dan ekleyin (belge varsayılan para birimine DÜŞÜRÜLMEZ).";
            return (false, 0, 1m, curCode);
        }

        decimal kur = 1m;
        // A TRY document keeps rate 1. A foreign currency takes the pricing rate, then the tax
        // rate, then the stored table. Zero or negative values count as missing.
        if (!isTry)
        {
            // Öncelik: 1) UBL'deki kalem kuru (ödeme) 2) UBL vergi kuru 3) kayıtlı Döviz Kurları.
            kur = dto.PricingExchangeRate?.CalculationRate ?? dto.TaxExchangeRate?.CalculationRate ?? 0m;
            if (kur <= 0m)
            {
                // Belge tarihine EN YAKIN (≤ fatura tarihi) kur — UBL'de kur yoksa
                // FC tutarı TL'ye düşmesin diye DB'de kayıtlı kur kullanılır (Döviz Kurları sayfası sorumluluğu).
                var curId = currency.Id;
                // Takes the latest non-deleted rate dated on or before the invoice date, with the
                // higher Id winning when two rows share a date. For example, a USD invoice dated
                // on a day with no rate uses the nearest earlier day.
                var dbKur = await ctx.ExchangeRates
                    .Where(r => r.CurrencyId == curId && !r.IsDeleted && r.RateDate <= invoiceDate)
                    .OrderByDescending(r => r.RateDate).ThenByDescending(r => r.Id)
                    .Select(r => (decimal?)r.Rate)
                    .FirstOrDefaultAsync(ct);
                kur = dbKur ?? 0m;
            }
            // A foreign document with no usable rate fails rather than being booked at rate 1.
            if (kur <= 0m)
            {
                res.Error = $"Dövizli belge ({curCode}): ne UBL'de kur var ne Döviz Kurları'nda {invoiceDate:dd.MM.yyyy} " +
                            $"tarihli kayıt — kur 1 YAZILMAZ. Döviz Kurları sayfasından {curCode} kurunu girip yeniden deneyin.";
                return (false, 0, 1m, curCode);
            }
        }

        return (true, currency.Id, kur, curCode);
    }

    private static async Task<DateTime> VadeTarihiAsync(CyriviaDbContext ctx, int customerId, DateTime invoiceDate, CancellationToken ct)
    {
        var vadeGun = await ctx.BusinessPartners.Where(b => b.Id == customerId).Select(b => b.PaymentDueDays).FirstOrDefaultAsync(ct);
        // A missing customer, or a null, zero or negative due-day value, gives 30 days. For
        // example, 45 due days on an invoice dated on the 1st gives a due date 45 days later.
        return invoiceDate.AddDays(vadeGun > 0 ? vadeGun!.Value : 30);
    }

    /// <summary>
    /// AnaBirim maps product id to its stocked unit id. KoliIciAdet maps product id to a per-box
    /// quantity, used only for box units.
    /// </summary>
    private sealed record BirimVerisi(
        List<Unit> Birimler,
        List<ProductUnitConversion> Pucs,
        Dictionary<int, int> AnaBirim,
        Dictionary<int, int> KoliIciAdet);

    /// <summary>Müşteri birimi ile ana (stoklu) birim farklıysa emniyetli dönüşüm.
    /// Dönüşüm yoksa müşteri birimi korunur.</summary>
    private static (decimal qty, int unitId, decimal oran) BirimEmniyetCevrimi(
        ProductMatchResult m, BirimVerisi bv, List<string> cevrilemeyenBirimler)
    {
        var s = m.SourceLine!;
        int pid = m.MatchedProductId!.Value;
        // With no stocked unit on record, the matched unit is used, then unit id 1.
        int stokBirim = bv.AnaBirim.TryGetValue(pid, out var ab) ? ab : (m.MatchedUnitId ?? 1);
        decimal qty = s.Quantity;
        // The customer unit is looked up by code, case-insensitively. An unknown code keeps the
        // quantity unconverted on the matched unit.
        var musteriBirim = bv.Birimler.FirstOrDefault(u => u.UnitCode.Equals(s.UnitCode ?? "", StringComparison.OrdinalIgnoreCase));
        if (musteriBirim == null)
            return (qty, m.MatchedUnitId ?? stokBirim, 1m);
        if (musteriBirim.Id == stokBirim)
            return (qty, stokBirim, 1m);

        // Only conversions belonging to this product are passed to the helper.
        decimal? cevrilen = UnitConversionHelper.Convert(qty, musteriBirim.Id, stokBirim,
            bv.Pucs.Where(c => c.ProductId == pid), bv.Birimler);
        var mCode = (musteriBirim.UnitCode ?? "").Trim().ToUpperInvariant();
        // The box fallback is used only when the helper gives nothing usable and the code is KOL,
        // KOLI or KOLİ. For example, 5 boxes with 12 per box gives 60.
        if ((cevrilen == null || cevrilen.Value <= 0) && (mCode == "KOL" || mCode == "KOLI" || mCode == "KOLİ")
            && bv.KoliIciAdet.TryGetValue(pid, out var ic))
            cevrilen = qty * ic;

        // The returned ratio is converted quantity over source quantity, so 60 from 5 gives 12. A
        // zero source quantity never reaches this division.
        if (cevrilen != null && cevrilen.Value > 0 && qty > 0)
            return (cevrilen.Value, stokBirim, cevrilen.Value / qty);

        // An unconvertible line keeps the customer's own unit and quantity, and its code, or its
        // Id when the code is empty, is reported to the caller.
        cevrilemeyenBirimler.Add(mCode.Length == 0 ? $"Id:{musteriBirim.Id}" : mCode);
        return (qty, musteriBirim.Id, 1m);
    }

    private async Task EslesmeleriOgrenAsync(int customerId, List<ProductMatchResult> matched)
    {
        // Learning needs a stored customer id, so new customers are skipped entirely.
        if (customerId <= 0) return; // YENI MUSTERI: henuz ID yok
        foreach (var m in matched)
        {
            if (m.MatchedProductId.HasValue && m.SourceLine != null)
            {
                // Each save is wrapped separately, so one failing line neither stops the rest nor
                // fails the import.
                try { await _importService.SaveProductMatchAsync(customerId, m.SourceLine.SellerProductCode ?? "", (m.SourceLine.ProductName ?? "").Trim(), m.MatchedProductId.Value); }
                catch { /* öğrenme opsiyonel */ }
            }
        }
    }
    /// <summary>
    /// The address is scored against every warehouse except the excluded one. A code found in the
    /// combined title and address text scores 3. Each distinguishing name token found in the title
    /// scores 2, and each location token found in the address scores 1.
    /// </summary>
    private static int? SuggestWarehouseByAddress(string title, string addr,
        List<WarehouseAddr> warehouses, int? excludeWarehouseId = null)
    {
        // Tam token eşleşmesi (unvan ve adres metni).
        var titleTok = AddressTokens(title);
        var addrTok = AddressTokens(addr);
        bool hasName = titleTok.Count > 0 || addrTok.Count > 0;
        if (!hasName) return null;
        var titleNorm = NormalizeForCodeMatch(title + " " + addr); // tireli/boşluklu kodlar (ist-015 → IST015)

        // best and second track the top two scores. A later warehouse that ties best raises second
        // to the same value, so a tie is rejected below.
        int best = 0, bestId = 0, second = 0;
        foreach (var w in warehouses)
        {
            if (excludeWarehouseId.HasValue && w.Id == excludeWarehouseId.Value) continue;
            int score = 0;

            // Depo kodu belgenin metninde geçiyorsa
            var codeNorm = NormalizeForCodeMatch(w.Code);
            // Codes under 3 characters count only when they are exactly 2 characters with a
            // letter, so a 2-digit code never scores.
            if ((codeNorm.Length >= 3 || (codeNorm.Length == 2 && codeNorm.Any(char.IsLetter)))
                && titleNorm.Contains(codeNorm)) score += 3;
            // Depo adındaki AYIRT EDİCİ tokenler (stopword'lerden arındırılmış) unvanda geçince puan alır.
            var distTok = Discriminating(AddressTokens(w.Name));
            score += 2 * distTok.Count(titleTok.Contains);
            // Şehir/ilçe/adres parçası adreste geçtiyse ("depo" stopword — genel kelime ile şişmez)
            var locTok = Discriminating(AddressTokens(w.City + " " + w.District + " " + w.Address));
            score += locTok.Count(addrTok.Contains);
            if (score > best) { second = best; best = score; bestId = w.Id; }
            else if (score > second) second = score;
        }
        // Kesinlik: güçlü eşleşme (depo kodu gibi 3p) tek başına kabul; zayıf olanda (≥2p) birinci, ikinciden 2p önde olsun.
        if (best >= 3 && best > second) return bestId;
        if (best >= 2 && best - second >= 2) return bestId;
        return null;
    }

    // Türkçe-farkında tokenleyici: harf/rakam dışını boşluğa çevirir, en az 3 karakterli tokenleri toplar.
    private static HashSet<string> AddressTokens(string? s)
    {
        var set = new HashSet<string>();
        if (string.IsNullOrWhiteSpace(s)) return set;
        // Every character that is not a letter or digit becomes a space after normalisation.
        // Tokens shorter than 3 characters are then dropped.
        var cleaned = new string(WarehouseAddressComparer.Norm(s).Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        foreach (var t in cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (t.Length >= 3) set.Add(t);
        return set;
    }

    /// <summary>
    /// Removes stopwords so that generic words add nothing to a score.
    /// </summary>
    private static HashSet<string> Discriminating(HashSet<string> tokens) => tokens.Where(t => !AddressStopwords.Contains(t)).ToHashSet();

    // Kod eşleştirme için harf+rakam normalize (ist-015 → IST015)
    private static string NormalizeForCodeMatch(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Drops separators entirely, so codes written with hyphens or spaces compare equal.
        return new string(WarehouseAddressComparer.Norm(s).Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Kalem notundaki "Lot:" ifadesinden sonraki metni döndürür; yoksa null.
    /// </summary>
    private static string? ExtractLotFromNote(string? lineNote)
    {
        if (string.IsNullOrWhiteSpace(lineNote)) return null;

        var text = lineNote.Trim();
        // Only the first "Lot:" counts, and everything after it is returned. For example, "Paket
        // Lot: AB12 " gives "AB12".
        var idx = text.IndexOf("Lot:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;

        var rest = text.Substring(idx + 4).Trim();
        return string.IsNullOrWhiteSpace(rest) ? null : rest;
    }


    // ------------------------------------------------------------------
    // Adım 1: Önizleme — Outbox'taki faturayı çek, DB'de var mı kontrol et
    // ------------------------------------------------------------------
    public async Task<OutboxInvoicePreviewResult> PreviewOutboxInvoiceAsync(
        string uuid, string? summaryVkn = null, string? summaryTitle = null, CancellationToken ct = default)
    {
        // Every outcome, including thrown exceptions, is returned through this object. Success is
        // set only after all the steps below complete.
        var res = new OutboxInvoicePreviewResult { Uuid = uuid };
        try
        {
            if (string.IsNullOrWhiteSpace(uuid)) { res.Error = "UUID boş."; return res; }

            // The context is created per call and disposed when the method returns.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Zaten var mı? (UUID)
            var uuidVar = await ctx.SalesInvoices.AnyAsync(i => i.EInvoiceUUID == uuid && !i.IsDeleted && i.Status != InvoiceStatus.Cancelled, ct);
            if (uuidVar)
            {
                res.Skipped = true;
                res.Error = "Bu fatura zaten içeri alınmış.";
                return res;
            }

            // Detayı çek
            var detail = await _eInvoiceService.GetOutboxInvoiceDetailAsync(uuid, ct);
            // A failed or empty detail fetch ends the preview with the service message, or a
            // default text when none is given.
            if (!detail.IsSuccess || detail.Data == null)
            {
                res.Error = detail.Message ?? "Fatura detayı alınamadı.";
                return res;
            }

            var dto = detail.Data;
            res.InvoiceNumber = (dto.Id ?? "").Trim();
            // An unparseable issue date falls back to today, and that date drives the despatch
            // date fallback below.
            res.InvoiceDate = DateTime.TryParse(dto.IssueDate, out var d) ? d : DateTime.Today;
            res.CurrencyCode = string.IsNullOrWhiteSpace(dto.DocumentCurrencyCode) ? "TRY" : dto.DocumentCurrencyCode;
            // Only the type code is kept here. The currency and rate are not resolved during
            // preview.
            res.InvoiceTypeCode = FaturaTipiniCoz(dto).TypeCode;

            // Numara zaten sistemde var mı? İptal edilmemiş aynı numaralı kayıt varsa atla.
            if (!string.IsNullOrEmpty(res.InvoiceNumber))
            {
                // This check excludes cancelled and deleted invoices, so any other record with the
                // same number blocks the import.
                var numaraVar = await ctx.SalesInvoices.AnyAsync(i => i.InvoiceNumber == res.InvoiceNumber && !i.IsDeleted && i.Status != InvoiceStatus.Cancelled, ct);
                if (numaraVar)
                {
                    res.Skipped = true;
                    res.Error = "Aynı numaralı fatura zaten var.";
                    return res;
                }
            }

            // Cari: özet bilgisi → UBL taraf bilgisi → yedek değerler
            var (customerParty, fallbackVkn, fallbackTitle, ihracat) = CariPartisiniSec(dto, summaryVkn, summaryTitle);
            // The summary values passed in act as fallbacks when the UBL party lacks a tax number
            // or has only the placeholder title.
            res.IsExport = ihracat;
            var (vkn, title) = ExtractVknTitle(customerParty);
            if (string.IsNullOrWhiteSpace(vkn)) vkn = fallbackVkn?.Trim();
            if ((string.IsNullOrWhiteSpace(title) || title == "Bilinmeyen Müşteri") && !string.IsNullOrWhiteSpace(fallbackTitle))
                title = fallbackTitle.Trim();
            res.CustomerVkn = vkn ?? "";
            res.CustomerName = title;

            // Cari zaten var mı?
            int customerId = await FindCustomerIdAsync(ctx, vkn, title, ct, ihracat);
            // Zero means no customer was found. Name-based suggestions are then offered only when
            // a real title exists.
            res.CustomerId = customerId;
            res.CustomerExists = customerId > 0;
            // Cariyi bulamazsak veri tabanındaki benzer cari önerilerini ver
            if (customerId == 0 && !string.IsNullOrWhiteSpace(title) && title != "Bilinmeyen Müşteri")
                res.CustomerSuggestions = await FindCustomerSuggestionsAsync(ctx, title, ct);

            // Matching uses the customer's previously learned matches only when the customer
            // already exists.
            var incoming = ConvertLines(dto);
            // Müşteri biliniyorsa eşleştirmede bu müşterinin önceki eşleşmeleri de kullanılır.
            res.MatchedLines = await _importService.MatchProductsAsync(incoming, customerId > 0 ? (int?)customerId : null);

            // Toplamlar — LegalMonetaryTotal yoksa satırlardan hesapla
            res.Subtotal = incoming.Sum(l => l.LineTotal);
            // Tax comes from the header totals when present, otherwise from the line sums. The
            // payable amount overrides subtotal plus tax when it is given.
            res.TaxAmount = (dto.TaxTotals?.Count > 0) ? dto.TaxTotals.Sum(t => t.TaxAmount) : incoming.Sum(l => l.TaxAmount);
            res.TotalAmount = dto.LegalMonetaryTotal?.PayableAmount ?? (res.Subtotal + res.TaxAmount);

            // Muhasebe önizlemesi
            var matched = res.MatchedLines.Where(m => m.MatchedProductId.HasValue).ToList();
            // Only lines matched to a product feed the accounting preview.
            res.AccountingPreview = await BuildSalesAccountingPreviewAsync(ctx, customerId, title, matched, ct, ihracat);

            // === İrsaliye ref'leri (varsa) ===
            if (dto.DespatchDocumentReferences != null)
            {
                foreach (var dr in dto.DespatchDocumentReferences)
                {
                    var no = dr.Id?.Trim();
                    if (string.IsNullOrEmpty(no)) continue;
                    // Empty and duplicate reference numbers are skipped, so each number appears
                    // once.
                    if (res.DespatchReferences.Any(x => x.Number == no)) continue;
                    var issue = DateTime.TryParse(dr.IssueDate, out var dISO) ? (DateTime?)dISO : null;
                    // A cancelled local delivery note does not count as a match. Zero in
                    // LocalDeliveryNoteId means no local note.
                    var localDnId = await ctx.Set<CYRIVIA.Domain.Entities.Sales.DeliveryNote>()
                        .Where(dn => dn.DeliveryNoteNumber == no && dn.Status != DeliveryNoteStatus.Cancelled)
                        .Select(dn => (int?)dn.Id)
                        .FirstOrDefaultAsync(ct);

                    res.DespatchReferences.Add(new OutboxDespatchRef
                    {
                        Number = no,
                        IssueDate = issue ?? res.InvoiceDate,
                        LocalDeliveryNoteId = localDnId ?? 0
                    });
                }
            }

            // === Outbox despatch listesinden Gartevia UUID + tarihi al ===
            // Yerelde bulunmayan ref'ler için son 2 yıllık giden irsaliyeler numara filtresiyle
            // tek çağrıda sorgulanır, ardından tam numara ile eşleştirilir.
            var nonLocal = res.DespatchReferences.Where(r => r.LocalDeliveryNoteId == 0).ToList();
            // The remote lookup runs only for references with no local note. Its failures are
            // written to the despatch log and do not fail the preview.
            if (nonLocal.Count > 0)
            {
                try
                {
                    var bulkRes = await _eDespatchService.GetOutboxDespatchesAsync(
                        DateTime.Today.AddYears(-2),
                        DateTime.Today.AddDays(2),
                        0,
                        500,
                        nonLocal.Select(r => r.Number),
                        ct);

                    if (bulkRes.IsSuccess && bulkRes.Data != null)
                    {
                        foreach (var dr in nonLocal)
                        {
                            // A found despatch records its UUID and replaces the issue date when
                            // the remote date is present.
                            var match = FindDespatchByNumber(bulkRes.Data, dr.Number);
                            if (match != null)
                            {
                                dr.FoundInGartevia = true;
                                dr.OutboxUuid = match.Uuid;
                                if (match.DespatchDate != null) dr.IssueDate = match.DespatchDate.Value;
                            }
                        }
                        // Bulunamayan numara varsa aranan ve dönen numaralar teşhis için yazılır.
                        if (nonLocal.Any(r => !r.FoundInGartevia))
                            WriteDespatchDebug($"[{res.InvoiceNumber}] Aranan(numara-filtre)=[{string.Join(" | ", nonLocal.Select(x => x.Number))}]  GARTEVIA({bulkRes.Data.Count})=[{string.Join(" | ", bulkRes.Data.Take(60).Select(x => x.DespatchNumber))}]");
                    }
                    else
                        WriteDespatchDebug($"[{res.InvoiceNumber}] GARTEVIA giden listesi BAŞARISIZ: IsSuccess={bulkRes.IsSuccess} Msg={bulkRes.Message}");
                }
                catch (Exception ex)
                {
                    // Sessizce yutma — teşhis dosyasına düş
                    WriteDespatchDebug($"[{res.InvoiceNumber}] SORGU HATASI: {ex.Message}");
                }
            }

            res.Success = true;
            return res;
        }
        catch (Exception ex)
        {
            // The message is passed to the caller, and Success stays false.
            res.Error = ex.Message;
            return res;
        }
    }
}
