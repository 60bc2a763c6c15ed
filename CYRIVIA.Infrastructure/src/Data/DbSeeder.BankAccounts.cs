/*
 * Seeds a fixed set of seven bank accounts into an empty BankAccounts table through the shared
 * _context of the DbSeeder partial class. SeedBankAccountsAsync first checks for existing rows. It
 * then finds three currencies and three general ledger accounts by code, builds the accounts in
 * memory and writes them in one save. The currencies must already be in the database when it runs,
 * or nothing is written. A missing ledger account only leaves that link empty.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Returns without writing when any bank account already exists or any of the three currencies
    /// is missing; otherwise inserts all seven records together, so a second run after a successful
    /// one does nothing.
    /// </summary>
    private async Task SeedBankAccountsAsync()
    {
        // Skip if already seeded
        if (await _context.BankAccounts.AnyAsync()) return;

        Console.WriteLine("[SEEDER] Seeding bank accounts...");

        // Get currencies
        var tryCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
        // Each lookup is a separate query, and FirstOrDefaultAsync has no ordering here, so if a
        // currency code were duplicated, whichever matching row the database returns first is
        // used.
        var usdCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "USD");
        var eurCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "EUR");

        // The array below reads tryCurrency.Id, usdCurrency.Id and eurCurrency.Id without null
        // checks, so a missing currency would throw while building it. Returning early avoids that
        // and leaves the table empty, so a later run can seed once the currencies exist.
        if (tryCurrency == null || usdCurrency == null || eurCurrency == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Required currencies not found. Skipping bank account seeding.");
            return;
        }

        // Get GL accounts for banks
        var glVadesizTL = await _context.GeneralLedgerAccounts.FirstOrDefaultAsync(g => g.AccountCode == "102.01");
        // Unlike the currencies, ledger accounts are optional: each is read with ?.Id below, so a
        // code that is not found stores a null GeneralLedgerAccountId instead of stopping the
        // seed.
        var glVadesizDoviz = await _context.GeneralLedgerAccounts.FirstOrDefaultAsync(g => g.AccountCode == "102.02");
        var glVadeliTL = await _context.GeneralLedgerAccounts.FirstOrDefaultAsync(g => g.AccountCode == "102.03");

        // Every entry starts with OpeningBalance equal to CurrentBalance, for example 2500000.00
        // for BNK-001. BNK-006 and BNK-007 set no GeneralLedgerAccountId, and BNK-007 is the only
        // entry with IsActive false. CreatedDate reads DateTime.UtcNow once per object, so the
        // timestamps can differ by a few ticks.
        var bankAccounts = new BankAccount[]
        {
            // TL Accounts
            new BankAccount
            {
                // Codes run from BNK-001 to BNK-007 and are unique within this array. They are not
                // checked against stored rows, because the AnyAsync guard only lets this run on an
                // empty table.
                Code = "BNK-001",
                Name = "Ornek Sirket Vadesiz TL",
                BankName = "Ziraat Bankasi",
                BranchName = "Organize Sanayi",
                BranchCode = "1234",
                AccountNumber = "12345678-5001",
                IBAN = "TR330001001234123456785001",
                SwiftCode = "TCZBTR2A",
                CurrencyId = tryCurrency.Id,
                AccountType = BankAccountType.Checking,
                OpeningBalance = 2500000.00m,
                CurrentBalance = 2500000.00m,
                GeneralLedgerAccountId = glVadesizTL?.Id,
                Description = "Ana isletme hesabi - gunluk operasyonlar",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new BankAccount
            {
                Code = "BNK-002",
                Name = "Ornek Sirket Vadesiz TL-2",
                BankName = "Is Bankasi",
                BranchName = "Esenyurt Sanayi",
                BranchCode = "4567",
                AccountNumber = "98765432-5001",
                IBAN = "TR580006400000198765432501",
                SwiftCode = "ISBKTRIS",
                CurrencyId = tryCurrency.Id,
                AccountType = BankAccountType.Checking,
                OpeningBalance = 1200000.00m,
                CurrentBalance = 1200000.00m,
                GeneralLedgerAccountId = glVadesizTL?.Id,
                Description = "Ikinci vadesiz TL hesabi - tedarikci odemeleri",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new BankAccount
            {
                Code = "BNK-003",
                Name = "Ornek Sirket Vadeli TL",
                BankName = "Garanti BBVA",
                BranchName = "Ikitelli OSB",
                BranchCode = "7890",
                AccountNumber = "55667788-5001",
                IBAN = "TR720006200078955667788501",
                SwiftCode = "TGBATRIS",
                CurrencyId = tryCurrency.Id,
                AccountType = BankAccountType.Savings,
                OpeningBalance = 5000000.00m,
                CurrentBalance = 5000000.00m,
                GeneralLedgerAccountId = glVadeliTL?.Id,
                Description = "Vadeli mevduat hesabi",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            // Foreign Currency Accounts
            new BankAccount
            {
                Code = "BNK-004",
                Name = "Ornek Sirket USD Hesabi",
                BankName = "Yapi Kredi",
                BranchName = "Ikitelli Ticari",
                BranchCode = "3456",
                AccountNumber = "11223344-5001",
                IBAN = "TR400006700000311223344501",
                SwiftCode = "YAPITRIS",
                CurrencyId = usdCurrency.Id,
                AccountType = BankAccountType.ForeignCurrency,
                OpeningBalance = 150000.00m,
                CurrentBalance = 150000.00m,
                GeneralLedgerAccountId = glVadesizDoviz?.Id,
                Description = "Ithalat doviz hesabi (USD)",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            new BankAccount
            {
                Code = "BNK-005",
                Name = "Ornek Sirket EUR Hesabi",
                BankName = "Akbank",
                BranchName = "Esenyurt Ticari",
                BranchCode = "5678",
                AccountNumber = "44556677-5001",
                IBAN = "TR280004600567844556677501",
                SwiftCode = "AKBKTRIS",
                CurrencyId = eurCurrency.Id,
                AccountType = BankAccountType.ForeignCurrency,
                OpeningBalance = 85000.00m,
                CurrentBalance = 85000.00m,
                GeneralLedgerAccountId = glVadesizDoviz?.Id,
                Description = "Ihracat doviz hesabi (EUR)",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            // POS account (boş hesap)
            new BankAccount
            {
                Code = "BNK-006",
                Name = "Ornek Sirket POS Hesabi",
                BankName = "Ziraat Bankasi",
                BranchName = "Organize Sanayi",
                BranchCode = "1234",
                AccountNumber = "12345678-5002",
                IBAN = "TR810001001234123456785002",
                SwiftCode = "TCZBTR2A",
                CurrencyId = tryCurrency.Id,
                AccountType = BankAccountType.PointOfSale,
                OpeningBalance = 0.00m,
                CurrentBalance = 0.00m,
                Description = "POS tahsilat hesabi",
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            },
            // Kredi hesabı (boş - kapatıldı)
            new BankAccount
            {
                Code = "BNK-007",
                Name = "Ornek Sirket Kredi Hesabi",
                BankName = "Halkbank",
                BranchName = "Esenyurt",
                BranchCode = "2345",
                AccountNumber = "33445566-5001",
                IBAN = "TR150001200234533445566501",
                SwiftCode = "TRHBTR2A",
                CurrencyId = tryCurrency.Id,
                AccountType = BankAccountType.Loan,
                OpeningBalance = 0.00m,
                CurrentBalance = 0.00m,
                Description = "Isletme kredisi hesabi - kapatildi",
                IsActive = false,
                CreatedDate = DateTime.UtcNow
            }
        };

        // AddRange only tracks the entities. Nothing reaches the database until SaveChangesAsync,
        // which EF Core runs in a transaction by default, so all seven rows are stored or none
        // are. If the save fails, the exception leaves this method and the message below is not
        // printed.
        _context.BankAccounts.AddRange(bankAccounts);
        await _context.SaveChangesAsync();

        // Length is the size of the array built above, always 7, not a count read back from the
        // database.
        Console.WriteLine($"[SEEDER] {bankAccounts.Length} bank accounts seeded");
    }
}
