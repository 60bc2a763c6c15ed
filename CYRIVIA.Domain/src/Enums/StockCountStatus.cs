using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Stok sayımı durumu
/// </summary>
public enum StockCountStatus
{
    /// <summary>
    /// Numbers do not follow the flow: PendingReview at 5, Posted at 6 and Reversed at 7 were
    /// appended after Cancelled.
    /// </summary>
    [Description("Taslak")]
    Draft = 0,
    [Description("İşlemde")]
    InProgress = 1,
    [Description("Tamamlandı")]
    Completed = 2,
    [Description("Eşitlenmiş")]
    Approved = 3,
    [Description("İptal Edildi")]
    Cancelled = 4,
    [Description("İnceleme Bekliyor")]
    PendingReview = 5,
    [Description("Muhasebeleşti")]
    Posted = 6,
    [Description("Storno")]
    Reversed = 7,
    Eslendi = Approved,
    Kapatildi = Posted,
    /// <summary>Farkları stoğa uygulanmış sayım (Eslendi); tolerans dışı fark çıkınca yeniden sayım beklenir.</summary>
    Adjusted = Approved,
    NeedsRecount = PendingReview,
    [Description("Kısmen Muhasebeleşti")]
    PartiallyPosted = 8,
}
