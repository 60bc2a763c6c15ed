using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Palet yükleme planı yaşam döngüsü: Taslak → Onaylandı → Uygulandı.
/// </summary>
public enum PalletLoadPlanStatus
{
    /// <summary>
    /// Numbers follow the one-way lifecycle Taslak, Onaylandi, Uygulandi, so they can be compared
    /// for progress.
    /// </summary>
    [Description("Taslak")]
    Taslak = 0,

    [Description("Onaylandı")]
    Onaylandi = 1,

    [Description("Uygulandı")]
    Uygulandi = 2,
}
