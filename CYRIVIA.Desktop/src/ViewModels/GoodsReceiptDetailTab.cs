namespace CYRIVIA.Desktop.ViewModels;

/// <summary>The tab a goods receipt's detail page opens on.</summary>
public enum GoodsReceiptDetailTab
{
    Details,
    Quality
}
