/*
 * Runs the e-invoice and e-despatch work end to end. Each test starts a local integrator server
 * with Baslat, seeded with four taxpayers and any inbox documents it passes, and builds the
 * infrastructure services with Servisler, aimed at that server's URLs. Tests that touch accounting
 * or sales also create a TestDatabase and combine its services with the client from that provider.
 * Assertions read both the service results and the server's own records, such as SentInvoices,
 * SentDespatches and inbox despatch statuses, to check what actually went over the wire.
 */
using System.Text.Json;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Infrastructure.Services.Accounting;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;
using CYRIVIA.Stubs.Gartevia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Tests.Support;
using Microsoft.Extensions.Options;
using Xunit;

namespace CYRIVIA.Tests.Gartevia;

/// <summary>
/// e-Fatura / e-İrsaliye işleri, servisler AddInfrastructure ile kurulup "Gartevia" ayarları
/// yerel entegratör yerine geçen sunucuya yöneltilerek.
/// </summary>
public class GarteviaTests
{
    /// <summary>
    /// Tax numbers of the four parties; Baslat registers Bireysel with both user flags false, which
    /// the error tests rely on.
    /// </summary>
    private const string Biz = "1111111111", Musteri = "2222222222", Tedarikci = "3333333333", Bireysel = "44444444444";

    /// <summary>
    /// Starts the server with the user name and password that Servisler sends by default, plus the
    /// four taxpayers, and the caller disposes it through using. Missing inbox lists become empty,
    /// so a test only sees the documents it passes in.
    /// </summary>
    private static GarteviaStandIn Baslat(List<string>? gelenFaturalar = null, List<string>? gelenIrsaliyeler = null) =>
        GarteviaStandIn.Start(new StandInData
        {
            Username = "cyrivia", Password = "gizli",
            Taxpayers =
            {
                new StandInTaxpayer(Biz, "Biz Gıda A.Ş.", true, true),
                new StandInTaxpayer(Musteri, "Müşteri Market A.Ş.", true, true),
                new StandInTaxpayer(Tedarikci, "Tedarikçi Un A.Ş.", true, true),
                new StandInTaxpayer(Bireysel, "Ali Veli", false, false)
            },
            InboxInvoices = gelenFaturalar ?? new(),
            InboxDespatches = gelenIrsaliyeler ?? new()
        });

