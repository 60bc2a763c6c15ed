namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// PDKS entegrasyonu - Giriş/Çıkış cihaz modu Enum'u
/// Mode (0: Sadece Giriş, 1: Sadece Çıkış, 2: Hem Giriş Hem Çıkış) karşılığı
/// </summary>
public enum PdksDeviceMode
{
    EntryOnly = 0,
    ExitOnly = 1,
    /// <summary>
    /// Both is its own value, not EntryOnly | ExitOnly, since this enum is not flags.
    /// </summary>
    Both = 2
}
