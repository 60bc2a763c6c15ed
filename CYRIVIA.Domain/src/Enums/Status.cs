/*
 * Shared approval state for generic records, from Draft (0) through Pending and Approved or
 * Rejected to Cancelled or Completed.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Ortak işlem durumu
/// </summary>
public enum Status
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Beklemede")]
    Pending = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Reddedildi")]
    Rejected = 3,
    [Description("İptal Edildi")]
    Cancelled = 4,
    [Description("Tamamlandı")]
    Completed = 5
}
