/*
 * Compares an address taken from a UBL document with a stored address, returning Same, Different
 * or Unknown plus a list of differing fields. Compare normalizes the province on both sides first
 * and stops early when either side is empty. A province or district mismatch is reported as
 * Different at once; otherwise the line built by BuildUblLine is scored against the stored line
 * with TurkishText.Benzerlik. SatirVePostaFarki adds the line and postal-code entries on each
 * Different path.
 */
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// UBL adres (IL/ILCE/mahalle/cadde/bina no/posta kodu) alanlarini kayitli adresle
/// kiyaslar, farki olan alanlari listeler. Saf fonksiyon — DB/EF bagimliligi yok (test edilebilir).
/// </summary>
public static class UblAddressComparer
{
    public enum AddressMatch { Same, Different, Unknown }

    public class AddressDiff
    {
        public string Alan { get; set; } = "";
        public string? Kayitli { get; set; }
        public string? Ubl { get; set; }
    }

    public class CompareResult
    {
        public AddressMatch Match { get; set; } = AddressMatch.Unknown;
        public List<AddressDiff> Farklar { get; set; } = new();
        public string Aciklama { get; set; } = "";
    }

    /// <summary>UBL AddressDto'dan tek satir adres metni: cadde + blok/bina adi + bina no.</summary>
    public static string BuildUblLine(Models.Invoice.AddressDto? ubl)
    {
        if (ubl is null) return "";
        // Blank parts are dropped before joining. For example, street "Ata Cd", a null block and
        // building number "5" give "Ata Cd No:5".
        var parca = new[] { ubl.StreetName, ubl.BlockName, ubl.BuildingName,
                            string.IsNullOrWhiteSpace(ubl.BuildingNumber) ? null : $"No:{ubl.BuildingNumber}" }
            .Where(s => !string.IsNullOrWhiteSpace(s));
        return string.Join(" ", parca).Trim();
    }

    /// <summary>Il/ilce alanlari kayitli adresle normalize edilerek kiyaslanir; il/ilce aynıysa
    /// acik adres satiri benzerlige gore kiyaslanir. Fark varsa alanlari Farklar'a eklenir.</summary>
    public static CompareResult Compare(string? kayitliIl, string? kayitliIlce, string? kayitliSatir,
        string? kayitliPostaKodu, Models.Invoice.AddressDto? ubl)
    {
        var r = new CompareResult();

        var ublIl = Warehouse.WarehouseAddressComparer.Norm(ubl?.CityName);
        var kIl = Warehouse.WarehouseAddressComparer.Norm(kayitliIl);
        // If either side has no province, Match keeps its Unknown default and Farklar stays empty.
        if (ublIl.Length == 0 || kIl.Length == 0)
        {
            r.Aciklama = "Adres verisi eksik — kıyas yapılmadı.";  // Match: Unknown (default)
            return r;
        }

        var ublIlce = Warehouse.WarehouseAddressComparer.Norm(ubl?.CitySubdivisionName);
        var kIlce = Warehouse.WarehouseAddressComparer.Norm(kayitliIlce);
        var ublSatir = BuildUblLine(ubl);

        var ilFark = ublIl != kIl;
        // A district missing on either side does not count as a difference; only two non-empty,
        // differing values do.
        var ilceFark = ublIlce.Length > 0 && kIlce.Length > 0 && ublIlce != kIlce;

        if (ilFark) r.Farklar.Add(new AddressDiff { Alan = "İl", Kayitli = kayitliIl, Ubl = ubl?.CityName });
        if (ilceFark) r.Farklar.Add(new AddressDiff { Alan = "İlçe", Kayitli = kayitliIlce, Ubl = ubl?.CitySubdivisionName });

        if (ilFark || ilceFark)
        {
            // The line and postal fields are still checked here, so Farklar can hold them next to
            // the province and district entries.
            SatirVePostaFarki(r, kayitliSatir, kayitliPostaKodu, ublSatir, ubl?.PostalZone);
            r.Match = AddressMatch.Different;
            r.Aciklama = "İl/ilçe farklı — belgedeki adres kayıtlı adresten farklı görünüyor.";
            return r;
        }

        // When province and district agree but either street line is empty, the result is Same,
        // not Unknown.
        if (ublSatir.Length == 0 || string.IsNullOrWhiteSpace(kayitliSatir))
        {
            r.Match = AddressMatch.Same;
            r.Aciklama = "İl/ilçe aynı; açık adres verisi kıyas için yetersiz.";
            return r;
        }

        // satir kiyasi: TurkishText.Benzerlik — tam esit olmamasi Different sayilmaz,
        // yalnizca benzerlik esigin altindaysa fark bildirilir.
        var similarity = TurkishText.Benzerlik(
            Warehouse.WarehouseAddressComparer.Norm(kayitliSatir),
            Warehouse.WarehouseAddressComparer.Norm(ublSatir));

        // With the 0.8 threshold, a similarity of 0.85 counts as Same and 0.75 falls through to
        // Different. The message shows the score as a whole percentage.
        if (similarity >= 0.8)
        {
            r.Match = AddressMatch.Same;
            r.Aciklama = $"Adres aynı (satır benzerliği %{similarity * 100:N0}).";
            return r;
        }

        SatirVePostaFarki(r, kayitliSatir, kayitliPostaKodu, ublSatir, ubl?.PostalZone);
        r.Match = AddressMatch.Different;
        r.Aciklama = $"İl/ilçe aynı ama açık adres farklı görünüyor (benzerlik %{similarity * 100:N0}).";
        return r;
    }

    /// <summary>Acik adres satiri ve posta kodu farklarini r'ye ekler.</summary>
    private static void SatirVePostaFarki(CompareResult r, string? kSatir, string? kPosta, string ublSatir, string? ublPosta)
    {
        // The line entry is added whenever either side has text, without checking whether the two
        // lines match.
        if (!string.IsNullOrWhiteSpace(kSatir) || ublSatir.Length > 0)
            r.Farklar.Add(new AddressDiff { Alan = "Açık adres", Kayitli = kSatir, Ubl = ublSatir });

        var kP = Warehouse.WarehouseAddressComparer.Norm(kPosta);
        var ublP = Warehouse.WarehouseAddressComparer.Norm(ublPosta);
        // Postal codes are flagged only when both are present and differ after normalization; a
        // code missing on either side is ignored.
        if (kP.Length > 0 && ublP.Length > 0 && kP != ublP)
            r.Farklar.Add(new AddressDiff { Alan = "Posta kodu", Kayitli = kPosta, Ubl = ublPosta });
    }
}
