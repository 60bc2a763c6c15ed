/*
 * Analyzes the code of every non-deleted business partner, sorts each into conforming, needing
 * conversion, conflicting or error, proposes a new dot-separated code, and writes accepted
 * proposals back to the database. AnalyzeAsync loads partners, their address cities and the active
 * cities. It analyzes parents before branches so that each branch can build on its parent's
 * proposed code, then marks and renumbers conflicts before publishing Items, the statistics and
 * the filtered view. The convert commands ask for confirmation and hand their items to
 * ExecuteConversionAsync, which saves in batches and reruns the analysis between passes.
 * FixCitiesAsync repairs address keys and parent address cities, then re-analyzes, and every
 * database operation opens its own context from the factory.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>
/// Sistem kodları yönetim ekranı — tüm iş ortaklarını analiz edip yeni kod formatına dönüştürür.
/// </summary>
public partial class CustomerCodeManagementViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so no tracked entity
    /// is shared between analysis, conversion and city repair.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Supplies ParseCode, which is used as the classification fallback and to read a parent's
    /// city, and ConvertOldToNewFormat, which builds branch codes from old-format and legacy branch
    /// codes.
    /// </summary>
    private readonly ICustomerCodeGenerator _codeGenerator;

    /// <summary>
    /// Used both in suggested codes and in ResolveConflicts prefix keys, so "320-17-0003" and
    /// "320.17.0003" share the prefix "320.17".
    /// </summary>
    private const char SEPARATOR = '.'; // Yeni ayraç: nokta

    #region Regex Patterns

    // Yeni format: 320.13.CHYZ veya 320-13-CHYZ, + opsiyonel şube suffix (:NNNN)
    private static readonly Regex NewFormatRegex =
        new(@"^(\d{3})[.\-](\d{2})[.\-]([A-Z0-9]{4})(?::(\d{2})(\d{2,3}))?$", RegexOptions.Compiled);

    // Eski format: 320.011.0001, 320.011.A001, 320-011-001, 320-011-A001
    private static readonly Regex OldFormatRegex =
        new(@"^(\d{3})[.\-](\d{3})[.\-]([A-Z0-9]{1,4})(?::([A-Z0-9]{2}))?$", RegexOptions.Compiled);

    // Eski TedarikçiKart şube formatı: 332-011-0001-XXXX
    private static readonly Regex LegacyBranchRegex =
        new(@"^(\d{3})-(\d{3,4})-(.+)$", RegexOptions.Compiled);

    // CariKart geçici kart formatı: TED-17
    private static readonly Regex TedFormatRegex =
        new(@"^TED-(\d+)$", RegexOptions.Compiled);

    #endregion

    #region İstatistikler

    /// <summary>
    /// These five counters are recomputed from Items by UpdateStatistics after every successful
    /// analysis; ExecuteConversionAsync reads ConformingCount and NeedsConversionCount from the
    /// last analysis for its report.
    /// </summary>
    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _conformingCount;

    [ObservableProperty]
    private int _needsConversionCount;

    [ObservableProperty]
    private int _conflictCount;

    /// <summary>
    /// Counts every item that has a parent id, whatever its status.
    /// </summary>
    [ObservableProperty]
    private int _branchCount;

    #endregion

    #region Filtreleme

    /// <summary>
    /// Changing SearchText, SelectedStatusFilter or SelectedCityFilter runs the generated partial
    /// On...Changed hooks below, and each of them rebuilds FilteredItems.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Holds one of the StatusFilters texts; ApplyFilters compares against these literal strings,
    /// so renaming an entry here needs the same change in its switch.
    /// </summary>
    [ObservableProperty]
    private string _selectedStatusFilter = "Tümü";

    /// <summary>
    /// "Tümü", and any text that ApplyFilters does not handle, leaves the status unfiltered.
    /// </summary>
    public List<string> StatusFilters { get; } = new()
    {
        "Tümü", "Uyumsuz", "Uyumlu", "Çakışma", "Müşteri", "Satıcı", "Şube"
    };

    /// <summary>
    /// Null means no city filter; a city with an empty CityCode is treated the same way.
    /// </summary>
    [ObservableProperty]
    private City? _selectedCityFilter;

    /// <summary>
    /// Replaced with the active cities at the end of every successful analysis.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<City> _cities = new();

    #endregion

    #region Durumlar

    /// <summary>
    /// Each operation has its own busy flag next to the shared IsLoading, so the view can tell
    /// analysis, conversion and city repair apart.
    /// </summary>
    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private bool _isConverting;

    /// <summary>
    /// Cleared at the start of each operation and set only by a successful AnalyzeAsync.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private bool _isFixingCities;

    #endregion

    /// <summary>
    /// Full analysis result, replaced as a whole on each analysis; FilteredItems is always built
    /// from it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CodeAnalysisItem> _items = new();

    /// <summary>
    /// Rebuilt only by ApplyFilters; SelectAll acts on this view, while the convert commands read
    /// Items.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CodeAnalysisItem> _filteredItems = new();

    /// <summary>
    /// Turns '-' into '.' only before the first ':' and keeps any branch suffix as it is, e.g.
    /// "320-13-CHYZ:1301" becomes "320.13.CHYZ:1301"; null and empty input come back unchanged.
    /// </summary>
    private static string? NormalizeSeparators(string? code)
    {
        if (string.IsNullOrEmpty(code)) return code;
        var colonIdx = code.IndexOf(':');
        // No branch suffix, so every dash is replaced, e.g. "320-011-0001" becomes "320.011.0001".
        if (colonIdx < 0) return code.Replace('-', '.');
        return code[..colonIdx].Replace('-', '.') + code[colonIdx..];
    }

    /// <summary>
    /// Counted again on every read; item PropertyChanged handlers and the select commands raise its
    /// change notice.
    /// </summary>
    public int SelectedCount => Items.Count(i => i.IsSelected);

    /// <summary>
    /// Only the dependencies are stored here; the lists stay empty until AnalyzeCommand runs.
    /// </summary>
    public CustomerCodeManagementViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ICustomerCodeGenerator codeGenerator)
        : base("Kod Yönetimi", "İş ortağı kodlarını analiz et ve yeni formata dönüştür", "Barcode")
    {
        _contextFactory = contextFactory;
        _codeGenerator = codeGenerator;
    }

    #region Komutlar

    /// <summary>
    /// The generated AnalyzeCommand drops the Async suffix; ExecuteConversionAsync and
    /// FixCitiesAsync also await this method directly to refresh the results.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        try
        {
            IsAnalyzing = true;
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // Disposed when the method ends, including when it ends through the catch block.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Parents sort before branches, and entries within each group sort by code; the order
            // of branches sets the sequence numbers that AnalyzeBranchSimple hands out.
            var partners = await context.BusinessPartners
                .AsNoTracking()
                .Where(bp => !bp.IsDeleted)
                .OrderBy(bp => bp.ParentCustomerId.HasValue ? 1 : 0)
                .ThenBy(bp => bp.PartnerCode)
                .ToListAsync();

            // İl seçili adres kayıtlarını çek
            var addresses = await context.Addresses
                .AsNoTracking()
                .Where(a => a.EntityType == "BusinessPartner" &&
                            a.CityId != null && a.CityId > 0)
                .Select(a => new { a.EntityId, a.IsDefault, CityId = a.CityId!.Value })
                .ToListAsync();

            // Sadece gerçekten kullanılan şehir ID'lerini topla
            var cityIds = addresses.Select(a => a.CityId).Distinct().ToList();

            // Sadece gerekli şehirleri çek
            var cities = await context.Cities
                .AsNoTracking()
                .Where(c => cityIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c);

            // EntityId'ye göre adres - varsayılan olanı önce, yoksa ilk kayıt
            var addressCityMap = new Dictionary<int, string?>();
            // One entry per partner: the default address wins, otherwise the first loaded one, and
            // its city code is padded, e.g. "6" becomes "06". A partner whose chosen address city
            // has no code gets no entry, even if another of its addresses has one.
            foreach (var group in addresses.GroupBy(a => a.EntityId))
            {
                var best = group.FirstOrDefault(a => a.IsDefault) ?? group.First();
                if (cities.TryGetValue(best.CityId, out var city) && !string.IsNullOrEmpty(city.CityCode))
                    addressCityMap[group.Key] = city.CityCode.PadLeft(2, '0');
            }

            // Tüm aktif şehirleri yükle (combobox için)
            var activeCities = await context.Cities
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CityCode)
                .ToListAsync();

            // Şehirlerin il koduna göre map'i
            var cityByCode = activeCities
                .Where(c => !string.IsNullOrEmpty(c.CityCode))
                .GroupBy(c => c.CityCode!)
                .ToDictionary(g => g.Key, g => g.First());

            // Holds only non-deleted partners, so a branch whose parent is deleted or missing
            // finds no parent code and ends as Error.
            var partnerById = partners.ToDictionary(p => p.Id);
            var items = new List<CodeAnalysisItem>();
            // Maps a parent's current code to its suggested code; if two parents share a current
            // code, the later one overwrites the earlier.
            var analysisMap = new Dictionary<string, string?>();

            // 1. Pass: Parent kayıtları analiz et
            foreach (var partner in partners.Where(p => !p.ParentCustomerId.HasValue))
            {
                // Only parents with a suggested code enter analysisMap, so Error parents never do.
                var item = AnalyzePartnerSimple(partner, addressCityMap, cityByCode);
                items.Add(item);

                if (!string.IsNullOrEmpty(item.SuggestedCode))
                    analysisMap[partner.PartnerCode] = item.SuggestedCode;
            }

            // 2. Pass: Şube kayıtlarını analiz et
            var branchSeqCounter = new Dictionary<string, int>();
            // Runs after every parent is in analysisMap, so branch proposals can rest on the
            // parent's future code.
            foreach (var partner in partners.Where(p => p.ParentCustomerId.HasValue))
            {
                string? parentNewCode = null;
                string? parentCurrentCode = null;

                if (partner.ParentCustomerId.HasValue &&
                    partnerById.TryGetValue(partner.ParentCustomerId.Value, out var parent))
                {
                    parentCurrentCode = parent.PartnerCode;
                    // The parent's proposed code comes first, so converting a parent and its
                    // branches in the same run leaves the branches pointing at the new parent
                    // code.
                    if (analysisMap.TryGetValue(parent.PartnerCode, out var converted))
                        parentNewCode = converted;
                    else
                    {
                        // Without a proposal the parent's current code is used as it stands, but
                        // only if ParseCode recognizes it as a non-branch code; otherwise
                        // parentNewCode stays null.
                        var info = _codeGenerator.ParseCode(parent.PartnerCode);
                        if (info != null && !info.IsBranch)
                            parentNewCode = parent.PartnerCode;
                    }
                }

                // branchSeqCounter lives across the whole branch loop, so numbering continues per
                // parent and city across all branches.
                var item = AnalyzeBranchSimple(partner, parentNewCode, parentCurrentCode, addressCityMap, cityByCode, branchSeqCounter);
                items.Add(item);
            }

            // 3. Pass: Çatışma tespiti
            DetectConflicts(items);
            // 4. Pass: Çakışmayı otomatik düzelt
            ResolveConflicts(items);

            // Published only after DetectConflicts and ResolveConflicts have finished, so the view
            // never shows unresolved intermediate states.
            Cities = new ObservableCollection<City>(activeCities);
            Items = new ObservableCollection<CodeAnalysisItem>(items);
            UpdateStatistics();
            // Must follow the Items assignment, because ApplyFilters reads Items.
            ApplyFilters();

            // Handlers are attached to the new items, so ticking a checkbox refreshes
            // SelectedCount.
            foreach (var item in Items)
            {
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(CodeAnalysisItem.IsSelected))
                        OnPropertyChanged(nameof(SelectedCount));
                };
            }

            // Uses the counters that UpdateStatistics has just computed.
            SuccessMessage = $"Analiz tamamlandı. {TotalCount} kayıt incelendi, " +
                           $"{NeedsConversionCount} kayıt dönüştürme bekliyor, " +
                           $"{ConflictCount} çakışma tespit edildi.";
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so a caller such as ExecuteConversionAsync carries on
            // with the previous Items.
            SetError($"Analiz hatası: {ex.Message}");
        }
        finally
        {
            // IsLoading is cleared here even when a longer operation called this method; its own
            // flag, such as IsConverting, stays set.
            IsAnalyzing = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Tries the patterns in a fixed order, and the first one that matches decides the status; only
    /// the address city, never the code, supplies the city for the TED and short forms.
    /// </summary>
    private CodeAnalysisItem AnalyzePartnerSimple(
        BusinessPartner partner,
        Dictionary<int, string?> addressCityMap,
        Dictionary<string, City> cityByCode)
    {
        var item = new CodeAnalysisItem
        {
            Id = partner.Id,
            CurrentCode = partner.PartnerCode,
            CompanyName = partner.CompanyName,
            PartnerTypeName = GetPartnerTypeName(partner.PartnerType),
            ParentCustomerId = partner.ParentCustomerId
        };

        // addrCode stays null when the partner has no address with a coded city.
        addressCityMap.TryGetValue(partner.Id, out string? addrCode);

        try
        {
            // Trailing '*' and '-' are stripped only for matching, e.g. "320.011.0001*" matches
            // the old format; a conforming result keeps the untrimmed original as SuggestedCode.
            var code = partner.PartnerCode.TrimEnd('*', '-');

            var newMatch = NewFormatRegex.Match(code);
            // Checked before the old format, and a conforming code with a ':' branch suffix is
            // accepted here too.
            if (newMatch.Success)
            {
                item.CityCode = newMatch.Groups[2].Value;
                item.CityName = GetCityName(item.CityCode, cityByCode);
                item.Status = CodeStatus.Conforming;
                item.SuggestedCode = partner.PartnerCode;
                return item;
            }

            var oldMatch = OldFormatRegex.Match(code);
            if (oldMatch.Success)
            {
                // Trace: "320.011.1" gives city "11" and sequence "0001", so the suggestion is
                // "320.11.0001". For "320.001.A1" it gives "01" and "00A1". A non-zero-led
                // three-digit city such as "100" keeps all three digits, and any ":XX" suffix is
                // left out of the suggestion.
                var cityCode = oldMatch.Groups[2].Value.TrimStart('0');
                if (cityCode.Length < 2) cityCode = cityCode.PadLeft(2, '0');

                item.CityCode = cityCode;
                item.CityName = GetCityName(cityCode, cityByCode);
                item.Status = CodeStatus.NeedsConversion;
                var current = oldMatch.Groups[1].Value;
                var seq = oldMatch.Groups[3].Value.PadLeft(4, '0');
                item.SuggestedCode = $"{current}{SEPARATOR}{cityCode}{SEPARATOR}{seq}";
                return item;
            }

            // Geçici kart formatı: TED-NNNN → 320.İL.NNNN
            var tedMatch = TedFormatRegex.Match(code);
            // "TED-17" with address city "06" becomes "320.06.0017"; the city can only come from
            // the address.
            if (tedMatch.Success)
            {
                item.CityCode = addrCode;
                item.CityName = GetCityName(addrCode, cityByCode);
                if (!string.IsNullOrEmpty(addrCode))
                {
                    item.Status = CodeStatus.NeedsConversion;
                    var seq = tedMatch.Groups[1].Value.PadLeft(4, '0');
                    // Longer numbers keep their first four digits, e.g. "TED-123456" gives "1234".
                    if (seq.Length > 4) seq = seq[..4];
                    item.SuggestedCode = $"320{SEPARATOR}{addrCode}{SEPARATOR}{seq}";
                }
                else
                {
                    // Without an address city no code can be proposed.
                    item.Status = CodeStatus.Error;
                }
                return item;
            }

            // Kısa format: 320-17 → 320.İL.0017
            var legacyMatch = Regex.Match(code, @"^(\d{3})-(\d{1,4})$");
            // "320-17" with address city "06" becomes "320.06.0017"; without an address city the
            // code falls through to the ParseCode fallback and is not marked Error here.
            if (legacyMatch.Success)
            {
                var parentPref = legacyMatch.Groups[1].Value;
                var seq = legacyMatch.Groups[2].Value.PadLeft(4, '0');
                var cityCode = addrCode;

                if (!string.IsNullOrEmpty(cityCode))
                {
                    item.CityCode = cityCode;
                    item.CityName = GetCityName(cityCode, cityByCode);
                    item.Status = CodeStatus.NeedsConversion;
                    item.SuggestedCode = $"{parentPref}{SEPARATOR}{cityCode}{SEPARATOR}{seq}";
                    return item;
                }
            }

            // Kod üreticinin ayrıştırma sonucundan fallback
            var info = _codeGenerator.ParseCode(partner.PartnerCode);
            // Any code the generator can parse is treated as conforming and kept unchanged.
            if (info != null)
            {
                item.CityCode = info.CityCode;
                item.CityName = GetCityName(info.CityCode, cityByCode);
                item.Status = CodeStatus.Conforming;
                item.SuggestedCode = partner.PartnerCode;
                return item;
            }

            // Nothing matched, but the address city is still recorded so the city filter and the
            // list can show it.
            item.CityCode = addrCode;
            item.CityName = GetCityName(addrCode, cityByCode);
            item.Status = CodeStatus.Error;
        }
        catch
        {
            // An exception during classification marks the item Error and keeps the fields already
            // set.
            item.Status = CodeStatus.Error;
        }

        return item;
    }

    /// <summary>
    /// Branch codes are built from the parent's new code; branchSeqCounter is owned by AnalyzeAsync
    /// and mutated here to hand out sequence numbers per parent and city.
    /// </summary>
    private CodeAnalysisItem AnalyzeBranchSimple(
        BusinessPartner partner,
        string? parentNewCode,
        string? parentCurrentCode,
        Dictionary<int, string?> addressCityMap,
        Dictionary<string, City> cityByCode,
        Dictionary<string, int> branchSeqCounter)
    {
        var item = new CodeAnalysisItem
        {
            Id = partner.Id,
            CurrentCode = partner.PartnerCode,
            CompanyName = partner.CompanyName,
            PartnerTypeName = "Şube",
            ParentCustomerId = partner.ParentCustomerId,
            ParentCode = parentCurrentCode
        };

        addressCityMap.TryGetValue(partner.Id, out string? addrCode);

        try
        {
            var code = partner.PartnerCode.TrimEnd('*', '-');
            var newMatch = NewFormatRegex.Match(code);
            // Only a new-format code with a branch suffix counts as conforming here, and CityCode
            // takes the suffix's first two digits, e.g. "320.13.CHYZ:0601" gives "06".
            if (newMatch.Success && newMatch.Groups[4].Success)
            {
                item.CityCode = newMatch.Groups[4].Value;
                item.CityName = GetCityName(item.CityCode, cityByCode);
                item.Status = CodeStatus.Conforming;
                item.SuggestedCode = partner.PartnerCode;
                return item;
            }

            // il: adres → parent il kodu → 01
            var effectiveCityCode = addrCode;
            // City order: the address, then the city parsed from the parent's new code, then "01".
            // It stays empty only if the branch has neither an address city nor a parent code.
            if (string.IsNullOrEmpty(effectiveCityCode) && !string.IsNullOrEmpty(parentNewCode))
            {
                effectiveCityCode = _codeGenerator.ParseCode(parentNewCode)?.CityCode ?? "01";
            }

            // Parent kod yoksa şube kodu üretilemez
            if (string.IsNullOrEmpty(parentNewCode))
            {
                // Checked after the city lookup, but every path past here needs parentNewCode.
                item.CityCode = addrCode;
                item.CityName = GetCityName(addrCode, cityByCode);
                item.Status = CodeStatus.Error;
                return item;
            }

            var oldMatch = OldFormatRegex.Match(code);
            var legacyMatch = LegacyBranchRegex.Match(code);

            // Old-format codes such as "320-011-001" and legacy branch codes such as
            // "332-011-0001-XXXX" are both handed to the generator.
            if (oldMatch.Success || (legacyMatch.Success && partner.ParentCustomerId.HasValue))
            {
                item.CityCode = effectiveCityCode;
                item.CityName = GetCityName(effectiveCityCode, cityByCode);

                if (!string.IsNullOrEmpty(effectiveCityCode))
                {
                    // Parent + İl bazında sıra numarasını otomatik ata
                    string seqKey = $"{parentNewCode}:{effectiveCityCode}";
                    // Trace: two old-format branches of parent "320.06.0005" in city "06" get 1
                    // and 2, in the order of their codes.
                    if (!branchSeqCounter.TryGetValue(seqKey, out int currentSeq))
                    {
                        currentSeq = 0;
                    }
                    currentSeq++;
                    branchSeqCounter[seqKey] = currentSeq;

                    item.Status = CodeStatus.NeedsConversion;
                    // The exact code shape comes from the generator; this method only supplies the
                    // parent code, city and sequence.
                    item.SuggestedCode = _codeGenerator.ConvertOldToNewFormat(code, parentNewCode, effectiveCityCode, currentSeq);
                }
                else
                {
                    item.Status = CodeStatus.Error;
                }
                return item;
            }

            // A new-format code without a branch suffix is left as it is, with the city taken from
            // its second group.
            if (newMatch.Success)
            {
                item.CityCode = newMatch.Groups[2].Value;
                item.CityName = GetCityName(item.CityCode, cityByCode);
                item.Status = CodeStatus.Conforming;
                item.SuggestedCode = partner.PartnerCode;
                return item;
            }

            // Son çare: 320-17 gibi kodlardan parent koduna bağlı şube kodu üret
            var fallbackMatch = Regex.Match(code, @"^(\d{3})-(\d{1,4})$");
            // "320-17" under parent "320.06.0005" in city "06", as the first branch for that key,
            // becomes "320.06.0005:0601"; that matches NewFormatRegex with branch groups "06" and
            // "01".
            if (fallbackMatch.Success && !string.IsNullOrEmpty(parentNewCode) && !string.IsNullOrEmpty(effectiveCityCode))
            {
                // Parent + İl bazında sıra numarasını otomatik ata
                string seqKey = $"{parentNewCode}:{effectiveCityCode}";
                if (!branchSeqCounter.TryGetValue(seqKey, out int currentSeq))
                {
                    currentSeq = 0;
                }
                currentSeq++;
                branchSeqCounter[seqKey] = currentSeq;

                item.CityCode = effectiveCityCode;
                item.CityName = GetCityName(effectiveCityCode, cityByCode);
                item.Status = CodeStatus.NeedsConversion;
                // D2 pads to at least two digits, so a 100th branch gives "06100", which still
                // fits the two-to-three-digit suffix group.
                item.SuggestedCode = $"{parentNewCode}:{effectiveCityCode}{currentSeq:D2}";
                return item;
            }
            
            // No branch pattern matched.
            item.CityCode = addrCode;
            item.CityName = GetCityName(addrCode, cityByCode);
            item.Status = CodeStatus.Error;
        }
        catch
        {
            item.Status = CodeStatus.Error;
        }

        return item;
    }

    /// <summary>
    /// Runs before ResolveConflicts and only demotes NeedsConversion items to Conflict.
    /// </summary>
    private static void DetectConflicts(List<CodeAnalysisItem> items)
    {
        // Every current code counts as taken, including those of items that are about to be
        // converted.
        var existingCodes = new HashSet<string>(
            items.Select(i => i.CurrentCode));

        foreach (var item in items.Where(i => i.Status == CodeStatus.NeedsConversion && !string.IsNullOrEmpty(i.SuggestedCode)))
        {
            // Trace: if partner A suggests "320.17.0001" and partner B already holds that code, A
            // becomes Conflict; an item whose suggestion equals its own code is not flagged.
            if (existingCodes.Contains(item.SuggestedCode!) && item.SuggestedCode != item.CurrentCode)
                item.Status = CodeStatus.Conflict;
        }

        // Only items that are still NeedsConversion after the first check are grouped, so an item
        // is never counted in both rules.
        var duplicates = items
            .Where(i => !string.IsNullOrEmpty(i.SuggestedCode) && i.Status == CodeStatus.NeedsConversion)
            .GroupBy(i => i.SuggestedCode)
            .Where(g => g.Count() > 1);

        foreach (var group in duplicates)
        {
            // Parents go first, and OrderBy is stable, so items with equal rank keep their list
            // order; the first of each group keeps its suggestion and every later one becomes
            // Conflict.
            var ordered = group.OrderBy(i => i.ParentCustomerId.HasValue ? 1 : 0).ToList();
            bool first = true;
            foreach (var dup in ordered)
            {
                if (first) { first = false; continue; }
                dup.Status = CodeStatus.Conflict;
            }
        }
    }

    /// <summary>
    /// Gives each conflicting item the next free sequence number under its prefix, taken from all
    /// current and proposed codes.
    /// </summary>
    private static void ResolveConflicts(List<CodeAnalysisItem> items)
    {
        // Mevcut ve önerilen tüm kodları topla
        var allCodes = new HashSet<string>(
            items.Select(i => i.CurrentCode)
             .Concat(items.Where(i => i.Status == CodeStatus.NeedsConversion || i.Status == CodeStatus.Conforming)
                          .Where(i => !string.IsNullOrEmpty(i.SuggestedCode))
                          .Select(i => i.SuggestedCode!)));

        // prefiksli son listeyi bulalım: (T) 320.17.0001 -> "320.17" prefixini bulup içindeki en büyük number
        var separators = new[] { '.', '-' };
        // Keyed by "part0.part1" with '.' whatever the source separator was, and the value is the
        // highest four-character third part seen.
        var maxNums = new Dictionary<string, string>(); // prefix -> en büyük seq string

        foreach (var code in allCodes)
        {
            var parts = code.Split(separators);
            // Trace: "320.17.0003" and "320-17-0009" both land on prefix "320.17" with maximum
            // "0009"; branch codes containing ':' and third parts not exactly four characters long
            // are ignored.
            if (parts.Length >= 3 && parts[2].Length == 4 && !code.Contains(':'))
            {
                var prefix = $"{parts[0]}{SEPARATOR}{parts[1]}";
                // Ordinal comparison puts letters after digits, so "A001" beats "9999" and an
                // alphanumeric sequence becomes the maximum.
                if (!maxNums.TryGetValue(prefix, out var currentMax) || string.Compare(parts[2], currentMax, StringComparison.OrdinalIgnoreCase) > 0)
                {
                    maxNums[prefix] = parts[2];
                }
            }
        }

        // Only Conflict items that have a suggestion; Error items are not touched.
        var conflicts = items.Where(i => i.Status == CodeStatus.Conflict && !string.IsNullOrEmpty(i.SuggestedCode)).ToList();
        foreach (var item in conflicts)
        {
            var parts = item.SuggestedCode!.Split(separators);
            // Branch suggestions containing ':' cannot be renumbered here and stay Conflict.
            if (parts.Length >= 3 && !item.SuggestedCode.Contains(':'))
            {
                var prefix = $"{parts[0]}{SEPARATOR}{parts[1]}";
                // Trace: a conflicting "320.17.0001" with maximum "0009" becomes "320.17.0010".
                // Without a recorded maximum, the item's own third part is incremented.
                var newSeq = IncrementSequenceCode(maxNums.TryGetValue(prefix, out var maxSeq) ? maxSeq : parts[2]);
                if (newSeq != null)
                {
                    var newCode = $"{parts[0]}{SEPARATOR}{parts[1]}{SEPARATOR}{newSeq}";
                    item.SuggestedCode = newCode;
                    item.Status = CodeStatus.NeedsConversion;
                    
                    allCodes.Add(newCode); // Listede olduğunu işaretle
                    // The next conflict under the same prefix then continues from here, e.g.
                    // "0011", so renumbered codes never collide with each other.
                    maxNums[prefix] = newSeq; // Artık sıradaki son seq bu olsun
                }
            }
        }
    }

    /// <summary>
    /// Returns the next four-character sequence, or null when none can be formed; null input and
    /// lengths other than four give null.
    /// </summary>
    private static string? IncrementSequenceCode(string? current)
    {
        if (string.IsNullOrWhiteSpace(current) || current.Length != 4) return null;

        // Eğer 4 hane de rakamsa: 0001 -> 0002
        if (current.All(char.IsDigit))
        {
            int num = int.Parse(current);
            // The digit range overflows into the alphanumeric range: "9999" gives "A001", and
            // "0009" gives "0010".
            if (num >= 9999) return "A001";
            return (num + 1).ToString("D4");
        }

        // Eğer harfler dahilse onaltılık: A001 -> A002
        try
        {
            // Letters are read as hex: "A001" gives "A002", "00A1" gives "00A2", and "A00F" gives
            // "A010". "FFFF" returns null, and non-hex text such as "CHYZ" throws and returns
            // null.
            int num = Convert.ToInt32(current, 16);
            if (num >= 0xFFFF) return null;
            return (num + 1).ToString("X4");
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads Items rather than FilteredItems, so selected items hidden by the current filter are
    /// converted too.
    /// </summary>
    [RelayCommand]
    private async Task ConvertSelectedAsync()
    {
        var selectedItems = Items
            .Where(i => i.IsSelected && i.Status == CodeStatus.NeedsConversion && !string.IsNullOrEmpty(i.SuggestedCode))
            .ToList();

        if (selectedItems.Count == 0)
        {
            SetError("Dönüştürülecek seçili kayıt bulunamadı. Sadece 'Uyumsuz' durumundaki kayıtlar dönüştürülebilir.");
            return;
        }

        // Nothing is written unless the user answers Yes.
        if (MessageBox.Show($"{selectedItems.Count} adet kayıt dönüştürülecek. Devam etmek istiyor musunuz?",
            "Kod Dönüştürme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await ExecuteConversionAsync(selectedItems);
    }

    /// <summary>
    /// Converts every NeedsConversion item whatever the filter and selection, after a warning
    /// confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ConvertAllAsync()
    {
        var itemsToConvert = Items
            .Where(i => i.Status == CodeStatus.NeedsConversion && !string.IsNullOrEmpty(i.SuggestedCode))
            .ToList();

        if (itemsToConvert.Count == 0) { SetError("Dönüştürülecek kayıt bulunamadı."); return; }

        if (MessageBox.Show($"TOPLAM {itemsToConvert.Count} adet kayıt yeni formata dönüştürülecek.\n\n" +
            "Bu işlem geri alınamaz!\n\nDevam etmek istiyor musunuz?",
            "Toplu Kod Dönüştürme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await ExecuteConversionAsync(itemsToConvert);
    }

    /// <summary>
    /// Writes suggested codes in batches of 100 and reruns the analysis so that newly convertible
    /// items are picked up; it finishes with a summary dialog built from the last analysis.
    /// </summary>
    private async Task ExecuteConversionAsync(List<CodeAnalysisItem> itemsToConvert)
    {
        try
        {
            IsConverting = true;
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // successCount grows when a code is assigned, before the batch is saved.
            int successCount = 0, errorCount = 0;

            // 100'lük partiler halinde kaydet
            for (int offset = 0; offset < itemsToConvert.Count; offset += 100)
            {
                var currentBatch = itemsToConvert
                    .Skip(offset)
                    .Take(100)
                    .ToList();

                // Each batch uses a new context, so tracked entities stay limited to 100. One
                // SaveChangesAsync per batch persists them, and a failure there escapes to the
                // outer catch.
                await using (var ctx = await _contextFactory.CreateDbContextAsync())
                {
                    foreach (var item in currentBatch)
                    {
                        try
                        {
                            // IgnoreQueryFilters bypasses any global query filters, so the row is
                            // found by Id alone; the entity is tracked so the assignment is saved.
                            var partner = await ctx.BusinessPartners.IgnoreQueryFilters().FirstOrDefaultAsync(bp => bp.Id == item.Id);
                            if (partner != null && !string.IsNullOrEmpty(item.SuggestedCode))
                            {
                                partner.PartnerCode = item.SuggestedCode;
                                successCount++;
                            }
                        }
                        catch (Exception)
                        {
                            // Only a failure while loading the row is counted here.
                            errorCount++;
                        }
                    }
                    await ctx.SaveChangesAsync();
                }
            }

            // Yeniden analiz sonrası dönüştürülebilir hale gelen kayıtlar için ek turlar
            for (int pass = 2; pass <= 5; pass++)
            {
                // Each extra pass reanalyzes the saved codes and converts whatever is
                // NeedsConversion again, for at most four passes, stopping as soon as nothing
                // remains.
                await AnalyzeAsync();

                // Items is the list that AnalyzeAsync has just replaced.
                var remaining = Items
                    .Where(i => i.Status == CodeStatus.NeedsConversion && !string.IsNullOrEmpty(i.SuggestedCode))
                    .ToList();
                if (remaining.Count == 0)
                    break;

                for (int offset = 0; offset < remaining.Count; offset += 100)
                {
                    var currentBatch = remaining
                        .Skip(offset)
                        .Take(100)
                        .ToList();

                    await using (var ctx = await _contextFactory.CreateDbContextAsync())
                    {
                        foreach (var item in currentBatch)
                        {
                            try
                            {
                                var partner = await ctx.BusinessPartners.IgnoreQueryFilters().FirstOrDefaultAsync(bp => bp.Id == item.Id);
                                if (partner != null && !string.IsNullOrEmpty(item.SuggestedCode))
                                {
                                    partner.PartnerCode = item.SuggestedCode;
                                    successCount++;
                                }
                            }
                            catch (Exception)
                            {
                                errorCount++;
                            }
                        }
                        await ctx.SaveChangesAsync();
                    }
                }
            }

            // Son kontrol
            await AnalyzeAsync();

            // Son sayıları al (Items zaten dolu ve son analiz yapıldı)
            var conflictCount = Items.Count(i => i.Status == CodeStatus.Conflict);
            // Counted from the Items of the final analysis.
            var remainingErrorCount = Items.Count(i => i.Status == CodeStatus.Error);

            // ConformingCount and NeedsConversionCount come from UpdateStatistics in the final
            // AnalyzeAsync.
            string msg = $"DÖNÜŞTÜRME SONUÇLARI:\n" +
                         $"  Dönüştürülen: {successCount}\n" +
                         $"  Dönüştürme hatası: {errorCount}\n\n" +
                         $"KALAN DURUMLAR:\n" +
                         $"  Çakışma: {conflictCount}\n" +
                         $"  Hata: {remainingErrorCount}\n" +
                         $"  Uyumlu: {ConformingCount}\n" +
                         $"  Dönüşüm Bekleyen: {NeedsConversionCount}";

            if (conflictCount > 0 || remainingErrorCount > 0)
            {
                // At most five error samples and five conflict samples are added, only when either
                // count is non-zero.
                var errors = Items.Where(i => i.Status == CodeStatus.Error).Take(5)
                    .Select(i => $"  {i.CurrentCode} — {i.CompanyName}");
                var conflicts = Items.Where(i => i.Status == CodeStatus.Conflict).Take(5)
                    .Select(i => $"  {i.CurrentCode} → {i.SuggestedCode} — {i.CompanyName}");

                if (errors.Any())
                    msg += "\n\nHATA ÖRNEKLERİ:\n" + string.Join("\n", errors);
                if (conflicts.Any())
                    msg += "\n\nÇAKIŞMA ÖRNEKLERİ:\n" + string.Join("\n", conflicts);
            }

            // The warning icon marks any remaining conflict or error.
            MessageBox.Show(msg, "Dönüştürme Sonuçları", MessageBoxButton.OK,
                conflictCount > 0 || remainingErrorCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex) { SetError($"Dönüştürme sırasında hata oluştu: {ex.Message}"); }
        finally { IsConverting = false; IsLoading = false; }
    }

    /// <summary>
    /// Selects only the visible FilteredItems, while DeselectAll clears every item in Items.
    /// </summary>
    [RelayCommand]
    private void SelectAll() { foreach (var item in FilteredItems) item.IsSelected = true; OnPropertyChanged(nameof(SelectedCount)); }

    [RelayCommand]
    private void DeselectAll() { foreach (var item in Items) item.IsSelected = false; OnPropertyChanged(nameof(SelectedCount)); }

    /// <summary>
    /// Each filter change rebuilds FilteredItems right away.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilters();
    partial void OnSelectedStatusFilterChanged(string value) => ApplyFilters();
    partial void OnSelectedCityFilterChanged(City? value) => ApplyFilters();

    /// <summary>
    /// Combines the text, status and city filters with AND on top of Items.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<CodeAnalysisItem> query = Items;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The TurkishSearch helpers normalize the text and the fields before comparing them;
            // the search covers the current code, the company name and the suggested code.
            var search = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(SearchText.Trim());
            query = query.Where(i =>
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(i.CurrentCode, search) ||
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(i.CompanyName, search) ||
                CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(i.SuggestedCode, search));
        }

        // Type filters compare PartnerTypeName exactly, so "Müşteri/Satıcı" items match neither
        // "Müşteri" nor "Satıcı"; "Şube" matches only items built by AnalyzeBranchSimple.
        query = SelectedStatusFilter switch
        {
            "Uyumsuz" => query.Where(i => i.Status == CodeStatus.NeedsConversion),
            "Uyumlu" => query.Where(i => i.Status == CodeStatus.Conforming),
            "Çakışma" => query.Where(i => i.Status == CodeStatus.Conflict),
            "Müşteri" => query.Where(i => i.PartnerTypeName == "Müşteri"),
            "Satıcı" => query.Where(i => i.PartnerTypeName == "Satıcı"),
            "Şube" => query.Where(i => i.PartnerTypeName == "Şube"),
            _ => query
        };

        if (SelectedCityFilter != null && !string.IsNullOrEmpty(SelectedCityFilter.CityCode))
        {
            var filterCityCode = SelectedCityFilter.CityCode;
            // Compares the item's CityCode string with the city's CityCode as stored.
            query = query.Where(i => i.CityCode == filterCityCode);
        }

        // A new collection is assigned, so the view's binding is refreshed through the generated
        // property.
        FilteredItems = new ObservableCollection<CodeAnalysisItem>(query);
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each assignment can already trigger ApplyFilters; the explicit call still rebuilds the
        // list when no value changed.
        SearchText = string.Empty;
        SelectedStatusFilter = "Tümü";
        SelectedCityFilter = null;
        ApplyFilters();
    }

    /// <summary>
    /// İş ortağı adres il bilgilerini toplu düzeltme:
    /// 1) Adreslerdeki bozuk iş ortağı FK'larını düzelt
    /// 2) Parent kodlardan il çıkar → mevcut adreslerdeki yanlış city_id'leri düzelt
    /// 3) Sonrasında analizi yeniden çalıştır
    /// </summary>
    [RelayCommand]
    private async Task FixCitiesAsync()
    {
        // Nothing is changed unless the user confirms.
        if (MessageBox.Show(
                "İş ortağı adres il bilgileri düzeltilecek.\n\n" +
                "1) Parent kodlardan il çıkarılacak (VALRETOR2013 gerekmez)\n" +
                "2) Şube illeri VALRETOR2013 DB_CARALT_ADRES'ten okunacak\n" +
                "3) Adresi olmayan şubelere yeni adres oluşturulacak\n\n" +
                "Devam etmek istiyor musunuz?",
                "İl Düzeltme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            IsFixingCities = true;
            IsLoading = true;
            ClearError();
            SuccessMessage = null;
            // Step one then runs as a raw SQL UPDATE outside change tracking, setting
            // BusinessPartnerId to EntityId on business-partner addresses; its affected row count
            // is reported as fkFixed.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // === ADIM 1: Adreslerdeki iş ortağı FK'larını EntityId ile eşitle ===
            var fkFixed = await context.Database.ExecuteSqlRawAsync(@"UPDATE ""MDM"".""Addresses""
                  SET ""BusinessPartnerId"" = ""EntityId""
                  WHERE ""EntityType"" = 'BusinessPartner'
                  AND (""BusinessPartnerId"" IS NULL OR ""BusinessPartnerId"" != ""EntityId"")");

            // === ADIM 2: Tüm şehirleri yükle ve il koduna göre map'le ===
            var cities = await context.Cities.AsNoTracking().ToListAsync();
            // Built from all cities, inactive ones included, keeping the first city for each code.
            var cityByCode = cities
                .Where(c => !string.IsNullOrEmpty(c.CityCode))
                .GroupBy(c => c.CityCode!)
                .ToDictionary(g => g.Key, g => g.First());

            // === ADIM 3: Mevcut tüm İş Ortağı adreslerini çek (TEK QUERY) ===
            var allAddresses = await context.Addresses
                .Where(a => a.EntityType == "BusinessPartner")
                .ToListAsync();

            // The addresses are loaded without AsNoTracking, so the CityId changes below are saved
            // by SaveChangesAsync.
            var addressByEntityId = allAddresses
                .GroupBy(a => a.EntityId)
                .ToDictionary(
                    g => g.Key,
                    g => g.ToList());

            // === ADIM 4: Tüm İş Ortaklarını çek ===
            var partners = await context.BusinessPartners
                .AsNoTracking()
                .Where(bp => !bp.IsDeleted)
                .ToListAsync();

            // branchFixed is reported in the result dialog together with the other counts.
            int parentFixed = 0;
            int branchFixed = 0;

            // === ADIM 5: Parent kodlardan il çıkar ===
            foreach (var partner in partners.Where(p => !p.ParentCustomerId.HasValue))
            {
                // Only parents with an old-format code are handled, matched on the stored code
                // without trimming.
                var oldMatch = OldFormatRegex.Match(partner.PartnerCode);
                if (!oldMatch.Success) continue;

                // The same city derivation as AnalyzePartnerSimple, e.g. "320.011.0001" gives
                // "11".
                var cityCode = oldMatch.Groups[2].Value.TrimStart('0');
                if (cityCode.Length < 2) cityCode = cityCode.PadLeft(2, '0');

                // Parents whose derived city is unknown, or that have no addresses, are skipped.
                if (!cityByCode.TryGetValue(cityCode, out var city)) continue;
                if (!addressByEntityId.TryGetValue(partner.Id, out var addrs)) continue;

                // Every address of the parent is moved to the derived city, not only the default
                // one.
                foreach (var a in addrs)
                {
                    if (a.CityId != city.Id)
                    {
                        a.CityId = city.Id;
                        parentFixed++;
                    }
                }
            }

            // All address changes are saved together in one call.
            await context.SaveChangesAsync();

            MessageBox.Show(
                $"SONUÇLAR:\n" +
                $"  EF Core FK düzeltilen adres: {fkFixed}\n" +
                $"  Parent düzeltilen: {parentFixed}\n" +
                $"  Şube il düzeltilen: {branchFixed}\n",
                "İl Düzeltme Sonuçları", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reanalysis picks up the corrected address cities.
            await AnalyzeAsync();
        }
        catch (Exception ex)
        {
            // Failures are shown in a dialog with the stack trace instead of through SetError.
            MessageBox.Show($"İl düzeltme hatası:\n{ex.Message}\n\n{ex.StackTrace}",
                "İl Düzeltme - Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsFixingCities = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Derives every counter from Items, so it must run after Items is replaced.
    /// </summary>
    private void UpdateStatistics()
    {
        TotalCount = Items.Count;
        ConformingCount = Items.Count(i => i.Status == CodeStatus.Conforming);
        NeedsConversionCount = Items.Count(i => i.Status == CodeStatus.NeedsConversion);
        ConflictCount = Items.Count(i => i.Status == CodeStatus.Conflict);
        BranchCount = Items.Count(i => i.ParentCustomerId.HasValue);
    }

    private static string? GetCityName(string? cityCode, Dictionary<string, City> cityByCode)
    {
        if (string.IsNullOrEmpty(cityCode)) return null;
        // Returns null for an empty code or for a code that is not in the map.
        return cityByCode.TryGetValue(cityCode, out var d) ? d.CityName : null;
    }

    /// <summary>
    /// Values outside the three listed types show as "Bilinmiyor".
    /// </summary>
    private static string GetPartnerTypeName(BusinessPartnerType type) => type switch
    {
        BusinessPartnerType.Customer => "Müşteri",
        BusinessPartnerType.Supplier => "Satıcı",
        BusinessPartnerType.Both => "Müşteri/Satıcı",
        _ => "Bilinmiyor"
    };

    #endregion
}
