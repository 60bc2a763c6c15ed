/*
 * Lists stock movement kinds from 1 to 14 with Turkish labels, followed by alias names that reuse
 * those values. Aliases carry no Description and can't be told apart from their target once
 * stored.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok işlem tipi
/// </summary>
public enum InventoryTransactionType
{
    [Description("Giriş")]
    Receipt = 1,
    [Description("Çıkış")]
    Issue = 2,
    [Description("Transfer")]
    Transfer = 3,
    [Description("Düzeltme")]
    Adjustment = 4,
    [Description("Üretim")]
    Production = 5,
    [Description("Tüketim")]
    Consumption = 6,
    [Description("İade")]
    Return = 7,
    [Description("Fire")]
    Scrap = 8,
    [Description("Sayım Düzeltmesi")]
    StockCountAdjustment = 9,
    [Description("Damgalı İade")]
    DamgaliIade = 10,
    [Description("İade İmha")]
    IadeImha = 11,
    [Description("Dönüşüm")]
    Conversion = 12,
    [Description("Rezervasyon")]
    Reserve = 13,
    [Description("Karantina")]
    Quarantine = 14,

    /// <summary>Servislerdeki eş adlar: giriş/çıkış, üretim tüketimi ve üretim çıkışı, transfer çıkışı.</summary>
    In = Receipt,
    Out = Issue,
    /// <summary>
    /// Consume, ProductionConsumption and ProductionInput all equal Consumption (6), so a stored 6
    /// gives no hint which name was used.
    /// </summary>
    Consume = Consumption,
    ProductionConsumption = Consumption,
    ProductionInput = Consumption,
    /// <summary>
    /// ProductionOut, ProductionOutput and ProductionReceipt all equal Production (5), which is a
    /// stock increase and not an issue.
    /// </summary>
    ProductionOut = Production,
    ProductionOutput = Production,
    ProductionReceipt = Production,
    TransferOut = Transfer
}
