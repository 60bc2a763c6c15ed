namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// Entegratör ayarları (e-Fatura / e-İrsaliye servis adresleri, kullanıcı ve firma bilgileri).
/// Varsayılan (IsDefault) aktif satır gönderici bilgisi olarak kullanılır.
/// </summary>
public class IntegratorSettings : BaseEntity
{
    public IntegratorType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsTestEnvironment { get; set; }
    /// <summary>Kapalıysa belgeler entegratöre gönderilmez, yerelde kaydedilir.</summary>
    public bool SendToIntegrator { get; set; } = true;

    public string? EInvoiceApiUrl { get; set; }
    public string? EDespatchApiUrl { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? EInvoiceAlias { get; set; }
    public string? EDespatchAlias { get; set; }
    public int TimeoutSeconds { get; set; } = 120;
    public int RetryCount { get; set; } = 3;
    public bool AutoFetchEnabled { get; set; }
    public int AutoFetchIntervalMinutes { get; set; } = 60;

    public string? CompanyVkn { get; set; }
    public string? CompanyName { get; set; }
    public string? TaxOffice { get; set; }
    /// <summary>Ticaret sicil no.</summary>
    public string RegistryNo { get; set; } = string.Empty;
    /// <summary>Merkez (faturada ticaret sicil notunda yazılır).</summary>
    public string Headquarters { get; set; } = string.Empty;
    public string? CompanyAddress { get; set; }
    public string? City { get; set; }
    public string? District { get; set; }
    public string? PostalCode { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }

    public DateTime? LastConnectionDate { get; set; }
    public string? LastConnectionStatus { get; set; }
}
