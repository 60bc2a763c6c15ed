namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// GS1 mantığı ve ürün/iskonto veri sözleşmesi denetimi — salt okunur analiz + opsiyonel idempotent onarım.
/// </summary>
public interface IGs1DataAuditService
{
    /// <summary>Salt okunur denetim. DB'ye yazmaz.</summary>
    Task<Gs1DenetimRaporu> AuditAsync(CancellationToken ct = default);

    /// <summary>
    /// İdempotent onarım. <paramref name="kuruCalisma"/>=true ise yalnızca hedeflenen kayıtları sayar, DB'ye yazmaz.
    /// <paramref name="secilenler"/> onarılacak bulgu anahtarlarıdır.
    /// </summary>
    Task<Gs1OnarimRaporu> RepairAsync(IReadOnlyList<Gs1BulguAnahtari> secilenler, bool kuruCalisma, int? kullaniciId = null, CancellationToken ct = default);
}
