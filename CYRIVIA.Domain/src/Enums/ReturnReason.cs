/*
 * Gives the coded reasons for a return, with Turkish labels.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// İade sebebi kodları
/// </summary>
public enum ReturnReason
{
    [Description("Hasarlı")]
    Damaged = 1,
    [Description("Yanlış Ürün")]
    WrongProduct = 2,
    [Description("Kalite Sorunu")]
    QualityIssue = 3,
    [Description("Süresi Dolmuş")]
    Expired = 4,
    [Description("Müşteri Talebi")]
    CustomerRequest = 5,
    /// <summary>
    /// Other is 99, leaving room between 5 and 99 for further reasons.
    /// </summary>
    [Description("Diğer")]
    Other = 99
}
