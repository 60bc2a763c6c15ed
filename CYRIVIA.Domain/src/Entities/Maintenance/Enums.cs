/*
 * Maintenance enums for equipment state, work order type, status and priority, and schedule
 * frequency, all numbered from 0 with Turkish labels, so an unset field reads as the first member.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Maintenance;

#region Equipment Enums

/// <summary>
/// Ekipman durumu
/// </summary>
public enum EquipmentStatus
{
    [Description("Aktif")]
    Active = 0,

    [Description("Pasif")]
    Inactive = 1,

    [Description("Bakımda")]
    UnderMaintenance = 2,

    [Description("Hizmet Dışı")]
    OutOfService = 3
}

#endregion

#region WorkOrder Enums

/// <summary>
/// İş emri tipi
/// </summary>
public enum WorkOrderType
{
    [Description("Önleyici Bakım")]
    Preventive = 0,

    [Description("Düzeltici Bakım")]
    Corrective = 1,

    [Description("Acil Bakım")]
    Emergency = 2,

    [Description("Kestirimci Bakım")]
    Predictive = 3
}

/// <summary>
/// İş emri durumu
/// </summary>
public enum WorkOrderStatus
{
    /// <summary>
    /// OnHold (3) sits between InProgress and Completed, so the numbers do not form a strict
    /// forward progression.
    /// </summary>
    [Description("Taslak")]
    Draft = 0,

    [Description("Planlandı")]
    Scheduled = 1,

    [Description("Devam Ediyor")]
    InProgress = 2,

    [Description("Beklemede")]
    OnHold = 3,

    [Description("Tamamlandı")]
    Completed = 4,

    [Description("İptal")]
    Cancelled = 5
}

/// <summary>
/// İş emri önceliği
/// </summary>
public enum WorkOrderPriority
{
    /// <summary>
    /// Priority rises with the number, Low 0 to Critical 3, so numeric comparison ranks work
    /// orders.
    /// </summary>
    [Description("Düşük")]
    Low = 0,

    [Description("Orta")]
    Medium = 1,

    [Description("Yüksek")]
    High = 2,

    [Description("Kritik")]
    Critical = 3
}

#endregion

#region Maintenance Schedule Enums

/// <summary>
/// Bakım periyodu
/// </summary>
public enum MaintenanceFrequency
{
    /// <summary>
    /// Frequencies run from the shortest interval, Daily 0, to Yearly 6; Custom, 7, is last but is
    /// not a longer interval, so numeric comparisons must leave it out.
    /// </summary>
    [Description("Günlük")]
    Daily = 0,

    [Description("Haftalık")]
    Weekly = 1,

    [Description("İki Haftalık")]
    BiWeekly = 2,

    [Description("Aylık")]
    Monthly = 3,

    [Description("Üç Aylık")]
    Quarterly = 4,

    [Description("Altı Aylık")]
    SemiAnnually = 5,

    [Description("Yıllık")]
    Yearly = 6,

    [Description("Özel")]
    Custom = 7
}

#endregion
