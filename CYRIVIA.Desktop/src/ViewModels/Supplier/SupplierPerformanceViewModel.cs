/*
 * Lists supplier performance scores and quality ratings from the database, narrows them to one
 * supplier when SelectedSupplierId is set, and lets the user create, edit and delete both kinds of
 * record. LoadDataAsync is the single reload path: changing the supplier filter starts it, and
 * clear, refresh, and any successful save or delete call it again. Editing works on a separate
 * copy (EditingPerformance or EditingQualityRating) filled from the selected row or from defaults,
 * and the shared IsNewRecord flag decides at save time whether that copy is inserted or updated.
 * Every database operation opens its own short-lived context from the factory and disposes it when
 * the method ends.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

public partial class SupplierPerformanceViewModel : PageViewModel
{
    /// <summary>
    /// Used to create a fresh context for each operation, so no tracked entities carry over between
    /// loads and saves.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Rebuilt from the SupplierRating enum on every read, in declaration order.
    /// </summary>
    public string[] Ratings => Enum.GetNames(typeof(SupplierRating));

    // Collections
    [ObservableProperty]
    private ObservableCollection<SupplierPerformanceScore> _performanceScores = new();

    [ObservableProperty]
    private ObservableCollection<SupplierQualityRating> _qualityRatings = new();

    /// <summary>
    /// The row chosen in the performance list; EditPerformance and DeletePerformanceAsync read it
    /// but never change it.
    /// </summary>
    [ObservableProperty]
    private SupplierPerformanceScore? _selectedPerformance;

    [ObservableProperty]
    private SupplierQualityRating? _selectedQualityRating;

    /// <summary>
    /// A detached working copy, so edits do not touch the listed row until a save succeeds; new,
    /// edit and cancel each replace the whole instance.
    /// </summary>
    [ObservableProperty]
    private SupplierPerformanceScore _editingPerformance = new();

    [ObservableProperty]
    private SupplierQualityRating _editingQualityRating = new();

    [ObservableProperty]
    private bool _isEditingPerformance;

    [ObservableProperty]
    private bool _isEditingQuality;

    /// <summary>
    /// Shared by both editors: whichever of New or Edit ran last sets it, and the matching save
    /// reads it to choose Add or Update.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    /// <summary>
    /// Cleared at the start of every LoadDataAsync, so callers that want to show a message after
    /// reloading must set it again afterwards.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    // Lookups
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = new();

    // Selected supplier ID - triggers filtered data load
    [ObservableProperty]
    private int? _selectedSupplierId;

    /// <summary>
    /// Runs only when the value actually changes. The task is discarded, but LoadDataAsync catches
    /// its own exceptions and reports them through SetError.
    /// </summary>
    partial void OnSelectedSupplierIdChanged(int? value)
    {
        // Fire and forget - don't block UI
        _ = LoadDataAsync();
    }

    // Active tab
    [ObservableProperty]
    private string _activeTab = "Performance";

    // Statistics
    [ObservableProperty]
    private int _totalScores;

    /// <summary>
    /// Counts performance rows rated A, not distinct suppliers, so a supplier with several A
    /// periods is counted once per period.
    /// </summary>
    [ObservableProperty]
    private int _excellentSuppliers;

    [ObservableProperty]
    private int _goodSuppliers;

    /// <summary>
    /// Covers both D and F; C rows fall into none of the three counters.
    /// </summary>
    [ObservableProperty]
    private int _poorSuppliers;

    public SupplierPerformanceViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(
            "Tedarikci Performans",
            "Tedarikci performans skorlari ve kalite degerlendirmeleri",
            "ChartLine")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Reloads the supplier lookup, both record lists and the statistics in one context, in that
    /// order.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            using var context = await _contextFactory.CreateDbContextAsync();

            // Load suppliers
            var suppliersList = await context.BusinessPartners
                .AsNoTracking()
                .Where(bp => (bp.PartnerType == BusinessPartnerType.Supplier || bp.PartnerType == BusinessPartnerType.Both) && bp.IsActive)
                .OrderBy(bp => bp.CompanyName)
                .ToListAsync();
            // Replaced with a new collection rather than refilled, so the whole lookup is
            // re-bound.
            Suppliers = new ObservableCollection<BusinessPartner>(suppliersList);

            // Build performance query
            var perfQuery = context.SupplierPerformanceScores
                .AsNoTracking()
                .Include(p => p.Supplier)
                .AsQueryable();

            // Filter by selected supplier if one is selected
            if (SelectedSupplierId.HasValue)
            {
                // With no supplier selected, the query returns records from every supplier.
                perfQuery = perfQuery.Where(p => p.SupplierId == SelectedSupplierId.Value);
            }

            // Only the newest 100 rows by PeriodEnd are shown; older rows stay in the database but
            // are not listed.
            var performances = await perfQuery.OrderByDescending(p => p.PeriodEnd).Take(100).ToListAsync();
            // Refilled in place, so anything bound to this same collection instance sees the new
            // rows.
            PerformanceScores.Clear();
            foreach (var p in performances)
            {
                PerformanceScores.Add(p);
            }
            OnPropertyChanged(nameof(PerformanceScores));

            // Build quality query
            var qualityQuery = context.SupplierQualityRatings
                .AsNoTracking()
                .Include(q => q.Supplier)
                .AsQueryable();

            // Filter by selected supplier if one is selected
            if (SelectedSupplierId.HasValue)
            {
                qualityQuery = qualityQuery.Where(q => q.SupplierId == SelectedSupplierId.Value);
            }

            var qualityList = await qualityQuery.OrderByDescending(q => q.RatingDate).Take(100).ToListAsync();
            QualityRatings.Clear();
            foreach (var q in qualityList)
            {
                QualityRatings.Add(q);
            }
            OnPropertyChanged(nameof(QualityRatings));

            // Update statistics
            TotalScores = await context.SupplierPerformanceScores.CountAsync();
            // These counts run against the whole table, ignoring both the supplier filter and the
            // 100-row limit. Each count is a separate query.
            ExcellentSuppliers = await context.SupplierPerformanceScores.CountAsync(p => p.Rating == SupplierRating.A);
            GoodSuppliers = await context.SupplierPerformanceScores.CountAsync(p => p.Rating == SupplierRating.B);
            PoorSuppliers = await context.SupplierPerformanceScores.CountAsync(p => p.Rating == SupplierRating.D || p.Rating == SupplierRating.F);
        }
        catch (Exception ex)
        {
            // If a later query fails, lists already refilled keep their new contents.
            SetError($"Performans verileri yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // If the value was not already null, the change hook has already started one load, and
        // this awaits a second one.
        SelectedSupplierId = null;
        await LoadDataAsync();
    }

    // Performance CRUD
    [RelayCommand]
    private void NewPerformance()
    {
        // New records take their SupplierId from the filter, so a supplier must be chosen first.
        if (!SelectedSupplierId.HasValue)
        {
            SetError("Lutfen once tedarikci secin!");
            return;
        }

        var today = DateTime.Today;
        // Finds the first day of the current quarter. For example, month 8 gives (7/3)*3+1 = 7,
        // which is 1 July; PeriodEnd then becomes 1 October minus one day, which is 30 September.
        var quarterStart = new DateTime(today.Year, ((today.Month - 1) / 3) * 3 + 1, 1);

        EditingPerformance = new SupplierPerformanceScore
        {
            SupplierId = SelectedSupplierId.Value,
            PeriodStart = quarterStart,
            PeriodEnd = quarterStart.AddMonths(3).AddDays(-1),
            QualityScore = 80,
            DeliveryScore = 80,
            PriceScore = 80,
            ServiceScore = 80,
            OverallScore = 80,
            Rating = SupplierRating.B,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditingPerformance = true;
    }

    [RelayCommand]
    private void EditPerformance()
    {
        if (SelectedPerformance == null) return;

        // The Supplier navigation is not copied, so a later Update attaches only this entity and
        // not the related supplier.
        EditingPerformance = new SupplierPerformanceScore
        {
            Id = SelectedPerformance.Id,
            SupplierId = SelectedPerformance.SupplierId,
            PeriodStart = SelectedPerformance.PeriodStart,
            PeriodEnd = SelectedPerformance.PeriodEnd,
            QualityScore = SelectedPerformance.QualityScore,
            DeliveryScore = SelectedPerformance.DeliveryScore,
            PriceScore = SelectedPerformance.PriceScore,
            ServiceScore = SelectedPerformance.ServiceScore,
            OverallScore = SelectedPerformance.OverallScore,
            Rating = SelectedPerformance.Rating,
            TotalOrders = SelectedPerformance.TotalOrders,
            OnTimeDeliveries = SelectedPerformance.OnTimeDeliveries,
            QualityIssues = SelectedPerformance.QualityIssues,
            Notes = SelectedPerformance.Notes,
            IsActive = SelectedPerformance.IsActive
        };
        IsNewRecord = false;
        IsEditingPerformance = true;
    }

    /// <summary>
    /// Before writing, the overall score is recomputed as the mean of the four component scores,
    /// and the rating is derived from it: 90 and up gives A, 80 B, 70 C, 60 D, and anything lower
    /// gives F. For example, 90, 85, 70 and 75 sum to 320, giving 80 and therefore B, which
    /// overwrites whatever the user picked.
    /// </summary>
    [RelayCommand]
    private async Task SavePerformanceAsync()
    {
        try
        {
            // SupplierId 0 is the int default, for example on the blank instance left behind by a
            // cancel.
            if (EditingPerformance.SupplierId == 0)
            {
                SetError("Tedarikci secilmeli!");
                return;
            }

            // Calculate overall score from component scores
            EditingPerformance.OverallScore = (EditingPerformance.QualityScore + EditingPerformance.DeliveryScore +
                                               EditingPerformance.PriceScore + EditingPerformance.ServiceScore) / 4;

            // Update rating based on overall score
            EditingPerformance.Rating = EditingPerformance.OverallScore switch
            {
                >= 90 => SupplierRating.A,
                >= 80 => SupplierRating.B,
                >= 70 => SupplierRating.C,
                >= 60 => SupplierRating.D,
                _ => SupplierRating.F
            };

            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // Update marks every column modified and matches the row by the Id copied in
            // EditPerformance.
            if (IsNewRecord)
            {
                context.SupplierPerformanceScores.Add(EditingPerformance);
                SuccessMessage = "Performans skoru basariyla olusturuldu.";
            }
            else
            {
                context.SupplierPerformanceScores.Update(EditingPerformance);
                SuccessMessage = "Performans skoru basariyla guncellendi.";
            }

            await context.SaveChangesAsync();
            // The form closes only after SaveChangesAsync succeeds. On an exception it stays open,
            // holding the recomputed score and rating.
            IsEditingPerformance = false;
            // Kept aside because LoadDataAsync clears SuccessMessage, then restored after the
            // reload.
            var message = SuccessMessage;
            await LoadDataAsync();
            SuccessMessage = message;
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelPerformanceEdit()
    {
        IsEditingPerformance = false;
        // Resets to a blank instance whose SupplierId is 0, so saving it unchanged is rejected.
        EditingPerformance = new SupplierPerformanceScore();
        ClearError();
    }

    [RelayCommand]
    private async Task DeletePerformanceAsync()
    {
        if (SelectedPerformance == null) return;

        // Blocks until the user answers; nothing touches the database before a Yes.
        var result = MessageBox.Show(
            "Bu performans kaydini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();
            // If the row is already gone, nothing is removed and no new message is set, but the
            // reload still runs.
            var score = await context.SupplierPerformanceScores.FindAsync(SelectedPerformance.Id);
            if (score != null)
            {
                context.SupplierPerformanceScores.Remove(score);
                await context.SaveChangesAsync();
                SuccessMessage = "Performans kaydi basariyla silindi.";
            }
            var message = SuccessMessage;
            await LoadDataAsync();
            SuccessMessage = message;
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Quality Rating CRUD
    [RelayCommand]
    private void NewQualityRating()
    {
        if (!SelectedSupplierId.HasValue)
        {
            SetError("Lutfen once tedarikci secin!");
            return;
        }

        // RatingPeriod names the calendar quarter. For example, November gives (11-1)/3+1 = 4, so
        // "{year}-Q4". AcceptanceRate starts at 100 and stays there until receipts are entered.
        EditingQualityRating = new SupplierQualityRating
        {
            SupplierId = SelectedSupplierId.Value,
            RatingDate = DateTime.Today,
            RatingPeriod = $"{DateTime.Today.Year}-Q{(DateTime.Today.Month - 1) / 3 + 1}",
            TotalReceipts = 0,
            AcceptedReceipts = 0,
            RejectedReceipts = 0,
            AcceptanceRate = 100,
            NonConformances = 0,
            PPMRate = 0,
            Rating = SupplierRating.B,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditingQuality = true;
    }

    [RelayCommand]
    private void EditQualityRating()
    {
        if (SelectedQualityRating == null) return;

        EditingQualityRating = new SupplierQualityRating
        {
            Id = SelectedQualityRating.Id,
            SupplierId = SelectedQualityRating.SupplierId,
            RatingDate = SelectedQualityRating.RatingDate,
            RatingPeriod = SelectedQualityRating.RatingPeriod,
            TotalReceipts = SelectedQualityRating.TotalReceipts,
            AcceptedReceipts = SelectedQualityRating.AcceptedReceipts,
            RejectedReceipts = SelectedQualityRating.RejectedReceipts,
            AcceptanceRate = SelectedQualityRating.AcceptanceRate,
            NonConformances = SelectedQualityRating.NonConformances,
            PPMRate = SelectedQualityRating.PPMRate,
            Rating = SelectedQualityRating.Rating,
            Comments = SelectedQualityRating.Comments,
            IsActive = SelectedQualityRating.IsActive
        };
        IsNewRecord = false;
        IsEditingQuality = true;
    }

    /// <summary>
    /// The rating comes from the acceptance rate: 99 and up gives A, 97 B, 95 C, 90 D, and anything
    /// lower gives F.
    /// </summary>
    [RelayCommand]
    private async Task SaveQualityRatingAsync()
    {
        try
        {
            if (EditingQualityRating.SupplierId == 0)
            {
                SetError("Tedarikci secilmeli!");
                return;
            }

            // Calculate acceptance rate
            if (EditingQualityRating.TotalReceipts > 0)
            {
                // The cast makes the division decimal rather than integer. For example, 484 of 500
                // gives 0.968 × 100 = 96.8, which is rated C. With zero receipts the rate is left
                // as it was, so a new record stays at 100 and is rated A.
                EditingQualityRating.AcceptanceRate = (decimal)EditingQualityRating.AcceptedReceipts / EditingQualityRating.TotalReceipts * 100;
            }

            // Update rating based on acceptance rate
            EditingQualityRating.Rating = EditingQualityRating.AcceptanceRate switch
            {
                >= 99 => SupplierRating.A,
                >= 97 => SupplierRating.B,
                >= 95 => SupplierRating.C,
                >= 90 => SupplierRating.D,
                _ => SupplierRating.F
            };

            IsLoading = true;
            ClearError();

            using var context = await _contextFactory.CreateDbContextAsync();

            // Uses the same shared IsNewRecord flag as the performance editor.
            if (IsNewRecord)
            {
                context.SupplierQualityRatings.Add(EditingQualityRating);
                SuccessMessage = "Kalite degerlendirmesi basariyla olusturuldu.";
            }
            else
            {
                context.SupplierQualityRatings.Update(EditingQualityRating);
                SuccessMessage = "Kalite degerlendirmesi basariyla guncellendi.";
            }

            // On failure the editor stays open with the recomputed rate and rating.
            await context.SaveChangesAsync();
            IsEditingQuality = false;
            var message = SuccessMessage;
            await LoadDataAsync();
            SuccessMessage = message;
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelQualityEdit()
    {
        IsEditingQuality = false;
        // Returns the form to a blank instance with SupplierId 0.
        EditingQualityRating = new SupplierQualityRating();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteQualityRatingAsync()
    {
        if (SelectedQualityRating == null) return;

        var result = MessageBox.Show(
            "Bu kalite degerlendirmesini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            using var context = await _contextFactory.CreateDbContextAsync();
            // Looked up by Id in the new context; a row deleted elsewhere is skipped quietly.
            var rating = await context.SupplierQualityRatings.FindAsync(SelectedQualityRating.Id);
            if (rating != null)
            {
                context.SupplierQualityRatings.Remove(rating);
                await context.SaveChangesAsync();
                SuccessMessage = "Kalite degerlendirmesi basariyla silindi.";
            }
            var message = SuccessMessage;
            await LoadDataAsync();
            SuccessMessage = message;
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Same as LoadDataAsync but exposed as its own command.
        await LoadDataAsync();
    }

    /// <summary>
    /// The five named ratings get fixed labels; any other enum value falls back to its name.
    /// </summary>
    public static string GetRatingText(SupplierRating rating) => rating switch
    {
        SupplierRating.A => "A - Mukemmel",
        SupplierRating.B => "B - Iyi",
        SupplierRating.C => "C - Orta",
        SupplierRating.D => "D - Orta Alti",
        SupplierRating.F => "F - Zayif",
        _ => rating.ToString()
    };
}
