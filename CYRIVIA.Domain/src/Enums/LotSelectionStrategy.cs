using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Lot tahsis stratejisi. FEFO — SKT'si önce dolan lot önce; FIFO — önce giren lot önce.
/// </summary>
public enum LotSelectionStrategy
{
    /// <summary>
    /// FEFO is 0, so an unset value defaults to expiry-first allocation.
    /// </summary>
    [Description("FEFO (SKT'si önce dolan)")]
    FEFO = 0,

    [Description("FIFO (önce giren önce çıkar)")]
    FIFO = 1,
}
