namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Kuru-çalıştırma önizlemesi: tek ürün için ne olacağını (türetim bilgisi,
/// açıklama, hata) gösteren immutable kayıt.
/// </summary>
public sealed record PackageBarcodeOnizleme(
    bool Basarili,
    string? Barkod,
    short? IndicatorDigit,
    bool Turetilmis,
    string? Aciklama,
    string? HataMesaji);
