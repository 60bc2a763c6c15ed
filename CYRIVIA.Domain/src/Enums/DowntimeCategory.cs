/*
 * Sorts production downtime into seven causes numbered from 1, with Turkish labels; the default 0
 * matches no category.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Duruş kategorisi
/// </summary>
public enum DowntimeCategory
{
    [Description("Planlı Duruş")]
    Planned = 1,
    [Description("Plansız Duruş")]
    Unplanned = 2,
    [Description("Kalıp Değişimi")]
    Changeover = 3,
    [Description("Temizlik")]
    Cleaning = 4,
    [Description("Bakım")]
    Maintenance = 5,
    [Description("Malzeme Bekleme")]
    MaterialWait = 6,
    [Description("Personel Eksik")]
    StaffShortage = 7
}
