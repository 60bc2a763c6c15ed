using System.IO;
using System.Text.Json;

namespace CYRIVIA.Desktop.Services;

/// <summary>The user's own database connection, kept beside the user's profile.</summary>
public class BaglantiAyarlari
{
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Reads and writes the user-local connection settings (%LOCALAPPDATA%\CYRIVIA\baglanti.json).
/// When the file holds a server and a database, App uses them in place of the connection string
/// of appsettings.json.
/// </summary>
public static class ConnectionSettingsStore
{
    public static string DosyaYolu { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRIVIA", "baglanti.json");

    /// <summary>The stored settings, or null when there are none or the file cannot be read.</summary>
    public static BaglantiAyarlari? Yukle()
    {
        try
        {
            if (!File.Exists(DosyaYolu)) return null;
            return JsonSerializer.Deserialize<BaglantiAyarlari>(File.ReadAllText(DosyaYolu));
        }
        catch
        {
            return null;
        }
    }

    public static void Kaydet(BaglantiAyarlari ayarlar)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DosyaYolu)!);
        File.WriteAllText(DosyaYolu, JsonSerializer.Serialize(ayarlar, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Brings stored settings to the PostgreSQL form: a missing or non-PostgreSQL port (such as
    /// SQL Server's 1433) becomes 5432, and a server written as "host,port" is split. The file is
    /// written back only when something changed.
    /// </summary>
    public static void PgNormallestir()
    {
        var a = Yukle();
        if (a == null) return;
        var degisti = false;
        var server = a.Server?.Trim() ?? string.Empty;
        var virgul = server.IndexOf(',');
        if (virgul > 0)
        {
            if (int.TryParse(server[(virgul + 1)..].Trim(), out var p) && p > 0) a.Port = p;
            server = server[..virgul].Trim();
        }
        if (server != a.Server) { a.Server = server; degisti = true; }
        if (a.Port <= 0 || a.Port == 1433) { a.Port = 5432; degisti = true; }
        if (!degisti) return;
        try { Kaydet(a); } catch { }
    }

    /// <summary>The Npgsql connection string of the settings.</summary>
    public static string BaglantiDizesi(BaglantiAyarlari a)
    {
        var b = new Npgsql.NpgsqlConnectionStringBuilder
        {
            Host = a.Server,
            Port = a.Port > 0 ? a.Port : 5432,
            Database = a.Database,
            Username = a.Username,
            Password = a.Password,
        };
        return b.ConnectionString;
    }
}
