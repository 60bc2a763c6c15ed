namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Bir bulgunun audit kayıtlarıyla eşleşmesi için anahtar: tür, tablo, kayıt id ve alan.
/// </summary>
public sealed record Gs1BulguAnahtari(Gs1BulguTuru Tur, string Tablo, int KayitId, string Alan);
