namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// ACEKLER tablosundan gelen alınan çek kaydı (PortfoyNo null migration için).
/// </summary>
public class ValretorReceivedCheckDto
{
    /// <summary>
    /// Received checks are keyed by portfolio number; compare trimmed values, as source codes may
    /// carry padding.
    /// </summary>
    public string ACK_PORTFOY_NO { get; set; } = string.Empty;     // Portföy numarası (PK)
    public string ACK_CS { get; set; } = string.Empty;             // Cari hesap kodu
    public string ACK_ALK_NUM { get; set; } = string.Empty;        // Alınan çek numaralandırması
    public string ACK_ALK_TAR { get; set; } = string.Empty;        // Alınış tarihi
    public string ACK_CEKNO { get; set; } = string.Empty;          // Çek numarası
    public string ACK_BANKA_NO { get; set; } = string.Empty;       // Banka numarası
    public string ACK_BANKA_ADI { get; set; } = string.Empty;      // Banka adı
    public string ACK_BANKA_SUBE { get; set; } = string.Empty;     // Banka şubesi
    public string ACK_VADE { get; set; } = string.Empty;           // Vade tarihi
    /// <summary>
    /// Full check amount; the partial collection is held separately and is not subtracted here.
    /// </summary>
    public decimal ACK_TUTAR { get; set; }                          // Tutar
    public decimal ACK_KISMI_TAHSIL { get; set; }                   // Kısmi tahsil tutarı
    /// <summary>
    /// Result codes are compared through TrimmedSonuc so padding does not break matching.
    /// </summary>
    public string ACK_SONUC { get; set; } = string.Empty;          // Çek sonucu (CEK, KARS, RED, TAH, CIRO, BORC)
    public string ACK_VRK_NUM { get; set; } = string.Empty;        // Karşı fiş numarası (verilen fiş)
    public string ACK_VRK_CHNO { get; set; } = string.Empty;       // Karşı fiş cari hesap kodu
    public string ACK_VRK_CHADI { get; set; } = string.Empty;      // Karşı fiş cari unvanı
    public string ACK_ALK_CHNO { get; set; } = string.Empty;       // Karşıdan alınan fiş cari hesap kodu
    public string ACK_ALK_CHADI { get; set; } = string.Empty;      // Karşıdan alınan fiş cari unvanı
    public string ACK_BORCLU { get; set; } = string.Empty;         // Çek için borçlu cari hesap kodu/unvanı
    public string ACK_VRK_TAR { get; set; } = string.Empty;        // Karşı fiş tarihi (verilen fiş)

    /// <summary>
    /// Trimmed keys used for matching to movement rows.
    /// </summary>
    public string TrimmedPortfoyNo => ACK_PORTFOY_NO.Trim();
    public string TrimmedSonuc => ACK_SONUC.Trim();
}

/// <summary>
/// BCEKLER tablosundan gelen verilen çek kaydı (PortfoyNo null migration için).
/// </summary>
public class ValretorIssuedCheckDto
{
    /// <summary>
    /// Issued checks use the same portfolio-number keying as received checks.
    /// </summary>
    public string BCK_PORTFOY_NO { get; set; } = string.Empty;     // Portföy numarası (PK)
    public string BCK_CS { get; set; } = string.Empty;             // Cari hesap kodu
    public string BCK_VRK_NUM { get; set; } = string.Empty;        // Karşı fiş numarası (verilen fiş)
    public string BCK_VRK_TAR { get; set; } = string.Empty;        // Karşı fiş tarihi (verilen fiş)
    public string BCK_CEKNO { get; set; } = string.Empty;          // Çek numarası
    public string BCK_BANKA_ADI { get; set; } = string.Empty;      // Banka adı
    public string BCK_BANKA_SUBE { get; set; } = string.Empty;     // Banka şubesi
    public string BCK_VADE { get; set; } = string.Empty;           // Vade tarihi
    public decimal BCK_TUTAR { get; set; }                          // Tutar
    public string BCK_SONUC { get; set; } = string.Empty;          // Çek sonucu (BORC, TAH)
    public string BCK_VRK_CHNO { get; set; } = string.Empty;       // Karşı fiş cari hesap kodu
    public string BCK_VRK_CHADI { get; set; } = string.Empty;      // Karşı fiş cari unvanı

    public string TrimmedPortfoyNo => BCK_PORTFOY_NO.Trim();
    public string TrimmedSonuc => BCK_SONUC.Trim();
}
