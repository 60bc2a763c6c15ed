namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Satış rezervasyonu serbest bırakma sebebi sabitleri.
/// </summary>
public static class SalesReservationReleaseReasons
{
    /// <summary>Sipariş iptali.</summary>
    public const string OrderCancelled = "ORDER_CANCELLED";

    /// <summary>Sevk edildi.</summary>
    public const string Shipped = "SHIPPED";

    /// <summary>Rezervasyonun lotundan farklı bir lotla sevk edildi.</summary>
    public const string ShippedOtherLot = "SHIPPED_OTHER_LOT";

    /// <summary>Sipariş düzenlendi.</summary>
    public const string OrderEdited = "ORDER_EDITED";

    /// <summary>Lot değişti.</summary>
    public const string LotSwapped = "LOT_SWAPPED";

    /// <summary>Süresi doldu.</summary>
    public const string Expired = "EXPIRED";

    /// <summary>Elle serbest bırakma.</summary>
    public const string Manual = "MANUAL";
}
