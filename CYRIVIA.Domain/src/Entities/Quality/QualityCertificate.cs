/*
 * Quality certificate lifecycle status and certificate kind, both numbered from 1 with Turkish
 * labels, so a zero value is neither.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Kalite Sertifikası Durumu
/// </summary>
public enum CertificateStatus
{
    [Description("Taslak")]
    Draft = 1,
    [Description("Aktif")]
    Active = 2,
    /// <summary>
    /// Expired, Revoked and Suspended are separate numbers, 3 to 5, so each way a certificate stops
    /// being valid stays distinct.
    /// </summary>
    [Description("Süresi Dolmuş")]
    Expired = 3,
    [Description("İptal Edilmiş")]
    Revoked = 4,
    [Description("Askıya Alınmış")]
    Suspended = 5
}

/// <summary>
/// Sertifika Türü
/// </summary>
public enum CertificateType
{
    [Description("Analiz Sertifikası (CoA)")]
    CoA = 1,
    [Description("Uygunluk Sertifikası (CoC)")]
    CoC = 2,
    [Description("HACCP")]
    HACCP = 3,
    [Description("ISO")]
    ISO = 4,
    [Description("Helal")]
    Halal = 5,
    [Description("Organik")]
    Organic = 6,
    [Description("Özel Sertifika")]
    Custom = 7
}
