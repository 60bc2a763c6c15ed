namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Kasa / banka / POS seçeneği: gösterim metni, muhasebe hesap kodu, bakiye, bağlı kasa ya da
/// banka hesabı ve para birimi.
/// </summary>
public sealed record AccountOption(int Id, string Display, string AccountCode, decimal Balance,
    int? BankAccountId, int? CashRegisterId, int? CurrencyId, string? CurrencyCode)
{
    /// <summary>Yalnız muhasebe hesabından (kod + ad) seçenek.</summary>
    public static AccountOption FromGLAccount(string? code, string? name)
        => new(0, $"{code} · {name}", code ?? "", 0m, null, null, null, null);

    public override string ToString() => Display;
}
