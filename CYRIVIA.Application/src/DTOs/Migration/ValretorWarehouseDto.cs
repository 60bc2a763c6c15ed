namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// DEPOTANIM tablosundan gelen depo/ambar verisi.
/// </summary>
public class ValretorWarehouseDto
{
    public string DP_NUM { get; set; } = string.Empty;  // Depo kodu (ALM-DEP)
    public string DP_ADI { get; set; } = string.Empty;  // Depo adı (ALMANYA DEPO)
}
