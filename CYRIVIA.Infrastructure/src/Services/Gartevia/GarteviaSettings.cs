using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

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

    /// <summary>
    /// Entegratör Ayarları'ndaki varsayılan aktif Gartevia satırının dolu alanları (kullanıcı, şifre,
    /// adresler, firma VKN/unvan) bu ayarların yerine geçer; satır yoksa veya okunamazsa appsettings kalır.
    /// </summary>
    public GarteviaSettings WithDefaultRow(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        IntegratorSettings? row;
        try
        {
            using var ctx = contextFactory.CreateDbContext();
            row = ctx.IntegratorSettings.AsNoTracking()
                .FirstOrDefault(s => s.IsActive && s.IsDefault && s.Type == IntegratorType.Gartevia);
        }
        catch { row = null; }
        if (row == null) return this;
        static string Pick(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
        var merged = (GarteviaSettings)MemberwiseClone();
        merged.BaseUrl = Pick(row.EInvoiceApiUrl, BaseUrl);
        merged.DespatchUrl = Pick(row.EDespatchApiUrl, DespatchUrl);
        merged.Username = Pick(row.Username, Username);
        merged.Password = Pick(row.Password, Password);
        merged.CompanyVkn = Pick(row.CompanyVkn, CompanyVkn);
        merged.CompanyName = Pick(row.CompanyName, CompanyName);
        return merged;
    }
}
