namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// DB_PLASIYER satırı (satış temsilcisi) ve varsa TAB_USER'daki kullanıcı adı ile kullanıcı tipi.
/// TU_TIP 1 yönetici, 2 depo kullanıcısı sayılır; TAB_USER yoksa ikisi de false olur.
/// </summary>
public class ValretorPlasiyerDto
{
    public string PL_NUM { get; set; } = string.Empty;   // Plasiyer numarası
    public string PL_ADI { get; set; } = string.Empty;   // Plasiyer adı
    public string PL_CHNO { get; set; } = string.Empty;  // Cari hesap no
    public string? TU_UNAME { get; set; }                // Kullanıcı adı (TAB_USER)
    public int? TU_TIP { get; set; }                     // Kullanıcı tipi (TAB_USER)

    public string TrimmedNum => PL_NUM.Trim();
    public string TrimmedName => PL_ADI.Trim();
    public bool IsAdmin => TU_TIP == 1;
    public bool IsDepo => TU_TIP == 2;
}
