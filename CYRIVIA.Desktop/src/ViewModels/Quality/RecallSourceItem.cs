/*
 * Immutable record with value equality, holding one product lot's quantity, unit and date.
 */
namespace CYRIVIA.Desktop.ViewModels.Quality;

public record RecallSourceItem(
    string ProductCode,
    string ProductName,
    string LotNumber,
    decimal Quantity,
    string UnitName,
    DateTime Date);
