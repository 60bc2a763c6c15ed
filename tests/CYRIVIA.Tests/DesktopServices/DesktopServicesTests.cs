/*
 * Exercises desktop-side services without any window. Four PDF generators write to a temporary
 * file, and the extracted text is searched for expected fragments. The financial-statement
 * consolidation is checked on in-memory balance rows, and the Turkish address parser and resolver
 * are given sample addresses. The receivable aging calculation runs against a test database.
 * PdfMetni and Icerir strip whitespace in the same way, so the expected strings can be written
 * with normal spacing.
 */
using System.Text.RegularExpressions;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Desktop.Services.AddressResolution;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Tests.Support;
using UglyToad.PdfPig;
using Xunit;

namespace CYRIVIA.Tests.DesktopServices;

/// <summary>
/// xUnit creates a new instance for each test, so the constructor sets the QuestPDF option before
/// every test in this class.
/// </summary>
public class DesktopServicesTests
{
    // The account statement names "Segoe UI", a Windows font that this machine lacks; the text then
    // falls back to the registered font instead of stopping the document.
    public DesktopServicesTests() => QuestPDF.Settings.ThrowOnMissingFontFamilies = false;

    // Writes the PDF through the service's own file output and reads its text back, whitespace
    // removed, so the checks do not depend on how words are spaced.
    private static string PdfMetni(Action<string> uret)
    {
        // A GUID in the name keeps temporary files of tests running in parallel apart, and the
        // finally block deletes the file even when generation or reading throws.
        var yol = Path.Combine(Path.GetTempPath(), "cyrivia-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            uret(yol);
            using var doc = PdfDocument.Open(yol);
            // The text of all pages is joined and every whitespace character removed; for example
            // "Kod: C-001 | VKN" becomes "Kod:C-001|VKN".
            return Regex.Replace(string.Concat(doc.GetPages().Select(p => p.Text)), @"\s", "");
        }
        finally { File.Delete(yol); }
    }

    private static void Icerir(string metin, params string[] parcalar)
    {
        // Each expected fragment is stripped the same way before the Contains check, so only the
        // sequence of visible characters has to match.
        foreach (var p in parcalar)
            Assert.Contains(Regex.Replace(p, @"\s", ""), metin);
    }

    [Fact]
    public void AccountStatementPdf_prints_partner_lines_and_totals()
    {
        // The figures given here are consistent with each other: 100 opening + 250.5 debit − 75
        // credit = 275.5 closing, and the second line's running balance is 100 + 250.5 = 350.5.
        var data = new AccountStatementPdfData
        {
            PartnerName = "Güneş Market", PartnerCode = "C-001", TaxInfo = "VKN 1234567890",
            DateFrom = new DateTime(2026, 1, 1), DateTo = new DateTime(2026, 1, 31),
            OpeningBalance = 100m, TotalDebit = 250.5m, TotalCredit = 75m, ClosingBalance = 275.5m,
            Lines =
            {
                new AccountStatementPdfLine { RowNumber = 1, TransactionDate = new DateTime(2026, 1, 1), TransactionNumber = "DEVIR",
                    TransactionTypeText = "Devir", Description = "Önceki dönem", RunningBalance = 100m, IsDevir = true, IsFinancialTransaction = false },
                new AccountStatementPdfLine { RowNumber = 2, TransactionDate = new DateTime(2026, 1, 12), TransactionNumber = "F-2026-07",
                    TransactionTypeText = "Satış Faturası", DueDate = new DateTime(2026, 2, 11), Description = "Ekmek teslimatı",
                    BranchName = null, DebitAmount = 250.5m, RunningBalance = 350.5m, OpenAmount = 250.5m },
            },
        };

        var metin = PdfMetni(yol => new AccountStatementPdfService().GeneratePdf(data, yol));

        // Amounts are formatted with N2 in the current culture, as the PDF is expected to format
        // them, so the check holds whatever the decimal separator is.
        Icerir(metin, "CARİ HESAP EKSTRESİ", "Güneş Market", "Kod: C-001 | VKN 1234567890", "Tarih: 01.01.2026 – 31.01.2026",
            "F-2026-07", "Satış Faturası", "11.02.2026", "Ekmek teslimatı", $"{250.5m:N2}", $"{350.5m:N2}", "TOPLAM", $"{275.5m:N2}");
        // Nothing is overdue or due later, so neither the overdue line nor the aging block is printed.
        Assert.DoesNotContain("VadesiGeçmiş", metin);
        // With spaces removed, this fragment matches any wording that begins this way, so several
        // phrasings are ruled out at once.
        Assert.DoesNotContain("VadesiGelm", metin);
    }

