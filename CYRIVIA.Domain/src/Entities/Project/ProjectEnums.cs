/*
 * Project and task enums for status, priority, resource kind and cost kind, all numbered from 0,
 * so an unset field reads as the first member; only the status enums and ProjectPriority carry
 * Turkish labels.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Project;

public enum ProjectStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Planlandı")]
    Planned = 1,
    [Description("Devam Ediyor")]
    InProgress = 2,
    [Description("Beklemede")]
    OnHold = 3,
    [Description("Tamamlandı")]
    Completed = 4,
    [Description("İptal")]
    Cancelled = 5
}

public enum ProjectPriority
{
    [Description("Düşük")]
    Low = 0,
    [Description("Normal")]
    Normal = 1,
    [Description("Yüksek")]
    High = 2,
    [Description("Kritik")]
    Critical = 3
}

public enum TaskStatus
{
    [Description("Başlamadı")]
    NotStarted = 0,
    [Description("Devam Ediyor")]
    InProgress = 1,
    [Description("Beklemede")]
    OnHold = 2,
    [Description("Tamamlandı")]
    Completed = 3,
    [Description("İptal")]
    Cancelled = 4
}

public enum TaskPriority
{
    Low = 0,
    Normal = 1,
    High = 2,
    Urgent = 3
}

public enum ResourceType
{
    Employee = 0,
    Equipment = 1,
    Material = 2,
    External = 3
}

/// <summary>
/// This CostType differs from the MDM CostType in members and numbering (Labor is 0 here), so code
/// importing both namespaces must qualify the name.
/// </summary>
public enum CostType
{
    Labor = 0,
    Material = 1,
    Equipment = 2,
    Travel = 3,
    Subcontractor = 4,
    Other = 5
}
