/*
 * Builds and reads partner codes: customer (120) and supplier (320) root codes of the form
 * prefix.city.sequence, and branch codes that add a colon, a branch city and a branch number. Both
 * generators open their own DbContext from the factory. Each one loads the PartnerCode values that
 * match a dot or a dash prefix, runs every code through ParseCode to collect the numbers in use,
 * and returns the lowest free number. ParseCode maps the current three-part layout and an older
 * layout with a three-digit city onto one CustomerCodeInfo. ConvertOldToNewFormat rewrites legacy
 * strings into the dot layout, or returns null when it cannot.
 */
using System.Text.RegularExpressions;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>
/// Müşteri Kodu Üretici — YENİ FORMAT: 120/320.{İlKodu(2)}.{Sıra(4)} + Branch: ...:{BranchIl(2)}{BranchSıra(2+)}
/// CustomerCode: "120.34.0005" | BranchCode: "120.34.0005:3401"
/// </summary>
public partial class CustomerCodeGenerator : ICustomerCodeGenerator
{
    /// <summary>
    /// The only state the class keeps: each public call creates and disposes its own short-lived
    /// context, so no context is held across calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public CustomerCodeGenerator(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// These prefixes become the first segment of root codes, for example "120.34.0005" for a
    /// customer and "320.34.0005" for a supplier.
    /// </summary>
    private const string CUSTOMER_PREFIX = "120";
    private const string SUPPLIER_PREFIX = "320";

    // ANA / Branch ayraçı: merkez+branch her zaman NOKTA kalır.
    // Eski veri DB'de tire ile olabilir; okurken NormalizeSeparators ile noktaya çevrilir.
    private const char SEPARATOR = '.';

    #region ICustomerCodeGenerator Implementation

    public async Task<string> GenerateCodeAsync(string cityCode)
    {
        return await GeneratePartnerCodeAsync(CUSTOMER_PREFIX, cityCode);
    }

    public async Task<string> GenerateSupplierCodeAsync(string cityCode)
    {
        return await GeneratePartnerCodeAsync(SUPPLIER_PREFIX, cityCode);
    }

    /// <summary>
    /// The branch number is the lowest free number for this parent and branch city. For example,
    /// parent "120-34-0005", branch city "34", stored "120.34.0005:3401" and "120-34-0005:3403"
    /// give used {1,3} and the result "120.34.0005:3402".
    /// </summary>
    public async Task<string> GenerateBranchCodeAsync(string parentCode, string branchCityCode)
    {
        if (!IsValidCityCode(branchCityCode))
            throw new ArgumentException("Şube il kodu 2 haneli olmalıdır (01-81)", nameof(branchCityCode));

        // ParseCode also accepts old-format parents, already stripped and padded: "120.034.5"
        // becomes 120/34/0005, so normalizedParent is always the dotted three-part body
        // "120.34.0005".
        var parentInfo = ParseCode(parentCode);
        if (parentInfo == null || parentInfo.IsBranch)
            throw new ArgumentException("Geçersiz ana müşteri/satıcı kodu", nameof(parentCode));

        var normalizedParent = $"{parentInfo.AccountCode}{SEPARATOR}{parentInfo.CityCode}{SEPARATOR}{parentInfo.SequenceCode}";

        await using var context = await _contextFactory.CreateDbContextAsync();

        // Eski kayıtlar tire ile saklanmış olabilir (333-34-0000:3401) — legacy alternatifi de ara
        var branchPrefixDot = normalizedParent + ":" + branchCityCode;
        var branchPrefixDash = DenormalizeToDash(normalizedParent) + ":" + branchCityCode;

        var existingBranches = await context.BusinessPartners
            .AsNoTracking()
            .Where(bp => bp.PartnerCode != null &&
                        (bp.PartnerCode.StartsWith(branchPrefixDot) ||
                         bp.PartnerCode.StartsWith(branchPrefixDash)))
            .Select(bp => bp.PartnerCode!)
            .ToListAsync();

        // Only rows that parse as branches count, so prefix matches that fail to parse are
        // ignored. Three-digit branch numbers are collected too, because the parser allows them.
        var usedSequences = new HashSet<int>();
        foreach (var code in existingBranches)
        {
            var info = ParseCode(code);
            if (info?.IsBranch == true && info.BranchSequence != null &&
                int.TryParse(info.BranchSequence, out var seq))
            {
                usedSequences.Add(seq);
            }
        }

        // Gaps left by removed branches are reused: used {1,2,4} gives 3.
        var nextSequence = 1;
        while (usedSequences.Contains(nextSequence))
            nextSequence++;
        // The D2 format below allows at most 99 branches per parent and branch city, even though
        // ParseCode also reads three-digit branch numbers.
        if (nextSequence > 99)
            throw new OverflowException("Şube sıra kapasitesi (99) aşıldı");

        return $"{normalizedParent}:{branchCityCode}{nextSequence:D2}";
    }

