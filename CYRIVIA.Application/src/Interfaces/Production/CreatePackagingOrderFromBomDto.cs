namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>
/// Paketleme reçetesinden (BOM) paketleme emri açma isteği; kaynak ve planlama alanları manuel
/// emirle aynıdır.
/// </summary>
public class CreatePackagingOrderFromBomDto : CreatePackagingOrderManualDto
{
    public int BOMId { get; set; }
}
