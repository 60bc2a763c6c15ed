using System;
using System.Collections.Generic;

namespace CYRIVIA.Desktop.Services;

public class InspectionReportData
{
    /// <summary>Satın alma siparişi tarihi.</summary>
    public DateTime OrderDate { get; set; }

    /// <summary>Sipariş no + Muayene No, örn: L0410 — 30.04.2026.</summary>
    public string OrderNumber { get; set; } = "";

    /// <summary>Lot No (tedarikçi lot).</summary>
    public string? LotNumber { get; set; }

    /// <summary>Sipariş miktarı + birim, örn: 100.00 KG.</summary>
    public string QuantityText { get; set; } = "";

    /// <summary>Tedarikçi/Üretici + Parça no.</summary>
    public string? SupplierName { get; set; }

    /// <summary>Muayene tipi, örn: Gelen Malzeme Muayenesi (+ Yeniden Muayene).</summary>
    public string TypeText { get; set; } = "";

    /// <summary>Muayene sonucu: Kabul / Ret / Koşullu Kabul / Kısmi Kabul.</summary>
    public string ResultText { get; set; } = "";

    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? GoodsReceiptNumber { get; set; }
    public string? InspectorName { get; set; }

    /// <summary>
    /// These are separate from OrderDate and stay null until the inspection really starts or ends.
    /// </summary>
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }

    public decimal? AcceptedQuantity { get; set; }
    public decimal? RejectedQuantity { get; set; }
    public string? ConditionLabel { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Both lists start empty and are never null unless a caller sets them to null.
    /// </summary>
    public List<InspectionReportParam> Parameters { get; set; } = new();
    public List<InspectionReportPhoto> Photos { get; set; } = new();

    /// <summary>Fotoğrafları PDF'e dahil et (default: pasif).</summary>
    public bool IncludePhotos { get; set; }
}
