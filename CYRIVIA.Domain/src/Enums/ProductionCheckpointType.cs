/*
 * Names the events a production run records, from Start (0) through pauses, resumes and shift
 * handovers to Complete (5).
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Üretim checkpoint/kontrol noktası tipi
/// </summary>
public enum ProductionCheckpointType
{
    [Description("Başlatma")]
    Start = 0,
    [Description("Checkpoint")]
    Checkpoint = 1,
    [Description("Duraklatma")]
    Pause = 2,
    [Description("Devam")]
    Resume = 3,
    [Description("Vardiya Devri")]
    Handover = 4,
    [Description("Tamamlama")]
    Complete = 5
}
