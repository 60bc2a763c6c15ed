/*
 * Plain data classes that carry a server health snapshot for the system admin views. SunucuDurum
 * bundles API, host and disk readings with a warning list, and separate classes hold container
 * rows, a PostgreSQL summary and a backup inventory. Text defaults of "?" and empty lists keep
 * bindings non-null before data arrives, and a few read-only properties format bytes and times for
 * display.
 */
using System.Collections.Generic;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

public class SunucuApiBilgi
{
    public string Surum { get; set; } = "?";
    public string Ortam { get; set; } = "?";
    public double UptimeSn { get; set; }
}
public class SunucuHostBilgi
{
    public double CpuYuzde { get; set; }
    public double Load1 { get; set; }
    public double Load5 { get; set; }
    public double Load15 { get; set; }
    public long RamToplamKb { get; set; }
    public long RamKullanilabilirKb { get; set; }
    public double UptimeSn { get; set; }
}
public class SunucuDiskBilgi
{
    public string BaglamaNoktasi { get; set; } = "?";
    public long ToplamBayt { get; set; }
    public long BosBayt { get; set; }
}
public class SunucuDurum
{
    public SunucuApiBilgi Api { get; set; } = new();
    /// <summary>
    /// Host and disk readings are nullable, so consumers must handle a snapshot in which either is
    /// absent.
    /// </summary>
    public SunucuHostBilgi? Host { get; set; }
    public SunucuDiskBilgi? SrvDisk { get; set; }
    public List<string> Uyarilar { get; set; } = new();
}
public class SunucuKonteyner
{
    public string Ad { get; set; } = "?";
    public string Imaj { get; set; } = "?";
    public string Durum { get; set; } = "?";
    public string DurumMetni { get; set; } = "?";
    public bool RestartEdilebilir { get; set; }
}

/// <summary>PG bağlantı satırı (rol + durum + bağlantı adedi).</summary>
public class SunucuPgBaglanti
{
    public string Rol { get; set; } = "?";
    public string Durum { get; set; } = "?";
    public int Adet { get; set; }
}

/// <summary>Büyük tablolar için satır.</summary>
public class SunucuPgTablo
{
    public string Sema { get; set; } = "?";
    public string Tablo { get; set; } = "?";
    public long BoyutBayt { get; set; }
    /// <summary>
    /// Divides by 1048576 (1024 × 1024) to show mebibytes with one decimal: 5242880 bytes gives 5.0
    /// MB, with the decimal separator set by the current culture.
    /// </summary>
    public string BoyutMetni => $"{BoyutBayt / 1048576.0:N1} MB";
}

/// <summary>PG özeti.</summary>
public class SunucuPgDurum
{
    public string Surum { get; set; } = "?";
    public long DbBoyutBayt { get; set; }
    public List<SunucuPgBaglanti> Baglantilar { get; set; } = new();
    public List<SunucuPgTablo> EnBuyukTablolar { get; set; } = new();
    /// <summary>
    /// Nullable, so a missing ratio stays distinct from a ratio of 0.
    /// </summary>
    public double? CacheHitOrani { get; set; }
}

/// <summary>Yedek dosyası.</summary>
public class SunucuYedekDosya
{
    public string Ad { get; set; } = "?";
    public long BoyutBayt { get; set; }
    public DateTime TarihUtc { get; set; }

    public string BoyutMetni => $"{BoyutBayt / 1048576.0:N1} MB";
    /// <summary>
    /// Converts the stored UTC time to local time before formatting it as day.month.year
    /// hours:minutes.
    /// </summary>
    public string TarihMetni => TarihUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
}

public class SunucuYedekIstek
{
    public string Durum { get; set; } = "?";
    public string? Dosya { get; set; }
    public string? Hata { get; set; }
}

public class SunucuYedekEnvanter
{
    public List<SunucuYedekDosya> Dosyalar { get; set; } = new();
    public SunucuYedekIstek? SonIstek { get; set; }
}