    [Fact]
    public void FoodLabelPdf_prints_ingredients_allergens_and_nutrition()
    {
        // With nutrition data for 2 of 3 components, the label is expected to print the coverage
        // as "(2/3" in its estimate note.
        var data = new FoodLabelData
        {
            ProductName = "Çavdar Ekmeği", ProductCode = "URN-001", BomCode = null,
            IngredientsText = "Çavdar unu, su, tuz", AllergenWarning = "Gluten içerir.",
            EnergyKj = 1000m, EnergyKcal = 239m, Fat = 1.24m, Carbohydrate = 45m, Protein = 8m, Salt = 1.2m,
            NutritionAvailable = true, NutritionCoverageCount = 2, TotalComponentCount = 3, PrintedAt = "14.12.2026",
        };

        var metin = PdfMetni(yol => new FoodLabelPdfService().GeneratePdf(data, yol));

        // Salt is expected with at most one decimal place ("0.#"), so 1.2 prints as "1.2 g" in the
        // current culture.
        Icerir(metin, "Çavdar Ekmeği", "Ürün Kodu: URN-001", "Çavdar unu, su, tuz", "ALERJEN UYARISI", "Gluten içerir.",
            $"1000 kJ / 239 kcal", $"{1.2m:0.#} g", "Tahmini değerlerdir (2/3");
        // No recipe code, no fibre value: the recipe slot and the fibre row stay out.
        Assert.DoesNotContain("Reçete:", metin);
        Assert.DoesNotContain("Lif", metin);
    }

    [Fact]
    public void BatchManufacturingRecordPdf_prints_consumptions_ccp_and_batches()
    {
        // The single CCP measurement has no minimum, a maximum of 5, a value of 96 and Within
        // false; the expected text shows "?" for the missing minimum and the deviation marker.
        var data = new BmrData
        {
            OrderNumber = "UE-2026-015", OrderDate = new DateTime(2026, 3, 2), StatusText = "Tamamlandı",
            ProductCode = "URN-001", ProductName = "Çavdar Ekmeği", UnitName = "AD", PlannedQuantity = 100, ActualQuantity = 96,
            PrintedAt = "02.03.2026 18:00",
            Consumptions =
            {
                new BmrConsumption { ProductCode = "HM-01", ProductName = "Çavdar Unu", LotNumber = "UN-778", Quantity = 40, UnitName = "KG", Date = new DateTime(2026, 3, 2) },
                new BmrConsumption { ProductCode = "HM-02", ProductName = "Tuz", LotNumber = null, Quantity = 1.5m, UnitName = "KG" },
            },
            CcpMeasurements = { new BmrCcpMeasurement { StepName = "Pişirme", Type = "Sıcaklık", Value = 96m, Unit = "°C", Min = null, Max = 5m, Within = false, At = new DateTime(2026, 3, 2, 10, 30, 0) } },
            Batches = { new BmrBatch { BatchNumber = "L-0302-1", ManufacturingDate = new DateTime(2026, 3, 2), Quantity = 96, QualityStatus = null, Status = "Stokta" } },
        };

        var metin = PdfMetni(yol => new BatchManufacturingRecordPdfService().GeneratePdf(data, yol));

        // The batch has no QualityStatus, so a dash is printed before the status, giving "— /
        // Stokta".
        Icerir(metin, "PARTİ ÜRETİM KAYDI", "Üretim Emri: UE-2026-015", "Çavdar Unu", "UN-778", "Tuz", "Pişirme", "?-5", "SAPMA",
            "L-0302-1", "— / Stokta", "Yazdırma: 02.03.2026 18:00");
        // The salt line has no lot and no date: both cells show a dash.
        Assert.Contains("Tuz" + Regex.Replace($"—{1.5m:N2}KG—", @"\s", ""), metin);
        // Without retention samples the section is left out entirely.
        Assert.DoesNotContain("ŞAHİTNUMUNE", metin);
    }

