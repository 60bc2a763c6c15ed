namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Windows app'lerin her açılışında gönderdiği "machine/device" profilini tutar.
/// Aynı makine farklı IP/Windows user ile bağlansa bile anahtar sabit kaldığı için
/// LastLoginAt sürekli güncellenir.
/// </summary>
public class ClientMachine : BaseEntity
{
    /// <summary>Cihaz tanımlayıcı (Android için cihaz bilgisi, desktop için hash)</summary>
    public string ClientKey { get; set; } = null!;
    /// <summary>
    /// Defaults to an empty string instead of null, so clients that send no name still satisfy a
    /// non-null column.
    /// </summary>
    public string MachineName { get; set; } = "";
    /// <summary>Cihaz marka / model</summary>
    public string? DeviceModel { get; set; }
    public string? OsVersion { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>Bilgi amaçlı istemci IP adresi.</summary>
    public string? IpAddress { get; set; }
    /// <summary>Windows Identity.Name (örn. "DOMAIN\kullanici")</summary>
    public string? WindowsUser { get; set; }
    /// <summary>Bu cihazda son giriş yapan CYRIVIA user'ı</summary>
    public int? LastUserId { get; set; }
    public string? LastUsername { get; set; }
    /// <summary>İlk kayıt tarihi</summary>
    public DateTime FirstSeenAt { get; set; }
    /// <summary>Son başarılı login tarihi</summary>
    public DateTime? LastLoginAt { get; set; }
    /// <summary>Son ping veya login</summary>
    public DateTime LastSeenAt { get; set; }
    /// <summary>
    /// Goes up on successful logins only; pings do not count.
    /// </summary>
    public int LoginCount { get; set; }
    public string? Notes { get; set; }

    /// <summary>Kaynak: DESKTOP veya ANDROID</summary>
    public string Source { get; set; } = "DESKTOP";
}
