namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VALRETOR DB_STOKHARE stok toplamı satırı (devir, giriş, çıkış).
/// </summary>
public class ValretorStockMovementDto
{
    public string SH_STNO { get; set; } = string.Empty;  // Ürün kodu
    public string SH_STADI { get; set; } = string.Empty; // Ürün adı
    public decimal SH_DEV { get; set; }                  // Devir
    public decimal SH_GIR { get; set; }                  // Giriş
    public decimal SH_CIK { get; set; }                  // Çıkış

    public string TrimmedStno => SH_STNO.Trim();
    /// <summary>Eldeki stok: devir + giriş − çıkış.</summary>
    public decimal CurrentStock => SH_DEV + SH_GIR - SH_CIK;
}
