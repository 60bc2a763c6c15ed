/*
 * Shared state and helpers for bringing outgoing e-documents back into the local database:
 * choosing the customer party, resolving or creating the customer, its billing address and its
 * receivable account, loading unit data, and writing the sales invoice. Every helper works on a
 * CyriviaDbContext supplied by the caller, and several call SaveChangesAsync themselves so a new
 * row has its Id before the next step uses it. BuildLinkIssueAsync needs the customer id and
 * billing address id those helpers produce. It marks the linked delivery notes as invoiced and
 * posts to accounting only when every line matched.
 */
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>Giden kutusu aktarımının bağımlılıkları ve ortak yardımcıları.</summary>
public partial class OutboxDocumentImportService
{
    /// <summary>Gümrük ve Ticaret Bakanlığı VKN'si (ihracat faturasında alıcı taraf).</summary>
    private const string GumrukVkn = "1460415308";
    /// <summary>Yurt dışı alıcılar için kullanılan yer tutucu VKN.</summary>
    private const string YurtDisiDummyVkn = "2222222222";

    /// <summary>Depo eşleştirmede puan vermeyen genel adres/unvan kelimeleri (Norm biçiminde).</summary>
    private static readonly HashSet<string> AddressStopwords = new(StringComparer.Ordinal)
    {
        "MAH", "MAHALLESI", "CAD", "CADDESI", "SOK", "SOKAK", "SOKAGI", "BULVARI", "BLV", "APT", "KAT",
        "DEPO", "DEPOSU", "SUBE", "SUBESI", "MERKEZ", "SAN", "SANAYI", "TIC", "TICARET", "LTD", "STI",
        "LIMITED", "SIRKETI", "ANONIM", "OSB", "ORGANIZE", "BOLGESI", "TURKIYE"
    };

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IEDespatchService _eDespatchService;
    private readonly IEInvoiceService _eInvoiceService;
    private readonly IEDocumentImportService _importService;
    private readonly ICustomerCodeGenerator _codeGenerator;
    /// <summary>
    /// This dependency is optional. Without it, invoices are still written and flagged Issued, but
    /// Accounted is never set.
    /// </summary>
    private readonly IAccountingPostingService? _postingService;

    /// <summary>
    /// postingService defaults to null, so the service can be built without it. Every other
    /// dependency is required.
    /// </summary>
    public OutboxDocumentImportService(IDbContextFactory<CyriviaDbContext> contextFactory, IEDespatchService eDespatchService,
        IEInvoiceService eInvoiceService, IEDocumentImportService importService, ICustomerCodeGenerator codeGenerator,
        IAccountingPostingService? postingService = null)
    {
        _postingService = postingService;
        _contextFactory = contextFactory;
        _eDespatchService = eDespatchService;
        _eInvoiceService = eInvoiceService;
        _importService = importService;
        _codeGenerator = codeGenerator;
    }

    /// <summary>
    /// Forwards to the four-argument overload, passing null as its third argument.
    /// </summary>
    public Task<OutboxImportResult> ImportOutboxDespatchAsync(EDespatchSummary summary, int userId, CancellationToken ct = default)
        => ImportOutboxDespatchAsync(summary, userId, null, ct);

    private readonly partial record struct WarehouseAddr
    {
        public int Id { get; init; }
        public string Name { get; init; }
        public string Code { get; init; }

        /// <summary>
        /// Null name, code, city, district and address become empty strings, so every field of the
        /// record holds a non-null string.
        /// </summary>
        public WarehouseAddr(int id, string? name, string? code, string? city, string? district, string? address)
        {
            Id = id; Name = name ?? ""; Code = code ?? "";
            City = city ?? ""; District = district ?? ""; Address = address ?? "";
        }
    }

