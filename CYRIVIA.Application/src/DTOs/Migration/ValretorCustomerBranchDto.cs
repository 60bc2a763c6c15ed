namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Müşteri alt şubesi (ALT_ tablosu): bağlı olduğu cari, şube kodu, ad ve iletişim/adres bilgileri.
/// </summary>
public class ValretorCustomerBranchDto
{
    public string ALT_CHNO { get; set; } = string.Empty;   // Ana cari hesap no
    public string ALT_NUM { get; set; } = string.Empty;    // Şube numarası
    public string ALT_SUBE { get; set; } = string.Empty;   // Şube kodu
    public string ALT_ADI { get; set; } = string.Empty;    // Şube adı
    public string ALT_ADRES { get; set; } = string.Empty;
    public string ALT_TEL { get; set; } = string.Empty;
    public string ALT_FAX { get; set; } = string.Empty;
    public string ALT_MAIL { get; set; } = string.Empty;
    public string ALT_GSM { get; set; } = string.Empty;
    public string ALT_SEHIR { get; set; } = string.Empty;
    public string ALT_ILCE { get; set; } = string.Empty;
}
