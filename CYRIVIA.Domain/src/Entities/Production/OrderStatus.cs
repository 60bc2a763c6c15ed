namespace CYRIVIA.Domain.Entities.Production;

/// <summary>Üretim emri adımının durumu (ProductionOrderStep.Status).</summary>
public static class OrderStatus
{
    public const int Bekliyor = 0;
    public const int DevamEdiyor = 1;
    public const int Tamamlandi = 2;
}
