/*
 * Renders two PDF reports from hand-built data and checks the printed text. Metin verifies the PDF
 * header, extracts the text of every page with PdfPig and strips all whitespace; Icerir strips
 * whitespace from each expected fragment as well, so both sides match however the layout splits
 * words or lines. The tests then check that required fragments are present, that unset ones are
 * absent and that groups appear in the expected order.
 */
using System.Text.RegularExpressions;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Reporting.Sales;
using CYRIVIA.Reporting.Warehouse;
using UglyToad.PdfPig;
using Xunit;

namespace CYRIVIA.Tests.Reporting;

public class ReportingPdfTests
{
    // Text of every page, whitespace removed, so the checks do not depend on how words are spaced.
    private static string Metin(byte[] pdf)
    {
        // A PDF file starts with the four ASCII bytes "%PDF", so a wrong or empty output fails
        // here before parsing.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var doc = PdfDocument.Open(pdf);
        return Regex.Replace(string.Concat(doc.GetPages().Select(p => p.Text)), @"\s", "");
    }

    /// <summary>
    /// Each fragment is stripped of whitespace before the search, since Metin has already stripped
    /// the page text; the first missing fragment fails the test.
    /// </summary>
    private static void Icerir(string metin, params string[] parcalar)
    {
        foreach (var p in parcalar)
            Assert.Contains(Regex.Replace(p, @"\s", ""), metin);
    }

    [Fact]
    public void DispatchPickingList_prints_groups_lines_and_boxes()
    {
        var liste = new DispatchLoadCheckDto
        {
            DispatchNumber = "CL-2026-0042",
            Status = "Hazırlanıyor",
            VehiclePlate = "34 ABC 123",
            LoadCheckedByUser = "Ayşe Öztürk",
            CheckedCount = 1,
            Blockers = { "Araç ağırlığı aşılıyor" },
            Items =
            {
                new LoadCheckItemDto
                {
                    // This item has an empty branch, no lot and AddressMissing set, so its group
                    // must print the missing address warning instead of lot details.
                    CustomerId = 2, CustomerName = "Yıldız Gıda", BranchName = "", ProductCode = "URN-002",
                    ProductName = "Şekerpare", LotNumber = null, PreparedQuantity = 3, UnitCode = "KL",
                    AddressMissing = true
                },
                new LoadCheckItemDto
                {
                    CustomerId = 1, CustomerName = "Güneş Market", BranchName = "Kadıköy Şube", ProductCode = "URN-001",
                    ProductName = "Çavdar Ekmeği", LotNumber = "L2401", ExpiryDate = new DateTime(2027, 1, 31),
                    PreparedQuantity = 12, LoadedQuantity = 12, UnitCode = "AD", LoadChecked = true
                },
            },
        };

        var metin = Metin(new DispatchPickingListPdfService().Generate(liste));

        // One of two items is load-checked, which prints as "Sayılan kalem: 1 / 2"; the expiry is
        // expected in day.month.two-digit-year form.
        Icerir(metin, DispatchPickingListPdfService.VarsayilanBanner, "Liste No: CL-2026-0042", "Araç: 34 ABC 123",
            "Güneş Market — Kadıköy Şube", "Çavdar Ekmeği", "L2401", "31.01.27", "Yıldız Gıda", "Şekerpare",
            "SEVK ADRESİ EKSİK", "Kontrol eden: Ayşe Öztürk", "Sayılan kalem: 1 / 2", "• Araç ağırlığı aşılıyor");
        // The data sets no driver, so the driver label must not be printed.
        Assert.DoesNotContain("Şoför:", metin);
        // Groups are sorted by customer name.
        Assert.True(metin.IndexOf("GüneşMarket", StringComparison.Ordinal) < metin.IndexOf("YıldızGıda", StringComparison.Ordinal));
    }

    [Fact]
    public void PalletLoadPlan_prints_product_counts_layers_and_warnings()
    {
        // Builds a 40 by 30 cm box at the given layer, row and x position, optionally marked as
        // frozen.
        PaletKoliKutusu Kutu(int katman, int sira, decimal x, bool donuk = false) =>
            new() { Katman = katman, Sira = sira, X = x, Y = 0, EnCm = 40, BoyCm = 30, Dondurulmus = donuk };

        // The totals are consistent: 8 boxes per layer times 5 layers is 40 boxes, and 40 times 24
        // per box is 960 pieces.
        var veri = new PaletYuklemeTalimatiVerisi
        {
            PlanKodu = "PLP-0007", PlanAdi = "Çörek Euro", Durum = "Taslak",
            UrunKodu = "URN-010", UrunAdi = "Haşhaşlı Çörek", TemelBirimKodu = "AD",
            KoliTanimAdi = null, KoliUzunlukCm = 40, KoliGenislikCm = 30, KoliYukseklikCm = 20, KoliIciAdet = 24,
            PaletTipi = "Euro Palet", PaletUzunlukCm = 120, PaletGenislikCm = 80,
            KatmanBasinaKoli = 8, KatmanSayisi = 5, ToplamKoli = 40, ToplamAdet = 960, TasmaCm = 2,
            KilitliIstif = true, Desen = "Tuğla",
            Katman1 = [Kutu(1, 1, 0), Kutu(1, 2, 40, donuk: true)],
            Katman2 = [Kutu(2, 1, 0), Kutu(2, 2, 40)],
            Uyarilar = ["Brüt ağırlık bilinmiyor"],
            HazirlayanKullanici = "Ömer Çelik",
        };

        var metin = Metin(new PalletLoadPlanPdfService().Generate(veri));

        // TasmaCm of 2 is expected to print the TAŞMA warning, and the last fragment joins plan
        // code and plan name as printed on the page.
        Icerir(metin, "PALET YÜKLEME TALİMATI", "Plan No: PLP-0007", "Hazırlayan: Ömer Çelik", "Haşhaşlı Çörek",
            "Euro Palet", "40 koli", "ağırlık girilmemiş", "Tek katmanlar", "Çift katmanlar", "TAŞMA",
            "Desen: Tuğla.", "• Brüt ağırlık bilinmiyor", "PLP-0007 · Çörek Euro");
    }
}