    [Fact]
    public void InspectionReportPdf_prints_parameters_and_decision()
    {
        // LotNumber and Notes are null, and both are expected to print as a dash.
        var data = new InspectionReportData
        {
            OrderDate = new DateTime(2026, 4, 30), OrderNumber = "MU-0410", LotNumber = null, QuantityText = "100.00 KG",
            SupplierName = "Anadolu Değirmen", TypeText = "Gelen Malzeme Muayenesi", ResultText = "Geçti",
            ProductCode = "HM-01", ProductName = "Çavdar Unu", AcceptedQuantity = 100m, Notes = null,
            Parameters =
            {
                new InspectionReportParam { ParameterName = "Nem", IsCcp = true, RangeText = "≤ 14.5 %", ActualText = "13.2 %", DeviationText = "", StatusText = "Uygun", StatusKind = "Ok" },
                new InspectionReportParam { ParameterName = "Renk", RangeText = "Açık gri", ActualText = "Açık gri", StatusText = "Uygun", StatusKind = "Ok" },
            },
            Photos = { new InspectionReportPhoto { Bytes = [1, 2, 3], Aciklama = "Çuval" } },
        };

        var metin = PdfMetni(yol => new InspectionReportPdfService().GeneratePdf(data, yol));

        Icerir(metin, "KALİTE MUAYENE RAPORU", "Emir No: MU-0410", "SONUÇ: Geçti", "Lot / Parti:—", "Anadolu Değirmen",
            "Nem", "13.2 %", "Renk", $"Kabul: {100m:N2}", "Gerekçe / Not: —", "(1 fotoğraf mevcut — bu raporda dahil edilmedi.)");
        // No rejected quantity is supplied, so the rejection line is absent.
        Assert.DoesNotContain("Red:", metin);
    }

    [Fact]
    public void FinancialStatement_consolidates_accounts_to_the_breakdown_level()
    {
        // The rows are out of code order, one code uses a dash, another a dot, and one name is
        // empty, so sorting, code normalising and naming are all covered at once.
        var rows = new List<AccountBalanceRow>
        {
            new() { AccountId = 3, AccountCode = "120", AccountName = "Alıcılar", IsPostable = true, PeriodDebit = 500m, ClosingDebit = 500m },
            new() { AccountId = 1, AccountCode = "100-01", AccountName = "Merkez Kasa", IsPostable = true, OpeningDebit = 40m, PeriodDebit = 60m, PeriodCredit = 30m, ClosingDebit = 100m, ClosingCredit = 30m },
            new() { AccountId = 2, AccountCode = "100.02", AccountName = "", IsPostable = true, PeriodDebit = 10m, ClosingDebit = 10m },
        };

        // At Main3 both "100-01" and "100.02" roll up under "100", while "120" already has that
        // length and stays as it is.
        var main = FinancialStatementEngine.Consolidate(rows, FinancialStatementEngine.TrialBalanceBreakdown.Main3);

        // The output is sorted by code even though the input listed "120" first.
        Assert.Equal(new[] { "100", "120" }, main.Select(r => r.AccountCode));
        var kasa = main[0];
        // No account sits on "100" itself: the row is a roll-up with no id, named after the shortest member.
        Assert.Equal((0, "Merkez Kasa (kırılım)", 2, 1), (kasa.AccountId, kasa.AccountName, kasa.MemberCount, kasa.Level));
        // Sums over the two members: opening debit 40 + 0 = 40, period debit 60 + 10 = 70, period
        // credit 30, closing balance (100 + 10) − 30 = 80.
        Assert.Equal((40m, 70m, 30m, 80m), (kasa.OpeningDebit, kasa.PeriodDebit, kasa.PeriodCredit, kasa.ClosingBalance));
        // A group with a single member keeps that account's id and plain name, with no roll-up
        // suffix.
        Assert.Equal((3, "Alıcılar", 500m), (main[1].AccountId, main[1].AccountName, main[1].ClosingBalance));

        // At Sub4 the dash-written code joins its dotted form, and a code with one segment stays whole.
        var sub = FinancialStatementEngine.Consolidate(rows, FinancialStatementEngine.TrialBalanceBreakdown.Sub4);
        // "100-01" is expected back as "100.01", so the dash form sorts and groups with dotted
        // codes.
        Assert.Equal(new[] { "100.01", "100.02", "120" }, sub.Select(r => r.AccountCode));
        Assert.Equal((1, "Merkez Kasa"), (sub[0].AccountId, sub[0].AccountName));
        Assert.Equal((2, " (kırılım)"), (sub[1].AccountId, sub[1].AccountName));
    }

