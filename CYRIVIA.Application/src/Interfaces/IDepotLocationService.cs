namespace CYRIVIA.Application.Interfaces;

/// <summary>Sevk listesinin çıkış deposunun konumu (rota başlangıcı).</summary>
public interface IDepotLocationService
{
    Task<DepotLocation> GetAsync(int? warehouseId, CancellationToken ct = default);
}
