/*
 * Copies the source ledger's chart of accounts into the Account table, then derives BankAccount
 * rows from the posting accounts under the 102 and 108 codes. MigrateChartOfAccountsAsync reads
 * every source row over SqlClient and orders the rows so parents come before children. It saves
 * each account at once, so its generated Id can serve as the parent Id for the accounts that
 * follow. MigrateBankAccountsAsync finds its ledgers only in the Account table, such as those the
 * chart step writes, adds IBAN and branch data from a second source query, and matches each ledger
 * to a Bank row. Both methods report progress, count successes, skips and failures in a
 * MigrationResult, and either go on past a failed record or stop, as options.SkipErrors decides.
 */
using System.Data;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// VALRETOR'dan CYRIVIA'a veri göç servisi - Gerçek migration işlemleri.
///
/// ÖNEMLİ: Kod Uyum YOK - VALRETOR kodları olduğu gibi kaydedilir.
/// Böylece diğer modüller (Cari, Fatura) aynı kod ile bulabilir.
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    #region Hesap Planı (Chart of Accounts)

    /// <summary>
    /// VALRETOR Hesap Planı (.DB_ERP_HESPLAN) → CYRIVIA Hesaplar (Account)
    /// Kod Uyum: Yok, VALRETOR kodu aynen korunur
    /// </summary>
    public async Task<MigrationResult> MigrateChartOfAccountsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Start and end times use local time, while the entity timestamps written below use UTC.
        var result = new MigrationResult { Module = "Hesap Planı", StartTime = DateTime.Now };

        // Any exception not handled per record, including one rethrown when SkipErrors is off,
        // ends here as a single general error with IsSuccess false; the counts gathered so far are
        // kept.
        try
        {
            // The source is read over SqlClient with its own connection, and the target is written
            // through the EF context created later, so the two databases never share a
            // transaction.
            await using var connection = new SqlConnection(settings.GetConnectionString());
            await connection.OpenAsync(ct);

            // Rows arrive ordered by account number, but the insert order is recomputed below by
            // level.
            var sql = "SELECT PL_HESNO, PL_ADI, PL_AK, PL_BOR, PL_ALA FROM DB_ERP_HESPLAN ORDER BY PL_HESNO";
            using var cmd = new SqlCommand(sql, connection);
            using var reader = await cmd.ExecuteReaderAsync(ct);

            // The whole source table is loaded into memory before any write, because the level
            // sort and the child scan need every code at once.
            var allAccounts = new List<ValretorAccountDto>();
            while (await reader.ReadAsync(ct))
            {
                // Columns are read by position through the SafeGet helpers, so their order must
                // match the SELECT list.
                allAccounts.Add(new ValretorAccountDto
                {
                    PL_HESNO = SafeGetString(reader, 0),
                    PL_ADI = SafeGetString(reader, 1),
                    PL_AK = SafeGetString(reader, 2),
                    PL_BOR = SafeGetDecimal(reader, 3),
                    PL_ALA = SafeGetDecimal(reader, 4)
                });
            }

            // TotalRecords counts every source row, including rows later skipped for an empty code
            // or a sub-account code.
            result.TotalRecords = allAccounts.Count;

            // An empty source table is reported as a success with zero counts, and the target
            // context is never opened.
            if (allAccounts.Count == 0)
            {
                result.IsSuccess = true;
                result.EndTime = DateTime.Now;
                return result;
            }

            // Tüm hesap kodlarını set olarak sakla (parent-child kontrolü için)
            var allCodes = new HashSet<string>(allAccounts.Select(a => a.TrimmedCode.Replace("-", ".")));

            // Hesapları seviye sırasına göre sırala (en üst seviye önce)
            var accountsByLevel = allAccounts
                .OrderBy(a => a.TrimmedCode.Replace("-", ".").Split('.').Length)
                .ThenBy(a => a.TrimmedCode.Replace("-", "."))
                .ToList();

            // One context serves the whole loop, and SaveChangesAsync runs per account, so each
            // new Id is known before that account's children are processed.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Code → Entity Id lookup tablosu (doğrudan memory'de tutalım)
            var codeToIdMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var batchCount = 0;

            // Because accounts come in order of segment count, a parent such as 102.001 is
            // inserted or found before 102.001.005, and its Id is already in codeToIdMap when the
            // child looks for it.
            foreach (var valretor in accountsByLevel)
            {
                var code = valretor.TrimmedCode;
                var name = valretor.TrimmedName;

                try
                {
                    // Kod normalizasyonu - tire'yi nokta'ya çevir (VALRETOR: "120-MEVDUAT" → CYRIVIA: "120.MEVDUAT")
                    code = code.Replace("-", ".").Trim();

                    // A code that is empty after the dash-to-dot conversion and trimming is
                    // counted as skipped, with no progress report.
                    if (string.IsNullOrWhiteSpace(code))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // 120/320 ana cari hesapları atla - sadece alt hesaplar (120.100.XXX) migrate edilir
                    // Ana hesapları "Cariler Migrate Et" işlemi otomatik oluşturur
                    if (code.StartsWith("120.") || code.StartsWith("320."))
                    {
                        var parts = code.Split('.');
                        // Example: 120.100.001 splits into three parts and is skipped, while
                        // 120.100 has two and is migrated. A bare 120 does not start with "120."
                        // and is never caught by this check.
                        if (parts.Length >= 3) // 120.100.XXX formatı = Cari alt hesap, migration'dan geç
                        {
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // İlerleme bildir
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Hesap işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{code} - {name}"
                    });

                    // Varlık kontrolü
                    var existingAccount = await context.Set<Account>()
                        .FirstOrDefaultAsync(a => a.Code == code, ct);

                    // An account that already exists with the same code is never inserted again;
                    // in both branches its Id goes into codeToIdMap so its children can still link
                    // to it.
                    if (existingAccount != null)
                    {
                        // With UpdateExisting, only the name, the active flag and the modified
                        // date change; parent, level, type and balances keep their stored values.
                        if (options.UpdateExisting)
                        {
                            existingAccount.Name = name;
                            existingAccount.IsActive = valretor.IsActive;
                            existingAccount.ModifiedDate = DateTime.UtcNow;
                            await context.SaveChangesAsync(ct);
                            codeToIdMap[code] = existingAccount.Id;
                            result.SuccessCount++;
                            continue;
                        }
                        else
                        {
                            codeToIdMap[code] = existingAccount.Id;
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // Parent hesap (en az 1 seviye yukarısı)
                    var codeParts = code.Split('.');
                    // Level is the segment count: 102.001.005 gives level 3 and parent code
                    // 102.001, and a single-segment code gets level 1 and no parent.
                    var level = codeParts.Length;
                    string? parentCode = null;

                    if (level > 1)
                    {
                        parentCode = string.Join(".", codeParts.Take(level - 1));
                    }

                    // Parent'ın entity ID'sini bul (Code'dan Id'ye dictionary'den)
                    int? parentAccountId = null;
                    // ParentAccountId stays null when the parent code is not in the map, for
                    // example when the parent is absent from the source or failed to save earlier.
                    if (parentCode != null && codeToIdMap.TryGetValue(parentCode, out var pid))
                    {
                        parentAccountId = pid;
                    }

                    // Child'ın var olup olmadığını kontrol et
                    var prefix = code + ".";
                    // The prefix scan covers every source code, including codes skipped above, so
                    // 120.100 counts as having children when 120.100.001 exists and gets
                    // AllowPosting false. The trailing dot keeps 1200 from counting as a child of
                    // 120.
                    var hasChildren = allCodes.Any(c => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                    // Hesap tipini belirle (VALRETOR Türkçe kodu)
                    var firstChar = code.Length > 0 ? code[0] : '0';
                    // The first character decides type, nature and category. A trimmed,
                    // case-insensitive PL_AK of B or A then replaces only the nature, and any
                    // other PL_AK value keeps the digit-based nature.
                    ClassifyAccount(firstChar, out var accountType, out var nature, out var category);

                    // VALRETOR'daki PL_AK (Borç/Alacak) alanına göre nature belirle
                    if (valretor.PL_AK.Trim().ToUpperInvariant() == "B") nature = AccountNature.DEBIT;
                    else if (valretor.PL_AK.Trim().ToUpperInvariant() == "A") nature = AccountNature.CREDIT;

                    // Hesabı oluştur - KOD OLDUĞU GİBİ KALIYOR (Kod Uyum YOK)
                    var account = new Account
                    {
                        Code = code,                                // VALRETOR kodu aynen
                        Name = name,
                        ParentAccountId = parentAccountId,
                        Level = level,
                        FullPath = code,                             // Path de aynı
                        AccountType = accountType,
                        Nature = nature,
                        Category = category,
                        AllowPosting = !hasChildren,          // Child'ı varsa posting yapılamaz
                        HasChildren = hasChildren,            // Gerçek child kontrolü
                        DebitBalance = valretor.PL_BOR,           // VALRETOR'dan devir borç
                        CreditBalance = valretor.PL_ALA,          // VALRETOR'dan devir alacak
                        Balance = valretor.PL_BOR - valretor.PL_ALA,  // Net bakiye
                        IsActive = valretor.IsActive,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Each account is added and saved on its own so that account.Id is filled in
                    // for codeToIdMap; if this save fails, the entity stays tracked until the
                    // catch clears the tracker.
                    context.Set<Account>().Add(account);
                    await context.SaveChangesAsync(ct);

                    // Code → ID mapping (sonraki hesaplar parent lookup için)
                    codeToIdMap[code] = account.Id;
                    result.SuccessCount++;
                    batchCount++;
                }
                catch (Exception ex)
                {
                    // The inner exception message is preferred because EF wraps database errors in
                    // an outer exception. Only the first 50 messages are kept, while FailedCount
                    // keeps counting.
                    var errorMsg = ex.InnerException?.Message ?? ex.Message;
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Hesap {valretor.TrimmedCode}: {errorMsg}");

                    // Hatalı entity'yi tracker'dan temizle (sonraki insert'ler için)
                    context.ChangeTracker.Clear();

                    // When SkipErrors is off, the exception goes to the outer catch, which stops
                    // the loop and adds a second, general error line for the same failure.
                    if (!options.SkipErrors)
                        throw;
                }
            }

            // With SkipErrors on, the module reports success even when some accounts failed, so
            // callers must read FailedCount and Errors to see those failures.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the normal path and the error path.
        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Hesap sınıfını VALRETOR kodlarına göre belirle
    /// </summary>
    private void ClassifyAccount(char firstChar, out AccountType accountType, out AccountNature nature, out AccountCategory category)
    {
        // Maps the leading character of the code, and every branch assigns all three out values.
        // Example: 320.001 starts with '3' and becomes liability, credit, current liabilities.
        switch (firstChar)
        {
            case '1':
                accountType = AccountType.ASSET;
                nature = AccountNature.DEBIT;
                category = AccountCategory.CURRENT_ASSETS;
                break;
            case '2':
                accountType = AccountType.ASSET;
                nature = AccountNature.DEBIT;
                category = AccountCategory.NON_CURRENT_ASSETS;
                break;
            case '3':
                accountType = AccountType.LIABILITY;
                nature = AccountNature.CREDIT;
                category = AccountCategory.CURRENT_LIABILITIES;
                break;
            case '4':
                accountType = AccountType.LIABILITY;
                nature = AccountNature.CREDIT;
                category = AccountCategory.NON_CURRENT_LIABILITIES;
                break;
            case '5':
                accountType = AccountType.EQUITY;
                nature = AccountNature.CREDIT;
                category = AccountCategory.EQUITY;
                break;
            case '6':
                accountType = AccountType.REVENUE;
                nature = AccountNature.CREDIT;
                category = AccountCategory.REVENUE;
                break;
            case '7':
                accountType = AccountType.EXPENSE;
                nature = AccountNature.DEBIT;
                category = AccountCategory.OTHER_EXPENSES;
                break;
            case '8':
                accountType = AccountType.EXPENSE;
                nature = AccountNature.DEBIT;
                category = AccountCategory.OFF_BALANCE_SHEET;
                break;
            // Digits outside 1 to 8 and non-digit characters fall here and become asset, debit,
            // off-balance-sheet.
            default:
                accountType = AccountType.ASSET;
                nature = AccountNature.DEBIT;
                category = AccountCategory.OFF_BALANCE_SHEET;
                break;
        }
    }

    #endregion

    #region Banka Hesapları (Bank Accounts)

    /// <summary>
    /// Banka bakiyelerini aktarır.
    /// Valretor'daki 102 ve 108 hesaplarından (Banka ve Kredi Kartları) kaynaklanan hesapları BankAccount tablosuna ekler.
    /// </summary>
    public async Task<MigrationResult> MigrateBankAccountsAsync(
        ValretorConnectionSettings settings,
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Banka Hesapları", StartTime = DateTime.Now };

        // Failures outside the per-ledger catch end the run with IsSuccess false. These include
        // loading banks or ledgers, the final save, and a rethrown record failure.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // 🔑 Valretor'daki 102 (Bankalar) ve 108 (Kredi Kartları) hesaplarından muhatap sicil bilgisini oku
            var valretorBankIbanLookup = new Dictionary<string, (string Iban, string Branch)>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // A second source connection is opened only for the IBAN and branch lookup. Any
                // exception in this block, cancellation included, is absorbed, and the lookup
                // keeps whatever rows were read before it.
                await using var valretorConn = new SqlConnection(settings.GetConnectionString());
                await valretorConn.OpenAsync(ct);
                // The LIKE patterns select 102 codes that contain a further dash followed by a
                // digit, plus every 108 code. RTRIM and ISNULL make every column a non-null
                // string, which the GetString calls below rely on.
                const string ibanQuery = "SELECT RTRIM(CS_NUM) AS Kod, RTRIM(ISNULL(CS_HESAP1,'')) AS Hesap, RTRIM(ISNULL(CS_BANKA1,'')) AS Banka FROM DB_CARI_SICIL WHERE CS_NUM LIKE '102-%-[0-9]%' OR CS_NUM LIKE '108-%'";
                var ibanCmd = new SqlCommand(ibanQuery, valretorConn);
                var ibanReader = await ibanCmd.ExecuteReaderAsync(ct);
                while (await ibanReader.ReadAsync(ct))
                {
                    // Codes are keyed in dot form to match Account.Code, so 102-004-001 becomes
                    // 102.004.001.
                    var ledgerCode = ibanReader.GetString(0).Trim().Replace("-", ".");      // Valretor koduna tireyi noktaya çevir
                    var hesap = ibanReader.GetString(1).Trim().Replace(" ", "");            // Boşlukları temizle
                    var branch = ibanReader.GetString(2).Trim();
                    
                    // IBAN ayıklama (Numaranın önündeki bankanın ilgili başında TR varsa ilk 26 haneyi al)
                    var iban = hesap.StartsWith("TR") && hesap.Length >= 26 ? hesap.Substring(0, 26) : string.Empty;
                    
                    // After spaces are removed, a value starting with TR keeps its first 26
                    // characters: a 30-character value is cut to 26, and a shorter or non-TR value
                    // gives an empty IBAN. TryAdd keeps the first row for a code and ignores later
                    // duplicates.
                    valretorBankIbanLookup.TryAdd(ledgerCode, (iban, branch));
                }
            }
            catch { } // Valretor erişimi yoksa IBAN atlanır, boş olarak kalır

            // Bankaları DB'den çek ve lookup tablosu hazırla
            var bankEntityLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only active banks are candidates for the prefix match, the short-name match and the
            // SWIFT lookup below.
            var allBanks = await context.Set<Bank>().Where(b => b.IsActive).ToListAsync(ct);
            foreach (var b in allBanks)
            {
                bankEntityLookup.TryAdd(b.Code, b.Id);
                bankEntityLookup.TryAdd(b.ShortName, b.Id);
                bankEntityLookup.TryAdd(b.Name, b.Id);
                if (!string.IsNullOrWhiteSpace(b.LogoInitials))
                    bankEntityLookup.TryAdd(b.LogoInitials, b.Id);
            }

            // 102 (Banka) ve 108 (Kredi Kartları) hesaplarını çek
            var valretorLedgers = await context.Set<Account>()
                .Where(a => (a.Code.StartsWith("102") || a.Code.StartsWith("108")) && a.AllowPosting && !a.IsDeleted)
                .OrderBy(a => a.Code) // CS_NUM sırası için sıralama
                .ToListAsync(ct);

            // TotalRecords is the number of 102/108 posting accounts in the target. Only
            // AllowPosting accounts are taken, so a parent such as 102.004 that has children in
            // the chart step never becomes a bank account.
            result.TotalRecords = valretorLedgers.Count;

            // Ledgers are processed in code order. Each one either updates the BankAccount with
            // the same Code or is inserted as a new row.
            foreach (var ledger in valretorLedgers)
            {
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = "Banka hesabı oluşturuluyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = $"{ledger.Code} - {ledger.Name}"
                    });

                    // BankAccounts tablosunda var mı?
                    var existingBankAccount = await context.Set<BankAccount>()
                        .FirstOrDefaultAsync(b => b.Code == ledger.Code, ct);

                    // The update path recomputes the bank name and the bank link from the current
                    // ledger, overwriting earlier values, and sets BankId to null when nothing
                    // matches.
                    if (existingBankAccount != null)
                    {
                        // Güncelleme yapılabilir
                        existingBankAccount.Name = ledger.Name;
                        existingBankAccount.BankName = ParseBankNameFromAccountName(ledger.Name);
                        
                        // Gerçek Bankayı FK olarak ata (önce hesap kodu öneki, sonra hesap adından)
                        int? bankIdForUpdate = null;
                        // The prefix map and the code dictionary are rebuilt for every ledger. The
                        // map values are Bank.Code values that are looked up in allBanks.
                        var krallBankPrefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "102.001", "GARANTI" }, { "102.002", "YAPIKREDI" }, { "102.003", "ZIRAAT" },
                            { "102.004", "TURKIYEFINANS" }, { "102.005", "KUVEYTTURK" }, { "102.006", "BANKASYA" },
                            { "108.001", "GARANTI" }, { "108.002", "BANKASYA" }, { "108.003", "YAPIKREDI" },
                            { "108.004", "ZIRAAT" }
                        };
                        // ToDictionary throws when two active banks share a Code, ignoring case.
                        // That exception lands in the per-ledger catch, so every ledger fails the
                        // same way.
                        var bankCodeLookup = allBanks.ToDictionary(b => b.Code, b => b.Id, StringComparer.OrdinalIgnoreCase);
                        // Only the first seven characters are compared, so 102.004.001 looks up
                        // 102.004. A code shorter than seven characters is used whole and cannot
                        // match, because every key has seven characters.
                        if (krallBankPrefixes.TryGetValue(ledger.Code.Length >= 7 ? ledger.Code.Substring(0, 7) : ledger.Code, out var prefCode))
                        {
                            if (bankCodeLookup.TryGetValue(prefCode, out var id))
                            {
                                bankIdForUpdate = id;
                            }
                        }
                        
                        // As a fallback, both names are upper-cased and four Turkish letters are
                        // replaced, and the first active bank whose short name appears in the bank
                        // name wins. allBanks has no ordering, so with several matches the pick
                        // depends on query order.
                        if (!bankIdForUpdate.HasValue && !string.IsNullOrWhiteSpace(existingBankAccount.BankName))
                        {
                            var upperName0 = existingBankAccount.BankName.ToUpperInvariant()
                                .Replace("İ", "I").Replace("Ş", "S").Replace("Ö", "O").Replace("Ü", "U");
                            var matched0 = allBanks.FirstOrDefault(b =>
                                upperName0.Contains(b.ShortName.ToUpperInvariant()
                                    .Replace("İ", "I").Replace("Ş", "S").Replace("Ö", "O").Replace("Ü", "U")));
                            if (matched0 != null) bankIdForUpdate = matched0.Id;
                        }
                        
                        existingBankAccount.BankId = bankIdForUpdate;
                        if (bankIdForUpdate.HasValue)
                        {
                            // SWIFT comes from the matched bank, and the stored value is kept if
                            // that bank has none.
                            existingBankAccount.SwiftCode = allBanks.FirstOrDefault(b => b.Id == bankIdForUpdate.Value)?.SwiftCode ?? existingBankAccount.SwiftCode;
                        }

                        // The source IBAN and branch overwrite stored values only when they are
                        // non-empty, so an empty source lookup leaves those values unchanged.
                        if (valretorBankIbanLookup.TryGetValue(ledger.Code, out var updatedIban))
                        {
                            if (!string.IsNullOrEmpty(updatedIban.Iban))
                                existingBankAccount.IBAN = updatedIban.Iban;
                            if (!string.IsNullOrWhiteSpace(updatedIban.Branch))
                                existingBankAccount.BranchName = updatedIban.Branch;
                        }

                        existingBankAccount.ModifiedDate = DateTime.UtcNow;
                        // Each update is saved at once, like each insert below.
                        await context.SaveChangesAsync(ct);
                        result.SuccessCount++;
                        continue;
                    }

                    // Bilgileri parse et
                    int currencyId = 1;
                    string? bankName = null;
                    string? ibanValue = null;
                    string? branchNameVal = null;

                    // The defaults are currency 1, per the seeder note below, and CHECKING, unless
                    // the ledger name points to another currency.
                    BankAccountType accountType = BankAccountType.CHECKING;

                    // 1. Kural: Ticari isimden çıkar
                    // 2. Kural: Hesap kodundan resmi bankaya eşleştir (102.004.001 -> Türkiye Finans)
                    string tr = ledger.Name;
                    string upper = tr.ToUpperInvariant();

                    // A name containing $, DOLAR or USD gives FOREIGN with currency 2; otherwise a
                    // name with EUR gives currency 3. The dollar test runs first, so a name with
                    // both is treated as dollar.
                    if (upper.Contains("$") || upper.Contains("DOLAR") || upper.Contains("USD"))
                    {
                        accountType = BankAccountType.FOREIGN;
                        currencyId = 2; // USD (seeders: 1=TL, 2=USD, 3=EUR)
                    }
                    else if (upper.Contains("EUR") || upper.Contains("EURO"))
                    {
                        accountType = BankAccountType.FOREIGN;
                        currencyId = 3; // EUR
                    }

                    // This is the same helper the update path uses, so new rows and updated rows
                    // derive BankName the same way.
                    bankName = ParseBankNameFromAccountName(tr);
                    
                    // ✅ Valretor'daki CS_HESAP1 ve CS_BANKA1 değerlerinden IBAN ve Şube al
                    if (valretorBankIbanLookup.TryGetValue(ledger.Code, out var ibanData))
                    {
                        // When the code is not in the source lookup, both values stay null: the
                        // branch becomes empty and the IBAN gets a placeholder below.
                        ibanValue = ibanData.Iban;
                        branchNameVal = ibanData.Branch;
                    }

                    // ---- RESMİ BANKA ESLEŞTİRMESİ (Prefix map) ----
                    var krallBankPrefixes2 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "102.001", "GARANTI" }, { "102.002", "YAPIKREDI" }, { "102.003", "ZIRAAT" },
                        { "102.004", "TURKIYEFINANS" }, { "102.005", "KUVEYTTURK" }, { "102.006", "BANKASYA" },
                        { "108.001", "GARANTI" }, { "108.002", "BANKASYA" }, { "108.003", "YAPIKREDI" },
                        { "108.004", "ZIRAAT" }
                    };
                    var bankEntityRef = allBanks.ToDictionary(b => b.Code, b => b.Id, StringComparer.OrdinalIgnoreCase);

                    int? resolvedBankId = null;
                    // Despite its name, lastSeg is the first seven characters of the code, as on
                    // the update path.
                    var lastSeg = ledger.Code.Length >= 7 ? ledger.Code.Substring(0, 7) : ledger.Code;
                    if (krallBankPrefixes2.TryGetValue(lastSeg, out var preferredCode) && bankEntityRef.TryGetValue(preferredCode, out var eid))
                        resolvedBankId = eid;
                    
                    // This is the same normalized short-name fallback as on the update path, used
                    // only when the prefix map found no bank.
                    if (!resolvedBankId.HasValue && !string.IsNullOrWhiteSpace(bankName))
                    {
                        var upperName = bankName.ToUpperInvariant()
                            .Replace("İ", "I")
                            .Replace("Ş", "S")
                            .Replace("Ö", "O")
                            .Replace("Ü", "U");
                            
                        var matched = allBanks.FirstOrDefault(b =>
                            upperName.Contains(b.ShortName.ToUpperInvariant()
                                .Replace("İ", "I").Replace("Ş", "S").Replace("Ö", "O").Replace("Ü", "U")));
                        if (matched != null) resolvedBankId = matched.Id;
                    }

                    // IBAN falls back to VALRETOR- plus the ledger code, for example
                    // VALRETOR-102.004.001. Both balances are debit minus credit, so a ledger with
                    // 500 debit and 200 credit gets 300.
                    var bankAccount = new BankAccount
                    {
                        Code = ledger.Code,
                        Name = ledger.Name,
                        BankName = bankName,
                        BankId = resolvedBankId,                           // ✅ Artık gerçek eşleştirilmiş
                        BranchName = branchNameVal ?? string.Empty,    // ✅ Valretor CS_BANKA1
                        BranchCode = string.Empty,
                        AccountNumber = string.Empty,
                        IBAN = !string.IsNullOrEmpty(ibanValue) ? ibanValue : $"VALRETOR-{ledger.Code}",
                        SwiftCode = resolvedBankId.HasValue ? (allBanks.FirstOrDefault(b => b.Id == resolvedBankId.Value)?.SwiftCode ?? string.Empty) : string.Empty,
                        CurrencyId = currencyId,                       // int FK
                        AccountType = accountType,
                        OpeningBalance = ledger.OpeningDebit - ledger.OpeningCredit,
                        CurrentBalance = ledger.DebitBalance - ledger.CreditBalance,
                        Description = $"VALRETOR göç: {ledger.Code}",
                        IsActive = ledger.IsActive,
                        CreatedDate = DateTime.UtcNow
                    };

                    // Each new bank account is saved at once, so a later failure that clears the
                    // tracker does not discard rows written before it.
                    context.Set<BankAccount>().Add(bankAccount);
                    await context.SaveChangesAsync(ct);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    // The failure is counted and at most 50 messages are kept. Clearing the
                    // tracker also detaches BankAccount rows loaded by earlier updates, which were
                    // already saved, before the rethrow unless SkipErrors is set.
                    result.FailedCount++;
                    if (result.Errors.Count < 50)
                        result.Errors.Add($"Banka {ledger.Code}: {ex.Message}");
                    context.ChangeTracker.Clear();
                    if (!options.SkipErrors) throw;
                }
            }

            // A final save writes any changes still pending. If it fails, the outer catch
            // marks the whole module as failed, even though SuccessCount has already been
            // incremented.
            await context.SaveChangesAsync(ct);

            // ---- 102/108 hesaplarından türetilen BankAccount kayıtlarını Bank ilişkisiyle eşleştir ----
            try
            {
                // A failure while linking is recorded only as a warning, so it never changes
                // FailedCount or IsSuccess.
                await LinkBankAccountsToHierarchyAsync(result, ct);
            }
            catch (Exception linkEx)
            {
                result.Warnings.Add($"Banka/Kasa hesap eşleştirme hatası: {linkEx.Message}");
            }

            // As in the chart step, SkipErrors makes the module succeed even when FailedCount is
            // above zero.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            // The general error here prefers the inner exception message, while the chart step's
            // general error uses the outer message.
            var msg = ex.InnerException?.Message ?? ex.Message;
            result.Errors.Add($"[Banka Hesapları] Genel hata: {msg}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    #endregion
}
