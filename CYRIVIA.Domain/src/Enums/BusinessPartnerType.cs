using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// İş ortağı tipi (Müşteri/Satıcı)
/// </summary>
public enum BusinessPartnerType
{
    /// <summary>
    /// Both means a partner counts as customer and supplier at once, not as a third kind.
    /// </summary>
    [Description("Müşteri")]
    Customer = 1,
    [Description("Satıcı")]
    Supplier = 2,
    [Description("Her İkisi")]
    Both = 3
}
