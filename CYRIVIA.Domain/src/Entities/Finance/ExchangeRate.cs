namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Bir para biriminin bir gündeki kuru (TL karşılığı).</summary>
public class ExchangeRate : BaseEntity
{
    public int CurrencyId { get; set; }
    public DateTime RateDate { get; set; }
    public decimal Rate { get; set; }
    public string? Source { get; set; }
}
