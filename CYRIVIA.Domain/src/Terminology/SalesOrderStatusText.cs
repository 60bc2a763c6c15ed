using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared.Extensions;

namespace CYRIVIA.Domain.Terminology;

/// <summary>Satış siparişi durumunun ekranda gösterilen Türkçe adı.</summary>
public static class SalesOrderStatusText
{
    public static string Coz(OrderStatus status) => status.GetDescription();
}

/// <summary>Satın alma siparişi durumunun ekranda gösterilen Türkçe adı.</summary>
public static class PurchaseOrderStatusText
{
    public static string Coz(OrderStatus status) => status.GetDescription();
}