    [Fact]
    public void TurkishAddressParser_splits_neighbourhood_street_door_and_place()
    {
        // Repeated spaces are collapsed; "NO:3" and "İÇ KAPI NO:8" are combined into the door
        // number "3/8"; the part after the slash is the city and the last word before it the
        // district.
        var p = TurkishAddressParser.Parse("  Acıbadem Mah.  Kupalı   Cad. NO:3 İÇ KAPI NO:8 Kadıköy / İstanbul");

        Assert.Equal("Acıbadem Mah.", p.Neighborhood);
        Assert.Equal("Kupalı Cad.", p.Street);
        Assert.Null(p.BuildingName);
        Assert.Equal("3/8", p.DoorNo);
        Assert.Equal(("İstanbul", "Kadıköy"), (p.City, p.District));

        // Three slash parts: neighbourhood / district / city.
        var q = TurkishAddressParser.Parse("Yeni Sk. No: 12 Nalçacı / Selçuklu / Konya");
        // The street ends at "Sk.", and "No: 12" is read even with a space after the colon.
        Assert.Equal(("Nalçacı", "Selçuklu", "Konya", "Yeni Sk.", "12"), (q.Neighborhood, q.District, q.City, q.Street, q.DoorNo));
        // Fold upper-cases the text and maps the dotted capital İ to a plain I.
        Assert.Equal("ISTANBUL", TurkishAddressParser.Fold("İstanbul"));
    }

    [Fact]
    public void TurkishAddressParser_keeps_street_out_of_neighbourhood_and_main_door_number_after_inner_door()
    {
        // The same parts in a different order: street before neighbourhood, and the inner door
        // before the main door. The result must still be "3/8", main door first.
        var p = TurkishAddressParser.Parse("Kupalı Cad. Acıbadem Mah. İÇ KAPI NO:8 NO:3 Kadıköy / İstanbul");

        Assert.Equal(("Acıbadem Mah.", "Kupalı Cad.", "3/8"), (p.Neighborhood, p.Street, p.DoorNo));
    }

    [Fact]
    public async Task AddressResolver_fills_city_district_and_text_fields_without_touching_filled_ones()
    {
        // An in-memory catalogue of two cities, with districts linked to them by CityId; the
        // resolver matches names from the text against it.
        var katalog = new AdresKatalogu(
            new[] { new City { Id = 34, CityName = "İstanbul" }, new City { Id = 6, CityName = "Ankara" } },
            new[] { new District { Id = 341, CityId = 34, DistrictName = "Kadıköy" }, new District { Id = 61, CityId = 6, DistrictName = "Çankaya" } });
        var cozumleyici = new AdresCozumleyici(katalog, null);
        // The address text is upper case without Turkish letters, yet the expected result has the
        // catalogue's spelling, so matching ignores case and these accents. Mahalle is an empty
        // string and is treated as unfilled, while KapiNo "5" counts as filled.
        var girdi = new AdresGirdisi("Acıbadem Mah. Kupalı Cad. No:3 KADIKOY / ISTANBUL", CityId: null, DistrictId: null,
            Mahalle: "", Sokak: null, KapiNo: "5");

        var sonuc = await cozumleyici.CozAsync(girdi, new AdresCozumSecenekleri());

        // Both ids come from the catalogue: the city 34, then the district 341 under that city.
        Assert.Equal((34, 341, "İstanbul", "Kadıköy"), (sonuc.CityId, sonuc.DistrictId, sonuc.IlAdi, sonuc.IlceAdi));
        Assert.Equal(("Acıbadem Mah.", "Kupalı Cad."), (sonuc.Mahalle, sonuc.Sokak));
        // The filled door number is kept; the result is only as sure as its weakest field.
        Assert.Null(sonuc.KapiNo);
        // Farklar lists only the fields the resolver would change, in this order; the door number
        // is missing because the filled value is kept.
        Assert.Equal(new[] { "İl", "Mahalle", "Sokak", "İlçe" }, sonuc.Farklar.Select(f => f.Alan));
        Assert.Equal(AdresCozumGuveni.Orta, sonuc.Guven);
        Assert.True(sonuc.Uygulanabilir);
        // No filled value is replaced, because the only filled field (the door number) was left
        // alone.
        Assert.False(sonuc.MevcutDegerleriEziyor);

        // Two provinces named in one text is ambiguous: nothing is written.
        var belirsiz = await cozumleyici.CozAsync(new AdresGirdisi("Merkez / Ankara / İstanbul"), new AdresCozumSecenekleri());
        Assert.NotNull(belirsiz.AtlanmaGerekcesi);
        Assert.False(belirsiz.Uygulanabilir);
    }

