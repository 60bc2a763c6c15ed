namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Posta kodu düzeltme/override kaydı.
/// Kullanıcının manuel olarak eklediği veya düzelttiği posta kodları.
/// Bunlar genel [Postacodes] listesine eklenir.
/// </summary>
public class PostalCodeOverride
{
    /// <summary>
    /// This class does not derive from BaseEntity, so it gets none of the shared base fields.
    /// </summary>
    public int Id { get; set; }

    /// <summary>İl adı</summary>
    public string? City { get; set; }

    /// <summary>İlçe adı</summary>
    public string? District { get; set; }

    /// <summary>Mahalle adı</summary>
    public string? Neighborhood { get; set; }

    /// <summary>Posta kodu</summary>
    public string? Code { get; set; }

    /// <summary>Kayıt tarihi</summary>
    public DateTime CreatedDate { get; set; }
}
