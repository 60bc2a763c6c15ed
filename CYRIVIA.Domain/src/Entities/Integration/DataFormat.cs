namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// Veri formatı
/// </summary>
public enum DataFormat
{
    /// <summary>
    /// No explicit values, so the numbers are 0 to 5 in declared order; reordering changes any
    /// stored number.
    /// </summary>
    JSON,
    XML,
    CSV,
    Excel,
    FormData,
    PlainText
}
