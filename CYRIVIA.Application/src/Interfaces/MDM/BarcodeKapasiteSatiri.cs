/*
 * Capacity row for one prefix, deriving remaining slots and fill percentage.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public sealed record BarcodeKapasiteSatiri(string TamOnek, string Aciklama, string Markalar,
    int KullanilanSlot, int ToplamSlot, int IlkBosSlot)
{
    public int KalanSlot => Math.Max(0, ToplamSlot - KullanilanSlot);
    /// <summary>
    /// A total of zero or less gives 0; 30 used of 120 gives 25.0.
    /// </summary>
    public double DolulukYuzdesi => ToplamSlot <= 0 ? 0 : KullanilanSlot * 100.0 / ToplamSlot;
}
