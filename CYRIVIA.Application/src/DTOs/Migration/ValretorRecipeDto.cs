namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VALRETOR RECMASTER tablosundan gelen reçete header verisi.
/// </summary>
public class ValretorRecipeHeaderDto
{
    /// <summary>
    /// Reçete numarası (RC_NUM)
    /// </summary>
    public string RC_NUM { get; set; } = string.Empty;

    /// <summary>
    /// Reçete adı/açıklaması (RC_ADI)
    /// </summary>
    public string RC_ADI { get; set; } = string.Empty;

    /// <summary>
    /// Grup numarası (RC_GRUP_NO) - 05 paketleme
    /// </summary>
    public string RC_GRUP_NO { get; set; } = string.Empty;

    /// <summary>
    /// İmalat mı? (RC_IMAL) - "1" veya "E"
    /// </summary>
    public string RC_IMAL { get; set; } = string.Empty;

    /// <summary>
    /// Paketleme mi? (RC_PAKET) - "1" veya "E"
    /// </summary>
    public string RC_PAKET { get; set; } = string.Empty;

    /// <summary>
    /// İmalat mı? (IsProduction property)
    /// </summary>
    public bool IsProduction => RC_IMAL.Trim().Equals("1") || RC_IMAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Paketleme mi? (IsPackaging property)
    /// </summary>
    public bool IsPackaging => RC_PAKET.Trim().Equals("1") || RC_PAKET.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// VALRETOR RECDETAIL tablosundan gelen reçete detay verisi.
/// </summary>
public class ValretorRecipeDetailDto
{
    /// <summary>
    /// Reçete numarası (RD_NUM)
    /// </summary>
    public string RD_NUM { get; set; } = string.Empty;

    /// <summary>
    /// Aşama numarası (RD_ASAMA) - Amb3,4,5 → Aşama 8
    /// </summary>
    public string RD_ASAMA { get; set; } = string.Empty;

    /// <summary>
    /// Malzeme/Ürün kodu (RD_STNO)
    /// </summary>
    public string RD_STNO { get; set; } = string.Empty;

    /// <summary>
    /// Malzeme/Ürün adı (RD_STADI)
    /// </summary>
    public string RD_STADI { get; set; } = string.Empty;

    /// <summary>
    /// Miktar (RD_ADET)
    /// </summary>
    public decimal RD_ADET { get; set; }

    /// <summary>
    /// Sarf mı? (RD_SR) - "1" Consumption
    /// </summary>
    public string RD_SR { get; set; } = string.Empty;

    /// <summary>
    /// İmal mı? (RD_IM) - "1" Production
    /// </summary>
    public string RD_IM { get; set; } = string.Empty;

    /// <summary>
    /// Sarf mı? (IsConsumption property)
    /// </summary>
    public bool IsConsumption => RD_SR.Trim().Equals("1") || RD_SR.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// İmal mı? (IsProduction property)
    /// </summary>
    public bool IsProduction => RD_IM.Trim().Equals("1") || RD_IM.Trim().Equals("E", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// VALRETOR RECMELIYET tablosundan gelen maliyet analizi verisi (RecCost için).
/// </summary>
public class ValretorRecipeCostDto
{
    /// <summary>
    /// Hammadde numarası (RM_NUM_TIP_KOD: RE_NUM + RE_TIP + RE_KOD)
    /// </summary>
    public string RM_NUM_TIP_KOD { get; set; } = string.Empty;

    /// <summary>
    /// Reçete tipi (RM_TIP): H=Hammadde, M=Malzeme, P=Paket
    /// </summary>
    public string RM_TIP { get; set; } = string.Empty;

    /// <summary>
    /// Hammadde kodu (RM_KOD)
    /// </summary>
    public string RM_KOD { get; set; } = string.Empty;

    /// <summary>
    /// Hammadde adı (RM_ADI)
    /// </summary>
    public string RM_ADI { get; set; } = string.Empty;

    /// <summary>
    /// Miktar (RM_MIK)
    /// </summary>
    public decimal RM_MIK { get; set; }

    /// <summary>
    /// Birim fiyat (RM_FIY)
    /// </summary>
    public decimal RM_FIY { get; set; }
}
