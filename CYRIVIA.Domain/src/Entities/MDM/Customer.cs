using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Is Ortagi (Business Partner) - Unified
    /// Customer, Supplier, Retailer, Distributor - HEPSI BURADA
    /// CURRENT ACCOUNT ARCHITECTURE - GERCEK CARI HESAP
    /// </summary>
    public class BusinessPartner : AuditableEntity
    {
        /// <summary>
        /// One table for all partner kinds; PartnerType tells them apart.
        /// </summary>
        public string? PartnerCode { get; set; }
        /// <summary>Hesap planındaki cari hesap kodu (ör. 120.01.001).</summary>
        public string? AccountCode { get; set; }
        public BusinessPartnerType PartnerType { get; set; }
        public string? CompanyName { get; set; }

        /// <summary>
        /// Cari dropdown/listeleri için standart gösterim: Firma adı — Kod.
        /// </summary>
        public string DisplayNameWithCode => string.IsNullOrWhiteSpace(PartnerCode)
            ? CompanyName
            : $"{CompanyName} — {PartnerCode}";

        // Arama projeksiyonunda doldurulan üst cari adı; boşsa ParentCustomer kullanılır.
        [NotMapped]
        public string? SearchParentName { get; set; }

        /// <summary>
        /// Arama projeksiyonunda doldurulan konum metni (alt satırda gösterilir).
        /// </summary>
        [NotMapped]
        public string? SearchLocation { get; set; }

        /// <summary>
        /// Parent name comes from the search projection first, then the loaded ParentCustomer; e.g.
        /// "Acme › Branch" when a parent exists, else the company name alone.
        /// </summary>
        public string SearchDisplayName
        {
            get
            {
                var parentName = !string.IsNullOrWhiteSpace(SearchParentName)
                    ? SearchParentName
                    : ParentCustomer?.CompanyName;
                return string.IsNullOrWhiteSpace(parentName)
                    ? CompanyName
                    : $"{parentName} › {CompanyName}";
            }
        }

        /// <summary>
        /// Arama projeksiyonunda doldurulan üst cari kodu; boşsa ParentCustomer kullanılır.
        /// </summary>
        [NotMapped]
        public string? SearchParentCode { get; set; }

        /// <summary>
        /// Ticari gösterim: "Üst Ad (Kod) › Şube Ad (Kod)"; üst cari yoksa yalnız şube etiketi.
        /// </summary>
        public string CariGosterimi
        {
            get
            {
                // Same fallback order as SearchDisplayName: projection values first, then
                // ParentCustomer.
                var parentName = string.IsNullOrWhiteSpace(SearchParentName)
                    ? ParentCustomer?.CompanyName
                    : SearchParentName;
                var parentCode = string.IsNullOrWhiteSpace(SearchParentCode)
                    ? ParentCustomer?.PartnerCode
                    : SearchParentCode;
                // Branch label is always built; the parent part is only prefixed when a parent
                // name exists.
                var sube = BirlestirCariEtiketi(CompanyName, PartnerCode);
                return string.IsNullOrWhiteSpace(parentName)
                    ? sube
                    : BirlestirCariEtiketi(parentName, parentCode) + " › " + sube;
            }
        }

        /// <summary>
        /// Ad ve kodu "Ad (Kod)" biçiminde birleştirir; biri boşsa diğerini döner.
        /// </summary>
        internal static string BirlestirCariEtiketi(string? ad, string? kod)
        {
            // Trims both parts; with neither present the result is an empty string.
            var a = (ad ?? "").Trim();
            var k = (kod ?? "").Trim();
            if (a.Length == 0) return k;
            // e.g. ("Acme", "C01") gives "Acme (C01)"; ("", "C01") gives "C01"; ("Acme", "") gives
            // "Acme".
            return k.Length == 0 ? a : a + " (" + k + ")";
        }

        /// <summary>
        /// İkincil satır: kod, VKN ve konum; hiçbiri yoksa "Ek bilgi yok".
        /// </summary>
        public string SearchSubtitle
        {
            get
            {
                // Order is fixed: code, tax number, location, joined with " · ".
                var parts = new global::System.Collections.Generic.List<string>(3);
                if (!string.IsNullOrWhiteSpace(PartnerCode)) parts.Add(PartnerCode!);
                if (!string.IsNullOrWhiteSpace(TaxNumber)) parts.Add("VKN " + TaxNumber);
                if (!string.IsNullOrWhiteSpace(SearchLocation)) parts.Add(SearchLocation!);
                
                return parts.Count > 0 ? string.Join(" · ", parts) : "Ek bilgi yok";
            }
        }
        
        // Tax/Vergi Information
        public string? TaxOffice { get; set; }
        public string? TaxNumber { get; set; }
        public bool IsVknDefault { get; set; }
        public string? MersisNo { get; set; }
        public string? TradeRegistryNo { get; set; }
        
        // E-Invoice Fields
        public bool IsEInvoiceUser { get; set; }
        public bool IsEDespatchUser { get; set; }
        public string? EInvoiceAlias { get; set; }
        public DateTime? EInvoiceStartDate { get; set; }
        public IdentificationType IdentificationType { get; set; } = IdentificationType.VKN;
        public EInvoiceScenario DefaultEInvoiceScenario { get; set; } = EInvoiceScenario.Commercial;
        public DateTime? EInvoiceAliasUpdateDate { get; set; }
        
        // Real Person Fields
        public bool IsRealPerson { get; set; }
        public string? FirstName { get; set; }
        public string? MiddleName { get; set; }
        public string? LastName { get; set; }
        public string? Title { get; set; }
        public string? NationalityId { get; set; }
        
        // Contact Information
        public string? Phone { get; set; }
        public string? MobilePhone { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? WebsiteUrl { get; set; }
        
        // Classification
        public string? RegionCode { get; set; }
        public string? SpecialCode { get; set; }
        public string? CustomerType { get; set; }
        
        // Relations
        public int? ParentCustomerId { get; set; }
        public int? AccountId { get; set; }
        
        // Pricing & Currency
        public int CurrencyId { get; set; }
        public int? PriceListId { get; set; }
        public bool RestrictToAssignedProducts { get; set; }
        
        // Credit Management
        public decimal? CreditLimit { get; set; }
        public decimal CreditUsed { get; set; }
        /// <summary>
        /// Null whenever CreditLimit is null, meaning no limit rather than zero credit; e.g. limit
        /// 1000, used 250 gives 750, and overspend gives a negative value.
        /// </summary>
        public decimal? AvailableCredit => CreditLimit - CreditUsed;
        public CreditStatus CreditStatus { get; set; }
        public int? CreditRating { get; set; }
        public int? PaymentDueDays { get; set; }
        public DateTime? LastPaymentDate { get; set; }
        public decimal? AveragePaymentDays { get; set; }
        public bool IsCreditBlocked { get; set; }
        public string? CreditBlockReason { get; set; }

        
        // Delivery & Logistics
        public int? DeliveryZoneId { get; set; }
        public int? RouteOrder { get; set; }
        public string? DeliveryDays { get; set; }
        public TimeSpan? PreferredDeliveryTimeStart { get; set; }
        public TimeSpan? PreferredDeliveryTimeEnd { get; set; }
        public string? DeliveryNotes { get; set; }
        
        // Navigation
        public virtual Entities.Finance.Account? Account { get; set; }
        public virtual Currency? Currency { get; set; }
        public virtual PriceList? PriceList { get; set; }
        /// <summary>
        /// Self-reference for branches; ChildCustomers is the inverse side.
        /// </summary>
        public virtual BusinessPartner? ParentCustomer { get; set; }
        public virtual DeliveryZone? DeliveryZone { get; set; }
        public virtual ICollection<BusinessPartner> ChildCustomers { get; set; } = new List<BusinessPartner>();
        public virtual ICollection<Address> Addresses { get; set; } = new List<Address>();
        public virtual ICollection<BusinessPartnerEInvoiceProfile> EInvoiceProfiles { get; set; } = new List<BusinessPartnerEInvoiceProfile>();
        public virtual ICollection<BusinessPartnerIdentification> Identifications { get; set; } = new List<BusinessPartnerIdentification>();
        public virtual ICollection<Entities.Customer.CustomerProductAssignment> ProductAssignments { get; set; } = new List<Entities.Customer.CustomerProductAssignment>();
    }

    /// <summary>
    /// Is Ortagi E-Fatura Etiket (Alias) Kaydi
    /// GIB E-Fatura sisteminde musteri VKN'si varsayilan Posta Kutusu (PK) tipine eslestirilmeli
    /// </summary>
    public class BusinessPartnerEInvoiceProfile : BaseEntity
    {
        public int BusinessPartnerId { get; set; }
        public string? Alias { get; set; }
        /// <summary>
        /// Aliases default to PK type.
        /// </summary>
        public string AliasType { get; set; } = "PK";
        public string? IntegratorName { get; set; }
        /// <summary>
        /// RegisterDate is required while DeleteDate is optional, so a profile with a DeleteDate
        /// marks a removed alias.
        /// </summary>
        public DateTime RegisterDate { get; set; }
        public DateTime? DeleteDate { get; set; }
        public bool IsDefault { get; set; }
        public EDocumentType DocumentType { get; set; } = EDocumentType.EInvoice;

        // Navigation
        public virtual BusinessPartner? BusinessPartner { get; set; }
    }

    /// <summary>
    /// Is Ortagi Kimlik Tanimlayici Kaydi
    /// Dijital faturanin gonderilecegi adreslerin tanimlamalari (GLN, QES, IBAN, EPOSTA)
    /// </summary>
    public class BusinessPartnerIdentification : BaseEntity
    {
        public int BusinessPartnerId { get; set; }
        /// <summary>
        /// SchemeId names the kind of identifier Value holds.
        /// </summary>
        public string? SchemeId { get; set; }
        public string? Value { get; set; }
        public bool IsPrimary { get; set; }

        // Navigation
        public virtual BusinessPartner? BusinessPartner { get; set; }
    }

    /// <summary>
    /// Polimorfik Adres Kaydı
    /// Bir müşterinin hem kurumsal tescil hem işyeri kurulum adresleri
    /// </summary>
    public class Address : BaseEntity
    {
        /// <summary>
        /// Müşteri (Customer), Tedarikçi (Supplier), Depo (Warehouse), Ofis (Office) vb.
        /// </summary>
        public string? AddressType { get; set; }
        
        /// <summary>
        /// Bağlı olduğu entity tipi (Örn: BusinessPartner)
        /// </summary>
        public string? EntityType { get; set; }

        /// <summary>
        /// Bağlı olduğu kayıt ID'si
        /// </summary>
        public int EntityId { get; set; }

        /// <summary>
        /// Billing and shipping flags are independent; one address may be both or neither.
        /// </summary>
        public bool IsBillingAddress { get; set; }
        public bool IsShippingAddress { get; set; }

        // Detay Adres Alanları
        /// <summary>
        /// Daire
        /// </summary>
        public string? Room { get; set; }
        
        /// <summary>
        /// Cadde
        /// </summary>
        public string? StreetName { get; set; }
        
        /// <summary>
        /// Blok
        /// </summary>
        public string? BlockName { get; set; }
        
        /// <summary>
        /// Bina
        /// </summary>
        public string? BuildingName { get; set; }
        
        /// <summary>
        /// Kapi No
        /// </summary>
        public string? BuildingNumber { get; set; }
        
        /// <summary>
        /// Adres satiri 1 (genel)
        /// </summary>
        public string? AddressLine1 { get; set; }
        
        /// <summary>
        /// Adres satiri 2
        /// </summary>
        public string? AddressLine2 { get; set; }
        
        /// <summary>
        /// Bölge/Eyalet
        /// </summary>
        public string? Region { get; set; }

        /// <summary>
        /// İlçe ID (nullable — USA/EU şehirleri için district olmayabilir)
        /// </summary>
        public int? DistrictId { get; set; }

        /// <summary>
        /// Şehir ID (nullable too — bazı uluslarda bölge/eyalet atlanabilir)
        /// </summary>
        public int? CityId { get; set; }

        /// <summary>
        /// Ülke ID
        /// </summary>
        public int CountryId { get; set; }

        /// <summary>
        /// Posta kodu
        /// </summary>
        public string? PostalCode { get; set; }
        
        /// <summary>
        /// Mahalle
        /// </summary>
        public string? Neighborhood { get; set; }

        /// <summary>
        /// Enlem
        /// </summary>
        public decimal? Latitude { get; set; }

        /// <summary>
        /// Boylam
        /// </summary>
        public decimal? Longitude { get; set; }
        
        /// <summary>
        /// IsDefault is a plain flag; nothing here stops several addresses of one entity from being
        /// default.
        /// </summary>
        public bool IsDefault { get; set; }

        // Navigation Properties
        public virtual District? District { get; set; }
        public virtual City? City { get; set; }
        public virtual Country? Country { get; set; }

        /// <summary>
        /// UI Helper: İlçe / Şehir (e.g., Çiğli / İzmir)
        /// </summary>
        public string LocationText
        {
            get
            {
                // Skips missing or blank parts and joins with " / "; returns an empty string when
                // both are absent, which ShippingDisplayLine relies on.
                var parts = new List<string>(2);
                if (!string.IsNullOrWhiteSpace(District?.DistrictName)) parts.Add(District.DistrictName);
                if (!string.IsNullOrWhiteSpace(City?.CityName)) parts.Add(City.CityName);
                return string.Join(" / ", parts);
            }
        }

        /// <summary>
        /// İrsaliye/Waybill üzerinde tek satırda teslimat adresi olarak görünecek biçim.
        /// AddressLine1 (yoksa tam adres) + kapı no + ilçe/şehir birleştirilir.
        /// </summary>
        public string ShippingDisplayLine
        {
            get
            {
                // AddressLine1'i tek kaynak kabul et; yoksa chunk'ları topla.
                var line = (AddressLine1 ?? string.Empty).Trim();
                // Falls back to the assembled address when AddressLine1 is blank.
                if (line.Length == 0) line = GetFullAddress();

                // "...No: 235 235" gibi sondaki tekrar eden kapı numarasını kırp.
                line = SondakiKapiNoTekrariniKirp(line);

                // Kapı numarası satırda geçmiyorsa sonuna ekle.
                line = KapiNoEkle(line);

                var cityPart = LocationText;
                // Location is appended only when present, so an empty line never begins with the
                // separator.
                if (cityPart.Length > 0)
                    line = line.Length > 0 ? line + " · " + cityPart : cityPart;

                // Placeholder only when line, house number and location are all empty.
                if (line.Length == 0) line = "Adres bilgisi yok";

                // Non-shipping addresses get a prefix so the note shows the billing address is
                // used.
                return IsShippingAddress ? line : "Fatura adresi kullanılıyor · " + line;
            }
        }

        // Satırın sonundaki yalnız rakamlardan oluşan parça, öncesinde "No: <aynı sayı>"
        // olarak zaten geçiyorsa tekrar sayılır ve atılır.
        private static string SondakiKapiNoTekrariniKirp(string satir)
        {
            // A space at position 0 or no space means there is nothing to trim.
            var sonBosluk = satir.LastIndexOf(' ');
            if (sonBosluk <= 0) return satir;

            var sonParca = satir.Substring(sonBosluk + 1);
            // Only an all-digit last token is a candidate; e.g. "No: 12A" is left as is.
            if (sonParca.Length == 0 || !sonParca.All(char.IsDigit)) return satir;

            // e.g. "Ataturk Cd. No: 235 235" keeps "Ataturk Cd. No: 235"; "Sk. 12 235" is
            // untouched because no "No 235" precedes it.
            var onu = satir.Substring(0, sonBosluk).TrimEnd();
            // Escape keeps the number literal; word boundaries stop "No: 1235" from matching 235.
            if (!global::System.Text.RegularExpressions.Regex.IsMatch(
                    onu,
                    @"\bno\s*[:.]?\s*" + global::System.Text.RegularExpressions.Regex.Escape(sonParca) + @"\b",
                    global::System.Text.RegularExpressions.RegexOptions.IgnoreCase
                  | global::System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                return satir;

            // Trailing whitespace before the dropped number is already removed.
            return onu;
        }

        /// <summary>
        /// Split set for matching house numbers as whole tokens.
        /// </summary>
        private static readonly char[] AdresAyiraclari = { ' ', ':', ',', '.', ';', '/', '\\', '-', '\t' };

        /// <summary>
        /// Leaves the line untouched when BuildingNumber is blank or already present as a token.
        /// </summary>
        private string KapiNoEkle(string satir)
        {
            var no = BuildingNumber?.Trim();
            if (string.IsNullOrEmpty(no)) return satir;

            // rakam yanı DEĞİL, ayraçla ayrılmış parçalarda geç — "1235"in içinde "235"
            // aramak yanlış pozitif verirdi
            if (KapiNoGeciyor(satir, no)) return satir;

            // On an empty line the result starts directly with "No:".
            return satir.Length > 0 ? satir + " No: " + no : "No: " + no;
        }

        /// <summary>
        /// Case-insensitive whole-token check of the house number in the line.
        /// </summary>
        private static bool KapiNoGeciyor(string satir, string no)
        {
            // "12/3" gibi ayraç içeren kapı numaraları parçalara bölünemez; bütün olarak ara
            if (no.IndexOfAny(AdresAyiraclari) >= 0)
                return global::System.Text.RegularExpressions.Regex.IsMatch(
                    satir,
                    @"(?<![\p{L}\p{Nd}])" + global::System.Text.RegularExpressions.Regex.Escape(no) + @"(?![\p{L}\p{Nd}])",
                    global::System.Text.RegularExpressions.RegexOptions.IgnoreCase
                  | global::System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            // e.g. "No:235" splits into "No" and "235", so 235 matches while "1235" does not.
            foreach (var parca in satir.Split(AdresAyiraclari, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(parca, no, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tam adresi VKN/özel alan gerektirmeden zincirleme birleştir —
        /// PDF ve ekranlarda aynı formatlı çıkması lazım.
        /// </summary>
        public string GetFullAddress()
        {
            // Fixed order: neighborhood, street, building, number, block, room; empty fields are
            // skipped and an all-empty address gives an empty string.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Neighborhood)) parts.Add($"{Neighborhood} Mah.");
            if (!string.IsNullOrEmpty(StreetName))   parts.Add(StreetName!);
            if (!string.IsNullOrEmpty(BuildingName)) parts.Add(BuildingName!);
            // GetFullAddress already labels the number "No:", so KapiNoEkle finds it and adds
            // nothing.
            if (!string.IsNullOrEmpty(BuildingNumber)) parts.Add($"No: {BuildingNumber}");
            if (!string.IsNullOrEmpty(BlockName))    parts.Add($"Blok: {BlockName}");
            if (!string.IsNullOrEmpty(Room))         parts.Add($"Daire: {Room}");
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// Depo/Sevkiyat Havuzlari
    /// fin_Depo
    /// </summary>
    public class Warehouse : BaseEntity
    {
        /// <summary>
        /// Warehouse address is stored as free text fields, not District or City ids like Address
        /// uses.
        /// </summary>
        public string? WarehouseCode { get; set; }
        public string? WarehouseName { get; set; }
        public WarehouseType WarehouseType { get; set; } = WarehouseType.FinishedGoods;
        public bool IsTemperatureControlled { get; set; }
        public bool IsMainWarehouse { get; set; }
        /// <summary>
        /// Sanal Depo — fiziksel stok tutmaz.
        /// </summary>
        public bool IsVirtual { get; set; }

        /// <summary>
        /// Toplama sırasında ürün otomatik olarak sevkiyat deposuna alınsın mı?
        /// </summary>
        public bool MoveToShippingOnPick { get; set; }

        public string? Address { get; set; }
        public string? District { get; set; }
        public string? City { get; set; }
        public string? PostalZone { get; set; }
        public string? TaxOffice { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// Deponun bağlı olduğu maliyet merkezi (opsiyonel).
        /// </summary>
        public int? CostCenterId { get; set; }

        /// <summary>
        /// Inverse side of WarehouseLocation.WarehouseId.
        /// </summary>
        public virtual ICollection<WarehouseLocation> Locations { get; set; } = new List<WarehouseLocation>();
    }

    /// <summary>
    /// Storage slot inside a warehouse, addressed by floor, aisle, rack, level and position; sizes
    /// are in centimetres.
    /// </summary>
    public class WarehouseLocation : BaseEntity
    {
        /// <summary>
        /// Required link to the owning warehouse.
        /// </summary>
        public int WarehouseId { get; set; }
        public string? LocationCode { get; set; }
        public string? LocationName { get; set; }
        public int? Floor { get; set; }
        public string? Aisle { get; set; }
        public int? RackNumber { get; set; }
        public int? Level { get; set; }
        public int? Position { get; set; }
        public int? DepthPosition { get; set; }
        public string? LocationType { get; set; }
        public string? Zone { get; set; }
        public decimal? MaxWeight { get; set; }
        /// <summary>
        /// IsOccupied is a stored flag and is not derived from stock here.
        /// </summary>
        public bool IsOccupied { get; set; }
        public string? Temperature { get; set; }

        // Gabari: lokasyonun fiziksel ölçüleri (cm)
        public decimal? WidthCm { get; set; }
        public decimal? DepthCm { get; set; }
        public decimal? HeightCm { get; set; }

        public virtual Warehouse? Warehouse { get; set; }
    }

    /// <summary>
    /// Teslim Bölgeleri / Rota Grupları
    /// Müşterileri teslimat rotalarına göre gruplandırır ve yönetir
    /// </summary>
    public class DeliveryZone : AuditableEntity
    {
        public string? ZoneCode { get; set; }
        public string? ZoneName { get; set; }
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
        public int? ResponsibleEmployeeId { get; set; }
        
        // Teslimat bilgileri
        public string? DefaultDeliveryDays { get; set; }
        public TimeSpan? DeliveryStartTime { get; set; }
        public TimeSpan? DeliveryEndTime { get; set; }
        
        // Bölge kapsamı
        public int? CityId { get; set; }
        /// <summary>
        /// Optional city and district scope; either or both may be null.
        /// </summary>
        public int? DistrictId { get; set; }
        
        // Operasyonel ayarlar
        public decimal? MinimumOrderAmount { get; set; }
        public decimal? DeliveryFee { get; set; }
        /// <summary>
        /// Amount fields are nullable; no relation between fee, minimum order and free-delivery
        /// threshold is enforced here.
        /// </summary>
        public decimal? FreeDeliveryMinAmount { get; set; }
        public int SortOrder { get; set; }

        // Navigation
        public virtual CYRIVIA.Domain.Entities.HR.Employee? ResponsibleEmployee { get; set; }
        public virtual City? City { get; set; }
        public virtual District? District { get; set; }
        /// <summary>
        /// Inverse side of BusinessPartner.DeliveryZoneId; RouteOrder on the partner orders stops
        /// within the zone.
        /// </summary>
        public virtual ICollection<BusinessPartner> Customers { get; set; } = new List<BusinessPartner>();
    }
}
