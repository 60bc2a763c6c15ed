namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>Alış kalemlerinin muhasebe hesaplarıyla ilgili yardımcılar.</summary>
public static class PurchaseLineAccountResolver
{
    /// <summary>Hesap kodunun adı: ana hesabın (ilk bölüm) tekdüzen adı.</summary>
    public static string? AccountName(string? code)
        => string.IsNullOrWhiteSpace(code) ? null : AccountingPostingService.DefaultName(code.Trim().Split('.')[0]);
}
