/*
 * Separates ordinary transfers from production material requests and returns.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Transfer tipi
/// </summary>
public enum TransferType
{
    [Description("Normal Transfer")]
    Normal = 0,
    [Description("Üretim Malzeme Talebi")]
    ProductionRequest = 1,
    [Description("Üretim İade")]
    ProductionReturn = 2,
    /// <summary>
    /// ProductionMaterialRequest equals ProductionRequest (1).
    /// </summary>
    ProductionMaterialRequest = ProductionRequest
}
