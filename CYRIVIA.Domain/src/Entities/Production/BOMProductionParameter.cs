using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Reçete Üretim Parametresi
/// BOM'a yüksek kaliteli üretim adımlarını ek olarak tanımlar
/// Ekmek/Unlu mamul üretimi için fırın, zaman, sıcaklık, nem, maya parametreleri
/// </summary>
public class BOMProductionParameter : BaseEntity
{
    public int BOMId { get; set; }

    // ═══ Adım Tanımı ═══
    /// <summary>Üretim adım sırası (Her BOM için benzersiz, örn: 10, 20, 30...)</summary>
    public int StepOrder { get; set; }

    /// <summary>Adım adı (Hamur Yoğurma, Mayalama, Fırınlama, vb.)</summary>
    public string StepName { get; set; }

    /// <summary>Adım tipi (Hazırlık, Karıştırma, Mayalama, Fırınlama, Soğutma, Paketleme)</summary>
    public ProductionStepType StepType { get; set; }

    // ═══ Zaman Parametreleri ═══
    /// <summary>Minimum süre (Dakika cinsinden)</summary>
    public int? MinDuration { get; set; }

    /// <summary>Hedef/Optimum süre (Dakika cinsinden)</summary>
    public int? TargetDuration { get; set; }

    /// <summary>Maksimum süre (Dakika cinsinden)</summary>
    public int? MaxDuration { get; set; }

    // ═══ Sıcaklık Parametreleri (°C) ═══
    /// <summary>Minimum sıcaklık (Derece Celsius)</summary>
    public decimal? MinTemperature { get; set; }

    /// <summary>Hedef/Optimum sıcaklık (Derece Celsius)</summary>
    public decimal? TargetTemperature { get; set; }

    /// <summary>Maksimum sıcaklık (Derece Celsius)</summary>
    public decimal? MaxTemperature { get; set; }

    // ═══ Nem Parametreleri (%) ═══
    /// <summary>Minimum nem oranı (Yüzde)</summary>
    public decimal? MinHumidity { get; set; }

    /// <summary>Hedef/Optimum nem oranı (Yüzde)</summary>
    public decimal? TargetHumidity { get; set; }

    /// <summary>Maksimum nem oranı (Yüzde)</summary>
    public decimal? MaxHumidity { get; set; }

    // ═══ Karıştırma Parametreleri ═══
    /// <summary>Karıştırma hızı (RPM)</summary>
    public int? MixingSpeed { get; set; }

    /// <summary>Karıştırma tipi (Horizontal, Vertical, Spiral, vb.)</summary>
    public string MixingType { get; set; }

    /// <summary>Karıştırma sonrası hamur sıcaklığı (°C)</summary>
    public decimal? DoughTemperature { get; set; }

    // ═══ Mayalama Parametreleri ═══
    /// <summary>Mayalama tipi (Kontrollü, Odalarda, Buzdolabında, vb.)</summary>
    public string FermentationType { get; set; }

    /// <summary>Hamur hacminde beklenen artış (%)</summary>
    public decimal? VolumeIncrease { get; set; }

    // ═══ Fırınlama Parametreleri ═══
    /// <summary>Fırın tipi (Doğal, Konveksiyonel, Blower, Deck, Tunnel)</summary>
    public string OvenType { get; set; }

    /// <summary>Fırınlama sırasında buhar kullanıldı mı?</summary>
    public bool RequiresSteam { get; set; }

    /// <summary>Buhar verme süresi (Dakika)</summary>
    public int? SteamDuration { get; set; }

    /// <summary>Üst ocak sıcaklığı (°C)</summary>
    public decimal? TopHeat { get; set; }

    /// <summary>Alt ocak sıcaklığı (°C)</summary>
    public decimal? BottomHeat { get; set; }

    // ═══ Soğutma Parametreleri ═══
    /// <summary>Soğutma tipi (Doğal, Cooling Tunnel, Freezer, vb.)</summary>
    public string CoolingMethod { get; set; }

    /// <summary>Ürün iç sıcaklığı hedefi (°C)</summary>
    public decimal? TargetCoreTemperature { get; set; }

    // ═══ Kritik Kontrol Noktaları ═══
    /// <summary>Bu adım Kritik Kontrol Noktasıdır (HACCP)</summary>
    public bool IsCriticalControlPoint { get; set; }

    /// <summary>CCP Üzerinde yapılacak ölçüm notu</summary>
    public string CCPDescription { get; set; }

    /// <summary>Ölçüm Sıklığı (Dakika)</summary>
    public int? MonitoringFrequencyMinutes { get; set; }

    /// <summary>Düzeltici Faaliyet (CCP dışı durum gerçekleştiğinde)</summary>
    public string CorrectiveAction { get; set; }

    // ═══ Genel Notlar ═══
    /// <summary>Üretim talimatları</summary>
    public string Instructions { get; set; }

    /// <summary>Gerekli ekipman/cihaz</summary>
    public string EquipmentRequirements { get; set; }

    /// <summary>Ek notlar ve açıklamalar</summary>
    public string Notes { get; set; }

    // Navigation
    public virtual BillOfMaterials BOM { get; set; }
}
