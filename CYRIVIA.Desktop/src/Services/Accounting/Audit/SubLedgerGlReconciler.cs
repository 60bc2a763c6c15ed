/*
 * Reconciles sub-ledger balances against general-ledger balances for everything dated before an
 * exclusive end date. Each public method does three things: it sums its sub-ledger, fetches
 * per-account ledger balances through GlBakiyeleriAsync, and turns any gap into AuditFinding
 * records built by Fark. It returns those findings with a MutabakatOzet summary. The methods are
 * independent of each other and share only the passed DbContext, which they read without tracking.
 */
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Services.Accounting.Audit;

/// <summary>Bir alt defter tarafının mutabakat özeti: alt defter ve muhasebe bakiyesi ile farkı.</summary>
public sealed record MutabakatOzet(string Taraf, string HesapKodu, decimal AltDefter, decimal AnaDefter, int BulguAdedi)
{
    /// <summary>
    /// Positive when the sub-ledger exceeds the ledger. For example, 1,000.00 against 998.50 gives
    /// 1.50.
    /// </summary>
    public decimal Fark => AltDefter - AnaDefter;
    /// <summary>Bir kuruştan küçük fark tutuyor sayılır.</summary>
    public bool Tutuyor => Math.Abs(Fark) < 0.01m;
}

/// <summary>
/// Cari (alıcı 120 / satıcı 320), kasa (100) ve banka (102, 108) alt defterlerinin verilen tarihe
/// kadarki bakiyesini onaylı muhasebe fişlerindeki ana hesap bakiyesiyle karşılaştırır. Cari
/// tarafında hesap kodu tanımlı her carinin kendi alt hesabı ayrıca karşılaştırılır.
/// </summary>
public static class SubLedgerGlReconciler
{
    /// <summary>
    /// Returns debit minus credit per account code, summed over posted, non-deleted vouchers dated
    /// before endExclusive. Only codes starting with onek, or with onek2 when it is given, are
    /// included. Accounts with no lines are absent from the dictionary rather than present as zero.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> GlBakiyeleriAsync(CyriviaDbContext ctx, DateTime endExclusive, string onek, string? onek2 = null)
        => (await ctx.LedgerTransactionLines.AsNoTracking()
                .Where(l => l.Transaction.Status == VoucherStatus.Posted && !l.Transaction.IsDeleted
                            && l.Transaction.TransactionDate < endExclusive
                            && (l.Account!.AccountCode.StartsWith(onek) || (onek2 != null && l.Account.AccountCode.StartsWith(onek2))))
                .GroupBy(l => l.Account!.AccountCode)
                .Select(g => new { Kod = g.Key, Bakiye = g.Sum(l => l.DebitAmount - l.CreditAmount) })
                .ToListAsync())
            .ToDictionary(x => x.Kod, x => x.Bakiye);

    /// <summary>
    /// Severity follows the size of the gap: an absolute difference under 1 is KurusAlti and
    /// anything from 1 up is Kritik, so 0.40 is KurusAlti and 12.00 is Kritik. Amount holds the
    /// sub-ledger side and CounterAmount the ledger side.
    /// </summary>
    private static AuditFinding Fark(string kural, string ad, string baslik, decimal alt, decimal gl, string? hesap, string? cari, AuditNavigationTarget? hedef)
    {
        var fark = alt - gl;
        return new AuditFinding
        {
            Severity = Math.Abs(fark) < 1m ? AuditSeverity.KurusAlti : AuditSeverity.Kritik,
            RuleCode = kural,
            RuleName = ad,
            Title = baslik,
            Detail = $"Alt defter {alt:N2}, muhasebe {gl:N2}, fark {fark:N2}.",
            PartnerName = cari,
            AccountCode = hesap,
            Amount = alt,
            CounterAmount = gl,
            Variance = fark,
            SuggestedAction = "Farkı oluşturan hareketi hesap ekstresinde bulun; eksik ya da fazla fişi düzeltin",
            NavigationTarget = hedef,
        };
    }

