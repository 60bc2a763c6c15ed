using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Depo tipi
/// </summary>
public enum WarehouseType
{
    /// <summary>
    /// Starts at 1, so zero is not a valid type. Quarantine, Scrap and Transit hold stock that is
    /// not freely usable.
    /// </summary>
    [Description("Hammadde Deposu")]
    RawMaterial = 1,
    [Description("Yarı Mamul Deposu")]
    SemiFinished = 2,
    [Description("Mamul Deposu")]
    FinishedGoods = 3,
    [Description("Soğuk Depo")]
    ColdStorage = 4,
    [Description("Dondurucu")]
    Freezer = 5,
    [Description("Karantina")]
    Quarantine = 6,
    [Description("Hurda Deposu")]
    Scrap = 7,
    [Description("Transit Depo")]
    Transit = 8,
    [Description("Üretim Ara Deposu")]
    Production = 9,

    /// <summary>Teslim kurallarındaki adlar: mamul deposu, üretim (ara) deposu, yarı mamul ara deposu.</summary>
    MAMUL_DEPO = FinishedGoods,
    URETIM_DEPO = Production,
    ARA_DEPO = SemiFinished,
    Mamul = FinishedGoods,
}
