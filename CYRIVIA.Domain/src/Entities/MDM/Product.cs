using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Urun Kategorileri - Hiyerarsik yapi
    /// Ana Kategori > Alt Kategori > Alt Alt Kategori
    /// </summary>
    public class ProductCategory : BaseEntity
    {
        /// <summary>
        /// Kategori kodu - Unique
        /// Ornek: CREAM, CAKE, BISCUIT
        /// </summary>
        public string? CategoryCode { get; set; }
        
        /// <summary>
        /// Kategori adi
        /// Ornek: Cream Premium, Sponge Cakes, Tea Biscuits
        /// </summary>
        public string? CategoryName { get; set; }
        
        /// <summary>
        /// Hiyerarsi seviyesi (0: Ana, 1: Alt, 2: Alt Alt)
        /// </summary>
        public int CategoryLevel { get; set; } = 1;

        // Hiyerarsi
        public int? ParentCategoryId { get; set; }
        /// <summary>
        /// Self-reference: ParentCategoryId null marks a root category, and ChildCategories is the
        /// inverse side.
        /// </summary>
        public virtual ProductCategory? ParentCategory { get; set; }
        public virtual ICollection<ProductCategory> ChildCategories { get; set; } = new List<ProductCategory>();
        
        // Navigation
        public int? DefaultShelfLifeDays { get; set; }
        /// <summary>
        /// DefaultShelfLifeDays sits on the category; Product keeps its own ShelfLifeDays as a
        /// separate nullable value.
        /// </summary>
        public virtual ICollection<Product> Products { get; set; } = new List<Product>();
    }

    /// <summary>
    /// Urun Ana Tablosu - Data-Driven Design
    /// Urunler kod degistirmeden bu tablo uzerinden yonetilir
    /// </summary>
    public class Product : AuditableEntity
    {
        /// <summary>
        /// Urun kodu - Unique
        /// Ornek: 01-001, 02-045, 03-087
        /// Format: [KategoriKodu]-[Sira]
        /// </summary>
        public string? ProductCode { get; set; }
        
        /// <summary>
        /// Urun adi
        /// Ornek: White SL10 - 10mm Stroopwafel
        /// </summary>
        public string? ProductName { get; set; }

        /// <summary>
        /// Returns an empty string, never null, when ProductName is missing.
        /// </summary>
        public override string ToString() => ProductName ?? string.Empty;
        
        /// <summary>
        /// Urun tipi
        /// Ornek: Bagged, Boxed, Bulk, Pallet
        /// </summary>
        public string? ProductType { get; set; }

        /// <summary>
        /// Urun sinifi
        /// Ornek: Product, Semi-Goods, Service, Virtual
        /// </summary>
        public string? ProductClass { get; set; }
        /// <summary>
        /// CategoryId, BrandId, BaseUnitId and CurrencyId are non-nullable, so every product must
        /// reference an existing row for each.
        /// </summary>
        public int CategoryId { get; set; }

        public int BrandId { get; set; }
        /// <summary>
        /// GTIN is the unit barcode; CaseGTIN holds the case barcode separately.
        /// </summary>
        public string? GTIN { get; set; }
        public string? GtipCode { get; set; }

        /// <summary>
        /// Baz olcu birimi - Stok islemlerinde kullanilan birim
        /// Ornek: KG, ADET, LT, TONS
        /// </summary>
        public int BaseUnitId { get; set; }
        /// <summary>
        /// NetWeight and GrossWeight are both nullable; no relation between them is enforced here.
        /// </summary>
        public decimal? NetWeight { get; set; }
        public int? ShelfLifeDays { get; set; }
        
        /// <summary>
        /// Kabul edilebilir minimum raf omru (gun)
        /// Bu degerden az raf omruyle gelen urunler red edilir
        /// Ornek: 270 gun (12 aydan az gelirse red)
        /// </summary>
        public int? MinAcceptShelfLifeDays { get; set; }
        /// <summary>
        /// MinTemperature and MaxTemperature are nullable and not checked against
        /// RequiresTemperatureControl or each other.
        /// </summary>
        public bool RequiresTemperatureControl { get; set; }
        public decimal? MinTemperature { get; set; }
        public decimal? MaxTemperature { get; set; }

        /// <summary>
        /// Standart maliyet (alis fiyati / maliyet)
        /// </summary>
        public decimal? StandardCost { get; set; }
        
        /// <summary>
        /// Liste fiyati (musteriye satis fiyati odaklamamizda varsayilan liste fiyati)
        /// </summary>
        public decimal? ListPrice { get; set; }

        /// <summary>
        /// Fiyat para birimi.
        /// </summary>
        public int CurrencyId { get; set; }
        
        /// <summary>
        /// Varsayilan BOM (Recipe)
        /// </summary>
        public int? DefaultBOMId { get; set; }

        /// <summary>
        /// KDV Orani / Vergi tanimi
        /// </summary>
        public int? TaxId { get; set; }

        /// <summary>
        /// Stok/maliyet muhasebe gruplari .
        /// Product tipindeyken zorunlu, semi-goods'ta null.
        /// </summary>
        public int? AccountingGroupId { get; set; }

        /// <summary>
        /// Brüt Ağırlık (kg)
        /// Ambalajlı ürünün toplam ağırlığı
        /// </summary>
        public decimal? GrossWeight { get; set; }

        /// <summary>
        /// Paket miktarı
        /// Bir kolide kaç adet ürün olduğu
        /// Ornek: 100, 50, 24
        /// </summary>
        public int? PackQuantity { get; set; }
        
        /// <summary>
        /// İç paket miktarı
        /// Koli içinde kaç primary-pack olduğu
        /// </summary>
        public int? InnerPackQuantity { get; set; }

        /// <summary>
        /// Sertifika Numarası
        /// Ürünün sertifika bilgisi
        /// </summary>
        public string? CertificationNumber { get; set; }

        /// <summary>
        /// Üretim Lisans Numarası
        /// Ürünün üretim lisans bilgisi
        /// </summary>
        public string? ProductionLicenseNumber { get; set; }

        /// <summary>
        /// SKT+ Notu
        /// Raf ömrü ile ilgili özel notlar
        /// </summary>
        public string? ShelfLifeDescription { get; set; }

        /// <summary>
        /// Eski sistem kodu (LOGO STOCK kodu)
        /// </summary>
        public string? LegacyCode { get; set; }

        /// <summary>
        /// Paletteki koli sayisi
        /// Uretim sonrasi hangi urunun kac kolilik paletle paketlendigini bilmek icin
        /// </summary>
        public int? CasesPerPallet { get; set; }

        /// <summary>
        /// Koli barkodu (GTIN)
        /// </summary>
        public string? CaseGTIN { get; set; }

        /// <summary>
        /// Helal sertifikasyonu var mi?
        /// </summary>
        public bool IsHalalCertified { get; set; }

        /// <summary>
        /// Helal sertifika numarası
        /// </summary>
        public string? HalalCertificateNumber { get; set; }

        /// <summary>
        /// Organik sertifikasyonu var mi?
        /// </summary>
        public bool IsOrganicCertified { get; set; }
        
        /// <summary>
        /// Iskontodan muaf mi?
        /// </summary>
        public bool IsDiscountExempt { get; set; }

        // İhracat Hedef ve Kanal Bilgileri
        /// <summary>
        /// Hedef pazarlar (virgülle ayrılmış ülke kodları - ISO 3166-1 alpha-2)
        /// Örnek: "DE,FR,NL,GB" (Almanya, Fransa, Hollanda, UK)
        /// </summary>
        public string? TargetMarkets { get; set; }

        /// <summary>
        /// Satış kanalları (virgülle ayrılmış)
        /// Seçenekler: RETAIL, WHOLESALE, HORECA, ECOMMERCE, OEM
        /// Örnek: "RETAIL,WHOLESALE,ECOMMERCE"
        /// </summary>
        public string? SalesChannels { get; set; }

        /// <summary>
        /// Ürün görseli URL'i
        /// PDF'lerde ve raporlarda kullanılır
        /// </summary>
        public string? ImageUrl { get; set; }

        /// <summary>
        /// Ana Urun (Parent/Master Document)
        /// Opsiyonel - Benzer/alternatif urunleri gruplamak icin
        /// Ornek: 10mm white pasta -> 15mm white pasta, 20mm white pasta
        /// </summary>
        public int? MasterProductId { get; set; }
        
        /// <summary>
        /// Lot takibi zorunlu mu? 
        /// Tamamlanmis urunllerde stok girislerine lot/expiry zorunlulugu saglamak icin
        /// </summary>
        public bool RequiresLotTracking { get; set; } = true;

        /// <summary>
        /// Son kullanma tarihi (SKT) zorunlulugu
        /// </summary>
        public bool RequiresExpiryDate { get; set; } = true;

        /// <summary>
        /// Lot bazli kalite kontrol zorunlulugu (opsiyonel)
        /// </summary>
        public bool? RequiresIncomingQC { get; set; }
        /// <summary>
        /// Defaults to true, so a new product counts as gluten-containing until explicitly cleared.
        /// </summary>
        public bool ContainsGluten { get; set; } = true;
        
        // Navigation
        public virtual ProductCategory? Category { get; set; }
        /// <summary>
        /// Category, Brand, BaseUnit and Currency are the navigations for the required foreign keys
        /// above; they stay null unless loaded.
        /// </summary>
        public virtual Brand? Brand { get; set; }
        public virtual Unit? BaseUnit { get; set; }
        public virtual Currency? Currency { get; set; }
        public virtual Tax? Tax { get; set; }
        public virtual AccountingGroup? AccountingGroup { get; set; }
        /// <summary>
        /// MasterProduct and Alternatives form a self-reference: products sharing a MasterProductId
        /// are grouped under it.
        /// </summary>
        public virtual Product? MasterProduct { get; set; }
        public virtual ICollection<Product> Alternatives { get; set; } = new List<Product>();
        public virtual ICollection<ProductAllergen> ProductAllergens { get; set; } = new List<ProductAllergen>();
        public virtual ICollection<ProductUnitConversion> UnitConversions { get; set; } = new List<ProductUnitConversion>();
        public virtual ICollection<ProductPackageDefinition> PackageDefinitions { get; set; } = new List<ProductPackageDefinition>();
        public virtual ICollection<ProductBarcode> Barcodes { get; set; } = new List<ProductBarcode>();
        /// <summary>
        /// Nutrition and QualitySpec are single optional records per product, unlike the
        /// one-to-many collections above.
        /// </summary>
        public virtual ProductNutrition? Nutrition { get; set; }
        public virtual ProductQualitySpec? QualitySpec { get; set; }
        
        /// <summary>
        /// Search dropdown icin urun kodu ve adi birlesimi
        /// </summary>
        [NotMapped]
        public string SearchDisplay => ProductCode + " - " + ProductName;
    }
}
