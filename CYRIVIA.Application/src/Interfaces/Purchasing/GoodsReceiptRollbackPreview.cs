namespace CYRIVIA.Application.Interfaces.Purchasing;

/// <summary>
/// Bir mal kabulün geri alınmasının ön izlemesi: silinecekler, etkilenen siparişler ve geri almayı
/// durduran engeller.
/// </summary>
public class GoodsReceiptRollbackPreview
{
    public int ReceiptId { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? DespatchNumber { get; set; }
    public List<string> Lotlar { get; set; } = new();
    public int StokHareketiSayisi { get; set; }
    public int MuayeneSayisi { get; set; }
    public int RafHareketiSayisi { get; set; }
    public List<string> SiparisEtkileri { get; set; } = new();
    public List<string> SilinecekOtomatikSiparisler { get; set; } = new();
    public List<string> SerbestKalacakIrsaliyeler { get; set; } = new();
    public List<RollbackBlok> Bloklar { get; set; } = new();

    /// <summary>Tek bir engel bile geri almayı durdurur.</summary>
    public bool GeriAlinabilir => Bloklar.Count == 0;
}

/// <summary>Geri almayı durduran bir engel: kaynağı ve açıklaması.</summary>
public sealed record RollbackBlok(string Kaynak, string Aciklama);
