namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Il/Ilce verisini Turkiye-API'den (https://api.turkiyeapi.dev - ucretsiz, anahtarsiz)
/// cekip MDM_City ve MDM_District'e senkronlar.
/// </summary>
/// <remarks>
/// Fail-soft: ag hatasinda <c>(0, 0)</c> doner, mevcut veri silinmez.
/// </remarks>
public interface ICityDistrictService
{
    /// <summary>API'de olup DB'de olmayanlari ekler.</summary>
    /// <returns>Eklenen il sayisi, eklenen ilce sayisi</returns>
    Task<(int yeniIl, int yeniIlce)> SyncFromOnlineAsync(CancellationToken ct = default);
}
