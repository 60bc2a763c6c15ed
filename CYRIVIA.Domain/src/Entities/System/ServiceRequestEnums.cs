/*
 * Define the state, priority and kind of a support request as int-backed enums whose Description
 * attributes hold Turkish display labels. Status and priority start at 0, so an unset field reads
 * as Open and Low.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Destek talebi durumları
/// </summary>
public enum ServiceRequestStatus
{
    [Description("Açık")]
    Open = 0,
    [Description("Üstlenildi")]
    Claimed = 1,
    [Description("Çalışılıyor")]
    InProgress = 2,
    [Description("Çözüldü")]
    Resolved = 3,
    [Description("Kapatıldı")]
    Closed = 4,
    [Description("İptal")]
    Cancelled = 5
}

/// <summary>
/// Destek talebi öncelikleri
/// </summary>
public enum ServiceRequestPriority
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

/// <summary>
/// Destek talebi türü
/// </summary>
public enum ServiceRequestType
{
    /// <summary>
    /// No member has the value 0, so default(ServiceRequestType) matches no named type.
    /// </summary>
    [Description("IT / Bilgi İşlem")]
    IT = 1,
    [Description("Teknik Servis / Arıza")]
    TeknikServis = 2
}
