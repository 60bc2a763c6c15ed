/*
 * Plain data holder that carries an inspection order's id, order number, product name and
 * inspection result, plus an optional linked goods receipt id and status; it has no logic of its
 * own.
 */
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Quality;

/// <summary>
/// Inspection completion info for barcode linking
/// </summary>
public class InspectionCompletionInfo
{
    public int InspectionOrderId { get; set; }
    public string OrderNumber { get; set; } = "";
    /// <summary>
    /// Defaults to a fixed non-empty label rather than an empty string.
    /// </summary>
    public string ProductName { get; set; } = "Ürün";
    public InspectionResult Result { get; set; }
    /// <summary>
    /// Nullable, so an inspection can be carried with no goods receipt id and no status.
    /// </summary>
    public int? GoodsReceiptId { get; set; }
    public string? GoodsReceiptStatus { get; set; }
}
