using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>TCMB kur türü.</summary>
public enum TcmbRateType
{
    /// <summary>Döviz alış.</summary>
    Forex,
    /// <summary>Döviz satış.</summary>
    Selling
}

/// <summary>TCMB'nin bir tarihteki resmi kuru.</summary>
public class TcmbRate
{
    public string CurrencyCode { get; set; } = "";
    public decimal Rate { get; set; }
    /// <summary>Kurun yayımlandığı gün (tatilde önceki iş günü).</summary>
    public DateTime PublishDate { get; set; }
}

/// <summary>TCMB resmi döviz kurları.</summary>
public interface ITcmbExchangeRateService
{
    Task<Result<TcmbRate>> GetRateAsync(string currencyCode, DateTime date, TcmbRateType type, CancellationToken ct = default);
}
