using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Olcu Birimi Tanim Tablosu
    /// Stok takibi ve fiyatlandirma icin kullanilan birimler
    /// </summary>
    public class Unit : BaseEntity
    {
        /// <summary>
        /// Birim kodu - Unique
        /// Ornek: KG, ADET, LT, TONS, KUTU
        /// </summary>
        public string? UnitCode { get; set; }
        
        /// <summary>
        /// Birim adi
        /// Ornek: Kilogram, Adet, Litre
        /// </summary>
        public string? UnitName { get; set; }
        
        /// <summary>
        /// Birim tipi
        /// Ornek: Weight, Volume, Count, Pallet, Box
        /// </summary>
        public string? UnitType { get; set; }
        
        /// <summary>
        /// Temel birim referansi (ornegin KG icin self-reference veya LITRE icin KG karsiligi)
        /// Bu sayede farkli birimler arasinda donusum yapilabilir
        /// </summary>
        public int? BaseUnitId { get; set; }
        
        /// <summary>
        /// Temel birime donusum katsayisi
        /// Ornek: 1 KG = 1, 1 LT (su) = 1, 1 TON = 1000
        /// ADET, KUTU gibi birimler icin 1 varsayilir
        /// </summary>
        public decimal? ConversionFactor { get; set; }
        /// <summary>
        /// Symbol is nullable and unused by DisplayText.
        /// </summary>
        public string? Symbol { get; set; }

        /// <summary>
        /// Paketleme/koli birimi mi? (koli, kasa, kutu, palet, IBC...)
        /// GTIN-14 barkod eslestirmesi ve koli boyutu girisi icin sorgu filtresi.
        /// </summary>
        public bool IsPackagingUnit { get; set; }
        
        // Navigation
        public virtual Unit? BaseUnit { get; set; }
        /// <summary>
        /// Self-reference: units whose BaseUnitId points here.
        /// </summary>
        public virtual ICollection<Unit> DerivedUnits { get; set; } = new List<Unit>();

        /// <summary>
        /// UI dropdown'larda gosterim icin UnitCode — UnitName.
        /// Boylece farkli birimlerin birbirine benzeyen kisa adlari (COLI - KOLI gibi)
        /// otomatik olarak ayirt edilebilir.
        /// </summary>
        [NotMapped]
        public string DisplayText =>
            !string.IsNullOrWhiteSpace(UnitName) && !string.Equals(UnitName, UnitCode, StringComparison.OrdinalIgnoreCase)
                ? $"{UnitCode} — {UnitName}"
                : UnitCode;
    }

    /// <summary>
    /// Para Birimi Tablosu
    /// Odeme, faturalama ve maliyet takibi icin kullanilan para birimleri
    /// </summary>
    public class Currency : BaseEntity
    {
        /// <summary>
        /// Para birimi kodu - Unique
        /// Ornek: TRY, USD, EUR, GBP
        /// </summary>
        public string? CurrencyCode { get; set; }
        
        /// <summary>
        /// Para birimi adi
        /// Ornek: Turk Lirasi, Amerikan Dolari
        /// </summary>
        public string? CurrencyName { get; set; }
        public string? Symbol { get; set; }
        
        /// <summary>
        /// Ondalik basamak sayisi
        /// </summary>
        public byte DecimalPlaces { get; set; } = 2;

        /// <summary>
        /// Varsayilan para birimi mi?
        /// </summary>
        public bool IsDefault { get; set; }

        /// <summary>
        /// UI dropdown gosterimi icin CurrencyCode — CurrencyName.
        /// Ayirt edici olmasi icin (TRY — TURK LIRASI gibi).
        /// </summary>
        [NotMapped]
        public string DisplayName =>
            !string.IsNullOrWhiteSpace(CurrencyName)
                ? $"{CurrencyCode} — {CurrencyName}"
                : CurrencyCode;
    }

    /// <summary>
    /// Ulke Tablosu
    /// Cari hesaplar ve adresler icin kullanilan ulkeler
    /// </summary>
    public class Country : BaseEntity
    {
        /// <summary>
        /// CountryCode, CountryName and PhoneCode are free strings with no length or format rule
        /// here.
        /// </summary>
        public string? CountryCode { get; set; }
        public string? CountryName { get; set; }
        public string? PhoneCode { get; set; }
        /// <summary>
        /// Optional; DefaultCurrency is its navigation.
        /// </summary>
        public int? DefaultCurrencyId { get; set; }
        
        // Navigation
        public virtual Currency? DefaultCurrency { get; set; }
        /// <summary>
        /// Inverse side of City.CountryId.
        /// </summary>
        public virtual ICollection<City> Cities { get; set; } = new List<City>();
    }

    /// <summary>
    /// Sehir Tablosu
    /// Ulkelere bagli sehirler
    /// </summary>
    public class City : BaseEntity
    {
        /// <summary>
        /// Required link to a country; district rows hang below the city.
        /// </summary>
        public int CountryId { get; set; }
        public string? CityCode { get; set; }
        public string? CityName { get; set; }
        public int? Population { get; set; }
        public int? Area { get; set; }
        public int? Altitude { get; set; }
        public string? PhoneAreaCode { get; set; }
        public bool IsCoastal { get; set; }
        public bool IsMetropolitan { get; set; }
        public string? Region { get; set; }
        /// <summary>
        /// Latitude and Longitude are nullable decimals without range checks.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string? GoogleMapsUrl { get; set; }
        public string? OpenStreetMapUrl { get; set; }
        
        // Navigation
        public virtual Country? Country { get; set; }
        public virtual ICollection<District> Districts { get; set; } = new List<District>();
    }

    /// <summary>
    /// Ilce Tablosu
    /// Sehirlere bagli ilceler
    /// </summary>
    public class District : BaseEntity
    {
        /// <summary>
        /// Required link to a city; PostalCode is per district and nullable.
        /// </summary>
        public int CityId { get; set; }
        public string? DistrictName { get; set; }
        public string? PostalCode { get; set; }
        public int? Population { get; set; }
        public int? Area { get; set; }
        
        // Navigation
        public virtual City? City { get; set; }
    }

    /// <summary>
    /// Muhasebe Grubu Tablosu (Accounting Group)
    /// Urunlerin muhasebe hesaplarini gruplar.
    /// Stok ve Maliyet Muhasebesi - Muhasebe Grubu Tanimlari
    /// </summary>
    public class AccountingGroup : BaseEntity
    {
        /// <summary>
        /// Grup kodu (Unique)
        /// Ornek: G001, G002
        /// </summary>
        public string? GroupCode { get; set; }

        /// <summary>
        /// Grup adi
        /// Ornek: Ham Madde, Yari Mamul, Mamul
        /// </summary>
        public string? GroupName { get; set; }

        /// <summary>
        /// Grup tipi: Product (madde), Semi-Goods (yari mamul)
        /// </summary>
        public string GroupType { get; set; } = "Product";

        // Muhasebe Hesap Kodları
        public string? StockAccountCode { get; set; }
        /// <summary>
        /// Account codes are stored as strings, not as links to GeneralLedgerAccount rows, so no
        /// existing account is enforced.
        /// </summary>
        public string? SalesAccountCode { get; set; }
        public string? SalesCostAccountCode { get; set; }
        public string? PurchaseAccountCode { get; set; }
        public string? SalesReturnAccountCode { get; set; }
        public string? PurchaseReturnAccountCode { get; set; }
        public string? DiscountAccountCode { get; set; }

        public string? Description { get; set; }

        // Navigation
        public virtual ICollection<Product> Products { get; set; } = new List<Product>();
    }
}
