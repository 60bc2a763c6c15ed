namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// PLAN İHTİYAÇ DURUMU görünüm satırı. Bir reçete hammaddesinin
/// gereksinim + depo mevcudu özeti. Read-only.
/// KaynakText ("ÜRET" vs "SATIN AL") ve DurumText ("✓ Yeterli",
/// "EKSİK x", "⚠ BİRİM SORUNU") helper'ları.
/// </summary>
public sealed record PlanIhtiyacRow(
    string ProductCode,
    string ProductName,
    string ProductType,
    bool SatinAlinmali,
    decimal Gereken,
    string UnitCode,
    decimal ToplamMevcut,
    decimal AnaDepoMevcut,
    decimal Eksik,
    bool Yeterli,
    bool BirimSorunu)
{
    /// <summary>Kaynak sütun: "SATIN AL" veya "ÜRET" (Plan'daki "BİZ" yerine — CYRIVIA identity ≠ mal kaynağı).</summary>
    public string KaynakText => SatinAlinmali ? "SATIN AL" : "ÜRET";

    /// <summary>Durum sütun: Birim sorunu → "⚠ BİRİM SORUNU"; Yeterli → "✓ Yeterli"; değilse "EKSİK 480,00".</summary>
    public string DurumText => BirimSorunu
        ? "⚠ BİRİM SORUNU"
        : (Yeterli ? "✓ Yeterli" : $"EKSİK {Eksik:N2}");
}
