namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// CARKARTLAR tablosundan gelen cari verisi.
/// </summary>
public class ValretorCustomerDto
{
    // Tanımlayıcılar
    public string CS_NUM { get; set; } = string.Empty;   // 120.XXX veya 320.XXX

    // Genel Bilgiler
    public string CS_ADI { get; set; } = string.Empty;   // Firma ünvanı
    /// <summary>
    /// Address lines are kept separate; any joining happens elsewhere.
    /// </summary>
    public string CS_ADR1 { get; set; } = string.Empty;  // Adres satır 1
    public string CS_ADR2 { get; set; } = string.Empty;  // Adres satır 2
    public string CS_ADR3 { get; set; } = string.Empty;  // Adres satır 3
    public string CS_ILCE { get; set; } = string.Empty;  // Kayıt ilçesi (yazılı)
    public string CS_SEHR { get; set; } = string.Empty;  // Kayıt şehir (yazılı)
    public string CS_ULKE { get; set; } = string.Empty;  // Kayıt ülke ("TÜRKİYE","Almanya",...) -> Country

    // Vergi Bilgileri
    public string CS_VD { get; set; } = string.Empty;    // Vergi dairesi
    public string CS_VN { get; set; } = string.Empty;    // Vergi no

    // İletişim
    public string CS_TEL { get; set; } = string.Empty;   // Telefon
    public string CS_GSM { get; set; } = string.Empty;   // GSM
    public string CS_FAX { get; set; } = string.Empty;   // Faks
    public string CS_MAIL { get; set; } = string.Empty;  // E-posta

    // İş Bilgileri
    public string CS_BKOD { get; set; } = string.Empty;  // Bölge kodu (BLGTANIMLAMA BK)
    /// <summary>
    /// Price group is an integer slot, expected in 1 to 6, not validated here.
    /// </summary>
    public int CS_FIY1 { get; set; }         // Fiyat grubu (1-6)
    public int CS_FIY2 { get; set; }
    public int CS_VADE_GUN { get; set; }     // Vade (gün)
    public string CS_OZKOD1 { get; set; } = string.Empty; // Özel kod - Plasiyer (NC7 KK)
    /// <summary>
    /// Only the value E marks a closed account; any other text, including empty, reads as open.
    /// </summary>
    public string CS_IPTAL { get; set; } = string.Empty;  // Hesap kapalı mı? (E=Kapalı)

    // Banka Bilgileri (5 banka)
    public string CS_BANKA1 { get; set; } = string.Empty;
    public string CS_HESAP1 { get; set; } = string.Empty;
    public string CS_BANKA2 { get; set; } = string.Empty;
    public string CS_HESAP2 { get; set; } = string.Empty;
    public string CS_BANKA3 { get; set; } = string.Empty;
    public string CS_HESAP3 { get; set; } = string.Empty;
    public string CS_BANKA4 { get; set; } = string.Empty;
    public string CS_HESAP4 { get; set; } = string.Empty;
    public string CS_BANKA5 { get; set; } = string.Empty;
    public string CS_HESAP5 { get; set; } = string.Empty;

    // Ek Bilgiler
    public string CS_NOT1 { get; set; } = string.Empty;  // Not alanı

    // --- Etiketleme (ekran Tipler: CS_NUM üzerinden 120. / 320. ile) ---
    // 120 = Müşteri, 320 = Tedarikçi. Ekranda ayrı rollerdir; ikisi de "Cari" etiketlidir.
    public bool IsCustomer => CS_NUM.TrimStart().StartsWith("120-") || CS_NUM.TrimStart().StartsWith("120.");
    /// <summary>
    /// Leading whitespace is ignored but the prefix must be followed by a dash or a dot; a code
    /// matching neither prefix is neither customer nor supplier.
    /// </summary>
    public bool IsSupplier => CS_NUM.TrimStart().StartsWith("320-") || CS_NUM.TrimStart().StartsWith("320.");
}
