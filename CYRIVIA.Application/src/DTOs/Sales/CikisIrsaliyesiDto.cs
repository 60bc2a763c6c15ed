namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Yüklenen/sevk edilen çıkış irsaliyelerinin filtreli özet listesi
/// (IRSALIYEHAREKETLERI benzeri). Satır listesi değil, belge listesi.
/// </summary>
public class CikisIrsaliyeOzetDto
{
    /// <summary>
    /// Row key of the outgoing delivery note document itself; one entry per document, not per line.
    /// </summary>
    public int Id { get; set; }

    public string IrsaliyeNo { get; set; } = "";

    public DateTime Tarih { get; set; }

    public int MusteriId { get; set; }

    public string MusteriAdi { get; set; } = "";

    public string? SubeAdi { get; set; }

    public int RotaSirasi { get; set; }

    public int Durum { get; set; }

    public string DurumMetni { get; set; } = "";

    /// <summary>
    /// Count of lines on the note, while ToplamMiktar sums their quantities across possibly mixed
    /// units.
    /// </summary>
    public int KalemSayisi { get; set; }

    public decimal ToplamMiktar { get; set; }

    /// <summary>E-irsaliye gönderilmiş mi (Edm = Gönderildi)?</summary>
    public bool EIrsaliyeVar { get; set; }

    /// <summary>E-irsaliye kuyruk durumu: none | Gönderildi | Hatalı | Gönderilecek | Gönderiliyor.</summary>
    public string EIrsaliyeDurumMetni { get; set; } = "—";

    /// <summary>Yazdırılacak PDF adresi.</summary>
    public string PdfUrl { get; set; } = "";

    /// <summary>Gönderilmiş e-irsaliyenin kaydedilmiş PDF adresi.</summary>
    public string? EIrsaliyePdfUrl { get; set; }
}

/// <summary>
/// Sevkiyat listesi "Teslim Al": atanan sevkiyatın içindeki
/// hazırlanmış çıkış irsaliyelerini tek tıkla onaylar; istenirse sevkiyat yola çıkarılır.
/// </summary>
public class DispatchTeslimAlSonucDto
{
    /// <summary>
    /// Only notes that were prepared inside the assigned shipment are counted here; failures go to
    /// BasarisizSayisi.
    /// </summary>
    public int OnaylananSayisi { get; set; }

    public int BasarisizSayisi { get; set; }

    /// <summary>
    /// Per-note problems that did not stop the rest of the confirmation; ConfirmError is kept
    /// separate for the confirm step.
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>Onay adımında oluşan hata (varsa).</summary>
    public string? ConfirmError { get; set; }

    /// <summary>Sevkiyat yola çıkarıldı mı.</summary>
    public bool YolaCikti { get; set; }

    /// <summary>Onay sonrası liste durumu.</summary>
    public int YeniDurum { get; set; }

    public string DurumMetni { get; set; } = "";

    /// <summary>
    /// Summaries after confirmation, so the caller can refresh rows without a second query.
    /// </summary>
    public List<CikisIrsaliyeOzetDto> Irsaliyeler { get; set; } = new();

    /// <summary>Bu çağrı durumu değiştirmedi çünkü liste zaten hedef durumdaydı.</summary>
    public bool Idempotent { get; set; }
}
