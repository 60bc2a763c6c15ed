namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Kalite numune analizinden gelen tek parametre satırı —
/// parametre · beklenen aralık · gelen değer · ✔/❌ dürüstlük etiketi.
/// StatusKind: "ok"/"warn"/"bad"/"neutral" — ScanTab banner deseniyle aynı.
/// </summary>
public record ReceiptQualityParam(
    string ParameterName,
    string RangeText,
    decimal? ActualValue,
    string? UnitOfMeasure,
    string? StatusText,    // "✔ Tam uygun" / "✔ Uygun (rahat)" / "❌ Hata" / "Yok"
    string? StatusKind,    // "ok" | "warn" | "bad" | "neutral"
    bool IsCcp);
