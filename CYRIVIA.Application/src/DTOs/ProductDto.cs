namespace CYRIVIA.Application.DTOs;

/// <summary>
/// Ürün listesi satırı: kod, ad, kategori, marka, temel birim ve aktiflik.
/// </summary>
public class ProductDto
{
    public int Id { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public string? BrandName { get; set; }
    public string? UnitCode { get; set; }
    public bool IsActive { get; set; }
}
