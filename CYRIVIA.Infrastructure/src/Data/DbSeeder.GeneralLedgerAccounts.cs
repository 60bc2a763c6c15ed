/*
 * Seeds a two-level chart of general ledger accounts into an empty `GeneralLedgerAccounts` table,
 * as one step of the partial `DbSeeder`. The seeder first inserts the level-1 main accounts and
 * saves them, so the database assigns their `Id` values. It then reads back a map from account
 * code to `Id` and uses it to set `ParentAccountId` on each level-2 sub-account before saving
 * those. Sub-accounts can only be built after the first save, because their parent keys come from
 * that map. The method shares only the injected context with the rest of the seeder.
 */
using CYRIVIA.Domain.Entities.MDM;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    /// <summary>
    /// Runs once per empty table and returns nothing. Both inserts go through the same context, so
    /// the order of the two `SaveChangesAsync` calls matters: the second batch refers to rows
    /// written by the first. Each save commits on its own. If the sub-account save throws, the main
    /// accounts stay in the table. On the next run the emptiness check then returns early, and the
    /// sub-accounts are not added by this method.
    /// </summary>
    private async Task SeedGeneralLedgerAccountsAsync()
    {
        // The guard checks for any row at all, not for specific codes. A single existing account,
        // whether seeded or entered by a user, skips the whole method. This keeps repeated
        // startups from inserting duplicate codes. It also means a table that holds only some of
        // the accounts is never topped up here.
        if (await _context.GeneralLedgerAccounts.AnyAsync())
            return;

        // Console output marks the start of the seed so it can be matched with the count line
        // printed after both saves succeed.
        Console.WriteLine("[SEEDER] Seeding general ledger accounts (TDHP)...");

        // Level-1 accounts, grouped by the leading digit of the code. `AccountClass` is that first
        // digit and `AccountGroup` is the first two digits; for example, code "253" gives class 2
        // and group 25. `AccountType` and `AccountNature` are set per row rather than derived from
        // the class. For instance, 257 is an Asset with Credit nature, 580 is Equity with Debit
        // nature, and 690 sits in class 6 but is typed Equity. Every main account that receives
        // sub-accounts below has `IsPostable` set to false. Some others without children are also
        // false, for example 103, 121, 257, 321 and 400.
        var mainAccounts = new List<GeneralLedgerAccount>
        {
            // Class 1 - Donen Varliklar
            new() { AccountCode = "100", AccountName = "Kasa", AccountClass = 1, AccountGroup = 10, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "101", AccountName = "Alinan Cekler", AccountClass = 1, AccountGroup = 10, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "102", AccountName = "Bankalar", AccountClass = 1, AccountGroup = 10, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "103", AccountName = "Verilen Cekler ve Odeme Emirleri (-)", AccountClass = 1, AccountGroup = 10, AccountLevel = 1, AccountType = "Asset", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "120", AccountName = "Alicilar", AccountClass = 1, AccountGroup = 12, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "121", AccountName = "Alacak Senetleri", AccountClass = 1, AccountGroup = 12, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "126", AccountName = "Verilen Depozito ve Teminatlar", AccountClass = 1, AccountGroup = 12, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150", AccountName = "Ilk Madde ve Malzeme", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "151", AccountName = "Yari Mamuller - Uretim", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152", AccountName = "Mamuller", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "153", AccountName = "Ticari Mallar", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "157", AccountName = "Diger Stoklar", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "158", AccountName = "Stok Deger Dusuklu Karsiligi (-)", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "159", AccountName = "Verilen Siparis Avanslari", AccountClass = 1, AccountGroup = 15, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "190", AccountName = "Devreden KDV", AccountClass = 1, AccountGroup = 19, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "191", AccountName = "Indirilecek KDV", AccountClass = 1, AccountGroup = 19, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "193", AccountName = "Pesin Odenen Vergiler ve Fonlar", AccountClass = 1, AccountGroup = 19, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "195", AccountName = "Is Avanslari", AccountClass = 1, AccountGroup = 19, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "196", AccountName = "Personel Avanslari", AccountClass = 1, AccountGroup = 19, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 2 - Duran Varliklar
            new() { AccountCode = "250", AccountName = "Arazi ve Arsalar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "252", AccountName = "Binalar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253", AccountName = "Tesis, Makine ve Cihazlar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "254", AccountName = "Tasitlar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "255", AccountName = "Demirbaslar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "257", AccountName = "Birikmis Amortismanlar (-)", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "258", AccountName = "Yapilmakta Olan Yatirimlar", AccountClass = 2, AccountGroup = 25, AccountLevel = 1, AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 3 - Kisa Vadeli Yabanci Kaynaklar
            new() { AccountCode = "300", AccountName = "Banka Kredileri", AccountClass = 3, AccountGroup = 30, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "303", AccountName = "Uzun Vadeli Kredilerin Anapara Taksitleri ve Faizleri", AccountClass = 3, AccountGroup = 30, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "320", AccountName = "Saticilar", AccountClass = 3, AccountGroup = 32, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "321", AccountName = "Borc Senetleri", AccountClass = 3, AccountGroup = 32, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "326", AccountName = "Alinan Depozito ve Teminatlar", AccountClass = 3, AccountGroup = 32, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "335", AccountName = "Personele Borclar", AccountClass = 3, AccountGroup = 33, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "336", AccountName = "Diger Cesitli Borclar", AccountClass = 3, AccountGroup = 33, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "340", AccountName = "Alinan Siparis Avanslari", AccountClass = 3, AccountGroup = 34, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "360", AccountName = "Odenecek Vergi ve Fonlar", AccountClass = 3, AccountGroup = 36, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "361", AccountName = "Odenecek Sosyal Guvenlik Kesintileri", AccountClass = 3, AccountGroup = 36, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "391", AccountName = "Hesaplanan KDV", AccountClass = 3, AccountGroup = 39, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "392", AccountName = "Diger KDV", AccountClass = 3, AccountGroup = 39, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 4 - Uzun Vadeli Yabanci Kaynaklar
            new() { AccountCode = "400", AccountName = "Banka Kredileri", AccountClass = 4, AccountGroup = 40, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "472", AccountName = "Kidem Tazminati Karsiligi", AccountClass = 4, AccountGroup = 47, AccountLevel = 1, AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 5 - Ozkaynaklar
            new() { AccountCode = "500", AccountName = "Sermaye", AccountClass = 5, AccountGroup = 50, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "540", AccountName = "Yasal Yedekler", AccountClass = 5, AccountGroup = 54, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "570", AccountName = "Gecmis Yillar Karlari", AccountClass = 5, AccountGroup = 57, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "580", AccountName = "Gecmis Yillar Zararlari (-)", AccountClass = 5, AccountGroup = 58, AccountLevel = 1, AccountType = "Equity", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "590", AccountName = "Donem Net Kari", AccountClass = 5, AccountGroup = 59, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "591", AccountName = "Donem Net Zarari (-)", AccountClass = 5, AccountGroup = 59, AccountLevel = 1, AccountType = "Equity", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 6 - Gelirler
            new() { AccountCode = "600", AccountName = "Yurt Ici Satislar", AccountClass = 6, AccountGroup = 60, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "601", AccountName = "Yurt Disi Satislar", AccountClass = 6, AccountGroup = 60, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "602", AccountName = "Diger Gelirler", AccountClass = 6, AccountGroup = 60, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "610", AccountName = "Satistan Iadeler (-)", AccountClass = 6, AccountGroup = 61, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "611", AccountName = "Satis Iskontolari (-)", AccountClass = 6, AccountGroup = 61, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620", AccountName = "Satilan Mamuller Maliyeti (-)", AccountClass = 6, AccountGroup = 62, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "621", AccountName = "Satilan Ticari Mallar Maliyeti (-)", AccountClass = 6, AccountGroup = 62, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "622", AccountName = "Satilan Hizmet Maliyeti (-)", AccountClass = 6, AccountGroup = 62, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "630", AccountName = "Arastirma ve Gelistirme Giderleri (-)", AccountClass = 6, AccountGroup = 63, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "631", AccountName = "Pazarlama Satis ve Dagitim Giderleri (-)", AccountClass = 6, AccountGroup = 63, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "632", AccountName = "Genel Yonetim Giderleri (-)", AccountClass = 6, AccountGroup = 63, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = false, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "642", AccountName = "Faiz Gelirleri", AccountClass = 6, AccountGroup = 64, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "646", AccountName = "Kambiyo Karlari", AccountClass = 6, AccountGroup = 64, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "649", AccountName = "Diger Olagan Gelir ve Karlar", AccountClass = 6, AccountGroup = 64, AccountLevel = 1, AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "654", AccountName = "Karsilik Giderleri (-)", AccountClass = 6, AccountGroup = 65, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "656", AccountName = "Kambiyo Zararlari (-)", AccountClass = 6, AccountGroup = 65, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "659", AccountName = "Diger Olagan Gider ve Zararlar (-)", AccountClass = 6, AccountGroup = 65, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "660", AccountName = "Kisa Vadeli Borclanma Giderleri (-)", AccountClass = 6, AccountGroup = 66, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "661", AccountName = "Uzun Vadeli Borclanma Giderleri (-)", AccountClass = 6, AccountGroup = 66, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "690", AccountName = "Donem Kari veya Zarari", AccountClass = 6, AccountGroup = 69, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "691", AccountName = "Donem Kari Vergi ve Diger Yasal Yukumluluk Karsiliklari (-)", AccountClass = 6, AccountGroup = 69, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "692", AccountName = "Donem Net Kari veya Zarari", AccountClass = 6, AccountGroup = 69, AccountLevel = 1, AccountType = "Equity", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Class 7 - Maliyet Hesaplari
            new() { AccountCode = "710", AccountName = "Direkt Ilk Madde ve Malzeme Giderleri", AccountClass = 7, AccountGroup = 71, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "720", AccountName = "Direkt Iscilik Giderleri", AccountClass = 7, AccountGroup = 72, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "730", AccountName = "Genel Uretim Giderleri", AccountClass = 7, AccountGroup = 73, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "760", AccountName = "Pazarlama Satis ve Dagitim Giderleri", AccountClass = 7, AccountGroup = 76, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "770", AccountName = "Genel Yonetim Giderleri", AccountClass = 7, AccountGroup = 77, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "780", AccountName = "Finansman Giderleri", AccountClass = 7, AccountGroup = 78, AccountLevel = 1, AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
        };

        // Save main accounts first
        _context.GeneralLedgerAccounts.AddRange(mainAccounts);
        // This first save is what produces database-generated `Id` values for the main accounts.
        // The sub-account list below looks those values up by code, so it cannot be built before
        // this point.
        await _context.SaveChangesAsync();

        // Now reload to get IDs, then build sub-accounts
        var accountsByCode = await _context.GeneralLedgerAccounts.ToDictionaryAsync(a => a.AccountCode, a => a.Id);

        // Each level-2 account uses the code format "parent.NN" and copies `AccountClass` and
        // `AccountGroup` from its parent. It takes `ParentAccountId` from the code map, and each
        // indexer lookup throws `KeyNotFoundException` if that parent code is absent from the main
        // list. All 92 entries are postable. The VAT-related children use suffixes .01, .10 and
        // .20, matching the percentage in their names rather than counting up. `IsCurrencyAccount`
        // is set on some entries, but `DefaultCurrencyCode` is filled only for 100.02, 100.03,
        // 601.01 and 601.02. The rest, such as 102.02, leave it unset.
        var subAccounts = new List<GeneralLedgerAccount>
        {
            // Sub-accounts for 100 Kasa
            new() { AccountCode = "100.01", AccountName = "Turk Lirasi Kasasi", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["100"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "100.02", AccountName = "Doviz Kasasi (USD)", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["100"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, DefaultCurrencyCode = "USD", CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "100.03", AccountName = "Doviz Kasasi (EUR)", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["100"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, DefaultCurrencyCode = "EUR", CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 101 Alinan Cekler
            new() { AccountCode = "101.01", AccountName = "Portfoydeki Cekler", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["101"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "101.02", AccountName = "Tahsile Verilen Cekler", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["101"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "101.03", AccountName = "Teminata Verilen Cekler", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["101"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 102 Bankalar
            new() { AccountCode = "102.01", AccountName = "Vadesiz TL Hesaplari", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["102"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "102.02", AccountName = "Vadesiz Doviz Hesaplari", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["102"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "102.03", AccountName = "Vadeli TL Hesaplari", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["102"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "102.04", AccountName = "Vadeli Doviz Hesaplari", AccountClass = 1, AccountGroup = 10, AccountLevel = 2, ParentAccountId = accountsByCode["102"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 120 Alicilar
            new() { AccountCode = "120.01", AccountName = "Yurt Ici Alicilar", AccountClass = 1, AccountGroup = 12, AccountLevel = 2, ParentAccountId = accountsByCode["120"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "120.02", AccountName = "Yurt Disi Alicilar (Ihracat)", AccountClass = 1, AccountGroup = 12, AccountLevel = 2, ParentAccountId = accountsByCode["120"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "120.03", AccountName = "Grup Sirketleri Alacaklari", AccountClass = 1, AccountGroup = 12, AccountLevel = 2, ParentAccountId = accountsByCode["120"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 150 Ilk Madde ve Malzeme
            new() { AccountCode = "150.01", AccountName = "Un", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.02", AccountName = "Seker", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.03", AccountName = "Yag", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.04", AccountName = "Süt ve Süt Ürünleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.05", AccountName = "Yumurta", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.06", AccountName = "Maya", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.07", AccountName = "Tuz", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.08", AccountName = "Aroma ve Katki Maddeleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.09", AccountName = "Ambalaj Malzemeleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "150.10", AccountName = "Etiket ve Baskili Malzemeler", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["150"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 151 Yari Mamuller - Uretim
            new() { AccountCode = "151.01", AccountName = "Hamur Ürünleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["151"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "151.02", AccountName = "Ara Ürünler", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["151"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 152 Mamuller
            new() { AccountCode = "152.01", AccountName = "Ekmek Cesitleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152.02", AccountName = "Pasta ve Tatlilar", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152.03", AccountName = "Kurabiye ve Biskuviler", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152.04", AccountName = "Kek Ürünleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152.05", AccountName = "Borek ve Pogaca", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "152.06", AccountName = "Dondurulmuş Ürünler", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["152"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 153 Ticari Mallar
            new() { AccountCode = "153.01", AccountName = "Satın Alınan Hazır Ürünler", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["153"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 157 Diger Stoklar
            new() { AccountCode = "157.01", AccountName = "Yedek Parcalar", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["157"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "157.02", AccountName = "Sarf Malzemeleri", AccountClass = 1, AccountGroup = 15, AccountLevel = 2, ParentAccountId = accountsByCode["157"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 190 Devreden KDV
            new() { AccountCode = "190.01", AccountName = "Devreden KDV %1", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["190"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "190.10", AccountName = "Devreden KDV %10", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["190"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "190.20", AccountName = "Devreden KDV %20", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["190"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 191 Indirilecek KDV
            new() { AccountCode = "191.01", AccountName = "Indirilecek KDV %1", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["191"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "191.10", AccountName = "Indirilecek KDV %10", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["191"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "191.20", AccountName = "Indirilecek KDV %20", AccountClass = 1, AccountGroup = 19, AccountLevel = 2, ParentAccountId = accountsByCode["191"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 391 Hesaplanan KDV
            new() { AccountCode = "391.01", AccountName = "Hesaplanan KDV %1", AccountClass = 3, AccountGroup = 39, AccountLevel = 2, ParentAccountId = accountsByCode["391"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "391.10", AccountName = "Hesaplanan KDV %10", AccountClass = 3, AccountGroup = 39, AccountLevel = 2, ParentAccountId = accountsByCode["391"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "391.20", AccountName = "Hesaplanan KDV %20", AccountClass = 3, AccountGroup = 39, AccountLevel = 2, ParentAccountId = accountsByCode["391"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 252 Binalar
            new() { AccountCode = "252.01", AccountName = "Fabrika Binasi", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["252"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "252.02", AccountName = "Idari Binalar", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["252"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "252.03", AccountName = "Depolar", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["252"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 253 Tesis, Makine ve Cihazlar
            new() { AccountCode = "253.01", AccountName = "Uretim Makineleri", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253.02", AccountName = "Firinlar", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253.03", AccountName = "Mikserler ve Hamur Makineleri", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253.04", AccountName = "Paketleme Makineleri", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253.05", AccountName = "Sogutma Sistemleri", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "253.06", AccountName = "Kalite Kontrol Cihazlari", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["253"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 254 Tasitlar
            new() { AccountCode = "254.01", AccountName = "Dagitim Araclari", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["254"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "254.02", AccountName = "Sogutmali Araclar", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["254"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "254.03", AccountName = "Forkliftler", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["254"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 255 Demirbaslar
            new() { AccountCode = "255.01", AccountName = "Ofis Demirbaslari", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["255"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "255.02", AccountName = "Fabrika Demirbaslari", AccountClass = 2, AccountGroup = 25, AccountLevel = 2, ParentAccountId = accountsByCode["255"], AccountType = "Asset", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 300 Banka Kredileri
            new() { AccountCode = "300.01", AccountName = "TL Krediler", AccountClass = 3, AccountGroup = 30, AccountLevel = 2, ParentAccountId = accountsByCode["300"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "300.02", AccountName = "Dovizli Krediler", AccountClass = 3, AccountGroup = 30, AccountLevel = 2, ParentAccountId = accountsByCode["300"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 320 Saticilar
            new() { AccountCode = "320.01", AccountName = "Yurt Ici Saticilar", AccountClass = 3, AccountGroup = 32, AccountLevel = 2, ParentAccountId = accountsByCode["320"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "320.02", AccountName = "Yurt Disi Saticilar (Ithalat)", AccountClass = 3, AccountGroup = 32, AccountLevel = 2, ParentAccountId = accountsByCode["320"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "320.03", AccountName = "Grup Sirketleri Borclari", AccountClass = 3, AccountGroup = 32, AccountLevel = 2, ParentAccountId = accountsByCode["320"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 340 Alinan Siparis Avanslari
            new() { AccountCode = "340.01", AccountName = "Yurt Ici Siparis Avanslari", AccountClass = 3, AccountGroup = 34, AccountLevel = 2, ParentAccountId = accountsByCode["340"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "340.02", AccountName = "Yurt Disi Siparis Avanslari (Ihracat)", AccountClass = 3, AccountGroup = 34, AccountLevel = 2, ParentAccountId = accountsByCode["340"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 360 Odenecek Vergi ve Fonlar
            new() { AccountCode = "360.01", AccountName = "Odenecek Gelir Vergisi", AccountClass = 3, AccountGroup = 36, AccountLevel = 2, ParentAccountId = accountsByCode["360"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "360.02", AccountName = "Odenecek Kurumlar Vergisi", AccountClass = 3, AccountGroup = 36, AccountLevel = 2, ParentAccountId = accountsByCode["360"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "360.03", AccountName = "Odenecek Damga Vergisi", AccountClass = 3, AccountGroup = 36, AccountLevel = 2, ParentAccountId = accountsByCode["360"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 361 Odenecek Sosyal Guvenlik Kesintileri
            new() { AccountCode = "361.01", AccountName = "Odenecek SGK Primleri", AccountClass = 3, AccountGroup = 36, AccountLevel = 2, ParentAccountId = accountsByCode["361"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "361.02", AccountName = "Odenecek Issizlik Sigortasi", AccountClass = 3, AccountGroup = 36, AccountLevel = 2, ParentAccountId = accountsByCode["361"], AccountType = "Liability", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 600 Yurt Ici Satislar
            new() { AccountCode = "600.01", AccountName = "Ekmek Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "600.02", AccountName = "Pasta-Tatli Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "600.03", AccountName = "Kurabiye Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "600.04", AccountName = "Kek Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "600.05", AccountName = "Borek-Pogaca Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "600.06", AccountName = "Dondurulmus Urun Satislari", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["600"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 601 Yurt Disi Satislar
            new() { AccountCode = "601.01", AccountName = "AB Ulkelerine Satislar", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["601"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, IsCurrencyAccount = true, DefaultCurrencyCode = "EUR", CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "601.02", AccountName = "Diger Ulkelere Satislar", AccountClass = 6, AccountGroup = 60, AccountLevel = 2, ParentAccountId = accountsByCode["601"], AccountType = "Revenue", AccountNature = "Credit", IsPostable = true, IsCurrencyAccount = true, DefaultCurrencyCode = "USD", CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 610 Satistan Iadeler
            new() { AccountCode = "610.01", AccountName = "Yurt Ici Satis Iadeleri", AccountClass = 6, AccountGroup = 61, AccountLevel = 2, ParentAccountId = accountsByCode["610"], AccountType = "Revenue", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "610.02", AccountName = "Yurt Disi Satis Iadeleri", AccountClass = 6, AccountGroup = 61, AccountLevel = 2, ParentAccountId = accountsByCode["610"], AccountType = "Revenue", AccountNature = "Debit", IsPostable = true, IsCurrencyAccount = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 620 Satilan Mamuller Maliyeti
            new() { AccountCode = "620.01", AccountName = "Satilan Ekmek Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620.02", AccountName = "Satilan Pasta-Tatli Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620.03", AccountName = "Satilan Kurabiye Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620.04", AccountName = "Satilan Kek Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620.05", AccountName = "Satilan Borek-Pogaca Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "620.06", AccountName = "Satılan Dondurulmuş Ürün Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["620"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 621 Satilan Ticari Mallar Maliyeti
            new() { AccountCode = "621.01", AccountName = "Satılan Hazır Ürünler Maliyeti", AccountClass = 6, AccountGroup = 62, AccountLevel = 2, ParentAccountId = accountsByCode["621"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 631 Pazarlama Satis ve Dagitim Giderleri
            new() { AccountCode = "631.01", AccountName = "Reklam ve Tanitim Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["631"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "631.02", AccountName = "Dagitim Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["631"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "631.03", AccountName = "Satis Personeli Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["631"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },

            // Sub-accounts for 632 Genel Yonetim Giderleri
            new() { AccountCode = "632.01", AccountName = "Yonetim Personeli Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["632"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "632.02", AccountName = "Ofis Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["632"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
            new() { AccountCode = "632.03", AccountName = "Danismanlik Giderleri", AccountClass = 6, AccountGroup = 63, AccountLevel = 2, ParentAccountId = accountsByCode["632"], AccountType = "Expense", AccountNature = "Debit", IsPostable = true, CreatedDate = DateTime.UtcNow },
        };

        // The sub-accounts are queued only after every parent `Id` has been resolved into them. If
        // any lookup had failed, nothing from this list would be added.
        _context.GeneralLedgerAccounts.AddRange(subAccounts);
        // Second commit, separate from the first. Foreign keys on these rows point at main
        // accounts that are already stored, so the insert does not depend on the order of rows
        // within this batch.
        await _context.SaveChangesAsync();

        // The total is counted from the two in-memory lists, not queried from the database. With
        // the current data that is 74 main accounts plus 92 sub-accounts, giving 166. Adding or
        // removing entries in either list changes the logged number automatically.
        var totalCount = mainAccounts.Count + subAccounts.Count;
        // This line is reached only when both saves completed without throwing, so it confirms a
        // full seed rather than a partial one.
        Console.WriteLine($"[SEEDER] {totalCount} general ledger accounts seeded (TDHP)");
    }
}
