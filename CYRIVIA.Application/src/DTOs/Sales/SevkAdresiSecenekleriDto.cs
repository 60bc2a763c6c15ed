/*
 * Option, card, request and result shapes for a sales order's branch and shipping address. They
 * cover address, branch and delivery zone choices, a branch card with its edit request and result,
 * and a shipping address content view with its edit request and result. There are also results for
 * a branch change and a dispatch lock check. Most members are plain data, and a few read-only
 * properties turn stored fields into display text or flags. Three result types pair an Idempotent
 * flag with a summary message and a warnings list, so callers can tell a no-change call from a
 * real update.
 */
namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// FT.SF_GET_SEVK_ADRESLERI: seçilen şubenin sevk adresi seçenekleri —
/// şubenin kendi adresleri + üst cari (AnaMusteriId) adresleri (SubeAdresi = false).
/// </summary>
public class SevkAdresiSecenekDto
{
    public int AddressId { get; set; }

    public string AddressLine1 { get; set; } = "";

    public string CityName { get; set; } = "";

    public string DistrictName { get; set; } = "";

    public int SahipEntityId { get; set; }

    public bool SubeAdresi { get; set; }

    public bool AnaCariyeDusuldu { get; set; }

    public string? Neighborhood { get; set; }

    public string? StreetName { get; set; }

    public string? BuildingNumber { get; set; }

    public string? PostalCode { get; set; }

    public bool IsShippingAddress { get; set; }

