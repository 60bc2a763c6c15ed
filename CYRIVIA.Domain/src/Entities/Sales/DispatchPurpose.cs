using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Sefer sebepleri — bir sevkiyat seferinin hangi amaçla yapıldığını taşır.
/// </summary>
public enum DispatchPurpose
{
    /// <summary>Normal müşteri sevkiyatı.</summary>
    [Description("Müşteri Sevki")]
    MusteriSevki = 0,

    /// <summary>Satıcıya iade.</summary>
    [Description("Satıcıya İade")]
    TedarikciIade = 1,

    /// <summary>Depo transferi.</summary>
    [Description("Depo Transferi")]
    DepoTransfer = 2,
}