    [Fact]
    public async Task ReceivableAging_spreads_open_balance_over_newest_invoices()
    {
        await using var db = await TestDatabase.CreateAsync();
        // Built from ticks, so its Kind is Unspecified, unlike DateTime.Today, which is Local.
        var bugun = new DateTime(DateTime.Today.Ticks);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var tl = new Currency { CurrencyCode = "TRY", CurrencyName = "Türk Lirası" };
            ctx.Add(tl);
            await ctx.SaveChangesAsync();
            var a = new BusinessPartner { PartnerCode = "120.001", CompanyName = "Güneş Market", CurrencyId = tl.Id };
            var b = new BusinessPartner { PartnerCode = "120.002", CompanyName = "Yıldız Gıda", CurrencyId = tl.Id };
            ctx.AddRange(a, b);
            await ctx.SaveChangesAsync();
            // Local helper: the partner id goes into CustomerId or SupplierId according to the
            // account type, and the other stays null.
            CurrentAccountTransaction Hareket(int musteri, decimal borc, decimal alacak, CurrentAccountType tur = CurrentAccountType.Customer) =>
                new() { AccountType = tur, CustomerId = tur == CurrentAccountType.Customer ? musteri : null,
                    SupplierId = tur == CurrentAccountType.Supplier ? musteri : null, TransactionNumber = null,
                    TransactionDate = bugun, DebitAmount = borc, CreditAmount = alacak, CurrencyId = tl.Id };
            // Partner a: debit 1800 − credit 300 = 1500 net as a customer. Partner b: a 200 credit
            // only. The 5000 movement is booked on a as a supplier.
            ctx.AddRange(Hareket(a.Id, 1800m, 0m), Hareket(a.Id, 0m, 300m), Hareket(b.Id, 0m, 200m),
                Hareket(a.Id, 0m, 5000m, CurrentAccountType.Supplier));
            // All invoices belong to partner a; gunOnce moves the invoice date back and vadeGunu
            // moves the due date relative to today.
            SalesInvoice Fatura(string no, int gunOnce, int vadeGunu, decimal tutar, InvoiceStatus durum = InvoiceStatus.Approved) =>
                new() { InvoiceNumber = no, CustomerId = a.Id, CurrencyId = tl.Id, Status = durum, TotalAmount = tutar,
                    InvoiceDate = bugun.AddDays(-gunOnce), DueDate = bugun.AddDays(vadeGunu) };
            // SF-1 is 60 days old and 45 days overdue, SF-2 is 10 days old and due in 20 days, and
            // SF-3 is cancelled.
            ctx.AddRange(Fatura("SF-1", 60, -45, 1000m), Fatura("SF-2", 10, 20, 800m), Fatura("SF-3", 5, -100, 999m, InvoiceStatus.Cancelled));
            await ctx.SaveChangesAsync();
        }

        await using var oku = await db.Factory.CreateDbContextAsync();
        // satici false asks for the customer side; ordering by code makes the partner positions
        // fixed for the checks below.
        var satirlar = (await AlacakYaslandirmaHesabi.HesaplaAsync(oku, satici: false)).OrderBy(r => r.CustomerCode).ToList();

        Assert.Equal(2, satirlar.Count);
        var a1 = satirlar[0];
        // Net 1500: the newest invoice (800, not yet due) is covered first, the rest (700) falls on
        // the invoice 45 days overdue; the cancelled invoice and the supplier movement count for nothing.
        Assert.Equal(("120.001", "Güneş Market", 800m, 0m, 700m, 0m, 0m), (a1.CustomerCode, a1.CustomerName, a1.Current, a1.Days1To30, a1.Days31To60, a1.Days61To90, a1.Over90));
        // Total is the net 1500, and Overdue 700 is the sum of the overdue buckets, here only the
        // 31–60 day one.
        Assert.Equal((1500m, 700m), (a1.Total, a1.Overdue));
        // A credit balance stays in Current as it is.
        Assert.Equal(("Yıldız Gıda", -200m, 0m), (satirlar[1].CustomerName, satirlar[1].Current, satirlar[1].Overdue));
    }
}
