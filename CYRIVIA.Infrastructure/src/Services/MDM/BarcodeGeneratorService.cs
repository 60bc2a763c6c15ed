/*
 * Issues EAN-13 style barcode numbers from per-brand sequence counters stored in the database, and
 * manages the prefix and brand-to-prefix configuration rows those counters live on. Generation
 * picks a brand's active configuration for a purpose, preferring the one flagged default. It bumps
 * CurrentSequence by IncrementBy, builds country code + prefix + zero-padded sequence + check
 * digit, checks the result against ProductBarcodes and saves the new counter. Both generation
 * entry points run under one static semaphore, so only one barcode is issued at a time across
 * every instance in the process. Every method opens its own short-lived context and deletes are
 * soft, so most queries filter on IsDeleted; a migration method raises counters above sequences
 * already used in an external SQL Server database.
 */
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Barkod uretim servisi implementasyonu.
/// EAN-13 formatinda 13 haneli barkod uretir.
/// Thread-safe: Tek seferde bir barkod uretimi yapilir (lock ile).
/// </summary>
public class BarcodeGeneratorService : IBarcodeGeneratorService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entities
    /// or change-tracker state carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    
    // Thread-safety icin semaphore
    private static readonly SemaphoreSlim _lock = new(1, 1);

    // Varsayilan prefix kodlari ve marka adlari
    private static readonly (string Code, string Description)[] DefaultPrefixes =
    {
        ("0941", "VALRETOR"),
        ("0612", "INCI"),
        ("1837", "HASTEL"),
        ("2214", "PIYALE VE TAMKOY"),
        ("4286", "KISMET VE RAMAZAN"),
        ("5077", "PASAPARE"),
        ("9118", "NIMET"),
        ("9414", "LUTEM")
    };

    public BarcodeGeneratorService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    #region Barcode Generation

    /// <summary>
    /// Belirtilen marka icin yeni barkod uretir ve sirayi artirir.
    /// Thread-safe: Eszamanli isteklerde sira karismasi onlenir.
    /// </summary>
    public async Task<BarcodeGenerationResult> GenerateBarcodeAsync(
        int brandId,
        BarcodePurpose purpose = BarcodePurpose.Product,
        CancellationToken ct = default)
    {
        // The semaphore is static with a count of one, so generation calls from all instances of
        // this service in the process queue here; without it two callers could read the same
        // CurrentSequence and issue the same barcode. A cancelled wait throws before the try
        // block, so Release is never called for a slot that was not taken.
        await _lock.WaitAsync(ct);
        try
        {
            // The context is created inside the lock, so reading the configuration and saving its
            // new sequence happen while no other generation call can interleave.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            
            // 1. Markaya ait default barkod konfigurasyonu bul
            var config = await context.BrandBarcodeConfigs
                .Include(c => c.BarcodePrefix)
                .Include(c => c.Brand)
                .FirstOrDefaultAsync(c => 
                    c.BrandId == brandId && 
                    c.Purpose == purpose && 
                    c.IsDefault && 
                    c.IsActive && 
                    !c.IsDeleted, ct);

            // Default yoksa, ayni amac icin ilk aktif konfigurasyonu kullan
            if (config == null)
            {
                // Neither query applies an ordering, so when several matching active
                // configurations exist, which one is used is left to the database.
                config = await context.BrandBarcodeConfigs
                    .Include(c => c.BarcodePrefix)
                    .Include(c => c.Brand)
                    .FirstOrDefaultAsync(c => 
                        c.BrandId == brandId && 
                        c.Purpose == purpose && 
                        c.IsActive && 
                        !c.IsDeleted, ct);
            }

            // Reached when the brand has no active, non-deleted configuration for this purpose at
            // all; the message asks for a brand-prefix mapping first.
            if (config == null)
            {
                return BarcodeGenerationResult.Failed(
                    $"Marka (ID:{brandId}) ve amac ({purpose}) icin barkod konfigurasyonu bulunamadi. " +
                    "Lutfen once marka-prefix eslestirmesi yapin.");
            }

            // 2. Yeni barkodu uret
            return await GenerateBarcodeInternalAsync(context, config, ct);
        }
        finally
        {
            // Released in finally so an exception from the query, the format step or
            // SaveChangesAsync cannot leave the semaphore held and block every later generation.
            _lock.Release();
        }
    }

    /// <summary>
    /// Belirtilen konfigurasyondan barkod uretir.
    /// </summary>
    public async Task<BarcodeGenerationResult> GenerateBarcodeByConfigAsync(
        int configId,
        CancellationToken ct = default)
    {
        // Shares the same static semaphore as GenerateBarcodeAsync, so the two entry points never
        // advance counters concurrently.
        await _lock.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            
            // The configuration is found by Id alone, ignoring IsDefault, brand and purpose, but
            // it must still be active and not soft-deleted.
            var config = await context.BrandBarcodeConfigs
                .Include(c => c.BarcodePrefix)
                .Include(c => c.Brand)
                .FirstOrDefaultAsync(c => c.Id == configId && c.IsActive && !c.IsDeleted, ct);

            if (config == null)
            {
                return BarcodeGenerationResult.Failed($"Barkod konfigurasyonu (ID:{configId}) bulunamadi.");
            }

            // The configuration was loaded with tracking, so the sequence change made inside
            // GenerateBarcodeInternalAsync is written by its SaveChangesAsync.
            return await GenerateBarcodeInternalAsync(context, config, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Ic barkod uretim metodu (lock icinde cagrilir).
    /// </summary>
    private async Task<BarcodeGenerationResult> GenerateBarcodeInternalAsync(
        CyriviaDbContext context,
        BrandBarcodeConfig config,
        CancellationToken ct)
    {
        // Sira numarasini artir
        config.CurrentSequence += config.IncrementBy;
        
        // Sequence uzunlugu kontrolu
        var maxSequence = (int)Math.Pow(10, config.SequenceLength) - 1;
        // Must be called while the semaphore is held, with a config tracked by context and
        // BarcodePrefix loaded. The counter is advanced in memory first; every failure path
        // returns before SaveChangesAsync and the caller disposes the context, so the stored
        // CurrentSequence stays unchanged on failure. Example: SequenceLength 5 gives maxSequence
        // 10^5 - 1 = 99999; with CurrentSequence 99999 and IncrementBy 1 the new value 100000
        // exceeds it and the prefix is reported as exhausted.
        if (config.CurrentSequence > maxSequence)
        {
            return BarcodeGenerationResult.Failed(
                $"Prefix {config.BarcodePrefix.PrefixCode} icin maksimum sira numarasina ({maxSequence}) ulasildi.");
        }

        // EAN-13 formatinda barkod olustur
        var result = FormatAsEan13(
            config.BarcodePrefix.CountryCode,
            config.BarcodePrefix.PrefixCode,
            config.CurrentSequence,
            config.SequenceLength);

        // Formatting can still fail here, for example when the prefix row's CountryCode and
        // PrefixCode lengths plus SequenceLength do not add up to 12 digits.
        if (!result.Success)
            return result;

        // Duplikat kontrolu - eger barkod zaten varsa bir sonrakini dene
        var existingBarcode = await context.ProductBarcodes
            .AnyAsync(pb => pb.Barcode == result.Barcode && !pb.IsDeleted, ct);

        // This is a single retry. If the second candidate fails to format or also exists, a
        // failed result is returned and nothing is saved.
        if (existingBarcode)
        {
            // Bir sonraki sira numarasini dene
            config.CurrentSequence += config.IncrementBy;
            // The second candidate uses the sequence after the skipped one, so when it succeeds
            // the skipped number is never issued and the saved counter moves ahead by two
            // increments.
            result = FormatAsEan13(
                config.BarcodePrefix.CountryCode,
                config.BarcodePrefix.PrefixCode,
                config.CurrentSequence,
                config.SequenceLength);

            if (!result.Success)
                return result;

            if (await context.ProductBarcodes
                .AnyAsync(pb => pb.Barcode == result.Barcode && !pb.IsDeleted, ct))
            {
                return BarcodeGenerationResult.Failed(
                    $"Barkod {result.Barcode} zaten mevcut.");
            }
        }

        // Veritabanini guncelle
        config.ModifiedDate = DateTime.UtcNow;
        // Only the advanced counter and ModifiedDate on the configuration are saved; the returned
        // barcode is not written to ProductBarcodes here, so the duplicate check above sees only
        // barcodes already present in that table.
        await context.SaveChangesAsync(ct);

        // The result carries the final sequence, the configuration Id and the prefix code, in
        // place of the zero Id that FormatAsEan13 puts in its own result.
        return BarcodeGenerationResult.Succeeded(
            result.Barcode!,
            config.CurrentSequence,
            config.Id,
            config.BarcodePrefix.PrefixCode);
    }

    /// <summary>
    /// Bir sonraki sira numarasini onizle (artirmadan).
    /// </summary>
    public async Task<BarcodeGenerationResult> PeekNextBarcodeAsync(
        int brandId,
        BarcodePurpose purpose = BarcodePurpose.Product,
        CancellationToken ct = default)
    {
        // Reads without the semaphore and with AsNoTracking, so nothing is changed or saved; the
        // preview is simply CurrentSequence + IncrementBy. It skips the maximum check and the
        // duplicate skip, so a later GenerateBarcodeAsync can return a different barcode, for
        // example when that candidate already exists or another call advances the counter first.
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var config = await context.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .AsNoTracking()
            .FirstOrDefaultAsync(c =>
                c.BrandId == brandId &&
                c.Purpose == purpose &&
                c.IsDefault &&
                c.IsActive &&
                !c.IsDeleted, ct);

        // Same default-then-any-active fallback as GenerateBarcodeAsync, so the preview comes from
        // the configuration generation would pick when the database returns rows in the same
        // order.
        if (config == null)
        {
            // Default yoksa diger aktif konfigurasyonlari dene
            config = await context.BrandBarcodeConfigs
                .Include(c => c.BarcodePrefix)
                .AsNoTracking()
                .FirstOrDefaultAsync(c =>
                    c.BrandId == brandId &&
                    c.Purpose == purpose &&
                    c.IsActive &&
                    !c.IsDeleted, ct);
        }

        if (config == null)
        {
            return BarcodeGenerationResult.Failed(
                $"Marka (ID:{brandId}) icin barkod konfigurasyonu bulunamadi.");
        }

        // Bir sonraki sira numarasini hesapla (artirmadan)
        var nextSequence = config.CurrentSequence + config.IncrementBy;
        
        // The configuration Id in this result is 0, as FormatAsEan13 sets it. Example:
        // CurrentSequence 41 with IncrementBy 1 previews sequence 42, padded to 00042 with
        // SequenceLength 5.
        return FormatAsEan13(
            config.BarcodePrefix.CountryCode,
            config.BarcodePrefix.PrefixCode,
            nextSequence,
            config.SequenceLength);
    }

    #endregion

    #region EAN-13 Helpers

    /// <summary>
    /// EAN-13 Check Digit Hesaplama Algoritmasi
    /// EAN-13 barkod formatinda son rakam veri butunlugu icin eklenir.
    /// Ilk 12 rakamin toplamindan kontrol rakami hesaplanir.
    /// </summary>
    public int CalculateEan13CheckDigit(string barcode12)
    {
        // Null, empty, wrong-length or non-digit input throws ArgumentException; FormatAsEan13
        // catches this and turns it into a failed result, while ValidateEan13 checks the same
        // conditions first and so never reaches the throw.
        if (string.IsNullOrEmpty(barcode12) || barcode12.Length != 12 || !barcode12.All(char.IsDigit))
            throw new ArgumentException("Barkod 12 haneli rakam olmalidir.", nameof(barcode12));

        // Example, continuing from the sum 92 traced below: 92 % 10 = 2 and 10 - 2 = 8, so the
        // full code is 1234567890128; the outer % 10 turns a sum ending in 0 into check digit 0
        // instead of 10.
        int sum = 0;
        // Index i is 0-based, so even i (the 1st, 3rd, ... digit from the left) gets weight 1 and
        // odd i gets weight 3. Example: for 123456789012 the weight-1 digits 1,3,5,7,9,1 sum to 26
        // and the weight-3 digits 2,4,6,8,0,2 sum to 22, giving 26 + 66 = 92.
        for (int i = 0; i < 12; i++)
        {
            int digit = barcode12[i] - '0';
            // Tek pozisyonlari (1,3,5,7,9,11) 1 ile carp
            // Cift pozisyonlari (2,4,6,8,10,12) 3 ile carp
            sum += (i % 2 == 0) ? digit : digit * 3;
        }

        // Kontrol rakami = (10 - (sum % 10)) % 10
        return (10 - (sum % 10)) % 10;
    }

    /// <summary>
    /// EAN-13 barkod dogrulamasi yapar (check digit kontrolu).
    /// </summary>
    public bool ValidateEan13(string barcode)
    {
        // Input of the wrong shape returns false instead of throwing, so arbitrary strings can be
        // passed in.
        if (string.IsNullOrEmpty(barcode) || barcode.Length != 13 || !barcode.All(char.IsDigit))
            return false;

        var first12 = barcode[..12];
        var expectedCheckDigit = CalculateEan13CheckDigit(first12);
        // The check digit is recomputed from the first 12 digits and compared with the 13th;
        // 1234567890128 validates, while 1234567890127 returns false.
        var actualCheckDigit = barcode[12] - '0';

        return expectedCheckDigit == actualCheckDigit;
    }

    /// <summary>
    /// Ulke kodu + prefix + sira numarasi + kontrol rakami formatinda barkod uretir.
    /// </summary>
    public BarcodeGenerationResult FormatAsEan13(string countryCode, string prefix, int sequence, int sequenceLength = 5)
    {
        // Only the total length is enforced, not each part: a 3-digit country code, a 4-digit
        // prefix and sequenceLength 5 make 12 digits. Example: country 123, prefix 4567 and
        // sequence 42 give 123456700042, and the appended check digit makes 13 characters.
        try
        {
            // Validasyonlar
            if (string.IsNullOrEmpty(countryCode) || !countryCode.All(char.IsDigit))
                return BarcodeGenerationResult.Failed("Gecersiz ulke kodu.");
            
            if (string.IsNullOrEmpty(prefix) || !prefix.All(char.IsDigit))
                return BarcodeGenerationResult.Failed("Gecersiz prefix kodu.");
            
            // Zero is accepted and becomes 00000 with the default length. PadLeft never truncates,
            // so a sequence with more digits than sequenceLength makes the total longer than 12
            // and is rejected by the length check below.
            if (sequence < 0)
                return BarcodeGenerationResult.Failed("Sira numarasi negatif olamaz.");

            // Sira numarasi sequenceLength haneye sifirla doldurulur
            var sequenceStr = sequence.ToString().PadLeft(sequenceLength, '0');
            
            // 12 haneli part: ulke + prefix + sira
            var barcode12 = $"{countryCode}{prefix}{sequenceStr}";
            
            // Uzunluk kontrolu
            if (barcode12.Length != 12)
                return BarcodeGenerationResult.Failed($"Gecersiz barkod uzunlugu: {barcode12.Length} (12 olmali). " +
                    $"Ulke:{countryCode.Length}, Prefix:{prefix.Length}, Sira:{sequenceStr.Length}");

            // Check digit hesapla
            var checkDigit = CalculateEan13CheckDigit(barcode12);
            
            // Final barkod (13 hane)
            var barcode13 = $"{barcode12}{checkDigit}";

            // The configuration Id is passed as 0 because this method has no configuration;
            // GenerateBarcodeInternalAsync builds its own success result with the real Id.
            return BarcodeGenerationResult.Succeeded(barcode13, sequence, 0, prefix);
        }
        catch (Exception ex)
        {
            // Any exception, including the ArgumentException from CalculateEan13CheckDigit,
            // becomes a failed result, so this method reports errors through the result rather
            // than by throwing.
            return BarcodeGenerationResult.Failed($"Barkod formatlama hatasi: {ex.Message}");
        }
    }

    #endregion

    #region Prefix CRUD

    /// <summary>
    /// The filtered Include loads only active, non-deleted configurations under each prefix, with
    /// their brands, while prefixes are filtered only on IsDeleted, so inactive prefixes are still
    /// listed.
    /// </summary>
    public async Task<IEnumerable<BarcodePrefix>> GetAllPrefixesAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.BarcodePrefixes
            .Include(p => p.BrandBarcodeConfigs.Where(c => c.IsActive && !c.IsDeleted))
                .ThenInclude(c => c.Brand)
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.PrefixCode)
            .AsNoTracking()
            .ToListAsync(ct);
    }

    public async Task<BarcodePrefix?> GetPrefixByIdAsync(int id, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // Returns null for an unknown or soft-deleted Id; the result is untracked, so edits to it
        // are stored only by passing it to UpdatePrefixAsync, which copies its fields.
        return await context.BarcodePrefixes
            .Include(p => p.BrandBarcodeConfigs.Where(c => c.IsActive && !c.IsDeleted))
                .ThenInclude(c => c.Brand)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted, ct);
    }

    public async Task<BarcodePrefix?> GetPrefixByCodeAsync(string prefixCode, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // PrefixCode is matched exactly as given; no trimming or padding is applied to prefixCode.
        return await context.BarcodePrefixes
            .Include(p => p.BrandBarcodeConfigs.Where(c => c.IsActive && !c.IsDeleted))
                .ThenInclude(c => c.Brand)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.PrefixCode == prefixCode && !p.IsDeleted, ct);
    }

    /// <summary>
    /// Uniqueness is checked only against non-deleted rows, so a code whose earlier row was
    /// soft-deleted can be created again. IsActive is forced to true whatever the caller set, and
    /// the same instance is returned after saving.
    /// </summary>
    public async Task<BarcodePrefix> CreatePrefixAsync(BarcodePrefix prefix, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        // Prefix koduna benzersizlik kontrolu
        var exists = await context.BarcodePrefixes
            .AnyAsync(p => p.PrefixCode == prefix.PrefixCode && !p.IsDeleted, ct);

        if (exists)
            throw new InvalidOperationException($"'{prefix.PrefixCode}' prefix kodu zaten mevcut.");

        prefix.CreatedDate = DateTime.UtcNow;
        prefix.IsActive = true;

        context.BarcodePrefixes.Add(prefix);
        await context.SaveChangesAsync(ct);

        return prefix;
    }

    public async Task<BarcodePrefix> UpdatePrefixAsync(BarcodePrefix prefix, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var existing = await context.BarcodePrefixes
            .FirstOrDefaultAsync(p => p.Id == prefix.Id && !p.IsDeleted, ct);

        if (existing == null)
            throw new InvalidOperationException($"Prefix (ID:{prefix.Id}) bulunamadi.");

        // Only these fields are copied from the argument; CreatedDate, IsDeleted and the linked
        // configurations keep their stored values.
        existing.PrefixCode = prefix.PrefixCode;
        existing.Description = prefix.Description;
        existing.CountryCode = prefix.CountryCode;
        existing.Notes = prefix.Notes;
        existing.IsActive = prefix.IsActive;
        existing.ModifiedDate = DateTime.UtcNow;

        await context.SaveChangesAsync(ct);
        return existing;
    }

    /// <summary>
    /// Soft delete: the row stays with IsDeleted set, and false is returned when the Id is unknown
    /// or already deleted. Configurations pointing at this prefix are not changed here.
    /// </summary>
    public async Task<bool> DeletePrefixAsync(int id, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var prefix = await context.BarcodePrefixes
            .FirstOrDefaultAsync(p => p.Id == id && !p.IsDeleted, ct);

        if (prefix == null)
            return false;

        prefix.IsDeleted = true;
        prefix.ModifiedDate = DateTime.UtcNow;

        await context.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// A default code is added only when no non-deleted prefix with that code exists, so repeated
    /// calls add nothing new and return 0.
    /// </summary>
    public async Task<int> SeedDefaultPrefixesAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var addedCount = 0;
        
        foreach (var (code, description) in DefaultPrefixes)
        {
            // Each existence check queries the database, so rows added earlier in this loop but
            // not yet saved are not seen; the default codes are all distinct, so no code is added
            // twice.
            var exists = await context.BarcodePrefixes
                .AnyAsync(p => p.PrefixCode == code && !p.IsDeleted, ct);

            if (!exists)
            {
                // New prefixes get CountryCode 869, the same three leading digits the migration
                // query filters on, so three country digits plus four code digits leave five for
                // the sequence.
                context.BarcodePrefixes.Add(new BarcodePrefix
                {
                    PrefixCode = code,
                    Description = description,
                    CountryCode = "869",
                    IsActive = true,
                    CreatedDate = DateTime.UtcNow
                });
                addedCount++;
            }
        }

        // The save is skipped when nothing was added, and the value returned is the number of
        // prefixes inserted in this call.
        if (addedCount > 0)
            await context.SaveChangesAsync(ct);

        return addedCount;
    }

    #endregion

    #region VALRETOR2013 Data Migration

    /// <summary>
    /// VALRETOR2013 veritabanindan barkod verilerini aktarir.
    /// </summary>
    public async Task<Valretor2013SeedResult> SeedFromValretor2013Async(
        string connectionString,
        CancellationToken ct = default)
    {
        // Runs in four phases: ensure the default prefixes exist, read candidate barcodes from the
        // external database, find the highest used sequence per default prefix, then create or
        // raise the matching brand configurations. An exception in any phase becomes a failed
        // result instead of propagating.
        try
        {
            // 1. Varsayilan prefix'lerin mevcut oldugundan emin ol
            await SeedDefaultPrefixesAsync(ct);

            // 2. Mevcut barkodlari oku
            var existingBarcodes = new List<string>();
            
            // The connection is scoped to this block, so it is closed, along with the command and
            // reader, before any EF Core work starts.
            await using (var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString))
            {
                await connection.OpenAsync(ct);

                // STK_BCNO sorgusu - barkod bilgisi DB_STOKLAR tablosunda
                const string barcodeQuery = @"
                    SELECT STK_BCNO
                    FROM DB_STOKLAR
                    WHERE STK_BCNO IS NOT NULL
                      AND LEN(LTRIM(RTRIM(STK_BCNO))) = 13
                      AND STK_BCNO LIKE '869%'";

                // The SQL keeps only values whose trimmed length is 13 and that begin with 869;
                // the C# side trims again and rechecks the length because LEN(LTRIM(RTRIM()))
                // measures the trimmed value while GetString returns it with any surrounding
                // spaces.
                await using var barcodeCommand = new Microsoft.Data.SqlClient.SqlCommand(barcodeQuery, connection);
                await using var barcodeReader = await barcodeCommand.ExecuteReaderAsync(ct);
                
                while (await barcodeReader.ReadAsync(ct))
                {
                    var barcode = barcodeReader.GetString(0)?.Trim();
                    if (!string.IsNullOrEmpty(barcode) && barcode.Length == 13)
                    {
                        existingBarcodes.Add(barcode);
                    }
                }
            }

            // With no matching barcodes nothing is migrated and a success with all counts zero is
            // returned; the default prefixes seeded above stay in place.
            if (existingBarcodes.Count == 0)
            {
                return Valretor2013SeedResult.Succeeded(0, 0, 0, 0, new Dictionary<string, int>());
            }

            // 3. Barkodlari analiz et - her varsayilan prefix icin en yuksek sira numarasi
            // Barkod formati: 869 + PPPP + SSSSS + C
            var prefixGroups = new Dictionary<string, int>(); // prefix -> max sira

            // Only the default prefix codes are examined; barcodes under any other 869 prefix are
            // read and counted in the total but never mapped to a configuration.
            foreach (var (code, _) in DefaultPrefixes)
            {
                var fullPrefix = "869" + code;
                var maxSeq = 0;

                foreach (var barcode in existingBarcodes.Where(b => b.StartsWith(fullPrefix)))
                {
                    // The layout is 3 country digits, 4 prefix digits, 5 sequence digits and a
                    // check digit, so Substring(7, 5) takes indexes 7 to 11. Example:
                    // 869PPPP00042C yields 00042, parsed as 42.
                    if (barcode.Length == 13 && int.TryParse(barcode.Substring(7, 5), out var seq) && seq > maxSeq)
                        maxSeq = seq;
                }

                // A prefix with no barcodes, or whose highest sequence is 0, is left out of
                // prefixGroups and gets no configuration here.
                if (maxSeq > 0)
                    prefixGroups[code] = maxSeq;
            }

            // 4. .NET tarafinda veri insert et
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var processedPrefixes = 0;
            var createdConfigs = 0;
            var updatedConfigs = 0;

            foreach (var (prefixCode, maxSequence) in prefixGroups)
            {
                // BarcodePrefix kaydi var mi?
                var prefix = await context.BarcodePrefixes
                    .FirstOrDefaultAsync(p => p.PrefixCode == prefixCode && !p.IsDeleted, ct);
                
                // When no non-deleted prefix row exists for the code, the group is skipped and not
                // counted in processedPrefixes.
                if (prefix == null)
                {
                    continue; 
                }

                // The brand is matched by name, using the description paired with the code in
                // DefaultPrefixes, not by BrandCode.
                string brandName = DefaultPrefixes.First(p => p.Code == prefixCode).Description;
                
                Brand? brand;

                // Brand kaydi var mi?
                brand = await context.Brands
                    .FirstOrDefaultAsync(b => b.BrandName == brandName && !b.IsDeleted, ct);
                    
                if (brand == null)
                {
                    brand = new Brand
                    {
                        BrandCode = prefixCode,
                        BrandName = brandName,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };
                    context.Brands.Add(brand);
                    // Saved immediately so brand.Id holds the stored key before it is used as the
                    // configuration's BrandId below; these brand rows stay saved even if a later
                    // step throws.
                    await context.SaveChangesAsync(ct);
                }

                // BrandBarcodeConfig
                var config = await context.BrandBarcodeConfigs
                    .FirstOrDefaultAsync(c => 
                        c.BrandId == brand.Id && 
                        c.BarcodePrefixId == prefix.Id && 
                        c.Purpose == BarcodePurpose.Product &&
                        !c.IsDeleted, ct);
                        
                // The lookup ignores IsActive, so an existing inactive configuration is updated
                // rather than duplicated. A new configuration starts at the highest migrated
                // sequence, so the first barcode generated from it uses maxSequence + 1.
                if (config == null)
                {
                    config = new BrandBarcodeConfig
                    {
                        BrandId = brand.Id,
                        BarcodePrefixId = prefix.Id,
                        CurrentSequence = maxSequence,
                        SequenceLength = 5,
                        IncrementBy = 1,
                        Purpose = BarcodePurpose.Product,
                        IsDefault = true,
                        IsActive = true,
                        Description = $"VALRETOR2013'den aktarildi. Max sequence: {maxSequence}",
                        CreatedDate = DateTime.UtcNow
                    };
                    context.BrandBarcodeConfigs.Add(config);
                    createdConfigs++;
                }
                else if (config.CurrentSequence < maxSequence)
                {
                    // The counter is only ever raised: a configuration already at or above the
                    // migrated maximum is left untouched but is still counted as processed.
                    config.CurrentSequence = maxSequence;
                    config.ModifiedDate = DateTime.UtcNow;
                    config.Description = $"VALRETOR2013'den guncellendi. Max sequence: {maxSequence}";
                    updatedConfigs++;
                }

                processedPrefixes++;
            }

            // One save commits all new and updated configurations; brands were already saved one
            // by one inside the loop.
            await context.SaveChangesAsync(ct);

            // prefixGroups is returned so the caller can see the highest sequence found for each
            // default prefix code.
            return Valretor2013SeedResult.Succeeded(
                existingBarcodes.Count,
                processedPrefixes,
                createdConfigs,
                updatedConfigs,
                prefixGroups
            );
        }
        catch (Exception ex)
        {
            return Valretor2013SeedResult.Failed($"VALRETOR2013 veri aktarimi basarisiz: {ex.Message}");
        }
    }

    #endregion

    #region Brand-Prefix Config CRUD

    /// <summary>
    /// Inactive configurations are included and only soft-deleted ones are filtered out; results
    /// are ordered by purpose, then by prefix code.
    /// </summary>
    public async Task<IEnumerable<BrandBarcodeConfig>> GetConfigsByBrandAsync(int brandId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .Where(c => c.BrandId == brandId && !c.IsDeleted)
            .OrderBy(c => c.Purpose)
            .ThenBy(c => c.BarcodePrefix.PrefixCode)
            .AsNoTracking()
            .ToListAsync(ct);
    }

    /// <summary>
    /// Ordered by brand name; inactive rows are returned and only soft-deleted ones are hidden.
    /// </summary>
    public async Task<IEnumerable<BrandBarcodeConfig>> GetConfigsByPrefixAsync(int prefixId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .Where(c => c.BarcodePrefixId == prefixId && !c.IsDeleted)
            .OrderBy(c => c.Brand.BrandName)
            .AsNoTracking()
            .ToListAsync(ct);
    }

    /// <summary>
    /// Every non-deleted configuration across all brands, ordered by brand name then purpose,
    /// returned untracked.
    /// </summary>
    public async Task<IEnumerable<BrandBarcodeConfig>> GetAllConfigsAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.Brand.BrandName)
            .ThenBy(c => c.Purpose)
            .AsNoTracking()
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted Id but does return inactive configurations,
    /// unlike GenerateBarcodeByConfigAsync, which requires IsActive.
    /// </summary>
    public async Task<BrandBarcodeConfig?> GetConfigByIdAsync(int id, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        return await context.BrandBarcodeConfigs
            .Include(c => c.BarcodePrefix)
            .Include(c => c.Brand)
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted, ct);
    }

    /// <summary>
    /// A brand, prefix and purpose combination may have only one non-deleted configuration; a
    /// second one throws InvalidOperationException before anything is added.
    /// </summary>
    public async Task<BrandBarcodeConfig> CreateConfigAsync(BrandBarcodeConfig config, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);

        // Ayni brand-prefix-purpose kombinasyonu kontrolu
        var exists = await context.BrandBarcodeConfigs
            .AnyAsync(c =>
                c.BrandId == config.BrandId &&
                c.BarcodePrefixId == config.BarcodePrefixId &&
                c.Purpose == config.Purpose &&
                !c.IsDeleted, ct);

        if (exists)
            throw new InvalidOperationException("Bu marka, prefix ve amac kombinasyonu icin zaten bir konfigurasyon mevcut.");

        config.CreatedDate = DateTime.UtcNow;
        config.IsActive = true;

        // The new configuration is added before the default query, but that query runs against the
        // database, where the new row does not yet exist, so the loop below never clears it; the
        // demotions and the insert are committed together by the single save.
        context.BrandBarcodeConfigs.Add(config);
        
        // Eger bu default olarak isaretleniyorsa, diger default'lari kaldir
        if (config.IsDefault)
        {
            var existingDefaults = await context.BrandBarcodeConfigs
                .Where(c =>
                    c.BrandId == config.BrandId &&
                    c.Purpose == config.Purpose &&
                    c.IsDefault &&
                    !c.IsDeleted)
                .ToListAsync(ct);
            
            foreach (var def in existingDefaults)
            {
                def.IsDefault = false;
                def.ModifiedDate = DateTime.UtcNow;
            }
        }

        await context.SaveChangesAsync(ct);
        return config;
    }

    /// <summary>
    /// BrandId, BarcodePrefixId and Purpose are not copied, so a configuration's brand, prefix and
    /// purpose cannot be changed here. CurrentSequence is taken as given, so the next generated
    /// number becomes that value plus IncrementBy.
    /// </summary>
    public async Task<BrandBarcodeConfig> UpdateConfigAsync(BrandBarcodeConfig config, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var existing = await context.BrandBarcodeConfigs
            .FirstOrDefaultAsync(c => c.Id == config.Id && !c.IsDeleted, ct);

        if (existing == null)
            throw new InvalidOperationException($"Konfigurasyon (ID:{config.Id}) bulunamadi.");

        existing.CurrentSequence = config.CurrentSequence;
        existing.SequenceLength = config.SequenceLength;
        existing.IncrementBy = config.IncrementBy;
        existing.IsDefault = config.IsDefault;
        existing.Description = config.Description;
        existing.IsActive = config.IsActive;
        existing.ModifiedDate = DateTime.UtcNow;
        
        // Eger bu yeni default olarak isaretleniyorsa, diger default'lari kaldir
        if (existing.IsDefault)
        {
            // Runs only when the updated row is default; setting IsDefault to false does not
            // promote another configuration, which leaves GenerateBarcodeAsync to fall back to any
            // active one.
            var existingDefaults = await context.BrandBarcodeConfigs
                .Where(c =>
                    c.BrandId == existing.BrandId &&
                    c.Purpose == existing.Purpose &&
                    c.IsDefault &&
                    c.Id != existing.Id &&
                    !c.IsDeleted)
                .ToListAsync(ct);
            
            foreach (var def in existingDefaults)
            {
                def.IsDefault = false;
                def.ModifiedDate = DateTime.UtcNow;
            }
        }

        await context.SaveChangesAsync(ct);
        return existing;
    }

    /// <summary>
    /// Soft delete only; returns false when the Id is unknown or already deleted. If this
    /// configuration was the default, no other one is made default.
    /// </summary>
    public async Task<bool> DeleteConfigAsync(int id, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var config = await context.BrandBarcodeConfigs
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted, ct);

        if (config == null)
            return false;

        config.IsDeleted = true;
        config.ModifiedDate = DateTime.UtcNow;

        await context.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Inactive configurations can be made default too, since only IsDeleted is checked. Other
    /// defaults for the same brand and purpose are cleared and this one is set in one save, so
    /// after this call it is the only non-deleted default for its brand and purpose.
    /// </summary>
    public async Task<bool> SetDefaultConfigAsync(int configId, CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        
        var config = await context.BrandBarcodeConfigs
            .FirstOrDefaultAsync(c => c.Id == configId && !c.IsDeleted, ct);

        if (config == null)
            return false;

        // Ayni brand-purpose icindeki diger default'lari kaldir
        var existingDefaults = await context.BrandBarcodeConfigs
            .Where(c =>
                c.BrandId == config.BrandId &&
                c.Purpose == config.Purpose &&
                c.IsDefault &&
                c.Id != configId &&
                !c.IsDeleted)
            .ToListAsync(ct);

        foreach (var def in existingDefaults)
        {
            def.IsDefault = false;
            def.ModifiedDate = DateTime.UtcNow;
        }

        config.IsDefault = true;
        config.ModifiedDate = DateTime.UtcNow;

        await context.SaveChangesAsync(ct);
        return true;
    }

    #endregion
}
