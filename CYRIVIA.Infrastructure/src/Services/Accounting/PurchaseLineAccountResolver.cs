namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>Alış kalemlerinin muhasebe hesaplarıyla ilgili yardımcılar.</summary>
public static class PurchaseLineAccountResolver
{
    /// <summary>Hesap kodunun adı: ana hesabın (ilk bölüm) tekdüzen adı.</summary>
    public static string? AccountName(string? code)
        => string.IsNullOrWhiteSpace(code) ? null : AccountingPostingService.DefaultName(code.Trim().Split('.')[0]);

    /// <summary>İndirilecek KDV hesabı: verginin alış KDV hesabı, yoksa 191 (alış fişindeki kural).</summary>
    public static string ResolveVatCode(string? purchaseTaxAccountCode)
        => string.IsNullOrWhiteSpace(purchaseTaxAccountCode) ? "191" : purchaseTaxAccountCode.Trim();

    /// <summary>Stok/gider hesabı: ürün grubunun alış hesabı, yoksa ürün tipinin stok hesabı (alış fişindeki kural).</summary>
    public static string ResolveStockCode(string? groupPurchaseAccountCode, string? productType)
        => string.IsNullOrWhiteSpace(groupPurchaseAccountCode)
            ? AccountingPostingService.InventoryAccountCode(productType ?? "") : groupPurchaseAccountCode.Trim();
}
