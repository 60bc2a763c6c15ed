namespace CYRIVIA.Infrastructure.Services.Gartevia;

/// <summary>
/// Gartevia bağlantı ayarları (appsettings "Gartevia" bölümü). BaseUrl e-Fatura REST adresi,
/// DespatchUrl e-İrsaliye SOAP adresidir; ikisi de ayardan gelir.
/// </summary>
public class GarteviaSettings
{
    public const string SectionName = "Gartevia";

    public string BaseUrl { get; set; } = string.Empty;
    public string DespatchUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string CompanyVkn { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; } = 100;
    public bool EnableRequestLogging { get; set; }
}
