using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Sevk listesi — havuz filtrele, oluştur ve yaşam döngüsü.
/// </summary>
public interface IDispatchListService
{
    /// <summary>
    /// Returns the pool of candidates that a dispatch list can be built from, narrowed by the given
    /// filter. It only reads data. Failures come back inside the Result rather than as exceptions.
    /// </summary>
    Task<Result<DispatchPoolDto>> GetPoolAsync(DispatchPoolFilterDto filter, CancellationToken ct = default);
    /// <summary>
    /// Creates one dispatch list from the request. The user id may be null, but a user name is
    /// always required, so the name is the part of the caller identity that is always present.
    /// </summary>
    Task<Result<DispatchCreateResultDto>> CreateAsync(CreateDispatchListDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Toplu sevk listesi oluşturur.
    /// </summary>
    Task<Result<DispatchCreateResultDto>> CreateBatchAsync(CreateDispatchBatchDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Sevk senaryolarını önizler.
    /// </summary>
    Task<Result<DispatchScenarioSetDto>> BuildScenariosAsync(DispatchScenarioRequestDto request, CancellationToken ct = default);

    /// <summary>
    /// Sevk listesini böler.
    /// </summary>
    Task<Result<DispatchSplitResultDto>> SplitAsync(SplitDispatchListDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Birden fazla sevk listesini birleştirir.
    /// </summary>
    Task<Result<DispatchSplitResultDto>> MergeAsync(MergeDispatchListsDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Sevk listesine rota atar.
    /// </summary>
    Task<Result<bool>> SetRouteAsync(int dispatchListId, DispatchRouteDto route, CancellationToken ct = default);

    /// <summary>
    /// Yük kontrolü özetini getirir.
    /// </summary>
    Task<Result<DispatchLoadCheckDto>> GetLoadCheckAsync(int dispatchListId, CancellationToken ct = default);

    /// <summary>
    /// Yük kontrolünü onaylar.
    /// </summary>
    Task<Result<DispatchLoadCheckDto>> ConfirmLoadCheckAsync(ConfirmLoadCheckDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Sevk listesinden sevk irsaliyeleri üretir.
    /// </summary>
    Task<Result<DispatchDeliveryNoteResultDto>> CreateDeliveryNotesAsync(CreateDispatchDeliveryNotesDto dto, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Bekleyen sevk irsaliyelerini onaylar.
    /// </summary>
    Task<Result<DispatchDeliveryNoteResultDto>> ConfirmPendingDeliveryNotesAsync(int dispatchListId, int? userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Sevk listesi → Teslim Al toplu akışı.
    /// </summary>
    Task<Result<DispatchTeslimAlSonucDto>> TeslimAlAsync(int dispatchListId, int userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Sevk listesinin çıkış irsaliyelerinin özetini döndürür.
    /// </summary>
    Task<Result<List<CikisIrsaliyeOzetDto>>> CikisIrsaliyeOzetleriAsync(int dispatchListId, CancellationToken ct = default);
    /// <summary>
    /// Unlike create, this requires a non-null user id. Callers holding only a nullable id must
    /// resolve it before calling.
    /// </summary>
    Task<Result> UpdateAsync(UpdateDispatchListDto dto, int userId, string userName, CancellationToken ct = default);
    /// <summary>
    /// Confirms the list by its id. A failed lifecycle step is reported through the Result, and no
    /// value is returned on success.
    /// </summary>
    Task<Result> ConfirmAsync(int dispatchListId, int userId, CancellationToken ct = default);
    /// <summary>
    /// Cancels the list by its id. Like confirm, it needs a concrete user id and reports refusal
    /// through the Result.
    /// </summary>
    Task<Result> CancelAsync(int dispatchListId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Hazırlama sürecini bitirir. Hazırlanmayan kalemler için
    /// <paramref name="eksikleTamamla"/> ve <paramref name="taslakKes"/> seçenekleri kullanılır.
    /// </summary>
    Task<Result<DispatchCompleteResultDto>> CompletePreparationAsync(
        int dispatchListId, bool eksikleTamamla, bool taslakKes, int userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Hazırlanmayan kalem sayısı.
    /// </summary>
    Task<int> HazirlanmayanKalemSayAsync(int dispatchListId, CancellationToken ct = default);
    /// <summary>
    /// Marks the whole list as shipped. It takes only the list id and the user, with no per-line
    /// data, so it acts on the list as a unit.
    /// </summary>
    Task<Result> MarkShippedAsync(int dispatchListId, int userId, CancellationToken ct = default);
    /// <summary>
    /// Marks the whole list as delivered. It takes only the list id and the user, with no per-line
    /// data, so it acts on the list as a unit.
    /// </summary>
    Task<Result> MarkDeliveredAsync(int dispatchListId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Hazırlanamayan kalem kararını uygular.
    /// </summary>
    Task<Result> ApplyStockDecisionAsync(DispatchStockDecisionDto dto, int userId, string userName, CancellationToken ct = default);

    /// <summary>
    /// Şube kartını getirir.
    /// </summary>
    Task<Result<SubeKartiDto>> SubeKartiAsync(
        int branchId, int? beklenenAnaMusteriId = null, CancellationToken ct = default);

    /// <summary>
    /// Teslimat bölgesi seçeneklerini getirir. <paramref name="mevcutBolgeId"/> mevcut seçili bölgedir.
    /// </summary>
    Task<Result<List<TeslimatBolgesiSecenekDto>>> TeslimatBolgeleriAsync(
        int? mevcutBolgeId = null, CancellationToken ct = default);

    /// <summary>
    /// Şube kartını günceller.
    /// </summary>
    Task<Result<SubeKartiGuncelleSonucDto>> SubeKartiGuncelleAsync(
        int branchId, int? beklenenAnaMusteriId, SubeKartiGuncelleDto dto,
        int? userId, string userName, CancellationToken ct = default);
}
