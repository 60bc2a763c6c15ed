using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Palet yükleme planının MDM ambalaj tanımlarına dönüşümü: önizleme, uygulama ve koli ölçülerinin yazılması.
/// </summary>
public interface IPalletLoadPlanApplyService
{
    /// <summary>
    /// Builds a preview of what applying the plan would produce; the signature takes no user id,
    /// unlike the apply method, which suggests a read-only step.
    /// </summary>
    Task<Result<PaletPlanUygulamaOnizleme>> OnizleAsync(int planId, CancellationToken ct = default);

    // varsayilanYap: true ise planın varsayılan set'i varsayılan birim olarak işaretlenir; false ise yalnız set oluşturulur.
    Task<Result<PaletPlanUygulamaSonucu>> UygulaAsync(int planId, bool varsayilanYap, int? userId, CancellationToken ct = default);

    /// <summary>
    /// Each measurement is nullable, so callers may pass only some values.
    /// </summary>
    Task<Result> KoliOlculeriniYazAsync(
        int packageDefinitionId,
        decimal? lengthCm,
        decimal? widthCm,
        decimal? heightCm,
        decimal? grossWeightKg,
        int? userId,
        CancellationToken ct = default);
}
