namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>POS banka hesabının hafif kopyası (eşleştirme bellekte yapılır).</summary>
public sealed record PosBankRef(int Id, string Code, string Name, int? GeneralLedgerAccountId, int? SettlementTargetBankAccountId);

/// <summary>
/// POS (108) slip hesabı ile banka hesabı kartının ve valörde paranın geçeceği 102 hesabının eşleştirilmesi.
/// Hesap kodlarında "." ve "-" ayraçları eşdeğerdir ("108.01" = "108-01").
/// </summary>
public static class PosBankResolver
{
    private static string Norm(string? code) => (code ?? "").Trim().Replace('.', '-');

    public static bool SameCode(string? a, string? b)
        => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && Norm(a) == Norm(b);

    /// <summary>
    /// POS satırının hesabına ait banka hesabı: önce kod, sonra bağlı muhasebe hesabı, en son ad eşleşmesi.
    /// </summary>
    public static T? ResolvePosBank<T>(IEnumerable<T> banks, string? glAccountCode, Func<T, string?> code,
        Func<T, int?> generalLedgerAccountId, Func<T, string?> name, int? glAccountId, string? glAccountName) where T : class
    {
        var list = banks.ToList();
        return list.FirstOrDefault(b => SameCode(code(b), glAccountCode))
            ?? (glAccountId.HasValue ? list.FirstOrDefault(b => generalLedgerAccountId(b) == glAccountId) : null)
            ?? (string.IsNullOrWhiteSpace(glAccountName) ? null
                : list.FirstOrDefault(b => string.Equals(name(b)?.Trim(), glAccountName.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Valör hedefi bir 102 (Bankalar) hesabı olmalı.</summary>
    public static bool IsTargetCode(string? code) => Norm(code).StartsWith("102");

    /// <summary>Banka kodunun hesap planındaki muhasebeleşebilir karşılığı: kendisi ya da ilk alt hesabı.</summary>
    public static string? ToLedgerCode(string? code, IEnumerable<string?> postableCodes)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var codes = postableCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).ToList();
        return codes.FirstOrDefault(c => SameCode(c, code))
            ?? codes.Where(c => Norm(c).StartsWith(Norm(code) + "-")).OrderBy(c => c).FirstOrDefault();
    }

    /// <summary>Kodla bulunamazsa hesap adıyla eşleştirme.</summary>
    public static string? ToLedgerCodeByName(string? name, IEnumerable<(string? Code, string? Name)> accounts)
        => string.IsNullOrWhiteSpace(name) ? null
            : accounts.FirstOrDefault(a => string.Equals(a.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)).Code;
}
