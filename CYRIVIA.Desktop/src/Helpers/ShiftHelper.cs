using CYRIVIA.Domain.Entities.HR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Vardiya tespiti — verilen saatte hangi vardiya tanımının aktif olduğunu bulur.
/// </summary>
public static class ShiftHelper
{
    /// <summary>
    /// Verilen saat (verilmezse şu an) için hangi vardiyanın aktif olduğunu bulur. Gün geçişli vardiya
    /// (ör. 23:00-07:00) da yakalanır. Hiçbir pencereye denk gelmezse veya liste boşsa null döner.
    /// </summary>
    public static ShiftDefinition DetectCurrentShift(IEnumerable<ShiftDefinition> shifts, TimeSpan? time = null)
    {
        // Defaults to the local wall-clock time of day; pass a time to evaluate a fixed moment.
        var now = time ?? DateTime.Now.TimeOfDay;
        // A shift whose end is earlier than its start runs past midnight. For 23:00–07:00, 02:00
        // matches because it is before the end, and 07:00 does not because the end is exclusive. A
        // shift with equal start and end never matches. Overlapping shifts resolve to the first
        // one in list order.
        return shifts.FirstOrDefault(s =>
            s.EndTime < s.StartTime ? (now >= s.StartTime || now < s.EndTime) : (now >= s.StartTime && now < s.EndTime));
    }
}
