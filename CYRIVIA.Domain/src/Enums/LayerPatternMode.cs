using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Palet katman örgüsü — katman başına yerleşim deseni.
/// </summary>
public enum LayerPatternMode
{
    /// <summary>En iyi desen otomatik seçilir.</summary>
    [Description("Otomatik (en iyi)")]
    Otomatik = 0,
    /// <summary>Blok (kolon) deseni.</summary>
    [Description("Blok (kolon)")]
    Blok = 1,
    /// <summary>Karma sıra deseni.</summary>
    [Description("Karma sıra")]
    KarmaSira = 2,
    /// <summary>Dört blok deseni.</summary>
    [Description("Dört blok")]
    DortBlok = 3,
    /// <summary>Fırıldak deseni.</summary>
    [Description("Fırıldak")]
    Firildak = 4,
    /// <summary>Operatörün elle düzenlediği yerleşim.</summary>
    [Description("Elle düzenlenmiş")]
    Elle = 9,
}
