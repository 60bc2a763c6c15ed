/*
 * Immutable option that pairs display text and a description with a nullable order status, so an
 * option may carry no status.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public sealed record SiparisDurumSecenegi(string Metin, string Aciklama, OrderStatus? Deger);
}