    /// <summary>
    /// Keeps only digit characters, so "12 34-5" gives "12345" and null gives an empty string. This
    /// lets formatted tax numbers compare equal.
    /// </summary>
    private static string DigitsOnly(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Passes both arguments unchanged to NameSimilarity.Score.
    /// </summary>
    private static double StringSimilarity(string? a, string? b) => NameSimilarity.Score(a, b);

    private static Task<int> IhracatUnvanEslesmesiAsync(CyriviaDbContext ctx, string? title, CancellationToken ct)
        => MatchBusinessPartnerByNameAsync(ctx, title, ct);

    /// <summary>KDV alacak hesabı: vergi tanımındaki satış KDV hesabı, yoksa 391 (Hesaplanan KDV).</summary>
    private static string ResolveTaxAccountCode(string? salesRevenueAccountCode, string? salesTaxAccountCode, bool isExport)
        => string.IsNullOrWhiteSpace(salesTaxAccountCode) ? "391" : salesTaxAccountCode.Trim();

    /// <summary>
    /// Reads CompanyVkn from the first active, default setting of IntegratorType.Gartevia, or null
    /// if there is none. No ordering is applied, so when several rows match, the database decides
    /// which one is returned.
    /// </summary>
    private static async Task<string?> GetCompanyVknAsync(CyriviaDbContext ctx, CancellationToken ct)
        => await ctx.IntegratorSettings
            .Where(s => s.IsActive && s.IsDefault && s.Type == IntegratorType.Gartevia)
            .Select(s => s.CompanyVkn).FirstOrDefaultAsync(ct);

    /// <summary>Faturadaki alıcı taraf: ihracatta (IHRACAT profili veya Gümrük VKN'si) gerçek alıcı BuyerCustomerParty'dedir.</summary>
    private static (PartyDto? party, string? fallbackVkn, string? fallbackTitle, bool ihracat) CariPartisiniSec(
        InvoiceDto dto, string? summaryVkn, string? summaryTitle)
    {
        // Only the first party identification is tested against the customs tax number.
        var customer = dto.AccountingCustomerParty?.Party;
        var customerVkn = DigitsOnly(customer?.PartyIdentifications?.FirstOrDefault()?.Id.Value);
        // The invoice counts as export when the profile contains IHRACAT in any letter case, or
        // when the first identification, reduced to digits, equals GumrukVkn. The ?? handles a
        // null ProfileId coming from deserialization.
        bool ihracat = (dto.ProfileId ?? "").ToUpperInvariant().Contains("IHRACAT") || customerVkn == GumrukVkn;
        // Domestic invoices return the accounting customer with the summary's VKN and title as
        // fallbacks. An export invoice with no BuyerCustomerParty yields a null party and no
        // fallbacks at all.
        if (!ihracat) return (customer, summaryVkn, summaryTitle, false);
        // Özetteki VKN/unvan gümrük idaresine aittir; yedek olarak kullanılmaz.
        return (dto.BuyerCustomerParty?.Party, null, null, true);
    }

    private async Task<(int CariId, bool CreatedNew)> ResolveOrCreateCustomerAsync(CyriviaDbContext ctx, PartyDto? party,
        string? fallbackVkn, string? fallbackTitle, CancellationToken ct, bool ihracat = false)
    {
        // The values come from the party first. The fallbacks below only fill what the party left
        // blank.
        var (vkn, title) = ExtractVknTitle(party);
        // The fallback VKN is trimmed. If both sources are blank, vkn stays blank and is passed on
        // as such.
        if (string.IsNullOrWhiteSpace(vkn)) vkn = fallbackVkn?.Trim();
        // A title that is exactly "Bilinmeyen Müşteri" is treated as missing and replaced by a
        // non-blank fallback title. Otherwise the party's title wins.
        if ((string.IsNullOrWhiteSpace(title) || title == "Bilinmeyen Müşteri") && !string.IsNullOrWhiteSpace(fallbackTitle))
            title = fallbackTitle.Trim();
        // Address, tax scheme name, phone and e-mail come only from the party, so they are all
        // null when the party is null.
        return await ResolveOrCreateCustomerCoreAsync(ctx, vkn, title, party?.PostalAddress, party?.PartyTaxScheme?.TaxScheme?.Name,
            party?.Contact?.Telephone, party?.Contact?.ElectronicMail, ct, ihracat);
    }

    /// <summary>Carinin fatura adresi; yoksa herhangi bir adresi fatura adresi yapılır, hiç yoksa varsayılan ülke ile oluşturulur.</summary>
    private static async Task<int> ResolveBillingAddressIdAsync(CyriviaDbContext ctx, int customerId, CancellationToken ct)
    {
        // Only non-deleted addresses attached to this business partner are counted.
        var addresses = ctx.Addresses.Where(a => a.EntityType == "BusinessPartner" && a.EntityId == customerId && !a.IsDeleted);
        // Order of choice is billing first, then default, then lowest Id. For example, a default
        // shipping address with Id 3 and a billing address with Id 7 gives 7. With no address at
        // all, the int result is 0.
        var id = await addresses.OrderByDescending(a => a.IsBillingAddress).ThenByDescending(a => a.IsDefault).ThenBy(a => a.Id)
            .Select(a => a.Id).FirstOrDefaultAsync(ct);
        if (id > 0) return id;
        // When no address exists, one is built with no postal data. That requires the partner row,
        // so a missing partner returns 0.
        var cari = await ctx.BusinessPartners.FirstOrDefaultAsync(b => b.Id == customerId, ct);
        return cari == null ? 0 : await EnsureDetailedAddressAsync(ctx, cari, null, ct);
    }

    /// <summary>UBL posta adresinden carinin fatura/sevk adresini yazar; ülke bulunamazsa 0 döner.</summary>
    private static async Task<int> EnsureDetailedAddressAsync(CyriviaDbContext ctx, BusinessPartner cari, AddressDto? postal, CancellationToken ct)
    {
        // A missing country name leaves countryName null. The null check inside the query then
        // matches no row and gives 0.
        var countryName = postal?.Country?.Name?.Trim();
        var countryId = await ctx.Countries.Where(c => countryName != null && c.CountryName == countryName).Select(c => c.Id).FirstOrDefaultAsync(ct);
        // Fallback country: the TR row sorts first because true orders above false. Without a TR
        // row, the lowest Id is used.
        if (countryId == 0) countryId = await ctx.Countries.OrderByDescending(c => c.CountryCode == "TR").ThenBy(c => c.Id).Select(c => c.Id).FirstOrDefaultAsync(ct);
        // With an empty Countries table nothing is written, and 0 is returned.
        if (countryId == 0) return 0;
        var cityName = postal?.CityName?.Trim();
        // City is optional. An unknown or missing city name leaves CityId null instead of failing.
        var cityId = await ctx.Cities.Where(c => cityName != null && c.CityName == cityName).Select(c => (int?)c.Id).FirstOrDefaultAsync(ct);
        // The new address is billing, shipping and default at once. AddressLine1 joins the
        // non-blank street, number, neighbourhood and city with spaces, e.g. "Atatürk Cd", no
        // number, "Merkez", "Ankara" gives "Atatürk Cd Merkez Ankara".
        var address = new Address
        {
            AddressType = "FATURA", IsBillingAddress = true, IsShippingAddress = true, IsDefault = true,
            EntityType = "BusinessPartner", EntityId = cari.Id,
            StreetName = postal?.StreetName, BuildingName = postal?.BuildingName, BuildingNumber = postal?.BuildingNumber,
            BlockName = postal?.BlockName, Room = postal?.Room, Neighborhood = postal?.CitySubdivisionName, Region = postal?.Region,
            PostalCode = postal?.PostalZone, CityId = cityId, CountryId = countryId,
            AddressLine1 = string.Join(" ", new[] { postal?.StreetName, postal?.BuildingNumber, postal?.CitySubdivisionName, cityName }
                .Where(s => !string.IsNullOrWhiteSpace(s)))
        };
        ctx.Addresses.Add(address);
        // Saved immediately so address.Id is assigned before it is returned.
        await ctx.SaveChangesAsync(ct);
        return address.Id;
    }

    /// <summary>Yeni carinin 120 altındaki cari hesabını (hesap planı) açar ve cariye bağlar.</summary>
    private static async Task EnsureCariAccountAsync(CyriviaDbContext ctx, BusinessPartner cari, CancellationToken ct)
    {
        // ResolveCariSub120 derives the account code from the partner code. A null partner code is
        // passed as an empty string.
        var code = ResolveCariSub120(cari.PartnerCode ?? "");
        // An existing non-deleted account with the same code is reused, so repeated imports link
        // to one account.
        var account = await ctx.Accounts.FirstOrDefaultAsync(a => a.Code == code && !a.IsDeleted, ct);
        if (account == null)
        {
            // Code "120" itself gets no parent. Any other code is parented to the non-deleted 120
            // account, or to null if that account is absent.
            var parentId = code == "120" ? null
                : await ctx.Accounts.Where(a => a.Code == "120" && !a.IsDeleted).Select(a => (int?)a.Id).FirstOrDefaultAsync(ct);
            // Level counts the segments split on '.' or '-', so "120.01.005" gives 3 and "120"
            // gives 1. The account name falls back to the code when the partner has no company
            // name.
            account = new Account
            {
                Code = code, Name = cari.CompanyName ?? code, ParentAccountId = parentId, Level = code.Split('.', '-').Length,
                FullPath = code, AccountType = AccountType.ASSET, Nature = AccountNature.DEBIT, AllowPosting = true,
                IsActive = true, CreatedDate = DateTime.UtcNow
            };
            ctx.Accounts.Add(account);
            // This first save gives the new account the Id that the partner link needs.
            await ctx.SaveChangesAsync(ct);
        }
        cari.AccountId = account.Id;
        // This second save persists the link. It runs even when the account already existed.
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Loads every unit, plus the conversions and the base unit and pack quantity of the given
    /// products, all without tracking. Products whose PackQuantity is null or not positive are left
    /// out of the pack map.
    /// </summary>
    private static async Task<BirimVerisi> BirimVerisiYukleAsync(CyriviaDbContext ctx, List<int> productIds, CancellationToken ct)
    {
        // All units are loaded regardless of productIds, so an empty product list still returns
        // the full unit table.
        var birimler = await ctx.Units.AsNoTracking().ToListAsync(ct);
        var pucs = await ctx.ProductUnitConversions.AsNoTracking().Where(c => productIds.Contains(c.ProductId)).ToListAsync(ct);
        var urunler = await ctx.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.BaseUnitId, p.PackQuantity }).ToListAsync(ct);
        return new BirimVerisi(birimler, pucs,
            urunler.ToDictionary(p => p.Id, p => p.BaseUnitId),
            urunler.Where(p => p.PackQuantity > 0).ToDictionary(p => p.Id, p => p.PackQuantity!.Value));
    }

