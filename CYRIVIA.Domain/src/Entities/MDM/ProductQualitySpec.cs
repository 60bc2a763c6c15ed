using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Quality targets for a product; weights are in grams and dimensions in millimetres, whatever the
/// other entities use.
/// </summary>
public class ProductQualitySpec : AuditableEntity
{
    /// <summary>Ürün referansı</summary>
    public int ProductId { get; set; }
    /// <summary>
    /// Declared non-null, but only filled when loaded.
    /// </summary>
    public virtual Product Product { get; set; } = null!;

    // -- Standart Ürün ağırlığı (gram)
    public decimal? TargetWeight { get; set; }     // ürünün standart ağırlığı (gram)
    /// <summary>
    /// Min and max bound TargetWeight; nothing in this class keeps Min at or below Max.
    /// </summary>
    public decimal? MinWeight { get; set; }          // minimum ağırlık (gram)
    /// <summary>
    /// Upper weight bound in grams.
    /// </summary>
    public decimal? MaxWeight { get; set; }          // maksimum ağırlık (gram)
    /// <summary>
    /// Tolerance in grams.
    /// </summary>
    public decimal? WeightTolerance { get; set; }    // ağırlık toleransı (gram)

    // -- Boyutlar (mm)
    public decimal? TargetLength { get; set; }       // uzunluk (mm)
    /// <summary>
    /// All dimensions are in millimetres.
    /// </summary>
    public decimal? TargetWidth { get; set; }        // genişlik (mm)
    /// <summary>
    /// Height in millimetres.
    /// </summary>
    public decimal? TargetHeight { get; set; }       // yükseklik (mm)
    /// <summary>
    /// Diameter in millimetres.
    /// </summary>
    public decimal? TargetDiameter { get; set; }     // çap (mm)
    /// <summary>
    /// Tolerance in millimetres.
    /// </summary>
    public decimal? DimensionTolerance { get; set; } // boyut toleransı (mm)

    // -- Renk
    /// <summary>Renk açıklaması (2-5 dili, örn: "Sarı-Kahverengi Altın Sarısı")</summary>
    public string? ColorDescription { get; set; }
    /// <summary>Kabuk rengi</summary>
    public string? CrustColor { get; set; }
    /// <summary>İç doku rengi</summary>
    public string? CrumbColor { get; set; }

    // -- Doku (2-5-78)
    /// <summary>Doku açıklaması</summary>
    public string? TextureDescription { get; set; }
    /// <summary>Doku strukturu (ör: hava delikli, gözenekli, sert, yumuşak)</summary>
    public string? CrumbStructure { get; set; }
    /// <summary>Kabuk dokusu (ör: çatlaklı, pürüzsüz, parlak, mat)</summary>
    public string? CrustTexture { get; set; }

    // -- Koku ve Tat (2-5-78)
    /// <summary>Koku açıklaması</summary>
    public string? AromaDescription { get; set; }
    /// <summary>Tat açıklaması</summary>
    public string? TasteDescription { get; set; }

    // -- Su (%)
    public decimal? MoistureContent { get; set; }    // standart nem (%)
    /// <summary>
    /// Moisture values are percentages.
    /// </summary>
    public decimal? MinMoisture { get; set; }        // min nem (%)
    /// <summary>
    /// Maximum moisture percentage.
    /// </summary>
    public decimal? MaxMoisture { get; set; }        // maks nem (%)

    // -- pH
    public decimal? PhValue { get; set; }           // standart pH
    /// <summary>
    /// Water activity is a ratio between 0 and 1.
    /// </summary>
    public decimal? WaterActivity { get; set; }      // aw (su aktivitesi) - CRITICAL gida güvenliği

    // -- Hacim ve Diğer
    public decimal? SpecificVolume { get; set; }     // spesifik hacim (cm³/g)
    /// <summary>
    /// No unit is declared for hardness.
    /// </summary>
    public decimal? Hardness { get; set; }           // sertlik

    // -- Şekil
    /// <summary>Şekil açıklaması (2-5 dili, ör: "Yuvarlak, levha formlu")</summary>
    public string? ShapeDescription { get; set; }

    // -- Hatalar (2-5-38)
    /// <summary>Kabul edilebilir kusurlar</summary>
    public string? AcceptableDefects { get; set; }
    /// <summary>Reddetme kriterleri</summary>
    public string? RejectionCriteria { get; set; }

    // -- Görsel Dokümantasyon
    /// <summary>Referans görsel yolu</summary>
    public string? ReferenceImagePath { get; set; }

    // -- Saklama (2-5-98)
    /// <summary>Saklama koşulları (özet)</summary>
    public string? StorageInstructions { get; set; }
    /// <summary>Saklama nem seçeneği</summary>
    public string? StorageHumidity { get; set; }
    /// <summary>Işık korunması gerekli mi?</summary>
    public bool RequiresLightProtection { get; set; }
    /// <summary>Maksimum istifleme yüksekliği (katman sayısı)</summary>
    public int? MaxStackingHeight { get; set; }

    // -- Mamul Ürün Hazırlanma (2-5-99)
    /// <summary>Servis önerisi (ör: 2-5 dil, 28-30°C'de sun)</summary>
    public string? ServingSuggestion { get; set; }
    /// <summary>Tüketim önerisi</summary>
    public string? ConsumptionTips { get; set; }

    // -- Uyarılar
    /// <summary>Özel uyarılar (ör: bu özel koşullarda kullanılmamalı)</summary>
    public string? SpecialWarnings { get; set; }

    // -- Notlar
    public string? Notes { get; set; }
}
