namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Uzun ömürlü refresh token kaydı — token değeri düz metin saklanmaz.
/// </summary>
public class RefreshToken
{
    public int Id { get; set; }
    public int UserId { get; set; }

    /// <summary>
    /// Token'ın açık değerinin özeti.
    /// </summary>
    public string TokenHash { get; set; } = null!;

    public string DeviceKey { get; set; } = null!;
    public string? IpAddress { get; set; }

    /// <summary>
    /// Rotation zincirini izlemek için — bir önceki token.
    /// </summary>
    public int? PreviousTokenId { get; set; }

    public DateTime ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// A token is valid only if it was never revoked and now is strictly before ExpiresAt, so at
    /// now == ExpiresAt it is already invalid. Pass UTC, matching CreatedAt.
    /// </summary>
    public bool Gecerli(DateTime now) => RevokedAt == null && ExpiresAt > now;
}
