/*
 * Short-backed link-source codes where Yok, 0, is the default of an unset field; Bilgi, 3, is
 * labelled as unverified.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>Sonucun işletmeye bağlandığı kaynak saptaması.</summary>
public enum ResultLinkType : short
{
    [Description("Yok")]          Yok = 0,
    [Description("Stok İkizi")]   StokIkizi = 1,
    [Description("Satış Kartı")]  SatisKarti = 2,
    [Description("Bilgi (doğrulanmamış)")] Bilgi = 3
}