    /// <summary>
    /// Giden faturayı satış faturası olarak yazar: eşleşen kalemler (stok birimine çevrilerek), bağlı irsaliyeler
    /// faturalandı işaretlenir; tüm kalemler eşleştiyse fatura kesilmiş (Gönderildi) sayılır ve muhasebeleştirilir,
    /// eşleşmeyen kalem varsa taslak kalır.
    /// </summary>
    private async Task<OutboxImportResult> BuildLinkIssueAsync(CyriviaDbContext ctx, InvoiceDto dto, int customerId, int currencyId,
        List<ProductMatchResult> matched, int unmatchedCount, int billingAddressId, int fallbackTaxId, string uuid,
        string invoiceNumber, DateTime invoiceDate, FaturaTipi tip, string curCode, decimal kur, List<int> linkedDnIds,
        int userId, OutboxImportResult res, CancellationToken ct)
    {
        // Every matched entry must carry a MatchedProductId. The ! and .Value throw on a null one.
        var bv = await BirimVerisiYukleAsync(ctx, matched.Select(m => m.MatchedProductId!.Value).Distinct().ToList(), ct);
        // Active, non-deleted taxes are fetched once, so each line's rate lookup runs in memory.
        var taxes = await ctx.Set<Tax>().Where(t => t.IsActive && !t.IsDeleted).Select(t => new { t.Id, t.Rate }).ToListAsync(ct);
        // The notes are tracked with their details because they are updated below and saved
        // together with the invoice.
        var notes = await ctx.Set<DeliveryNote>().Include(d => d.Details).Where(d => linkedDnIds.Contains(d.Id)).ToListAsync(ct);
        // A single unmatched line makes the whole invoice a draft. Unmatched lines themselves are
        // never written.
        bool taslak = unmatchedCount > 0;
        // With no invoice number, the number becomes "GF-" plus up to 8 leading UUID characters,
        // e.g. "3f2a9c1e-…" gives "GF-3f2a9c1e". The first linked note supplies the single note
        // id, number and date, while DeliveryNoteIds lists all of them, e.g. "12,15". A userId of
        // 0 or less records no user.
        var invoice = new SalesInvoice
        {
            InvoiceNumber = string.IsNullOrEmpty(invoiceNumber) ? "GF-" + uuid[..Math.Min(8, uuid.Length)] : invoiceNumber,
            InvoiceDate = invoiceDate,
            DueDate = await VadeTarihiAsync(ctx, customerId, invoiceDate, ct),
            CustomerId = customerId,
            BillingAddressId = billingAddressId,
            CurrencyId = currencyId,
            ExchangeRate = kur,
            Status = taslak ? InvoiceStatus.Draft : InvoiceStatus.Sent,
            EInvoiceScenario = tip.Kategori,
            InvoiceTypeCode = tip.TypeCode,
            WithholdingTaxRate = tip.TevkifatOrani,
            WithholdingTaxCode = tip.TevkifatKodu,
            EInvoiceUUID = uuid,
            EInvoiceStatus = "Gönderildi",
            EInvoiceSentDate = invoiceDate,
            DeliveryNoteId = notes.Select(n => (int?)n.Id).FirstOrDefault(),
            DeliveryNoteIds = notes.Count > 0 ? string.Join(",", notes.Select(n => n.Id)) : null,
            DispatchNumber = notes.Select(n => n.DeliveryNoteNumber).FirstOrDefault(),
            DispatchDate = notes.Select(n => (DateTime?)n.DeliveryDate).FirstOrDefault(),
            CreatedBy = userId > 0 ? userId : null,
            ModifiedBy = userId > 0 ? userId : null
        };

        // Filled by BirimEmniyetCevrimi with units it could not convert. The invoice note reports
        // them later.
        var birimEksik = new List<string>();
        // Numbering runs over matched lines only, from 1, so unmatched lines leave no gaps.
        int lineNo = 1;
        foreach (var m in matched)
        {
            var src = m.SourceLine;
            // Returns the converted quantity and unit plus the ratio used. The document unit price
            // is divided by that ratio, so ratio 12 turns a price of 120 into 10 per stock unit.
            var (qty, unitId, oran) = BirimEmniyetCevrimi(m, bv, birimEksik);
            // Takes the first detail, across all linked notes, with the same product. Two invoice
            // lines for one product therefore point at the same note detail.
            var dnDetail = notes.SelectMany(n => n.Details).FirstOrDefault(d => d.ProductId == m.MatchedProductId);
            invoice.Details.Add(new SalesInvoiceDetail
            {
                LineNumber = lineNo++,
                ProductId = m.MatchedProductId!.Value,
                UnitId = unitId,
                Quantity = qty,
                UnitPrice = src.UnitPrice / oran,
                DiscountAmount = src.DiscountAmount,
                TaxId = m.MatchedTaxId ?? taxes.Where(t => t.Rate == src.TaxPercent).Select(t => (int?)t.Id).FirstOrDefault() ?? fallbackTaxId,
                TaxRate = src.TaxPercent,
                TaxAmount = src.TaxAmount,
                LineTotal = src.LineTotal,
                DeliveryNoteDetailId = dnDetail?.Id,
                LotNumber = ExtractLotFromNote(src.LineNote),
                Notes = src.LineNote
            });
        }
        // Header totals are rebuilt from the written lines rather than taken from the document's
        // totals, so unmatched lines are excluded. For example, lines of 100 and 50 with taxes of
        // 20 and 10 give 150, 30 and 180.
        invoice.Subtotal = invoice.Details.Sum(d => d.LineTotal);
        invoice.TaxAmount = invoice.Details.Sum(d => d.TaxAmount);
        invoice.TotalAmount = invoice.Subtotal + invoice.TaxAmount;
        // The note always records the UUID and currency, and adds the unmatched count and unit
        // problems only when they occur.
        invoice.Notes = $"GARTEVIA giden fatura aktarımı (UUID {uuid}, {curCode})."
            + (taslak ? $" {unmatchedCount} kalem eşleşmedi — taslak." : "")
            + (birimEksik.Count > 0 ? $" BİRİM ÇEVRİLEMEDİ ({string.Join(", ", birimEksik.Distinct())}) — satır(lar) belge birimiyle yazıldı." : "");

        // Bağlı irsaliyeler bu faturayla tamamen faturalanmış sayılır.
        foreach (var n in notes)
        {
            // Every linked note is closed at 100%, whatever share of it the invoice lines actually
            // cover.
            foreach (var d in n.Details) d.InvoicedQuantity = d.QuantityShipped;
            n.IsFullyInvoiced = true;
            n.InvoicedPercentage = 100m;
        }

        // Invoice, audit entry and note updates are all committed by the single save below.
        ctx.Set<SalesInvoice>().Add(invoice);
        ctx.Denetle("eBelge", "Import", "SalesInvoices", null,
            $"Giden e-Fatura içeri alındı: {invoice.InvoiceNumber} ({invoice.Details.Count} kalem, {notes.Count} irsaliye bağlandı)",
            invoice.InvoiceNumber, "INFO");
        // After this save, invoice.Id exists for the result and for posting.
        await ctx.SaveChangesAsync(ct);

        res.CreatedInvoiceId = invoice.Id;
        res.InvoiceNumber = invoice.InvoiceNumber;
        res.MatchedLineCount = matched.Count;
        res.UnmatchedLineCount = unmatchedCount;
        res.IsDraft = taslak;
        res.Issued = !taslak;
        // Posting happens only for issued invoices, and only after the invoice is committed.
        if (res.Issued && _postingService != null)
        {
            var post = await _postingService.PostSalesInvoiceAsync(invoice.Id, userId, ct);
            res.Accounted = post.Success;
            // A failed posting keeps the invoice. Its error goes to Info, and Success is still set
            // to true.
            if (!post.Success) res.Info = post.Error;
        }
        res.Success = true;
        return res;
    }
}
