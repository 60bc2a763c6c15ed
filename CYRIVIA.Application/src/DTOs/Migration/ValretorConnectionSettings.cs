namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// VALRETOR SQL Server bağlantı ayarları.
/// </summary>
public class ValretorConnectionSettings
{
    /// <summary>
    /// SQL Server adresi (örn: localhost, 192.168.1.100)
    /// </summary>
    public string Server { get; set; } = "localhost";

    /// <summary>
    /// VALRETOR veritabanı adı ("VALRETOR2013" veya "VALRETOR2013Demo" — hangi DB'den çekilecekse onu gir)
    /// </summary>
    public string Database { get; set; } = "VALRETOR2013";

    /// <summary>
    /// Windows kimlik doğrulaması kullan
    /// </summary>
    public bool IntegratedSecurity { get; set; } = true;

    /// <summary>
    /// SQL Server kullanıcı adı (IntegratedSecurity=false ise)
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// SQL Server şifresi (IntegratedSecurity=false ise)
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Connection string oluşturur
    /// </summary>
    public string GetConnectionString()
    {
        // With integrated security the Windows identity is used, so Username and Password are
        // ignored even when set.
        if (IntegratedSecurity)
        {
            // TrustServerCertificate accepts the server's certificate without validating its
            // chain.
            return $"Server={Server};Database={Database};Integrated Security=True;TrustServerCertificate=True;";
        }

        // Values are interpolated unescaped, so a semicolon in any of them changes the meaning of
        // the connection string; a null Username or Password becomes an empty value.
        return $"Server={Server};Database={Database};User Id={Username};Password={Password};TrustServerCertificate=True;";
    }
}
