/*
 * Cost accounting enums for cost category, the status of a cost record and the cost basis.
 * CostCategory runs 1 to 10 then 99 for other overhead; CostStatus starts at 0 while CostType
 * starts at 1.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Maliyet kategorisi
/// </summary>
public enum CostCategory
{
    [Description("Hammadde")]
    Material = 1,
    [Description("Direkt Iscilik")]
    DirectLabor = 2,
    [Description("Endirekt Iscilik")]
    IndirectLabor = 3,
    [Description("Enerji")]
    Energy = 4,
    [Description("Amortisman")]
    Depreciation = 5,
    [Description("Bakim")]
    Maintenance = 6,
    [Description("Paketleme")]
    Packaging = 7,
    [Description("Kalite")]
    Quality = 8,
    [Description("Lojistik")]
    Logistics = 9,
    [Description("Fire/Kayip")]
    Waste = 10,
    /// <summary>
    /// OtherOverhead is 99, so it sorts after every other category when ordered by number.
    /// </summary>
    [Description("Diger GUG")]
    OtherOverhead = 99
}

/// <summary>
/// Maliyet durumu
/// </summary>
public enum CostStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Hesaplandi")]
    Calculated = 1,
    [Description("Onaylandi")]
    Approved = 2,
    [Description("Gecersiz")]
    Obsolete = 3
}

/// <summary>
/// Maliyet tipi
/// </summary>
public enum CostType
{
    /// <summary>
    /// This CostType lives in the MDM namespace; the Project namespace declares another CostType
    /// with different members, so a file importing both must qualify the name.
    /// </summary>
    [Description("Standart Maliyet")]
    Standard = 1,
    [Description("Fiili Maliyet")]
    Actual = 2,
    [Description("Planlanan Maliyet")]
    Planned = 3,
    [Description("Hedef Maliyet")]
    Target = 4
}