    /// <summary>
    /// The code must be exactly two digits in 1–81: "07" passes, "7", "00" and "82" fail.
    /// </summary>
    public bool IsValidCityCode(string cityCode)
    {
        if (string.IsNullOrWhiteSpace(cityCode) || cityCode.Length != 2 ||
            !cityCode.All(char.IsDigit))
            return false;

        var cityNumber = int.Parse(cityCode);
        return cityNumber >= 1 && cityNumber <= 81;
    }

    /// <summary>
    /// Trailing '*' and '-' are trimmed first, so "120.34.0005*" parses as a root. The current
    /// layout is tried before the old one, and neither can match the other's city width.
    /// </summary>
    public CustomerCodeInfo? ParseCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        code = code.TrimEnd('*', '-');

        // Format: {3}.{2}.{4} or {3}-{2}-{4} optionally followed by :{2}{2or3}
        var newFormatMatch = NewFormatRegex().Match(code);
        if (newFormatMatch.Success)
        {
            // When there is no colon part, the optional group fails and both branch fields stay
            // null.
            var hasBranch = newFormatMatch.Groups["branchCity"].Success && newFormatMatch.Groups["branchCity"].Length > 0;
            return new CustomerCodeInfo(
                AccountCode: newFormatMatch.Groups["account"].Value,
                CityCode: newFormatMatch.Groups["city"].Value,
                SequenceCode: newFormatMatch.Groups["sequence"].Value,
                IsBranch: hasBranch,
                BranchCityCode: hasBranch ? newFormatMatch.Groups["branchCity"].Value : null,
                BranchSequence: hasBranch ? newFormatMatch.Groups["branchSeq"].Value : null
            );
        }

        // Old format compat: {3}. or {3}- + 3-digit city + sequence + optional :{2}
        var oldFormatMatch = OldFormatRegex().Match(code);
        if (oldFormatMatch.Success)
        {
            var oldCityRaw = oldFormatMatch.Groups["city"].Value;
            // Old cities have three digits: "034" becomes "34", "001" becomes "1" and then "01",
            // and "000" becomes an empty string and then "00".
            var strippedCity = oldCityRaw.TrimStart('0');
            if (strippedCity.Length < 2) strippedCity = strippedCity.PadLeft(2, '0');

            var oldBranch = oldFormatMatch.Groups["branch"].Success && oldFormatMatch.Groups["branch"].Length > 0
                ? oldFormatMatch.Groups["branch"].Value
                : null;

            // Old branch "00" means a head office. Any other value marks a branch, which takes the
            // root city as its branch city because old codes hold no separate one. For example,
            // "120.034.12:03" gives city "34", sequence "0012", branch city "34" and branch "03".
            var isNonZeroBranch = oldBranch != null && oldBranch != "00";

            var oldSequence = oldFormatMatch.Groups["sequence"].Value.PadLeft(4, '0');

            return new CustomerCodeInfo(
                AccountCode: oldFormatMatch.Groups["account"].Value,
                CityCode: strippedCity,
                SequenceCode: oldSequence,
                IsBranch: isNonZeroBranch,
                BranchCityCode: isNonZeroBranch ? strippedCity : null,
                BranchSequence: isNonZeroBranch ? oldBranch : null
            );
        }

