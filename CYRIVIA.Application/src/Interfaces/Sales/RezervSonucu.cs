namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış siparişi rezervasyonunun sonucu. ZatenRezerveEdilmis, sipariş başka bir işlemce
/// rezerve edildiği için yeni kayıt yazılmadığını bildirir.
/// </summary>
public class RezervSonucu
{
    public int SalesOrderId { get; set; }
    public bool ZatenRezerveEdilmis { get; set; }
    public List<string> Uyarilar { get; } = new();

    /// <summary>Uyarıları tek metinde birleştirir; uyarı yoksa boş metin.</summary>
    public string UyariMetni() => string.Join(" ", Uyarilar);
}

/// <summary>Siparişin henüz çözülmemiş (açık) bir lot rezervi.</summary>
public class AcikRezervSatiri
{
    public int SalesOrderDetailId { get; set; }
    public int ProductId { get; set; }
    public int InventoryLotId { get; set; }
    public string? LotNumber { get; set; }
    public decimal Miktar { get; set; }
    public DateTime ReservedDate { get; set; }
}
