namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Vardiya Emirleri ekranının grid satırı — emir ile CCP özetini birleştirir.
/// </summary>
public class VardiyaEmirVM
{
    public int Id { get; set; }
    public int? ShiftId { get; set; }
    /// <summary>
    /// Strings start empty rather than null, so bound cells show blank until filled.
    /// </summary>
    public string RefType { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string UrunAdi { get; set; } = "";
    public string TipText { get; set; } = "";
    public string DurumText { get; set; } = "";
    public string VardiyaText { get; set; } = "";
    public string AdimOzet { get; set; } = "";
    public string CcpOzet { get; set; } = "";
    public int GecikmisCcpSayisi { get; set; }
    /// <summary>
    /// Derived from the count, never set directly. With 0 overdue CCPs it is false; with 2 it is
    /// true. A negative count also yields false.
    /// </summary>
    public bool Gecikmis => GecikmisCcpSayisi > 0;
}

/// <summary>Seçili emrin adım zincirindeki bir adım.</summary>
public class VardiyaAdimVM
{
    public int Sira { get; set; }
    public string Ad { get; set; } = "";
    public bool IsCcp { get; set; }
    public string DurumText { get; set; } = "";
    public string Zaman { get; set; } = "";
}

/// <summary>Seçili emrin bir CCP'si — limit ve son ölçüm.</summary>
public class VardiyaCcpVM
{
    public int ParametreId { get; set; }
    public string Ad { get; set; } = "";
    /// <summary>
    /// Unlike the row's computed flag, this one is settable and is not tied to any count.
    /// </summary>
    public bool Gecikmis { get; set; }
    public string LimitText { get; set; } = "";
    /// <summary>
    /// LimitText is not computed from MinLimit and MaxLimit, so whoever fills this object must keep
    /// the text and the numeric limits in step.
    /// </summary>
    public decimal? MinLimit { get; set; }
    public decimal? MaxLimit { get; set; }

    /// <summary>CCP ölçüm tipi. Default sıcaklık.</summary>
    public string OlcumTipi { get; set; } = "Sıcaklık";
    /// <summary>Ölçüm birimi. Default °C.</summary>
    public string Birim { get; set; } = "°C";
    /// <summary>Hedef değer.</summary>
    public decimal? TargetValue { get; set; }

    public string FrekansText { get; set; } = "";
    public string SonOlcumText { get; set; } = "";
}

/// <summary>Bir emir/CCP için geçmiş ölçüm satırı.</summary>
public class CcpOlcumSatirVM
{
    public string Zaman { get; set; } = "";
    public string Adim { get; set; } = "";
    public string Deger { get; set; } = "";
    public string Olcen { get; set; } = "";
    /// <summary>
    /// Stored as given and not rechecked against Deger, which is preformatted text.
    /// </summary>
    public bool LimitIci { get; set; }
}
