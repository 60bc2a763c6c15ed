namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// API idempotency kaydı durum sabitleri.
/// </summary>
public static class ApiIdempotencyStatus
{
    /// <summary>
    /// Status codes are stored as bytes, so existing records depend on these exact numbers;
    /// renumbering would misread stored rows.
    /// </summary>
    public const byte Ucusta = 0;
    public const byte Tamamlandi = 1;
    public const byte Basarisiz = 2;
}
