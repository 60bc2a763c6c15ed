using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>Ürün listesi satırı: kod, ad, geçerlilik, ürün ve müşteri ataması sayıları.</summary>
public partial class ProductListDisplayItem : ObservableObject
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public bool IsActive { get; set; }
    public int CustomerCount { get; set; }

    /// <summary>Listeye ürün eklendiğinde yerinde güncellenir.</summary>
    [ObservableProperty] private int _itemCount;
}

/// <summary>Seçili ürün listesindeki bir ürün.</summary>
public class ListItemDisplayItem
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public int SortOrder { get; set; }
}
