using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services.Accounting;

/// <summary>
/// Mizan / finansal tablo motoru: hesap bakiyeleri, hesap kodu kırılım
/// anahtarları ve kırılım düzeyine göre konsolidasyon.
/// </summary>
public static class FinancialStatementEngine
{
    /// <summary>Mizanın hesap kırılım düzeyi. 1–3: ana kodun (ilk noktaya
    /// kadar) ilk N hanesi; 4–5: kodun ilk N-2 nokta-segmenti
    /// (örn. <c>100.01.002.001</c> Sub4'te <c>100.01</c> satırına toplanır).
    /// 9 = Detay (her hesap kendi satırı).</summary>
    public enum TrialBalanceBreakdown
    {
        /// <summary>Yalnız tek haneli sınıf kodları (1, 2, 3…9).</summary>
        Class1 = 1,
        /// <summary>10, 12, 32… (iki haneli grup).</summary>
        Group2 = 2,
        /// <summary>Ana hesap (100, 102, 120…; üç haneli ana hesap).</summary>
        Main3 = 3,
        /// <summary>İki segmentli alt hesap (100.01, 120.05…).</summary>
        Sub4 = 4,
        /// <summary>Üç segmentli alt hesap; daha derin kodlar bu düzeye
        /// toplanır (örn. <c>100.09.001.004</c> → <c>100.09.001</c>).</summary>
        Sub5 = 5,
        /// <summary>Tam detay (her hesap kendi satırında).</summary>
        Detail = 9
    }

    /// <summary><c>IsActive=false</c> hesapları hariç tutar; her aktif hesap
    /// için onaylı hareketlerden açılış, dönem ve kapanış borç/alacak
    /// toplamlarını üretir.</summary>
    public static async Task<List<AccountBalanceRow>> LoadAccountBalancesAsync(
        CyriviaDbContext ctx,
        DateTime startDate, DateTime endDate,
        CancellationToken ct = default)
    {
        // This pushes the end to the last tick of its day, so lines dated at any time on endDate
        // still count, for example 31.12 23:59:59.9999999.
        endDate = endDate.Date.AddDays(1).AddTicks(-1);

        var accounts = await ctx.LedgerAccounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.AccountCode)
            .ToListAsync(ct);

        var lines = await ctx.LedgerTransactionLines
            .Include(l => l.Transaction)
            .Where(l => l.Transaction.Status == VoucherStatus.Posted
                && l.Transaction.TransactionDate <= endDate)
            .Select(l => new { l.AccountId,
                               l.DebitAmount, l.CreditAmount,
                               l.Transaction.TransactionDate })
            .ToListAsync(ct);

        // AccountId → grup; AccountCode join'ine güvenmek yerine AccountId
        // ile grupluyoruz — kod değişikliklerinde yanlış agrega olmasın.
        var byAcct = lines.GroupBy(l => l.AccountId)
                          .ToDictionary(g => g.Key, g => g.ToList());

