using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Sevkiyat kalemi bölme (transfer) SAF kuralı.
/// Repo'ya (DB) dokunmaz; karar yalnız (durum, deliveryNoteId) ile verilir.
/// Hazırlığa girmiş, tamamlanmış ya da kapatılmış kalem taşınamaz.
/// </summary>
public static class DispatchSplitRules
{
    /// <summary>Bölme yalnız DispatchItemStatus.Pending + DeliveryNoteId null'da açılır.</summary>
    public static bool TasinabilirMi(DispatchItemStatus durum, int? deliveryNoteId)
        => durum == DispatchItemStatus.Pending && deliveryNoteId == null;

    /// <summary>
    /// Kilit nedeni (kullanıcı diliyle). İrsaliyeye bağlı kalem her durumda kilitlidir.
    /// Bölünebilirse null döner.
    /// </summary>
    public static string? KilitGerekcesi(DispatchItemStatus durum, int? deliveryNoteId)
    {
        // A delivery note link locks the line before status is looked at, so even a Pending line
        // reports this reason; this matches TasinabilirMi requiring a null note.
        if (deliveryNoteId != null) return "İrsaliyeye bağlı";
        // Any status not listed, including values added to the enum later, falls to the generic
        // locked text rather than null.
        return durum switch
        {
            DispatchItemStatus.Pending => null,
            DispatchItemStatus.Preparing => "Hazırlığa girmiş",
            DispatchItemStatus.Prepared => "Hazırlanmış (lot atanmış)",
            DispatchItemStatus.Loaded => "Araca yüklenmiş",
            DispatchItemStatus.Delivered => "Teslim edilmiş",
            DispatchItemStatus.Returned => "İade/Red",
            DispatchItemStatus.Cancelled => "İptal",
            _ => "Taşınamaz",
        };
    }
}
