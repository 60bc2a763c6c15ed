#nullable disable
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Application.Finance.Services;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public partial class ChecksViewModel : ModernListPageViewModel<Check>
{
    protected override async Task LoadLookupDataAsync()
    {
        try
        {
            // One context serves every query below and is disposed when the method returns.
            await using var ctx = await _contextFactory.CreateDbContextAsync();

            var currencies = await ctx.Currencies
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .AsNoTracking()
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);

            // Multi-select autocomplete için tüm müşteri + tedarikçiler ayrı listeler halinde
            var customers = await ctx.BusinessPartners
                .Where(bp => (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both) && bp.IsActive && !bp.PartnerCode.Contains(":"))
                .OrderBy(bp => bp.PartnerCode)
                .AsNoTracking()
                .ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(customers);

            var suppliers = await ctx.BusinessPartners
                .Where(bp => (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both) && bp.IsActive && !bp.PartnerCode.Contains(":"))
                .OrderBy(bp => bp.PartnerCode)
                .AsNoTracking()
                .ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

            var bankAccounts = await ctx.BankAccounts
                .Where(ba => ba.IsActive)
                .OrderBy(ba => ba.Name)
                .AsNoTracking()
                .ToListAsync();
            BankAccounts = new ObservableCollection<BankAccount>(bankAccounts);

            // Muhasebe hareketi açılabilir olanlar — sadece 102 prefix'li GL yaprak hesapları.
            var glLeaves102 = await ctx.Set<GeneralLedgerAccount>().AsNoTracking()
                .Where(a => a.IsActive && a.IsPostable && !a.IsDeleted && a.AccountCode.StartsWith("102"))
                .Select(a => new { a.AccountCode, a.AccountName })
                .ToListAsync();

            // GL dict — Id → hesap kodu
            var glById = await ctx.Set<GeneralLedgerAccount>().AsNoTracking()
                .Select(a => new { a.Id, a.AccountCode })
                .ToDictionaryAsync(a => a.Id, a => a.AccountCode);

            // Options come from the GL code and name on each loaded bank account, not from the 102
            // leaf list queried above.
            BankAccountOptions = new ObservableCollection<AccountOption>(
                BankAccounts.Select(ba => AccountOption.FromGLAccount(ba.GLAccountCode, ba.GLAccountName)));

            // 100 (Kasa) muhasebe kodları — Kasa Hesabı kolonu için.
            var glLeaves100 = await ctx.Set<GeneralLedgerAccount>().AsNoTracking()
                .Where(a => a.IsActive && a.IsPostable && !a.IsDeleted && a.AccountCode.StartsWith("100"))
                .Select(a => new { a.AccountCode, a.AccountName })
                .ToListAsync();

            var cashRegisters = await ctx.CashRegisters
                .Where(c => c.IsActive)
                .OrderBy(c => c.Name)
                .AsNoTracking()
                .ToListAsync();
            // Cash options come from each active cash register's GL code and name, not from the
            // 100 leaf list.
            CashRegisterOptions = new ObservableCollection<AccountOption>(
                cashRegisters.Select(c => AccountOption.FromGLAccount(c.GLAccountCode, c.GLAccountName)));

            var postingAccounts = await ctx.Accounts
                .Where(a => a.AllowPosting && a.IsActive)
                .OrderBy(a => a.Code)
                .AsNoTracking()
                .ToListAsync();
            PostingAccounts = new ObservableCollection<Account>(postingAccounts);

            // Only the first company row is used; with no company row the name keeps its previous
            // value.
            var company = await ctx.Set<CYRIVIA.Domain.Entities.System.Company>().AsNoTracking().FirstOrDefaultAsync();
            if (company != null) OurCompanyName = company.CompanyName;
        }
        catch (Exception ex)
        {
            // Any failure in these queries leaves the lists assigned so far in place and later
            // ones unchanged, and is reported through SetError instead of being thrown.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// SectionView dashboard: çek portföyü KPI'ları (ödenecek + tahsil edilecek tutar/adet + vadeyi geçmiş) –
    /// aktif durumdaki (Kapanmadı + İadeli) çekler üzerinden, tek DB turunda group-by + CountAsync/SumAsync.
    /// </summary>
    protected override async Task LoadKpisAsync()
    {
        // Unlike the lookup loader, this method catches nothing, so a query failure is left to the
        // caller.
        await using var ctx = await _contextFactory.CreateDbContextAsync();

        // This query is only composed here and reused by the rollup and the overdue queries, so
        // the Open or Returned status filter applies to every figure.
        var activeChecks = ctx.Checks.AsNoTracking()
            .Where(c => !c.IsDeleted && (c.Status == CheckStatus.Open || c.Status == CheckStatus.Returned));

        // Grouping runs in the database and returns at most one row per direction and status pair,
        // so the sums that follow work on a handful of rows.
        var rollup = await activeChecks
            .GroupBy(c => new { c.Direction, c.Status })
            .Select(g => new { g.Key.Direction, g.Key.Status, Count = g.Count(), Amount = g.Sum(c => c.Amount) })
            .ToListAsync();
        // The local date is taken once so both overdue queries compare against the same day.
        var today = DateTime.Today;
        var paidCount = rollup.Where(r => r.Direction == CheckDirection.Paid).Sum(r => r.Count);
        var paidAmount = rollup.Where(r => r.Direction == CheckDirection.Paid).Sum(r => r.Amount);
        var collectCount = rollup.Where(r => r.Direction == CheckDirection.Collect).Sum(r => r.Count);
        var collectAmount = rollup.Where(r => r.Direction == CheckDirection.Collect).Sum(r => r.Amount);
        // The overdue figures are two more queries, not part of the grouped rollup, and cover both
        // directions; a cheque due today does not count as overdue.
        var overdueCount = await activeChecks.CountAsync(c => c.MaturityDate < today);
        var overdueAmount = await activeChecks.Where(c => c.MaturityDate < today).SumAsync(c => c.Amount);

        TotalKpi = $"{paidCount} adet";
        TotalKpiSubtitle = paidAmount.ToString("N2") + " ödenecek";
        ArApCurrentKpi = $"{collectCount} adet";
        ArApCurrentKpiCaption = collectAmount.ToString("N2") + " tahsil edilecek";
        OverdueKpi = $"{overdueCount} adet";
        // With no overdue amount the caption shows fixed text instead of a zero total.
        OverdueKpiCaption = overdueAmount > 0 ? overdueAmount.ToString("N2") + " vadesi geçmiş" : "vadesi geçmiş akan yok";
    }
}