        var result = new List<AccountBalanceRow>(accounts.Count);
        foreach (var a in accounts)
        {
            decimal od = 0m, oc = 0m, pd = 0m, pc = 0m;
            // Accounts with no lines still get a row, with all six sums at 0.
            if (byAcct.TryGetValue(a.Id, out var group))
            {
                foreach (var l in group)
                {
                    // Lines before startDate build the opening balance; everything from startDate
                    // to endDate, inclusive, is the period. The query already dropped lines after
                    // endDate.
                    if (l.TransactionDate < startDate)
                    { od += l.DebitAmount; oc += l.CreditAmount; }
                    else if (l.TransactionDate <= endDate)
                    { pd += l.DebitAmount; pc += l.CreditAmount; }
                }
            }

            result.Add(new AccountBalanceRow
            {
                AccountId = a.Id,
                AccountCode = a.AccountCode,
                AccountName = a.AccountName,
                Level = a.Level,
                AccountType = a.AccountType,
                IsPostable = a.IsPostable,
                OpeningDebit = od, OpeningCredit = oc,
                PeriodDebit = pd, PeriodCredit = pc,
                ClosingDebit = od + pd, ClosingCredit = oc + pc
            });
        }
        return result;
    }

    /// <summary>Pasif (<c>IsActive=false</c>) hesaplara düşen onaylı hareket
    /// satırlarının sayısını ve borç/alacak toplamlarını döner.</summary>
    public static async Task<(int TotalRows, decimal DebitSum, decimal CreditSum)>
        PasifHesaptakiSatirSayisiAsync(CyriviaDbContext ctx,
            CancellationToken ct = default)
    {
        // Lines on inactive accounts are left out of LoadAccountBalancesAsync; this total shows
        // how much that leaves out.
        var hareketli = await (
                from l in ctx.LedgerTransactionLines
                join a in ctx.LedgerAccounts on l.AccountId equals a.Id
                where !a.IsActive && l.Transaction.Status == VoucherStatus.Posted
                select new { l.DebitAmount, l.CreditAmount })
            .ToListAsync(ct);

        // With no lines this gives (0, 0, 0), because Sum over an empty sequence is 0.
        return (hareketli.Count,
                hareketli.Sum(x => x.DebitAmount),
                hareketli.Sum(x => x.CreditAmount));
    }

    /// <summary>Hesap kodundan sınıf (1–9) çıkar.
    /// «100.06.031» → 1; «191» → 1; geçersiz → 0.</summary>
    public static int ClassOf(string? code)
    {
        if (string.IsNullOrEmpty(code)) return 0;
        // Only the first character is read, so "9xx" gives 9 and "A100" gives 0.
        return char.IsDigit(code[0]) ? code[0] - '0' : 0;
    }

    /// <summary>Hesap kodunu kırpar ve «-» ayracını «.» yapar.</summary>
    public static string NormalizeCode(string? code)
        => (code ?? string.Empty).Trim().Replace("-", ".");

    /// <summary>Normalize edilmiş kod verilen öneklerden biriyle başlıyorsa
    /// true döner.</summary>
    public static bool StartsWithAny(string? code, params string[] prefixes)
    {
        var s = NormalizeCode(code);
        foreach (var p in prefixes)
        {
            // Because the bare prefix test also matches, the dot test adds nothing: "10" matches
            // "100", "102" and "120".
            if (s == p || s.StartsWith(p + ".") || s.StartsWith(p))
                return true;
        }
        return false;
    }

    /// <summary>Hesap kodunu breakdown düzeyine göre tabanlaştırır.
    /// Örnekler:
    ///   Class1:  "100.06.031" → "1",     "120" → "1"
    ///   Group2:  "100.06.031" → "10",    "120" → "12"
    ///   Main3:   "100.06.031" → "100",   "120" → "120"
    ///   Sub4:    "100.06.031" → "100.06"
    ///   Sub5:    "100.09.001.004" → "100.09.001"
    ///   Detail:  hepsi olduğu gibi.
    /// Sub4/Sub5'te yeterli segmenti olmayan kodlar (örn. "120") olduğu gibi
    /// döner; ana kodu rakamlardan oluşmayan kodlarda 1–3 düzeyleri ana kodu
    /// döner.</summary>
    public static string BreakdownKey(string? code, TrialBalanceBreakdown level)
    {
        var s = NormalizeCode(code);
        if (s.Length == 0 || level == TrialBalanceBreakdown.Detail) return s;

        var firstDot = s.IndexOf('.');
        // The first segment is the main code; a code with no dot is all main code.
        var first = firstDot < 0 ? s : s[..firstDot];
        switch (level)
        {
            case TrialBalanceBreakdown.Class1:
                // Main codes that are not all digits, such as "ABC", come back whole at levels
                // 1–3.
                return first.Length >= 1 && IsAllDigits(first)
                    ? first[..1]
                    : first;
            // "1" with Group2 stays "1", since a key is never padded; "100" with Group2 becomes
            // "10".
            case TrialBalanceBreakdown.Group2:
                if (!IsAllDigits(first)) return first;
                return first.Length >= 2 ? first[..2] : first;
            case TrialBalanceBreakdown.Main3:
                if (!IsAllDigits(first)) return first;
                return first.Length >= 3 ? first[..3] : first;
            case TrialBalanceBreakdown.Sub4:
            case TrialBalanceBreakdown.Sub5:
            // Every level outside 1–3 and Detail lands here; with Sub4, need is 2, so "100.06.031"
            // splits into three segments and joins back as "100.06".
            default:
                // Sub4 → ilk 2 segment, Sub5 → ilk 3 segment.
                var need = (int)level - 2;
                var seg = s.Split('.');
                // Codes with need segments or fewer come back whole, so "120" stays "120" under
                // Sub4.
                if (seg.Length > need) return string.Join(".", seg.Take(need));
                return s;
        }
    }

    private static bool IsAllDigits(string s)
    {
        if (s.Length == 0) return false;
        foreach (var c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>Belirtilen breakdown düzeyine göre satırları konsolide et.
    /// Kırılım anahtarıyla birebir eşleşen bir hesap varsa onun adı, tipi ve
    /// IsPostable değeri korunur; yoksa en kısa kodlu üyenin adı + «(kırılım)»
    /// etiketi kullanılır. Level = anahtardaki segment sayısı.</summary>
    public static List<AccountBalanceRow> Consolidate(
        IEnumerable<AccountBalanceRow> rows,
        TrialBalanceBreakdown level)
    {
        // A list passed in is used as it is and not copied again; any other sequence is enumerated
        // once.
        var src = rows as IList<AccountBalanceRow> ?? rows.ToList();

        // 1) Önce normalize kodlara göre map yap — o key'le eşleşen
        //    satır varsa o satırın adı/tipi kullanılır.
        var hasOriginal = new Dictionary<string, AccountBalanceRow>(StringComparer.Ordinal);
        foreach (var r in src)
        {
            var key0 = NormalizeCode(r.AccountCode);
            if (!hasOriginal.TryGetValue(key0, out var existing)
                || r.AccountId < existing.AccountId)
                hasOriginal[key0] = r;
        }

        // 2) Baskılama anahtarına göre grupla.
        var groups = new Dictionary<string, List<AccountBalanceRow>>(StringComparer.Ordinal);
        var groupOrder = new List<string>();
        foreach (var r in src)
        {
            var key = BreakdownKey(r.AccountCode, level);
            if (!groups.TryGetValue(key, out var bucket))
            {
                groups[key] = bucket = new List<AccountBalanceRow>();
                groupOrder.Add(key);
            }
            bucket.Add(r);
        }

        var result = new List<AccountBalanceRow>(groups.Count);
        foreach (var key in groupOrder)
        {
            var members = groups[key];
            // Step one keeps the lowest AccountId per normalized code, so when two accounts
            // normalize to the same code, the name, type and postable flag come from the lower Id.
            hasOriginal.TryGetValue(key, out var fallback);
            // Only when every member sits exactly on the key does the merged row keep a real
            // AccountId; any roll-up from deeper codes gets 0.
            var allMembersAtThisKey = members.All(m => NormalizeCode(m.AccountCode) == key);

            // Hesap adı: anahtarla eşleşen orijinal satır adı varsa o, yoksa
            // en kısa kodlu hesabın adı + " (kırılım)" etiketi.
            var baseRow = fallback
                ?? (allMembersAtThisKey ? members[0] : null);
            var name = baseRow?.AccountName;
            // Both a blank name and no base row lead here; the shortest normalized code wins, and
            // ties break by ordinal code order.
            if (string.IsNullOrWhiteSpace(name))
                name = members
                    .OrderBy(m => NormalizeCode(m.AccountCode).Length)
                    .ThenBy(m => m.AccountCode, StringComparer.Ordinal)
                    .First().AccountName + " (kırılım)";

            var merged = new AccountBalanceRow
            {
                AccountId = allMembersAtThisKey ? members[0].AccountId : 0,
                AccountCode = key,
                AccountName = name!,
                Level = key.Length == 0 ? 0
                    : key.Count(c => c == '.') + 1,
                AccountType = baseRow?.AccountType ?? members[0].AccountType,
                IsPostable = baseRow?.IsPostable ?? members.Any(m => m.IsPostable),
                MemberCount = members.Count
            };
            foreach (var m in members)
            {
                merged.OpeningDebit  += m.OpeningDebit;
                merged.OpeningCredit += m.OpeningCredit;
                merged.PeriodDebit   += m.PeriodDebit;
                merged.PeriodCredit  += m.PeriodCredit;
                merged.ClosingDebit  += m.ClosingDebit;
                merged.ClosingCredit += m.ClosingCredit;
            }
            result.Add(merged);
        }

        // The sort is ordinal, so "100" comes before "100.01" and "102", and the result does not
        // depend on first-seen order.
        result.Sort((a, b) => string.CompareOrdinal(a.AccountCode, b.AccountCode));
        return result;
    }
}
