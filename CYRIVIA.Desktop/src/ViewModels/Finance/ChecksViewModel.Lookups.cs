/*
 * Loads the reference lists the check screen binds to (currencies, customers, suppliers, bank
 * accounts, cash registers, posting accounts and the company name) from one short-lived database
 * context, as an override of the list page's lookup hook. Each query reads without change
 * tracking. Each result replaces the matching observable collection as a whole, so bindings
 * receive a new collection rather than edits. An exception stops the remaining loads and is
 * reported through SetError, while collections assigned before the failure keep their new values.
 */
#nullable disable
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance;

public partial class ChecksViewModel : ModernListPageViewModel<Check>
{
    protected override async Task LoadLookupsAsync()
    {
        try
        {
            // The context is disposed when the method exits, on success or failure.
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
            // A partner whose type is Both appears in both Customers and Suppliers, and partners
            // whose code contains a colon are left out of either list.
            Customers = new ObservableCollection<BusinessPartner>(customers);

            var suppliers = await ctx.BusinessPartners
                .Where(bp => (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both) && bp.IsActive && !bp.PartnerCode.Contains(":"))
                .OrderBy(bp => bp.PartnerCode)
                .AsNoTracking()
                .ToListAsync();
            Suppliers = new ObservableCollection<BusinessPartner>(suppliers);

            // GeneralLedgerAccount is included because BankAccountOptions is built from that
            // navigation further down.
            var bankAccounts = await ctx.BankAccounts
                .Include(ba => ba.GeneralLedgerAccount)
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

            // Built from the BankAccounts collection, so the options follow bank account name
            // order; a bank account without a linked GL account passes nulls to FromGLAccount.
            BankAccountOptions = new ObservableCollection<AccountOption>(
                BankAccounts.Select(ba => AccountOption.FromGLAccount(ba.GeneralLedgerAccount?.AccountCode, ba.GeneralLedgerAccount?.AccountName)));

            // 100 (Kasa) muhasebe kodları — Kasa Hesabı kolonu için.
            var glLeaves100 = await ctx.Set<GeneralLedgerAccount>().AsNoTracking()
                .Where(a => a.IsActive && a.IsPostable && !a.IsDeleted && a.AccountCode.StartsWith("100"))
                .Select(a => new { a.AccountCode, a.AccountName })
                .ToListAsync();

            var cashRegisters = await ctx.CashRegisters
                .Include(c => c.Account)
                .Where(c => c.IsActive)
                .OrderBy(c => c.Name)
                .AsNoTracking()
                .ToListAsync();
            // Each option takes the register's linked Account code and name, in register name
            // order; a register with no Account passes nulls.
            CashRegisterOptions = new ObservableCollection<AccountOption>(
                cashRegisters.Select(c => AccountOption.FromGLAccount(c.Account?.Code, c.Account?.Name)));

            // Only active accounts that allow posting are listed, sorted by code.
            var postingAccounts = await ctx.Accounts
                .Where(a => a.AllowPosting && a.IsActive)
                .OrderBy(a => a.Code)
                .AsNoTracking()
                .ToListAsync();
            PostingAccounts = new ObservableCollection<Account>(postingAccounts);

            // Takes the first Company row with no ordering applied; when none exists,
            // OurCompanyName keeps its previous value.
            var company = await ctx.Set<CYRIVIA.Domain.Entities.System.Company>().AsNoTracking().FirstOrDefaultAsync();
            if (company != null) OurCompanyName = company.CompanyName;
        }
        catch (Exception ex)
        {
            // The shown text is a fixed prefix followed by the exception message, and lists not
            // yet reached stay as they were before this call.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }
}
