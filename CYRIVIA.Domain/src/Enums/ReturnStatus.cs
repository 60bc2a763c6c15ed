using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// İade durumu
/// </summary>
public enum ReturnStatus
{
    /// <summary>
    /// Numbers up to Processed follow the return flow. Rejected and Cancelled at 5 and 6 are end
    /// states, not later steps.
    /// </summary>
    [Description("Taslak")]
    Draft = 0,     // New return, not submitted
    [Description("Beklemede")]
    Pending = 1,   // Pending approval
    [Description("Onaylandı")]
    Approved = 2,  // Approved
    [Description("Teslim Alındı")]
    Received = 3,  // Return physically received
    [Description("İşlendi")]
    Processed = 4, // Processed
    [Description("Reddedildi")]
    Rejected = 5,  // Rejected
    [Description("İptal Edildi")]
    Cancelled = 6  // Cancelled
}