    /// <summary>Program'ın kurduğu servisler; Gartevia ayarları appsettings gibi localhost'taki yerel sunucuya işaret eder.</summary>
    private static ServiceProvider Servisler(GarteviaStandIn g, string sifre = "gizli")
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = "Host=localhost;Database=unused",
            ["Database:Provider"] = "PostgreSql",
            ["Gartevia:BaseUrl"] = g.BaseUrl.Replace("127.0.0.1", "localhost"),
            ["Gartevia:DespatchUrl"] = g.DespatchUrl.Replace("127.0.0.1", "localhost"),
            ["Gartevia:Username"] = "cyrivia",
            ["Gartevia:Password"] = sifre,
            ["Gartevia:CompanyVkn"] = Biz,
            ["Gartevia:CompanyName"] = "Biz Gıda A.Ş.",
            ["Gartevia:TimeoutSeconds"] = "30"
        }).Build();
        // Logging and IConfiguration are registered before AddInfrastructure, which receives the
        // same config object.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(config);
        CYRIVIA.Infrastructure.DependencyInjection.AddInfrastructure(services, config);
        // The caller owns the provider and disposes it with await using, which also disposes the
        // disposable singletons it created.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Builds a party with one VKN identification, a name and a fixed address; it supplies the
    /// supplier and customer of both the inbox invoice and the refused outgoing invoice.
    /// </summary>
    private static PartyInfoDto Taraf(string vkn, string ad) => new()
    {
        Party = new PartyDto
        {
            PartyIdentifications = { new PartyIdentificationDto { Id = new IdentificationDto { Value = vkn, SchemeId = "VKN" } } },
            PartyName = new PartyNameDto { Name = ad },
            PostalAddress = new AddressDto { CityName = "Gaziantep", Country = new CountryDto { IdentificationCode = "TR", Name = "Türkiye" } }
        }
    };

    /// <summary>Tedarikçiden gelen bir e-Fatura, entegratörün aldığı JSON biçiminde.</summary>
    private static string GelenFatura(string uuid) => JsonSerializer.Serialize(new InvoiceDto
    {
        Uuid = uuid, Id = "TED2026000000007", IssueDate = "2026-03-10", IssueTime = "10:00:00",
        AccountingSupplierParty = Taraf(Tedarikci, "Tedarikçi Un A.Ş."),
        AccountingCustomerParty = Taraf(Biz, "Biz Gıda A.Ş."),
        TaxTotals = { new TaxTotalDto { TaxAmount = 20m, TaxSubtotals = { new TaxSubtotalDto { TaxableAmount = 200m, TaxAmount = 20m, Percent = 10m } } } },
        LegalMonetaryTotal = new MonetaryTotalDto { LineExtensionAmount = 200m, TaxExclusiveAmount = 200m, TaxInclusiveAmount = 220m, PayableAmount = 220m },
        InvoiceLines =
        {
            new InvoiceLineDto
            {
                // The figures agree with each other: 4 units at 50 give the line total of 200, 10
                // percent tax on 200 gives 20, and 200 + 20 gives the payable 220 that the tests
                // assert.
                Id = "1", InvoicedQuantity = new QuantityDto { Value = 4m, UnitCode = "KGM" }, LineExtensionAmount = 200m,
                Item = new ItemDto { Name = "Un Tip 550", SellersItemIdentification = new ItemIdentificationDto { Id = "UN-550" } },
                Price = new PriceDto { PriceAmount = 50m },
                TaxTotal = new TaxTotalDto { TaxAmount = 20m, TaxSubtotals = { new TaxSubtotalDto { TaxableAmount = 200m, TaxAmount = 20m, Percent = 10m } } }
            }
        }
    }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

    /// <summary>Tedarikçiden gelen bir e-İrsaliye (UBL DespatchAdvice).</summary>
    private static string GelenIrsaliye(string uuid, string no) => $"""
        <DespatchAdvice xmlns="urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
          <cbc:ID>{no}</cbc:ID><cbc:UUID>{uuid}</cbc:UUID><cbc:IssueDate>2026-03-11</cbc:IssueDate>
          <cac:DespatchSupplierParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID="VKN">{Tedarikci}</cbc:ID></cac:PartyIdentification><cac:PartyName><cbc:Name>Tedarikçi Un A.Ş.</cbc:Name></cac:PartyName></cac:Party></cac:DespatchSupplierParty>
          <cac:DeliveryCustomerParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID="VKN">{Biz}</cbc:ID></cac:PartyIdentification><cac:PartyName><cbc:Name>Biz Gıda A.Ş.</cbc:Name></cac:PartyName></cac:Party></cac:DeliveryCustomerParty>
          <cac:Shipment><cbc:ID>1</cbc:ID><cac:ShipmentStage><cac:TransportMeans><cac:RoadTransport><cbc:LicensePlateID schemeID="PLAKA">27ABC123</cbc:LicensePlateID></cac:RoadTransport></cac:TransportMeans><cac:DriverPerson><cbc:FirstName>Mehmet</cbc:FirstName><cbc:FamilyName>Kaya</cbc:FamilyName></cac:DriverPerson></cac:ShipmentStage></cac:Shipment>
          <cac:DespatchLine><cbc:ID>1</cbc:ID><cbc:DeliveredQuantity unitCode="KGM">25</cbc:DeliveredQuantity><cac:Item><cbc:Name>Un Tip 550</cbc:Name><cac:SellersItemIdentification><cbc:ID>UN-550</cbc:ID></cac:SellersItemIdentification></cac:Item></cac:DespatchLine>
        </DespatchAdvice>
        """;

    /// <summary>
    /// The list row is checked through its Effective values, and the detail is then fetched by the
    /// same UUID. The line assertions check that each field GelenFatura set survives the trip
    /// through the server and the client.
    /// </summary>
    [Fact]
    public async Task Gelen_kutusu_listelenir_ve_fatura_detayi_kalemleriyle_okunur()
    {
        var uuid = Guid.NewGuid().ToString();
        using var g = Baslat(gelenFaturalar: new() { GelenFatura(uuid) });
        await using var sp = Servisler(g);
        var client = sp.GetRequiredService<IGarteviaClient>();

        // The range covers the issue date written by GelenFatura.
        var liste = await client.GetInboxInvoiceListAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        var satir = Assert.Single(liste.Value!.AllInvoices!);
        Assert.Equal(uuid, satir.EffectiveUUID);
        Assert.Equal(Tedarikci, satir.EffectiveVkn);
        Assert.Equal(220m, satir.EffectiveAmount);

        var fatura = await client.GetInboxInvoiceDetailAsync(uuid);
        Assert.Equal("TED2026000000007", fatura!.Id);
        var kalem = Assert.Single(fatura.InvoiceLines);
        Assert.Equal(("Un Tip 550", "UN-550", 4m, "KGM", 50m, 10m),
            (kalem.Item.Name, kalem.Item.SellersItemIdentification!.Id, kalem.InvoicedQuantity.Value, kalem.InvoicedQuantity.UnitCode, kalem.Price.PriceAmount, kalem.TaxTotal!.TaxSubtotals[0].Percent));
        Assert.Equal(220m, fatura.LegalMonetaryTotal.PayableAmount);
    }

    /// <summary>
    /// Imports the inbox invoice as a purchase invoice, then checks three things: a second import
    /// of the same UUID fails, undo is refused while the invoice has a payment, and undo afterwards
    /// removes the invoice and its account movement and clears the e-invoice's ImportedDate.
    /// </summary>
    [Fact]
    public async Task Gelen_e_fatura_alis_faturasi_olarak_alinir_ikinci_kez_alinmaz_ve_geri_alinir()
    {
        var uuid = Guid.NewGuid().ToString();
        using var g = Baslat(gelenFaturalar: new() { GelenFatura(uuid) });
        await using var sp = Servisler(g);
        // Registers AccountingPostingService and points GarteviaSettings at the server's URLs, so
        // services resolved from db.Services work against the same server as the client from sp.
        await using var db = await TestDatabase.CreateAsync(s => s.AddScoped<IAccountingPostingService, AccountingPostingService>()
            .Configure<GarteviaSettings>(x => { x.BaseUrl = g.BaseUrl; x.DespatchUrl = g.DespatchUrl; }));
        int tedarikci;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Currency, unit, tax, category and brand are saved first because the partner and
            // product refer to their generated ids; that is why there are two SaveChanges calls.
            var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            var birim = new Unit { UnitCode = "KGM", UnitName = "Kilogram" };
            var kdv = new Tax { TaxCode = "KDV10", TaxName = "KDV %10", Rate = 10m, TaxType = "KDV" };
            var kategori = new ProductCategory { CategoryCode = "K1", CategoryName = "Un" };
            var marka = new Brand { BrandCode = "M1", BrandName = "Marka" };
            ctx.AddRange(para, birim, kdv, kategori, marka);
            await ctx.SaveChangesAsync();
            // The partner's TaxNumber equals the invoice supplier's VKN, and the product code
            // equals the line's seller item code, so the test expects the line to match this
            // product.
            var bp = new BusinessPartner { PartnerCode = "320.01.0001", CompanyName = "Tedarikçi Un A.Ş.", TaxNumber = Tedarikci, CurrencyId = para.Id };
            ctx.AddRange(bp, new Product { ProductCode = "UN-550", ProductName = "Un Tip 550", ProductType = "Hammadde", CategoryId = kategori.Id, BrandId = marka.Id, BaseUnitId = birim.Id, TaxId = kdv.Id, CurrencyId = para.Id });
            await ctx.SaveChangesAsync();
            tedarikci = bp.Id;
        }
        var client = sp.GetRequiredService<IGarteviaClient>();
        var servis = db.Services.GetRequiredService<IEDocumentImportService>();

        var satir = Assert.Single((await client.GetInboxInvoiceListAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31))).Value!.AllInvoices!);
        var fatura = (await client.GetInboxInvoiceDetailAsync(satir.EffectiveUUID!))!;
        // Maps each invoice line to an IncomingLineItem with a LineNumber that starts at 1. The
        // tax percent comes from the first tax subtotal, the only one GelenFatura writes.
        var kalemler = fatura.InvoiceLines.Select((l, i) => new IncomingLineItem
        {
            LineNumber = i + 1, SellerProductCode = l.Item.SellersItemIdentification?.Id, ProductName = l.Item.Name, Quantity = l.InvoicedQuantity.Value,
            UnitCode = l.InvoicedQuantity.UnitCode, UnitPrice = l.Price.PriceAmount, LineTotal = l.LineExtensionAmount,
            TaxAmount = l.TaxTotal!.TaxAmount, TaxPercent = l.TaxTotal.TaxSubtotals[0].Percent
        }).ToList();
        var eslesme = await servis.MatchProductsAsync(kalemler, tedarikci);
        Assert.NotNull(Assert.Single(eslesme).MatchedProductId);

        // Önizleme: hammadde stok (150) ve indirilecek KDV (191) borç, tedarikçinin 320 alt hesabı alacak.
        var onizleme = await servis.LookupAccountingPreviewAsync(eslesme, tedarikci, false, "320");
        // Worked balance: debits of 200 and 20 equal the 220 credit, which lands on the partner's
        // own code under 320 rather than on 320 itself.
        Assert.Equal(new[] { ("150", 200m, 0m), ("191", 20m, 0m), ("320.01.0001", 0m, 220m) },
            onizleme.VoucherRows.Select(r => (r.AccountCode, r.Debit, r.Credit)));

        // The import is keyed by the e-invoice UUID. The repeat call below uses the same UUID and
        // must fail.
        var sonuc = await servis.ImportPurchaseInvoiceFromEDocumentAsync(fatura.Id, new DateTime(2026, 3, 10), tedarikci, 1, uuid,
            fatura.LegalMonetaryTotal.PayableAmount, 20m, eslesme, "320");
        Assert.True(sonuc.IsSuccess, sonuc.ErrorMessage);
        Assert.False((await servis.ImportPurchaseInvoiceFromEDocumentAsync(fatura.Id, new DateTime(2026, 3, 10), tedarikci, 1, uuid, 220m, 20m, eslesme)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // A new context reads the stored invoice, so the state, total and accounted flag are
            // checked as saved, not as held in memory.
            var pi = await ctx.PurchaseInvoices.Include(p => p.Details).SingleAsync(p => p.Id == sonuc.Data);
            Assert.Equal(("TED2026000000007", uuid, 220m, PurchaseInvoiceStatus.Approved, true), (pi.SupplierInvoiceNumber, pi.EInvoiceUUID, pi.TotalAmount, pi.Status, pi.IsAccounted));
            Assert.Equal(4m, Assert.Single(pi.Details).Quantity);
            Assert.Equal(220m, await ctx.CurrentAccountTransactions.Where(t => t.SupplierId == tedarikci).SumAsync(t => t.CreditAmount));
            // Ödemesi olan fatura geri alınamaz.
            pi.PaidAmount = 10m;
            // The payment is saved before the undo call, so that call reads it from the database.
            await ctx.SaveChangesAsync();
            Assert.False((await servis.UndoImportAsync(uuid)).IsSuccess);
            // Setting the payment back to zero and saving it lets the next undo go through.
            pi.PaidAmount = 0m;
            await ctx.SaveChangesAsync();
        }

        // Undo removes the purchase invoice and the current-account transactions but keeps the
        // EInvoice row, only clearing its ImportedDate.
        Assert.True((await servis.UndoImportAsync(uuid)).IsSuccess);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            Assert.False(await ctx.PurchaseInvoices.AnyAsync());
            Assert.False(await ctx.CurrentAccountTransactions.AnyAsync());
            Assert.Null((await ctx.EInvoices.SingleAsync(e => e.UUID == uuid)).ImportedDate);
        }
    }

    /// <summary>
    /// Sends an outgoing despatch note with one line and checks the XML the server received. It
    /// then reads the note back through the outbox list, the status query and the detail call.
    /// </summary>
    [Fact]
    public async Task Teslimat_icin_e_irsaliye_gonderilir_ve_durumu_okunur()
    {
        using var g = Baslat();
        await using var sp = Servisler(g);
        var irsaliye = sp.GetRequiredService<IEDespatchService>();
        var not = new EDeliveryNote
        {
            UUID = Guid.NewGuid().ToString(), NoteNumber = "IRS2026000000012", Type = EDeliveryNoteType.Outgoing,
            PartnerVKN = Musteri, PartnerName = "Müşteri Market A.Ş.", NoteDate = new DateTime(2026, 3, 12, 9, 30, 0),
            VehiclePlate = "27XYZ99", DriverName = "Ayşe Demir", DeliveryAddress = "İnönü Cad. No:5", CustomerCity = "Gaziantep"
        };
        // The unit code comes from MapUnitCode rather than a literal, so the test follows whatever
        // mapping the service applies.
        var satirlar = new List<DespatchLineInput> { new() { ProductName = "Bulgur 1 kg", Quantity = 40m, UnitCode = DespatchLineInput.MapUnitCode("KOL", "Koli"), SellerProductCode = "BLG-1" } };

        var sonuc = await irsaliye.SendDespatchAsync(not, satirlar);

        Assert.True(sonuc.IsSuccess, sonuc.Message);
        var giden = Assert.Single(g.SentDespatches);
        // Local helper returning the value of the first element with that local name anywhere in
        // the sent document, or null; matching on LocalName ignores the UBL namespaces.
        string? Deger(string ad) => giden.Descendants().FirstOrDefault(e => e.Name.LocalName == ad)?.Value;
        // The VKN is read from inside DeliveryCustomerParty because ID elements appear at several
        // levels of a despatch document, as GelenIrsaliye shows.
        Assert.Equal(Musteri, giden.Descendants().First(e => e.Name.LocalName == "DeliveryCustomerParty").Descendants().First(e => e.Name.LocalName == "ID").Value);
        Assert.Equal(("27XYZ99", "40", "BLG-1"), (Deger("LicensePlateID"), Deger("DeliveredQuantity"), Deger("SellersItemIdentification")));

        var liste = await irsaliye.GetOutboxDespatchesAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        Assert.Equal("IRS2026000000012", Assert.Single(liste.Data!).DespatchNumber);
        var durum = await irsaliye.QueryOutboxStatusAsync(not.UUID);
        Assert.Equal(1000, durum.Data!.StatusCode);
        var detay = await irsaliye.GetOutboxDespatchDetailAsync(not.UUID, writeSoapLog: false);
        Assert.Equal((Musteri, "Bulgur 1 kg"), (detay.Data!.ReceiverVkn, Assert.Single(detay.Data.Lines).ProductName));
    }

    /// <summary>
    /// Accepts one inbox despatch and rejects the other. The server records each response and the
    /// reject reason, and a later answer to the already accepted note must fail with the server's
    /// already-answered message.
    /// </summary>
    [Fact]
    public async Task Gelen_irsaliye_okunur_kabul_ve_red_edilir_ikinci_yanit_reddedilir()
    {
        string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
        using var g = Baslat(gelenIrsaliyeler: new() { GelenIrsaliye(a, "TIR2026000000001"), GelenIrsaliye(b, "TIR2026000000002") });
        await using var sp = Servisler(g);
        var irsaliye = sp.GetRequiredService<IEDespatchService>();

        var liste = await irsaliye.GetInboxDespatchesAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        // This assertion depends on the list coming back in the same order the documents were
        // given to Baslat.
        Assert.Equal(new[] { "TIR2026000000001", "TIR2026000000002" }, liste.Data!.Select(d => d.DespatchNumber));
        var detay = await irsaliye.GetInboxDespatchDetailAsync(a, writeSoapLog: false);
        var kalem = Assert.Single(detay.Data!.Lines);
        Assert.Equal(("Un Tip 550", 25m, "27ABC123"), (kalem.ProductName, kalem.Quantity, detay.Data.VehiclePlate));

        Assert.True((await irsaliye.AcceptDespatchAsync(a)).IsSuccess);
        Assert.True((await irsaliye.RejectDespatchAsync(b, "Eksik teslimat")).IsSuccess);
        Assert.Equal((1200, 1300), (g.InboxDespatchStatus(a), g.InboxDespatchStatus(b)));
        Assert.Equal("Eksik teslimat", g.InboxDespatchRejectReason(b));

        var tekrar = await irsaliye.RejectDespatchAsync(a, "geç");
        Assert.False(tekrar.IsSuccess);
        Assert.Contains("daha önce yanıtlanmış", tekrar.Message);
        // EDispatchPdfReader works through the despatch service, and the first four bytes of its
        // result are read as ASCII to check for the PDF header.
        var pdf = await new EDispatchPdfReader(irsaliye).PdfAsync(a);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf.Data!, 0, 4));
    }

    /// <summary>
    /// An unknown VKN still gives a successful result whose Data is false, so "not a user" is an
    /// answer, not an error.
    /// </summary>
    [Fact]
    public async Task Vkn_kontrol_e_irsaliye_kullanicisina_evet_listede_olmayana_hayir_der_etiketleri_okunur()
    {
        using var g = Baslat();
        await using var sp = Servisler(g);
        var irsaliye = sp.GetRequiredService<IEDespatchService>();

        var evet = await irsaliye.IsEDespatchUserAsync(Musteri);
        var hayir = await irsaliye.IsEDespatchUserAsync("5555555555");
        var etiketler = await irsaliye.GetUserAliasesAsync(Musteri);

        Assert.True(evet.IsSuccess && evet.Data, evet.Message);
        Assert.True(hayir.IsSuccess && !hayir.Data, hayir.Message);
        // Aliases come back PK first and then GB, each built from the queried VKN.
        Assert.Equal(new[] { ("PK", $"urn:mail:irsaliyepk@{Musteri}.example"), ("GB", $"urn:mail:irsaliyegb@{Musteri}.example") },
            etiketler.Data!.Select(a => (a.Type, a.Alias)));
    }

    /// <summary>
    /// Only one inbox invoice exists on the server. The invoice numbered 000020 must not be linked
    /// to it, while the one numbered 000007 must get its UUID, so matching has to work on the
    /// sequence number, not on digits found anywhere in the number.
    /// </summary>
    [Fact]
    public async Task Satis_faturasinin_uuid_si_sira_numarasiyla_baglanir_numarasi_baska_faturada_gecince_baglanmaz()
    {
        var uuid = Guid.NewGuid().ToString();
        using var g = Baslat(gelenFaturalar: new() { GelenFatura(uuid) });
        await using var sp = Servisler(g);
        await using var db = await TestDatabase.CreateAsync();
        int faturaId, yediId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var para = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            ctx.Add(para);
            await ctx.SaveChangesAsync();
            // The customer needs the currency's generated id, hence the save just before it.
            var cari = new BusinessPartner { PartnerCode = "120.01", CompanyName = "Müşteri Market A.Ş.", PartnerType = Domain.Enums.BusinessPartnerType.Customer, CurrencyId = para.Id };
            ctx.Add(cari);
            await ctx.SaveChangesAsync();
            // "20", gelen kutusundaki TED2026000000007'nin yılında geçer; sıra numarası 7'dir.
            var fatura = new SalesInvoice { InvoiceNumber = "000020", InvoiceDate = new DateTime(2026, 3, 10), CustomerId = cari.Id, CurrencyId = para.Id, TotalAmount = 120m };
            // 000007 carries 220, the inbox invoice's payable amount, while 000020 carries 120.
            var yedi = new SalesInvoice { InvoiceNumber = "000007", InvoiceDate = new DateTime(2026, 3, 10), CustomerId = cari.Id, CurrencyId = para.Id, TotalAmount = 220m };
            ctx.AddRange(fatura, yedi);
            await ctx.SaveChangesAsync();
            (faturaId, yediId) = (fatura.Id, yedi.Id);
        }
        // ActivatorUtilities takes the client and options given here from sp and everything else
        // EInvoiceService needs from db.Services, so the service uses the test database together
        // with the server's client.
        var eFatura = ActivatorUtilities.CreateInstance<EInvoiceService>(db.Services,
            sp.GetRequiredService<IGarteviaClient>(), sp.GetRequiredService<IOptions<GarteviaSettings>>());
        await using var satisCtx = await db.Factory.CreateDbContextAsync();
        var satis = new SalesInvoiceService(satisCtx, eFatura, null!);

        var sonuc = await satis.FindAndLinkEInvoiceUUIDAsync(faturaId);

        // On failure Data becomes the assertion message, showing what was linked if the check
        // breaks.
        Assert.False(sonuc.IsSuccess, sonuc.Data);
        Assert.Equal(uuid, (await satis.FindAndLinkEInvoiceUUIDAsync(yediId)).Data);
        await using var kontrol = await db.Factory.CreateDbContextAsync();
        // A fresh context confirms that the refused link left EInvoiceUUID unset in the database.
        Assert.Null((await kontrol.SalesInvoices.FindAsync(faturaId))!.EInvoiceUUID);
    }

    /// <summary>
    /// Covers two failures: the server refusing an invoice to a recipient who is not an e-invoice
    /// user, and wrong credentials. The client and the despatch service report both as unsuccessful
    /// results rather than throwing.
    /// </summary>
    [Fact]
    public async Task Entegrator_hatalari_ve_e_fatura_kullanicisi_olmayan_alici()
    {
        using var g = Baslat();
        await using var sp = Servisler(g);
        var client = sp.GetRequiredService<IGarteviaClient>();

        // Alıcı e-Fatura kullanıcısı değil: entegratör faturayı geri çevirir, hiçbir şey tutulmaz.
        var fatura = new InvoiceDto
        {
            Uuid = Guid.NewGuid().ToString(), Id = "FTR2026000000001", IssueDate = "2026-03-12",
            AccountingSupplierParty = Taraf(Biz, "Biz Gıda A.Ş."), AccountingCustomerParty = Taraf(Bireysel, "Ali Veli")
        };
        // The invoice carries only identifiers and parties. The refusal happens before anything is
        // stored, which is why SentInvoices stays empty.
        var red = await client.SendInvoiceAsync(fatura);
        Assert.False(red.IsSucceeded);
        Assert.Contains("e-Fatura kullanıcısı değil", red.Message);
        Assert.Empty(g.SentInvoices);
        Assert.False(await client.IsEInvoiceUserAsync(Bireysel));
        Assert.True(await client.IsEInvoiceUserAsync(Musteri));
        var mukellef = await client.QueryTaxpayerAsync(Musteri);
        Assert.Equal(("Müşteri Market A.Ş.", true, true), (mukellef!.Title, mukellef.IsEInvoiceUser, mukellef.IsEDespatchUser));
        Assert.Contains(mukellef.Aliases!, a => a.Type == "PK");

        // Yanlış şifre: entegratör hata döndürür; istemci bunu başarısız sonuç olarak verir.
        await using var yanlis = Servisler(g, sifre: "yanlis");
        // A second provider against the same server, differing only in the password.
        var yanlisClient = yanlis.GetRequiredService<IGarteviaClient>();
        Assert.False(await yanlisClient.TestConnectionAsync());
        // Called without dates, so it relies on the method's default arguments.
        var liste = await yanlisClient.GetInboxInvoiceListAsync();
        Assert.False(liste.IsSucceeded);
        Assert.Contains("şifre", liste.Message);
        var irsaliye = await yanlis.GetRequiredService<IEDespatchService>().GetInboxDespatchesAsync();
        Assert.False(irsaliye.IsSuccess);
    }

    /// <summary>
    /// Sends an EInvoice built from totals and partner fields and checks the JSON the server
    /// stored. The supplier identity comes from the default IntegratorSettings row, the customer
    /// from PartnerVKN and the payable amount from GrandTotal.
    /// </summary>
    [Fact]
    public async Task Satis_faturasindan_e_fatura_gonderilir_ve_durumu_okunur()
    {
        using var g = Baslat();
        await using var sp = Servisler(g);
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // Gönderici bilgisi varsayılan entegratör ayarından gelir.
            ctx.IntegratorSettings.Add(new IntegratorSettings
            {
                Type = IntegratorType.Gartevia, Name = "Gartevia", IsDefault = true, CompanyVkn = Biz,
                CompanyName = "Biz Gıda A.Ş.", TaxOffice = "Şehitkamil", City = "Gaziantep", RegistryNo = "12345"
            });
            await ctx.SaveChangesAsync();
        }
        // Built as in the linking test, so the sender data is read from this test database.
        var servis = ActivatorUtilities.CreateInstance<EInvoiceService>(db.Services,
            sp.GetRequiredService<IGarteviaClient>(), sp.GetRequiredService<IOptions<GarteviaSettings>>());
        var fatura = new EInvoice
        {
            UUID = Guid.NewGuid().ToString(), InvoiceNumber = "FTR2026000000042", Type = EInvoiceType.Sales,
            Direction = EInvoiceDirection.Outgoing, InvoiceDate = new DateTime(2026, 3, 12, 14, 0, 0),
            SubTotal = 1000m, TaxTotal = 100m, GrandTotal = 1100m, PartnerVKN = Musteri, PartnerName = "Müşteri Market A.Ş."
        };

        var gonder = await servis.SendInvoiceAsync(fatura);

        Assert.True(gonder.IsSuccess, gonder.Message);
        var giden = Assert.Single(g.SentInvoices);
        // Walks the stored JSON by its camelCase names; the tax office is read from
        // partyTaxScheme.taxScheme.name.
        Assert.Equal((Biz, "Şehitkamil", Musteri, 1100m),
            ((string?)giden["accountingSupplierParty"]!["party"]!["partyIdentifications"]![0]!["id"]!["value"],
             (string?)giden["accountingSupplierParty"]!["party"]!["partyTaxScheme"]!["taxScheme"]!["name"],
             (string?)giden["accountingCustomerParty"]!["party"]!["partyIdentifications"]![0]!["id"]!["value"],
             (decimal?)giden["legalMonetaryTotal"]!["payableAmount"]));
        var durum = await servis.QueryOutboxStatusAsync(fatura.UUID);
        Assert.Equal((fatura.UUID, 1000), (durum.Data!.Uuid, durum.Data.StatusCode));
        var liste = await servis.GetOutboxInvoicesAsync(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
        Assert.Equal("Bekliyor", Assert.Single(liste.Data!).StatusDisplay);
    }
}