    /// <summary>Alıcı (true, 120) ya da satıcı (false, 320) cari alt defteri.</summary>
    public static async Task<(MutabakatOzet Ozet, List<AuditFinding> Bulgular)> CariAsync(CyriviaDbContext ctx, bool alici, DateTime endExclusive)
    {
        // Customers are reconciled against codes starting with "120" and suppliers against "320",
        // and the transaction type filter is chosen to match.
        var onek = alici ? "120" : "320";
        var tip = alici ? CurrentAccountType.Customer : CurrentAccountType.Supplier;
        // Grouping by CustomerId or SupplierId can yield a null key. Those rows count toward the
        // summary total but get no per-partner check.
        var hareketler = await ctx.CurrentAccountTransactions.AsNoTracking()
            .Where(t => t.IsActive && !t.IsDeleted && t.AccountType == tip && t.TransactionDate < endExclusive)
            .GroupBy(t => alici ? t.CustomerId : t.SupplierId)
            .Select(g => new { CariId = g.Key, Bakiye = g.Sum(t => t.DebitAmount - t.CreditAmount) })
            .ToListAsync();
        var gl = await GlBakiyeleriAsync(ctx, endExclusive, onek);
        // Only partners whose ids occur in the grouped transactions are loaded, keyed by Id for
        // lookup in the loop.
        var idler = hareketler.Where(h => h.CariId != null).Select(h => h.CariId!.Value).ToList();
        var cariler = await ctx.BusinessPartners.AsNoTracking().Where(b => idler.Contains(b.Id))
            .Select(b => new { b.Id, b.CompanyName, b.AccountCode }).ToDictionaryAsync(b => b.Id);

        var bulgular = new List<AuditFinding>();
        foreach (var h in hareketler.Where(h => h.CariId != null))
        {
            // A partner that is not found, or has no account code, is skipped without producing
            // any finding.
            if (!cariler.TryGetValue(h.CariId!.Value, out var c) || string.IsNullOrWhiteSpace(c.AccountCode)) continue;
            var kod = c.AccountCode.Trim();
            // A code outside the expected group gets an Uyari finding instead of a balance
            // comparison, because ledger figures were loaded only for accounts under onek.
            if (!kod.StartsWith(onek))
            {
                bulgular.Add(new AuditFinding
                {
                    Severity = AuditSeverity.Uyari, RuleCode = "TIP_UYUSMAZLIGI", RuleName = "Hesap tipi uyuşmazlığı",
                    Title = $"{c.CompanyName}: cari hesap kodu {kod} {onek} grubunda değil",
                    Detail = "Carinin muhasebe hesabı alt defter tarafıyla aynı ana hesapta değil.",
                    PartnerName = c.CompanyName, AccountCode = kod, Amount = h.Bakiye,
                    NavigationTarget = new AuditNavigationTarget(AuditNavigationKind.HesapEkstresi, 0, kod),
                });
                continue;
            }
            // A partner's ledger balance is its own code plus every sub-account below it. For
            // "120.01" this sums "120.01" and "120.01.005", but not "120.010".
            var glB = gl.Where(g => g.Key == kod || g.Key.StartsWith(kod + ".")).Sum(g => g.Value);
            // Gaps of half a kuruş or more are reported: 0.004 is ignored, while 0.005 becomes a
            // finding.
            if (Math.Abs(h.Bakiye - glB) >= 0.005m)
                bulgular.Add(Fark("CARI_FARK", "Cari bakiye farkı", $"{c.CompanyName} ({kod})", h.Bakiye, glB, kod, c.CompanyName,
                    new AuditNavigationTarget(AuditNavigationKind.HesapEkstresi, 0, kod)));
        }
        // The summary compares all sub-ledger balances, including rows without a partner, against
        // every ledger account under the prefix.
        var ozet = new MutabakatOzet(alici ? "Cari — Alıcılar" : "Cari — Satıcılar", onek,
            hareketler.Sum(h => h.Bakiye), gl.Values.Sum(), bulgular.Count);
        return (ozet, bulgular);
    }

    /// <summary>Kasa alt defteri (kasa hareketleri) ile 100 hesabı.</summary>
    public static async Task<(MutabakatOzet Ozet, List<AuditFinding> Bulgular)> KasaAsync(CyriviaDbContext ctx, DateTime endExclusive)
    {
        // The cash sub-ledger is one signed sum of Amount across all cash transactions, with no
        // per-account split.
        var alt = await ctx.CashTransactions.AsNoTracking()
            .Where(t => t.IsActive && !t.IsDeleted && t.TransactionDate < endExclusive).SumAsync(t => t.Amount);
        var gl = (await GlBakiyeleriAsync(ctx, endExclusive, "100")).Values.Sum();
        var bulgular = new List<AuditFinding>();
        if (Math.Abs(alt - gl) >= 0.005m)
            bulgular.Add(Fark("KASA_FARK", "Kasa bakiye farkı", "Kasa hareketleri ile 100 Kasa hesabı tutmuyor", alt, gl, "100", null,
                new AuditNavigationTarget(AuditNavigationKind.HesapEkstresi, 0, "100")));
        // Here the finding count in the summary can only be 0 or 1.
        return (new MutabakatOzet("Kasa", "100", alt, gl, bulgular.Count), bulgular);
    }

    /// <summary>Banka alt defteri (banka hareketleri) ile 102 Bankalar ve 108 POS hesapları.</summary>
    public static async Task<(MutabakatOzet Ozet, List<AuditFinding> Bulgular)> BankaAsync(CyriviaDbContext ctx, DateTime endExclusive)
    {
        var alt = await ctx.BankTransactions.AsNoTracking()
            .Where(t => t.IsActive && !t.IsDeleted && t.TransactionDate < endExclusive).SumAsync(t => t.Amount);
        // Bank balances are compared against the 102 and 108 accounts together, while the finding
        // and the summary name only "102".
        var gl = (await GlBakiyeleriAsync(ctx, endExclusive, "102", "108")).Values.Sum();
        var bulgular = new List<AuditFinding>();
        if (Math.Abs(alt - gl) >= 0.005m)
            bulgular.Add(Fark("BANKA_FARK", "Banka bakiye farkı", "Banka hareketleri ile 102/108 hesapları tutmuyor", alt, gl, "102", null,
                new AuditNavigationTarget(AuditNavigationKind.HesapEkstresi, 0, "102")));
        return (new MutabakatOzet("Banka", "102", alt, gl, bulgular.Count), bulgular);
    }
}