    public bool IsBillingAddress { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>
    /// Seçenek liste/pano gösterimi (ADRES1 · Mahalle · İlçe/İl).
    /// </summary>
    public string Gosterim
    {
        get
        {
            // Builds the label from non-blank parts only: trimmed AddressLine1, trimmed
            // Neighborhood, then district and city joined by "/", with the parts joined by " · ".
            // For example, AddressLine1 " Main St 5 ", Neighborhood null, DistrictName "D" and
            // CityName "C" give "Main St 5 · D/C"; if every field is blank, the result is an empty
            // string.
            var parcalar = new List<string>();
            if (!string.IsNullOrWhiteSpace(AddressLine1)) parcalar.Add(AddressLine1.Trim());
            if (!string.IsNullOrWhiteSpace(Neighborhood)) parcalar.Add(Neighborhood!.Trim());
            // District and city are filtered but not trimmed. With only CityName set, the region
            // is just "C" with no slash; with neither set, no region part is added.
            var bolge = string.Join("/", new[] { DistrictName, CityName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (bolge.Length > 0) parcalar.Add(bolge);
            return string.Join(" · ", parcalar);
        }
    }
}

/// <summary>SF_GET_SUBELER seçeneği: şube + kendi varsayılan sevk adresi.</summary>
public class SiparisSubeSecenekDto
{
    public int Id { get; set; }

    public string Ad { get; set; } = "";

    /// <summary>
    /// When this is blank, Gosterim shows Ad alone; otherwise it shows "Ad — code".
    /// </summary>
    public string PartnerCode { get; set; } = "";

    public int? DeliveryZoneId { get; set; }

    /// <summary>Bu şubenin normal sevk adresi; NULL = adres atanmayacak.</summary>
    public int? VarsayilanSevkAdresiId { get; set; }

    /// <summary>
    /// Null, 0 and negative ids all count as no default shipping address.
    /// </summary>
    public bool SevkAdresiVar => (VarsayilanSevkAdresiId ?? 0) > 0;

    /// <summary>"Ad — KOD" (chip/dropdown/QR).</summary>
    public string Gosterim => string.IsNullOrWhiteSpace(PartnerCode) ? Ad : $"{Ad} — {PartnerCode}";

    public string VarsayilanSevkAdresiGosterim { get; set; } = "";
}

/// <summary>FT.SF_SIPARIS_SUBE_DEGISTIR sonucu: hangi şubeden nereye taşındığı, yeni adresin ne
/// olduğu ve uyarılar. Idempotent: zaten aynı şubedeyse değişiklik yapılmamıştır.</summary>
public class SiparisSubeGuncelleSonucDto
{
    public int OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public int? EskiSubeId { get; set; }

    public string EskiSubeAdi { get; set; } = "";

    public int? YeniSubeId { get; set; }

    public string YeniSubeAdi { get; set; } = "";

    /// <summary>
    /// Branch and address changes are tracked by independent flags, so either can be true without
    /// the other.
    /// </summary>
    public bool SubeDegisti { get; set; }

    /// <summary>
    /// These are plain ints, so an absent address reads as 0 rather than null, unlike the nullable
    /// branch ids above.
    /// </summary>
    public int EskiAdresId { get; set; }

    public int YeniAdresId { get; set; }

    /// <summary>Gösterim (ADRES1 · mahalle · ilçe/il).</summary>
    public string YeniAdresGosterim { get; set; } = "";

    public bool AdresDegisti { get; set; }

    public bool AdresSubeyeCekilemedi { get; set; }

    /// <summary>
    /// Starts true, so it reports no price or term change unless it is explicitly set to false.
    /// </summary>
    public bool FiyatVadeDegismedi { get; set; } = true;

    /// <summary>Şube aynıydı — güncelleme yapılmadı.</summary>
    public bool Idempotent { get; set; }

    public List<string> Uyarilar { get; set; } = new();

    public string OzetMesaj { get; set; } = "";
}

/// <summary>FT.SF_SIPARIS_SEVK_KILIDI_KONTROL: siparişin aktif sevk listesine bağlı kilit durumu.</summary>
public class SiparisSevkKilidiDto
{
    public int OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public bool Kilitli { get; set; }

    /// <summary>Toplama başladı (siparişin listelerinden birinde toplanmış miktar>0).</summary>
    public bool ToplamaBasladi { get; set; }

    /// <summary>Kilidi tutan listenin numarası/durumu.</summary>
    public string ListeNo { get; set; } = "";

    /// <summary>
    /// The code is nullable while ListeDurumMetni defaults to empty, so a result with no holding
    /// list can carry no code and blank text.
    /// </summary>
    public int? ListeDurumKodu { get; set; }

    public string ListeDurumMetni { get; set; } = "";

    public int ListeSayisi { get; set; }

    public string KalemGerekcesi { get; set; } = "";

    public string Mesaj { get; set; } = "";
}

/// <summary>FT.ENT_BILGILERI satırı — şube kartı.</summary>
public class SubeKartiDto
{
    public int Id { get; set; }

    public string Ad { get; set; } = "";

    public string PartnerCode { get; set; } = "";

    public string? Telefon { get; set; }

    public int? DeliveryZoneId { get; set; }

    public string DeliveryZoneAdi { get; set; } = "";

    public int? RouteOrder { get; set; }

    public int AnaMusteriId { get; set; }

    public string AnaMusteriAdi { get; set; } = "";

    public bool IsActive { get; set; }
}

/// <summary>SF_GET_TESLIMAT_BOLGELERI seçeneği.</summary>
public class TeslimatBolgesiSecenekDto
{
    public int Id { get; set; }

    public string ZoneCode { get; set; } = "";

    public string ZoneName { get; set; } = "";

    /// <summary>
    /// Starts true, and Gosterim appends " (pasif)" only when it is false. For example, ZoneName
    /// "North", ZoneCode "N1" and inactive give "North — N1 (pasif)"; with a blank code the result
    /// is "North (pasif)".
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>"Ad — Kod" + pasifse " (pasif)" (ekran gösterimi).</summary>
    public string Gosterim => (string.IsNullOrWhiteSpace(ZoneCode) ? ZoneName : $"{ZoneName} — {ZoneCode}")
                              + (IsActive ? "" : " (pasif)");
}

/// <summary>FT.ENT_BILGILERI UPDATE: yalnız burada düzenlenen alanlar gönderilir
/// (ad/telefon/bölge/rota).</summary>
public class SubeKartiGuncelleDto
{
    public string Ad { get; set; } = "";

    public string? Telefon { get; set; }

    public int? DeliveryZoneId { get; set; }

    public int? RouteOrder { get; set; }
}

/// <summary>SF_UPDATE_SUBE sonucu.</summary>
public class SubeKartiGuncelleSonucDto
{
    public int BranchId { get; set; }

    public string Ad { get; set; } = "";

    /// <summary>Kayıt sırasında oluşan uyarılar — kayıt tamamlanır.</summary>
    public List<string> Uyarilar { get; set; } = new();

    public string OzetMesaj { get; set; } = "";

    /// <summary>Değişiklik yoktu — güncelleme yapılmadı.</summary>
    public bool Idempotent { get; set; }

    public bool BolgeDegisti { get; set; }
}

/// <summary>FT.SF_GET_SEVK_ADRESI_ICERIK: seçilen sevk adresinin tam ve
/// koordinatlı içeriği. SahipEntityId = şube, DigerSiparisSayisi = aynı adresi kullanan diğer siparişler.</summary>
public class SevkAdresiIcerikDto
{
    public int OrderId { get; set; }

    public int AddressId { get; set; }

    public string OrderNumber { get; set; } = "";

    public string SahipAdi { get; set; } = "";

    public int SahipEntityId { get; set; }

    public bool SubeAdresi { get; set; }

    public string AddressLine1 { get; set; } = "";

    public string? AddressLine2 { get; set; }

    public string? Neighborhood { get; set; }

    public string? StreetName { get; set; }

    public string? BuildingName { get; set; }

    public string? BuildingNumber { get; set; }

    public string? PostalCode { get; set; }

    public int CountryId { get; set; }

    public int? CityId { get; set; }

    public int? DistrictId { get; set; }

    public decimal? Latitude { get; set; }

    public decimal? Longitude { get; set; }

    public bool IsBillingAddress { get; set; }

    public bool IsShippingAddress { get; set; }

    public bool IsDefault { get; set; }

    public int DigerSiparisSayisi { get; set; }

    public int IrsaliyeSayisi { get; set; }

    public int FaturaSayisi { get; set; }

    /// <summary>
    /// Both flags are derived from the counts above and are not stored; Paylasimli is true as soon
    /// as one other order uses the address.
    /// </summary>
    public bool Paylasimli => DigerSiparisSayisi > 0;

    public bool BelgeVar => IrsaliyeSayisi > 0 || FaturaSayisi > 0;

    /// <summary>Düzenleme ekranının kullanım uyarısı metni: adres paylaşımı ve
    /// adrese bakan belgeler hakkında bilgi.</summary>
    public string KullanimNotu
    {
        get
        {
            // Collects up to two sentences and joins them with a space; with all three counts at
            // 0, the note is an empty string.
            var notlar = new List<string>();
            if (DigerSiparisSayisi > 0)
                notlar.Add($"Bu adresi {DigerSiparisSayisi} başka sipariş daha kullanıyor — kaydedince onlara DOKUNULMAZ: içerik YENİ bir adres kaydına kopyalanır ve yalnız bu sipariş yeni kayda çevrilir.");
            if (IrsaliyeSayisi > 0 || FaturaSayisi > 0)
            {
                // Picks the wording by which counts are positive: both give "N irsaliye ve M
                // fatura", and only IrsaliyeSayisi gives "N irsaliye". The last branch is reached
                // only when FaturaSayisi is positive, because the enclosing check needs one of
                // them. For example, DigerSiparisSayisi 2, IrsaliyeSayisi 1 and FaturaSayisi 0
                // yield the sharing sentence with 2, followed by the document sentence naming "1
                // irsaliye".
                var parca = IrsaliyeSayisi > 0 && FaturaSayisi > 0 ? $"{IrsaliyeSayisi} irsaliye ve {FaturaSayisi} fatura"
                    : IrsaliyeSayisi > 0 ? $"{IrsaliyeSayisi} irsaliye" : $"{FaturaSayisi} fatura";
                notlar.Add($"Bu adres kimliğine {parca} bakıyor; adres kaydı bir kopya DEĞİL canlı kayıttır — içerik değişirse o belgelerin YENİDEN BASIMI/önizlemesi yeni metni gösterir (GİB'e gönderilmiş XML sunucuda sabit kalır).");
            }
            return string.Join(" ", notlar);
        }
    }
}

/// <summary>Sevk adresi içerik düzenlemesi: düzenlenen gövde alanları.</summary>
public class SevkAdresiIcerikGuncelleDto
{
    public string AddressLine1 { get; set; } = "";

    public string? AddressLine2 { get; set; }

    public string? Neighborhood { get; set; }

    public string? StreetName { get; set; }

    public string? BuildingName { get; set; }

    public string? BuildingNumber { get; set; }

    public string? PostalCode { get; set; }

    public int CountryId { get; set; }

    /// <summary>
    /// CityId is a required int here while SevkAdresiIcerikDto.CityId is nullable, so copying
    /// loaded content into this request needs a value for a missing city.
    /// </summary>
    public int CityId { get; set; }

    public int? DistrictId { get; set; }

    public decimal? Latitude { get; set; }

    public decimal? Longitude { get; set; }

    public bool IsBillingAddress { get; set; }

    /// <summary>
    /// Starts true, unlike the other two address-type flags, so a new request marks the address for
    /// shipping unless the caller sets it to false.
    /// </summary>
    public bool IsShippingAddress { get; set; } = true;

    public bool IsDefault { get; set; }
}

/// <summary>FT.SF_GUNCELLE_SEVK_ADRESI_ICERIK sonucu.</summary>
public class SevkAdresiIcerikGuncelleSonucDto
{
    public int OrderId { get; set; }

    public string OrderNumber { get; set; } = "";

    public int EskiAdresId { get; set; }

    public int YeniAdresId { get; set; }

    public bool KopyaOlusturuldu { get; set; }

    public bool Idempotent { get; set; }

    public List<string> Uyarilar { get; set; } = new();

    public string OzetMesaj { get; set; } = "";
}
