/*
 * Backs a stock count scanning screen: it holds the loaded count, its detail lines and the scanned
 * product, and derives status, permissions and progress from them. Pallet, case and unit entries
 * arrive as text. They are parsed and turned into a unit total using the cases-per-pallet value
 * that ResolvePalletCases picks for the selected KOL option. BuildScanLabel formats the same entry
 * as a history label. The count's Status decides which actions are enabled, whether the screen is
 * read-only, the status text and color, and the five flow-stage colors. ActivateLocationAsync sets
 * the active location only for a code in the count's warehouse, and ClearActiveLocation refuses to
 * clear it while the count itself is bound to a location.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Application.Interfaces.Warehouse;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Sayim QR Tarama ve Gerceklestirme ViewModel
/// </summary>
public partial class StockCountScanViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly IStockCountService _stockCountService;

    #region Observable Properties

    [ObservableProperty]
    private bool _isNewCount;

    [ObservableProperty]
    private bool _showWarehouseSelection;

    [ObservableProperty]
    private Domain.Entities.MDM.Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private WarehouseLocation? _selectedWarehouseLocation;

    [ObservableProperty]
    private StockCountType _selectedCountType = StockCountType.Spot;

    [ObservableProperty]
    private StockCountMode _selectedCountMode = StockCountMode.Informed;

    /// <summary>
    /// Sayima dahil edilecek hesap grubu (150/151/152/153).
    /// </summary>
    [ObservableProperty]
    private StockCountScope _selectedCountScope = StockCountScope.All;

    [ObservableProperty]
    private int _stockCountId;

    [ObservableProperty]
    private StockCount? _stockCount;

    [ObservableProperty]
    private StockCountDetail? _selectedDetail;

    [ObservableProperty]
    private Product? _currentProduct;

    [ObservableProperty]
    private bool _hasCurrentProduct;

    [ObservableProperty]
    private bool _isCaseBarcode;

    [ObservableProperty]
    private decimal _currentProductWarehouseStock;

    [ObservableProperty] private decimal _currentPalletCases;

    // Birden fazla paket tanimi varsa tarama sonrasi secilen KOL
    [ObservableProperty]
    private PackageOptionItem? _selectedPackageOption;

    /// <summary>
    /// Cases per pallet used by ResolvePalletCases when no pallet definition applies.
    /// </summary>
    private decimal _fallbackPalletCases;

    /// <summary>
    /// Swaps '.' for ',' before parsing with Turkish culture, where ',' is the decimal mark, so
    /// "1.5" and "1,5" both give 1.5. Blank, unparseable, zero or negative input gives null.
    /// </summary>
    private static decimal? ParseTolerance(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!decimal.TryParse(text.Trim().Replace('.', ','), NumberStyles.Number, new CultureInfo("tr-TR"), out var value) || !(value > 0))
            return null;
        return value;
    }

    /// <summary>
    /// When this is false, no pallet content is known for the current product or KOL, so pallet
    /// entries add nothing to the total.
    /// </summary>
    public bool HasPallet => CurrentPalletCases > 0;
    /// <summary>
    /// Empty or non-numeric text counts as 0, so a half-typed field never throws.
    /// </summary>
    public int PaletCount => int.TryParse(PaletCountText, out var v) ? v : 0;
    public int KoliCount => int.TryParse(KoliCountText, out var v) ? v : 0;
    public int AdetCount => int.TryParse(AdetCountText, out var v) ? v : 0;
    /// <summary>
    /// Example: 2 Plt with 40 cases per pallet and 12 units per case, plus 3 Koli and 5 AD, gives
    /// 2*40*12 + 3*12 + 5 = 1001.
    /// </summary>
    public decimal CalculatedTotal => PaletCount * CurrentPalletCases * CurrentPackQuantity + KoliCount * CurrentPackQuantity + AdetCount;
    public decimal PalletUnitTotal => CurrentPalletCases * CurrentPackQuantity; // 1 palet = bu kadar adet
    public bool HasMultiplePackageOptions => PackageOptions.Count > 1;

    /// <summary>
    /// Secili KOL icin palet basina koli sayisi (PARENT->CHILD icerik). Tanim yoksa fallback field.
    /// </summary>
    private decimal ResolvePalletCases(PackageOptionItem? kolOption)
    {
        // With no pallet definitions loaded, the fallback value is always used.
        if (_currentPltDefs.Count > 0)
        {
            // With no KOL chosen, the first definition that has any parent is taken.
            var pltDef = kolOption != null
                ? _currentPltDefs.FirstOrDefault(p => p.ParentId == kolOption.Id)
                : _currentPltDefs.FirstOrDefault(p => p.ParentId.HasValue);
            if (pltDef != null && pltDef.ContentQuantity > 0)
                return pltDef.ContentQuantity;
            // Definitions exist but none gives content for this KOL, so the KOL has no pallet and
            // 0 is returned instead of the fallback.
            if (kolOption != null && _currentPltDefs.Any(p => p.ParentId.HasValue))
                return 0;
        }
        return _fallbackPalletCases;
    }

    /// <summary>
    /// Tarihceye yazilacak satir etiketi: secili KOL varsa "N Koli [K]" (plt-koli ayrimi loga yansir).
    /// </summary>
    private string BuildScanLabel(decimal total)
    {
        // A tag is only added when there is more than one package option to choose from; otherwise
        // the label is the plain unit total.
        var tag = HasMultiplePackageOptions && SelectedPackageOption != null ? $"[{SelectedPackageOption.Code}]" : "";
        if (tag.Length == 0) return $"{total:#,0.##} AD";
        var parts = new System.Collections.Generic.List<string>();
        if (PaletCount > 0) parts.Add($"{PaletCount:#,0} Plt");
        if (KoliCount > 0) parts.Add($"{KoliCount:#,0} Koli{tag}");
        if (AdetCount > 0) parts.Add($"{AdetCount:#,0} AD");
        // Example: 1 Plt + 3 Koli with option code K2 and a total of 516 gives "1 Plt + 3 Koli[K2]
        // (= 516 AD)". If every count is zero, it falls back to the total alone.
        return parts.Count > 0 ? $"{string.Join(" + ", parts)} (= {total:#,0.##} AD)" : $"{total:#,0.##} AD";
    }

    [ObservableProperty]
    private bool _showMatchPopup;

    [ObservableProperty]
    private Product? _selectedMatch;

    [ObservableProperty]
    private bool _showLastAdded;

    // Sync Summary
    [ObservableProperty]
    private bool _showSyncSummary;

    [ObservableProperty]
    private int _syncTotalItems;

    [ObservableProperty]
    private int _syncPositiveCount;

    [ObservableProperty]
    private int _syncNegativeCount;

    [ObservableProperty]
    private int _syncZeroCount;

    [ObservableProperty]
    private decimal _syncTotalPositive;

    [ObservableProperty]
    private decimal _syncTotalNegative;

    #endregion

    #region Computed Properties

    public int TotalItems => Details.Count;
    /// <summary>
    /// Lines with a zero or empty count are treated as not yet counted.
    /// </summary>
    public int CountedItems => Details.Count(d => d.CountedQuantity > 0);
    public decimal TotalVariance => Details.Sum(d => d.Variance);
    public int PositiveVarianceCount => Details.Count(d => d.Variance > 0);
    public int NegativeVarianceCount => Details.Count(d => d.Variance < 0);
    /// <summary>
    /// Requires a counted quantity so that uncounted lines with zero variance are not reported as
    /// matches.
    /// </summary>
    public int ZeroVarianceCount => Details.Count(d => d.Variance == 0 && d.CountedQuantity > 0);
    /// <summary>
    /// Returns 0 for an empty list to avoid division by zero; 8 counted of 20 gives 40.
    /// </summary>
    public double ProgressPercent => TotalItems > 0 ? (double)CountedItems / TotalItems * 100 : 0;

    public bool CanStart => StockCount?.Status == StockCountStatus.Draft;
    /// <summary>
    /// Also needs at least one detail line, so an empty count can never be synced.
    /// </summary>
    public bool CanSync => (StockCount?.Status == StockCountStatus.InProgress ||
                            StockCount?.Status == StockCountStatus.Completed ||
                            StockCount?.Status == StockCountStatus.PendingReview) && Details.Count > 0;
    public bool IsSynced => StockCount?.Status == StockCountStatus.Approved;
    /// <summary>
    /// Completing needs at least one line with a positive counted quantity.
    /// </summary>
    public bool CanComplete => StockCount?.Status == StockCountStatus.InProgress && Details.Any(d => d.CountedQuantity > 0);
    public bool CanReopen => StockCount?.Status == StockCountStatus.Completed;
    /// <summary>
    /// Completed, Approved, Posted, Cancelled and Reversed are read-only. Reopening is offered
    /// only from Completed.
    /// </summary>
    public bool CanEdit => StockCount?.Status is StockCountStatus.Draft or StockCountStatus.InProgress or StockCountStatus.PendingReview;
    /// <summary>
    /// This is the inverse of CanEdit, so a null StockCount is read-only.
    /// </summary>
    public bool IsReadOnly => !CanEdit;
    /// <summary>
    /// Unknown statuses and a missing count show an empty label.
    /// </summary>
    public string StatusText => StockCount?.Status switch
    {
        StockCountStatus.Draft => "Taslak",
        StockCountStatus.InProgress => "Devam Ediyor",
        StockCountStatus.Completed => "Tamamlandi",
        StockCountStatus.Approved => "Esitlenmis",
        StockCountStatus.Cancelled => "Iptal",
        StockCountStatus.PendingReview => "Inceleme Bekliyor",
        StockCountStatus.Posted => "Muhasebelesti",
        StockCountStatus.Reversed => "Storno",
        _ => ""
    };

    public string StatusColor => StockCount?.Status switch
    {
        StockCountStatus.Draft => "#607D8B",
        StockCountStatus.InProgress => "#2196F3",
        StockCountStatus.Completed => "#FF9800",
        StockCountStatus.Approved => "#4CAF50",
        StockCountStatus.Cancelled => "#F44336",
        StockCountStatus.PendingReview => "#FF5722",
        StockCountStatus.Posted => "#9C27B0",
        StockCountStatus.Reversed => "#795548",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// The All scope and a missing count both give an empty text, which turns HasScope off.
    /// </summary>
    public string ScopeText => StockCount?.CountScope switch
    {
        StockCountScope.RawMaterial => "150 Hammaddeler",
        StockCountScope.SemiFinished => "151 Yarı Mamuller",
        StockCountScope.FinishedGoods => "152 Mamuller",
        StockCountScope.Trading => "153 Ticari Mallar",
        _ => ""
    };

    public bool HasScope => !string.IsNullOrEmpty(ScopeText);

    // Aktif lokasyon (raf) bağlamı

    /// <summary>
    /// Active location bağlamı: hangi raf üzerinde sayım yapılıyor.
    /// </summary>
    [ObservableProperty] private int? _activeLocationId;
    public bool HasActiveLocation => ActiveLocationId.HasValue;

    /// <summary>
    /// Active location bağlamını kapat — eklemeler tüm lokasyonlardan kabul edilen orijinal akışa döner.
    /// </summary>
    [RelayCommand]
    private void ClearActiveLocation()
    {
        // A count created for a specific location keeps that location as its context.
        if (StockCount?.WarehouseLocationId != null)
        {
            // Bu sayım belirli bir rafta — bağlam kapatılamaz (kayıt bütünlüğü).
            SetError($"Bu sayım '{StockCount.WarehouseLocation?.LocationCode}' rafına bağlı — bağlam kapatılamaz.");
            return;
        }
        ActiveLocationId = null;
        // The code is reset together with the id so the display does not show a stale location.
        ActiveLocationCode = "";
        ShowFeedback("Lokasyon bağlamı kapatıldı — eklemeler lokasyonsuz devam eder");
    }

    /// <summary>
    /// Lokasyon kodunu doğrula + active set et. Lokasyon bu sayımın deposunda yoksa veya
    /// kod tanımsızsa kullanıcı uyarılır.
    /// </summary>
    private async Task ActivateLocationAsync(string locCode)
    {
        try
        {
            // Lokasyon ayni depoda degilse reddet.
            var ctxWarehouseId = StockCount?.WarehouseId;
            // The context comes from a factory resolved in a new scope and is disposed of when the
            // method ends.
            using var scope = _serviceProvider.CreateScope();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>();
            using var ctx = await dbFactory.CreateDbContextAsync();
            // Only the id, code and warehouse are projected, and the first match for the code is
            // used.
            var lc = await ctx.Set<WarehouseLocation>()
                .Where(l => l.LocationCode == locCode)
                .Select(l => new { l.Id, l.LocationCode, WarehouseId = (int?)l.WarehouseId })
                .FirstOrDefaultAsync();
            if (lc == null)
            {
                SetError($"Lokasyon bulunamadı: '{locCode}'");
                // A failed lookup sets the mismatch flag, and a successful activation clears it
                // below.
                SetPlcMismatch(true);
                return;
            }
            // The warehouse id is cast to int? so it compares directly with the nullable warehouse
            // of the count.
            if (lc.WarehouseId != ctxWarehouseId)
            {
                SetError($"Lokasyon bu depoya ait değil: '{locCode}'");
                SetPlcMismatch(true);
                return;
            }
            ActiveLocationId = lc.Id;
            ActiveLocationCode = lc.LocationCode;
            ShowFeedback($"Lokasyon set edildi: {lc.LocationCode}");
            SetPlcMismatch(false);
        }
        catch (Exception ex)
        {
            // Errors only set a message; the active location and mismatch flag are left as they
            // were.
            SetError($"Lokasyon aktif yapılamadı: {ex.Message}");
        }
    }

    // Flow progress: Taslak -> Aktif -> Incelemede -> Sunuldu -> Muhasebe
    public string Stage0Color => StageColor(0);
    public string Stage1Color => StageColor(1);
    public string Stage2Color => StageColor(2);
    public string Stage3Color => StageColor(3);
    public string Stage4Color => StageColor(4);
    /// <summary>
    /// Cancelled and reversed counts show every stage in the neutral color.
    /// </summary>
    public bool IsFlowBroken => StockCount?.Status is StockCountStatus.Cancelled or StockCountStatus.Reversed;

    /// <summary>
    /// PendingReview shares stage 1 with InProgress. Statuses outside the flow give -1, which
    /// leaves every stage neutral.
    /// </summary>
    private int StageIndex => StockCount?.Status switch
    {
        StockCountStatus.Draft => 0,
        StockCountStatus.InProgress => 1,
        StockCountStatus.PendingReview => 1,
        StockCountStatus.Completed => 2,
        StockCountStatus.Approved => 3,
        StockCountStatus.Posted => 4,
        _ => -1
    };

    /// <summary>
    /// Earlier stages get the done color, the current stage the active color, and later ones the
    /// neutral color. For example, Completed (index 2) marks stages 0 and 1 as done, 2 as active,
    /// and 3 and 4 as neutral.
    /// </summary>
    private string StageColor(int stage)
        => IsFlowBroken ? "#9E9E9E" : StageIndex > stage ? "#4CAF50" : StageIndex == stage ? "#2196F3" : "#9E9E9E";

    #endregion

    #region Events

    public event Action? SyncCompleted;

    #endregion
}