        return null;
    }

    /// <summary>
    /// Returns null for blank or unrecognized input. Callers must handle null rather than store the
    /// original string.
    /// </summary>
    public string? ConvertOldToNewFormat(
        string oldCode,
        string? parentNewCode = null,
        string? branchCityCode = null,
        int branchSequence = 1)
    {
        if (string.IsNullOrWhiteSpace(oldCode))
            return null;

        oldCode = oldCode.TrimEnd('*', '-');

        // Only the body before the colon changes: "120-34-0005:3401" becomes "120.34.0005:3401".
        if (NewFormatRegex().IsMatch(oldCode))
        {
            // Hem dot hem dash formatındaki gövde ayraçlarını noktaya normalize eder.
            return NormalizeSeparators(oldCode);
        }

        var oldMatch = OldFormatRegex().Match(oldCode);
        if (oldMatch.Success)
        {
            var accountCode = oldMatch.Groups["account"].Value;
            var cityRaw = oldMatch.Groups["city"].Value;
            var sequenceCode = oldMatch.Groups["sequence"].Value.PadLeft(4, '0');
            var branchSeq = oldMatch.Groups["branch"].Success && oldMatch.Groups["branch"].Length > 0
                ? oldMatch.Groups["branch"].Value
                : null;

            var cityStripped = cityRaw.TrimStart('0');
            if (cityStripped.Length < 2) cityStripped = cityStripped.PadLeft(2, '0');

            // Roots convert directly, so "120-034-7" becomes "120.34.0007". With a parent, the old
            // branch value is discarded: parent "120-34-0005" and branchSequence 2 give
            // "120.34.0005:3402", and the branch city is branchCityCode or else the root city.
            // Without a parent, the old branch characters are kept, so "120.034.7:05" becomes
            // "120.34.0007:3405".
            if (branchSeq == null || branchSeq == "00")
            {
                // Merkez: standart format (dot).
                return $"{accountCode}{SEPARATOR}{cityStripped}{SEPARATOR}{sequenceCode}";
            }
            else if (parentNewCode != null)
            {
                // Non-zero branch + parent verildi → yeni format: {parentNormalized}:{BranchIl(2)}{BranchSıra(2+)}
                return $"{NormalizeSeparators(parentNewCode)}:{branchCityCode ?? cityStripped}{branchSequence:D2}";
            }
            else
            {
                // Non-zero branch + parent yok → ana kökten, eski branch sırasıyla
                return $"{accountCode}{SEPARATOR}{cityStripped}{SEPARATOR}{sequenceCode}:{cityStripped}{branchSeq}";
            }
        }

        // Legacy branch: NNN-CITY-BRANCH (non-zero) → new branch format
        var legacyBranchMatch = LegacyBranchRegex().Match(oldCode);
        // This is reached only for strings that both earlier patterns reject, such as
        // "034-1234-5", and only when a parent is given. The branch city falls back to the
        // parent's second segment: parent "120.34.0005" with branchSequence 1 gives
        // "120.34.0005:3401".
        if (legacyBranchMatch.Success && parentNewCode != null)
        {
            var normalizedParent = NormalizeSeparators(parentNewCode)!;
            return $"{normalizedParent}:{branchCityCode ?? normalizedParent.Split('.').Skip(1).FirstOrDefault() ?? "00"}{branchSequence:D2}";
        }

        // Satıcı backfill: TED- prefix → 320-format
        if (oldCode.StartsWith("TED-", StringComparison.OrdinalIgnoreCase) && branchCityCode != null)
        {
            // Only the caller's city and branchSequence are used; the rest of the TED string is
            // dropped. City "06" with 12 gives "320.06.0012".
            return $"{SUPPLIER_PREFIX}{SEPARATOR}{branchCityCode}{SEPARATOR}{branchSequence:D4}";
        }

        // Customer copy parse fail → legacy original code silently insert etme!
        return null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Standart müşteri/satıcı kodu üretimi (branch olmayan, merkez kök).
    /// 0001-9999 aralığındaki ilk boş sıra kullanılır.
    /// Mevcut kodları branch'ler hariç çeker (aynı prefix, nokta veya tire ayraçlı);
    /// sayısal olmayan sıraları ayrıca toplar, 9999 dolunca hex A001+ bandından üretir.
    /// </summary>
    private async Task<string> GeneratePartnerCodeAsync(string accountPrefix, string cityCode)
    {
        if (!IsValidCityCode(cityCode))
            throw new ArgumentException("İl kodu 2 haneli olmalıdır (01-81)", nameof(cityCode));

        await using var context = await _contextFactory.CreateDbContextAsync();

        var prefixDot = $"{accountPrefix}{SEPARATOR}{cityCode}{SEPARATOR}";
        // Eski (geçiş öncesi) kayıtlar '-' ayraçlı olabilir — onları da görüp sonraki numarayı çıkar.
        var prefixDash = accountPrefix + "-" + cityCode + "-";

        // Branches are excluded in the query by their colon, and again after parsing through
        // IsBranch.
        var existingCodes = await context.BusinessPartners
            .AsNoTracking()
            .Where(bp => bp.PartnerCode != null &&
                        (bp.PartnerCode.StartsWith(prefixDot) || bp.PartnerCode.StartsWith(prefixDash)) &&
                        !bp.PartnerCode.Contains(":")) // branch'ler hariç
            .Select(bp => bp.PartnerCode!)
            .ToListAsync();

        var decimalUsed = new HashSet<int>();
        var nonNumeric = new List<string>();
        var maxDecimal = 0;

        foreach (var code in existingCodes)
        {
            var info = ParseCode(code);
            if (info == null || info.IsBranch)
                continue;

            var seqPart = info.SequenceCode;
            // Numeric sequences such as "0005" (number 5) go into the decimal set. Others, such as
            // hex-band "a001", are uppercased for comparison.
            if (seqPart.All(char.IsDigit) && int.TryParse(seqPart, out var num))
            {
                decimalUsed.Add(num);
                if (num > maxDecimal) maxDecimal = num;
            }
            else
            {
                nonNumeric.Add(seqPart.ToUpperInvariant()); // hex bandı için case-insensitive topla
            }
        }

        // 9999 numeric henüz dolmadıysa: 0001-9999 aralığında ilk boşluk
        if (maxDecimal < 9999 || decimalUsed.Count < 9999)
        {
            // Returns the lowest gap, so used {1,2,3,5} gives "…0004". Control falls through to
            // the hex band only when all 9999 numbers are taken.
            for (var i = 1; i <= 9999; i++)
            {
                if (!decimalUsed.Contains(i))
                    return $"{accountPrefix}{SEPARATOR}{cityCode}{SEPARATOR}{i:D4}";
            }
        }

        // 9999 dolu + hex bandı (A001-FFFF, case-insensitive unique)
        var next = NextAvailableHex(nonNumeric);
        // The hex band is used only after the decimal band is full. For example, stored "A001" and
        // "a002" give "A003".
        return $"{accountPrefix}{SEPARATOR}{cityCode}{SEPARATOR}{next}"; // uppercase hex formatı
    }

    /// <summary>A001-FFFF hex bandında ilk kullanılmayanı, büyük/küçük harf duyarsız üret.</summary>
    private static string NextAvailableHex(IReadOnlyCollection<string> used)
    {
        var usedSet = new HashSet<string>(used, StringComparer.OrdinalIgnoreCase);
        // Every value from 0xA001 upward formats with a letter first, so hex codes never collide
        // with the all-digit decimal band. This leaves 24575 extra codes.
        for (var n = 0xA001; n <= 0xFFFF; n++)
        {
            var h = n.ToString("X4");
            if (!usedSet.Contains(h))
                return h;
        }
        throw new OverflowException("Maksimum müşteri kodu kapasitesine ulaşıldı (0001-9999 + A001-FFFF)");
    }

    /// <summary>
    /// ':' öncesindeki gövdede ayraçları noktaya çevirir, ':' sonrasındaki branch kısmına DOKUNULMAZ.
    /// Örn. "333-34-0000" → "333.34.0000"; "333.34.0000:3401" → "333.34.0000:3401".
    /// </summary>
    private static string? NormalizeSeparators(string? code)
    {
        if (string.IsNullOrEmpty(code)) return code;
        // Only the first colon splits the string, so the branch part after it is kept as it is.
        var colonIdx = code.IndexOf(':');
        if (colonIdx < 0) return code.Replace('-', '.');
        return code[..colonIdx].Replace('-', '.') + code[colonIdx..];
    }

    /// <summary>Normalize gövdesini tire formatına geri çevirir (legacy arama için).</summary>
    private static string? DenormalizeToDash(string? code)
    {
        // GenerateBranchCodeAsync uses this to build the dash-form prefix of a parent:
        // "120.34.0005" becomes "120-34-0005".
        if (string.IsNullOrEmpty(code)) return code;
        var colonIdx = code.IndexOf(':');
        if (colonIdx < 0) return code.Replace('.', '-');
        return code[..colonIdx].Replace('.', '-') + code[colonIdx..];
    }

    #endregion

    #region Static Regexes

    /// <summary>
    /// Separators may be dots or dashes and may be mixed ("120.34-0005" matches). The sequence is
    /// four letters or digits, which lets hex-band codes parse.
    /// </summary>
    [GeneratedRegex(@"^(?<account>\d{3})[.\-](?<city>\d{2})[.\-](?<sequence>[A-Z0-9]{4})(?::(?<branchCity>\d{2})(?<branchSeq>\d{2,3}))?$", RegexOptions.IgnoreCase)]
    private static partial Regex NewFormatRegex();

    /// <summary>
    /// The old layout has a three-digit city, a one-to-four character sequence and an optional
    /// two-character branch.
    /// </summary>
    [GeneratedRegex(@"^(?<account>\d{3})[.\-](?<city>\d{3})[.\-](?<sequence>[A-Z0-9]{1,4})(?::(?<branch>[A-Z0-9]{2}))?$", RegexOptions.IgnoreCase)]
    private static partial Regex OldFormatRegex();

    /// <summary>
    /// This pattern accepts dashes only, has no account segment and takes any characters as the
    /// branch.
    /// </summary>
    [GeneratedRegex(@"^(?<city>\d{3})-(?<sequence>\d{3,4})-(?<branch>.+)$", RegexOptions.IgnoreCase)]
    private static partial Regex LegacyBranchRegex();

    #endregion
}
