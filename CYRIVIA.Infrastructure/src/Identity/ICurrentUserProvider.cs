namespace CYRIVIA.Infrastructure.Identity;

/// <summary>
/// Oturumdaki kullanıcıyı işlem günlüğüne (IslemGunlugu) bildirir; masaüstü kendi uygulamasını verir.
/// </summary>
public interface ICurrentUserProvider
{
    /// <summary>Giriş yapmış kullanıcının id'si; oturum yoksa null.</summary>
    int? UserId { get; }

    /// <summary>Kullanıcı adı; oturum yoksa null (günlüğe "SYSTEM" yazılır).</summary>
    string? Username { get; }

    /// <summary>Kaydın kaynağı (ör. "DESKTOP").</summary>
    string? Source { get; }
}
