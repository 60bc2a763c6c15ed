using System;

namespace CYRIVIA.Shared.Helpers;

/// <summary>
/// Para birimi yuvarlama — "matematiksel yuvarlama" (MidpointRounding.AwayFromZero)
/// TEK UYGULAMASI.
/// </summary>
public static class ParaYuvarlama
{
    /// <summary>Kuruş basamağı: 2.</summary>
    public const int Basamak = 2;

    /// <summary>Tutarı kuruşa yuvarlar (half-away-from-zero).</summary>
    public static decimal Kurusa(decimal tutar) => Math.Round(tutar, Basamak, MidpointRounding.AwayFromZero);

    /// <summary>TRUE ⇒ tutar kuruş basamağından sonra artık taşıyor (kuruşa
    /// yuvarlanınca değişiyor).</summary>
    public static bool KurusAltiArtikVar(decimal tutar) => tutar != Kurusa(tutar);
}
