/*
 * Fills the payment or receipt form's pick lists from one fresh database context: business
 * partners, currencies, cash registers, bank accounts, card accounts and bank names. Cash and bank
 * options get a ledger leaf code taken from a linked account, a code hint or the start of the
 * name, then rewritten to the spelling used in the ledger account set. The first leaf under each
 * control prefix is stored in _ctrlLeaf, and the default currency id is taken from the loaded
 * currencies. Any exception inside the load is reported through SetError and does not propagate.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;
namespace CYRIVIA.Desktop.ViewModels.Finance;
public partial class CreatePaymentReceiptViewModel : PageViewModel
{
    private async Task LoadLookupsAsync()
    {
        try
        {
            // The mode is captured once as a plain boolean for the query filter. Payment mode
            // lists suppliers and receipt mode lists customers; partners typed Both appear in
            // either mode.
            var payMode = IsPaymentMode;

            await using var ctx = await _contextFactory.CreateDbContextAsync();

            var custRows = await ctx.BusinessPartners.AsNoTracking()
                .Where(p => p.IsActive && (payMode
                    ? (p.PartnerType == BusinessPartnerType.Supplier || p.PartnerType == BusinessPartnerType.Both)
                    : (p.PartnerType == BusinessPartnerType.Customer || p.PartnerType == BusinessPartnerType.Both)))
                .OrderBy(p => p.CompanyName).ToListAsync();
            // Each collection is cleared before it is refilled, so calling the load again replaces
            // the lists instead of appending to them.
            Customers.Clear();
            foreach (var r in custRows) Customers.Add(r);

            var glLeaves = await ctx.Set<CYRIVIA.Domain.Entities.MDM.GeneralLedgerAccount>().AsNoTracking()
                .Where(a => a.IsActive && a.IsPostable && !a.IsDeleted
                    && (a.AccountCode.StartsWith("100") || a.AccountCode.StartsWith("101")
                        || a.AccountCode.StartsWith("102") || a.AccountCode.StartsWith("103")
                        || a.AccountCode.StartsWith("108") || a.AccountCode.StartsWith("309")
                        || a.AccountCode.StartsWith("121") || a.AccountCode.StartsWith("321")))
                .Select(a => new { a.AccountCode, a.AccountName }).ToListAsync();
            var defterKumesi = (await ctx.Set<CYRIVIA.Domain.Entities.Accounting.LedgerAccount>().AsNoTracking()
                .Where(a => a.IsActive && !a.IsDeleted).Select(a => a.AccountCode).ToListAsync()).ToHashSet(StringComparer.Ordinal);
            // A chart account survives only if its exact code also exists among active ledger
            // accounts. The match is ordinal, so "102.01" and "102-01" do not match at this step.
            var leaves = glLeaves.Where(l => defterKumesi.Contains(l.AccountCode)).ToList();
            // '-'→'.' eşlemesi
            var defterIkiz = new Dictionary<string, string>(StringComparer.Ordinal);
            // The key is the dot-normalized code and the value is the ledger's own spelling, so
            // ledger "102-01-003" is stored under "102.01.003". If two ledger codes normalize to
            // the same key, the first one enumerated wins.
            foreach (var g in defterKumesi)
            { var n = g.Replace('-', '.'); if (!defterIkiz.ContainsKey(n)) defterIkiz[n] = g; }

            _ctrlLeaf.Clear();
            // Each control prefix records its smallest matching leaf code. A prefix with no leaf
            // gets no entry at all, and no stale entry remains because of the earlier Clear.
            foreach (var ctrl in new[] { "101", "121", "103", "321" })
            {
                var lf = leaves.Where(l => l.AccountCode.StartsWith(ctrl)).OrderBy(l => l.AccountCode).FirstOrDefault();
                if (lf != null) _ctrlLeaf[ctrl] = lf.AccountCode;
            }

            // Para birimleri
            var curList = await ctx.Currencies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.CurrencyCode).ToListAsync();
            Currencies.Clear(); foreach (var c in curList) Currencies.Add(c);
            var curCodeById = curList.ToDictionary(c => c.Id, c => c.CurrencyCode);

            var cashRows = await ctx.CashRegisters.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync();
            var bankRows = await ctx.BankAccounts.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Name).ToListAsync();
            var glIds = bankRows.Where(b => b.GeneralLedgerAccountId != null).Select(b => b.GeneralLedgerAccountId!.Value).Distinct().ToList();
            // The lookup query is skipped when no bank has a linked chart account, leaving an
            // empty map.
            var glMap = glIds.Count == 0 ? new Dictionary<int, string>()
                : await ctx.Set<CYRIVIA.Domain.Entities.MDM.GeneralLedgerAccount>().AsNoTracking().Where(a => glIds.Contains(a.Id)).Select(a => new { a.Id, a.AccountCode }).ToDictionaryAsync(a => a.Id, a => a.AccountCode);
            var cashAccIds = cashRows.Where(c => c.AccountId.HasValue).Select(c => c.AccountId!.Value).Distinct().ToList();
            Dictionary<int, string> cashMap = cashAccIds.Count > 0
                ? await ctx.Accounts.AsNoTracking().Where(a => cashAccIds.Contains(a.Id) && !a.IsDeleted).Select(a => new { a.Id, a.Code }).ToDictionaryAsync(a => a.Id, a => a.Code)
                : new Dictionary<int, string>();

            CashRegisters.Clear();
            var cashOpts = new List<AccountOption>();
            foreach (var c in cashRows)
            {
                var leafCode = c.AccountId.HasValue && cashMap.TryGetValue(c.AccountId.Value, out var cc) ? cc : null;
                // Uyumsuz bağlı hesapları yoksay: kasa hesabı '100' ile başlamalı, değilse addan önek çıkar
                if (leafCode != null && !leafCode.StartsWith("100")) leafCode = null;
                // The fallback order is the linked code, then a code read from the name, then the
                // bare "100". ResolveLeafCode can be called here because it is a local function;
                // it swaps in the ledger spelling when one exists.
                var cashCode = ResolveLeafCode(leafCode ?? InferLedgerPrefixFromName(c.Name, "100") ?? "100");
                // A currency code is set only when CurrencyId is present and belongs to an active
                // currency. Otherwise the option carries a null currency id and a null code.
                var curCode = c.CurrencyId is int cid && curCodeById.TryGetValue(cid, out var x) ? x : null;
                // The register id fills the second id position and the first stays null; bank
                // options below do the reverse.
                cashOpts.Add(new AccountOption(c.Id, FormatAccountDisplay(cashCode, c.Name, curCode), cashCode, c.CurrentBalance, null, c.Id, curCode == null ? null : (int?)c.CurrencyId, curCode));
            }
            // Options are ordered ordinally by account code, then by display text.
            foreach (var o in cashOpts.OrderBy(o => o.AccountCode, StringComparer.Ordinal).ThenBy(o => o.Display, StringComparer.Ordinal)) CashRegisters.Add(o);

            BankAccounts.Clear();
            var bnkOpts = new List<AccountOption>();
            foreach (var b in bankRows)
            {
                // The bank's own Code counts as a hint only when it starts with "102".
                var hint = !string.IsNullOrWhiteSpace(b.Code) && b.Code.StartsWith("102") ? b.Code : null;
                // The priority is the linked chart account code, then the hint, then a code read
                // from the name, then "102". Unlike cash, the linked code is not checked against
                // its prefix.
                var leafCode = ResolveLeafCode((b.GeneralLedgerAccountId.HasValue && glMap.TryGetValue(b.GeneralLedgerAccountId.Value, out var x) ? x : null)
                                         ?? hint ?? InferLedgerPrefixFromName(b.Name, "102") ?? "102");
                var curCode = b.CurrencyId is int bid && curCodeById.TryGetValue(bid, out var y) ? y : null;
                bnkOpts.Add(new AccountOption(b.Id, FormatAccountDisplay(leafCode, b.Name, curCode), leafCode, b.CurrentBalance, b.Id, null, curCode == null ? null : (int?)b.CurrencyId, curCode));
            }
            foreach (var o in bnkOpts.OrderBy(o => o.AccountCode, StringComparer.Ordinal).ThenBy(o => o.Display, StringComparer.Ordinal)) BankAccounts.Add(o);

            // Card accounts are drawn from leaves under "309" in payment mode and "108" in receipt
            // mode. Each is listed with id 0 and a zero balance.
            var kartOneki = IsPaymentMode ? "309" : "108";

            PosAccounts.Clear();
            foreach (var l in leaves.Where(x => x.AccountCode.StartsWith(kartOneki)).OrderBy(x => x.AccountCode, StringComparer.Ordinal))
                PosAccounts.Add(new AccountOption(0, $"{l.AccountCode} · {l.AccountName}", l.AccountCode, 0, null, null, null, null));

            var rawBanks = await ctx.Set<CYRIVIA.Domain.Entities.Finance.Bank>().AsNoTracking()
                .Where(b => b.IsActive).OrderBy(b => b.Name).Select(b => b.Name).ToListAsync();
            BankNames.Clear();
            // Distinct drops repeated bank names and keeps the name-sorted order.
            foreach (var bankName in rawBanks.Distinct()) BankNames.Add(bankName);

            // Set default currency = first currency marked IsDefault
            _defaultCurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? 0;

            // Muhasebe planı kodunun defterdeki yazımı (noktalı / tireli) ile aynı hesap.
            string ResolveLeafCode(string code) => defterIkiz.TryGetValue(code.Replace('-', '.'), out var g) ? g : code;
            // Raises a change notification for IsForeignCurrency once the currency list and
            // default id have been reset.
            OnPropertyChanged(nameof(IsForeignCurrency));
        }
        catch (Exception ex) { SetError("Tanımlar yüklenirken hata: " + ex.Message); }
    }

    /// <summary>
    /// Kasa / banka adının başındaki hesap kodunu okur (ör. "102.01.003 Ziraat" → "102.01.003");
    /// kod verilen önekle başlamıyorsa null.
    /// </summary>
    private static string? InferLedgerPrefixFromName(string? name, string prefix)
    {
        // Takes the first space- or tab-delimited token; a null name becomes empty and yields
        // null. For example, "100-02 Main" with prefix "100" gives "100-02", while "100A Main"
        // gives null because 'A' is neither a digit, '.' nor '-'.
        var ilk = (name ?? "").Trim().Split(' ', '\t').FirstOrDefault() ?? "";
        return ilk.StartsWith(prefix, StringComparison.Ordinal) && ilk.All(ch => char.IsDigit(ch) || ch is '.' or '-') ? ilk : null;
    }
}
