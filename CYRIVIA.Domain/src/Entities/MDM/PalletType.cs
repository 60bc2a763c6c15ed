using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Fiziksel pallet tipi (standart olcu + tare + yuk kapasitesi).
/// 
/// Paletizasyon motoru icin palet "canvas"i. 
/// Once Euro (EPAL) 1200×800×144 cm (TR standard), Asya 1100×1100×144 cm (doğu Europa/Cin/Hindistan).
/// Ayrica EU-mini, ISO-style America, vb icin kullanıcı custom tip ekleyebilir.
///
/// ÖNEMLİ: PalletType "fiziksel saha" bilgisi tasir (boyut + agirlik).
/// NEYLE YÜKLENIKLENEK olunacagini tasiyan PalletLoadPlan ayri entity'dir.
/// </summary>
public class PalletType : BaseEntity
{
    /// <summary>Unique palet tipi kodu (orn. EURO, ASYA, EU-MINI, AMERIKA).</summary>
    [Required]
    [MaxLength(20)]
    public string PalletTypeCode { get; set; } = string.Empty;

    /// <summary>Gorunen isim (orn. "Euro (EPAL) 1200×800").</summary>
    [Required]
    [MaxLength(100)]
    public string PalletTypeName { get; set; } = string.Empty;

    /// <summary>Boy (cm) - tipik olarak uzun kenar (X eksen).</summary>
    public decimal LengthCm { get; set; }

    /// <summary>En (cm) - kisa kenar (Y eksen).</summary>
    public decimal WidthCm { get; set; }

    /// <summary>Deck yuksekligi (cm) - alt pallet yuksekligi.</summary>
    public decimal DeckHeightCm { get; set; }

    /// <summary>Tare agirlik (kg) - bos pallet agirligi.</summary>
    public decimal TareWeightKg { get; set; }

    /// <summary>Max yuk kapasitesi (kg) - NULL = sinirsiz (rafine sonra).</summary>
    public decimal? MaxLoadWeightKg { get; set; }

    /// <summary>Dikeye max yukseklik override (cm) — NULL ise network default (180) kullanilir.</summary>
    public decimal? DefaultMaxTotalHeightCm { get; set; }

    /// <summary>Pallet kenarindan itme sinirli miktar (cm).</summary>
    public decimal DefaultOverhangToleranceCm { get; set; }

    /// <summary>Varsayilan tip mi? (sadece 1 tane true olabilir)</summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Free-form notes, capped at 500 characters.
    /// </summary>
    [MaxLength(500)]
    public string? Notes { get; set; }

    // ----- Helpers -----

    /// <summary>Standart gorunen isim with size (orn. "Euro (EPAL) (1200×800 cm)").</summary>
    [NotMapped]
    public string DisplayName => $"{PalletTypeName} ({LengthCm:0.#}×{WidthCm:0.#} cm)";
}
