/*
 * A row model for the warehouse lot list that holds a lot's stock, cost, quality and expiry data
 * and derives display values from them. RemainingDays drives the expiry bands, the status label
 * and the shelf-life percentage, measured against CriticalDays, WarningDays and ShelfLifeDays.
 */
using System;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Lot listesinde gosterilen satir
/// </summary>
public class LotDisplayItem
{
  public int Id { get; set; }
  public string LotNumber { get; set; } = string.Empty;
  public string ProductCode { get; set; } = string.Empty;
  public string ProductName { get; set; } = string.Empty;
  public string WarehouseName { get; set; } = string.Empty;
  public string? LocationCode { get; set; }
  public DateTime? ManufacturingDate { get; set; }
  public DateTime? ExpiryDate { get; set; }
  public decimal Quantity { get; set; }
  public decimal AvailableQuantity { get; set; }
  public decimal ReservedQuantity { get; set; }
  public decimal QuarantineQuantity { get; set; }
  public string UnitCode { get; set; } = "AD";
  public QualityStatus QualityStatus { get; set; }
  public decimal UnitCost { get; set; }
  public decimal TotalValue { get; set; }
  public int? RemainingDays { get; set; }
  public int ShelfLifeDays { get; set; }
  public int CriticalDays { get; set; }
  public int WarningDays { get; set; }
  public string? SourceType { get; set; }
  public int? SourceReferenceId { get; set; }

  /// <summary>
  /// A null SourceReferenceId makes the lifted comparison false, so a source type alone is not
  /// enough.
  /// </summary>
  public bool HasReceiptSource => SourceType == "GoodsReceipt" && SourceReferenceId > 0;

  public bool IsExpired => RemainingDays.HasValue && RemainingDays.Value <= 0;

  /// <summary>
  /// With CriticalDays 7 and WarningDays 30, the bands are: 0 or less is expired, 1 to 7 is
  /// critical, 8 to 30 is warning, and above 30 is normal.
  /// </summary>
  public bool IsCritical => RemainingDays.HasValue && RemainingDays.Value > 0 && RemainingDays.Value <= CriticalDays;

  public bool IsWarning => RemainingDays.HasValue && RemainingDays.Value > CriticalDays && RemainingDays.Value <= WarningDays;

  public bool IsNormal => !RemainingDays.HasValue || RemainingDays.Value > WarningDays;

  /// <summary>
  /// Checks run from expired down to warning, and a lot with no remaining days falls through to
  /// NORMAL.
  /// </summary>
  public string SktStatus
  {
    get
    {
      if (IsExpired)
        return "SURESI GECMIS";
      if (IsCritical)
        return "KRITIK";
      if (IsWarning)
        return "UYARI";
      return "NORMAL";
    }
  }

  /// <summary>
  /// Unmapped enum values fall back to the enum member name.
  /// </summary>
  public string QualityStatusText => QualityStatus switch
  {
    QualityStatus.Pending => "Beklemede",
    QualityStatus.InInspection => "Incelemede",
    QualityStatus.Approved => "Onaylandi",
    QualityStatus.Rejected => "Reddedildi",
    QualityStatus.Quarantine => "Karantina",
    _ => QualityStatus.ToString()
  };

  /// <summary>
  /// For example, 45 remaining days of 180 gives 25. Missing data gives 100, and the clamp caps
  /// remaining days beyond the shelf life at 100.
  /// </summary>
  public int ShelfLifePercent
  {
    get
    {
      if (!RemainingDays.HasValue || ShelfLifeDays <= 0)
        return 100;
      if (RemainingDays.Value <= 0)
        return 0;
      var percent = (int)((double)RemainingDays.Value / ShelfLifeDays * 100);
      return Math.Min(100, Math.Max(0, percent));
    }
  }
}
