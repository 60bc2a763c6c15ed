using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Прогноза за търговия (историческа/прогнозна)
/// </summary>
public class DemandForecast : BaseEntity
{
    /// <summary>
    /// One forecast row per product and period. Week is null for monthly rows and CustomerId is
    /// null for forecasts that cover all customers.
    /// </summary>
    public int ProductId { get; set; }
    public virtual Product Product { get; set; } = null!;

    /// <summary>
    /// Година
    /// </summary>
    public int Year { get; set; }

    /// <summary>
    /// Месец
    /// </summary>
    public int Month { get; set; }

    /// <summary>
    /// Номер на седмица
    /// </summary>
    public int? Week { get; set; }

    /// <summary>
    /// Прогнозно количество
    /// </summary>
    public decimal ForecastQuantity { get; set; }

    /// <summary>
    /// Реално количество (след период)
    /// </summary>
    public decimal? ActualQuantity { get; set; }

    /// <summary>
    /// Отклонение
    /// </summary>
    public decimal? Variance { get; set; }

    /// <summary>
    /// Метод на прогнозиране
    /// </summary>

    public string? ForecastMethod { get; set; }

    public string? Source { get; set; }

    /// <summary>
    /// Точността/Конфиденциалност на прогнозата
    /// </summary>
    public decimal? Confidence { get; set; }

    /// <summary>
    /// За определен клиент
    /// </summary>
    public int? CustomerId { get; set; }

    public string? Notes { get; set; }
}
