/*
 * Runs the non-conformance page on CrudViewModel<NonConformance>, providing the query, search,
 * ordering, defaults, cloning and validation as overrides. It also offers the fixed code lists
 * used for source, category, status, priority and disposition. A separate command closes the
 * selected record directly in the database and then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>Uygunsuzluk (non-conformance) kayıtları ve disposition kararı.</summary>
public partial class NonConformancesViewModel : CrudViewModel<NonConformance>
{
    public override string RequiredPermissionCode => "QC.NONCONFORMANCE.VIEW";

    /// <summary>
    /// The entity stores these string codes; CreateNewEntity and CloseNonConformanceAsync write
    /// values from these same lists.
    /// </summary>
    public IReadOnlyList<string> SourceTypes { get; } = new[] { "INCOMING", "PRODUCTION", "CUSTOMER", "INTERNAL" };
    public IReadOnlyList<string> Categories { get; } = new[] { "PRODUCT", "PROCESS", "PACKAGING", "DOCUMENT" };
    public IReadOnlyList<string> Statuses { get; } = new[] { "OPEN", "IN_REVIEW", "CLOSED" };
    public IReadOnlyList<string> Priorities { get; } = new[] { "LOW", "MEDIUM", "HIGH", "CRITICAL" };
    public IReadOnlyList<string> Dispositions { get; } = new[] { "USE_AS_IS", "REWORK", "RETURN", "SCRAP" };

    [ObservableProperty] private ObservableCollection<Product> _products = new();

    public NonConformancesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Uygunsuzluklar", "Uygunsuzluk (non-conformance) kayıtları", "AlertOctagon")
    {
    }

    protected override async Task LoadDataAsync()
    {
        // The product lookup is fetched only while the list is empty, so it loads once per view
        // model as long as any active product exists.
        if (Products.Count == 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
        }
        await base.LoadDataAsync();
        IsDataInitialized = true;
    }

    /// <summary>Seçili kaydı kapatır (durum CLOSED, kapanış tarihi bugün).</summary>
    [RelayCommand]
    private async Task CloseNonConformanceAsync()
    {
        if (SelectedItem == null) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync returns a tracked entity, so changing it and calling SaveChangesAsync
            // updates just this record; a record removed in the meantime is skipped silently.
            var nc = await context.NonConformances.FindAsync(SelectedItem.Id);
            if (nc == null) return;
            nc.Status = "CLOSED";
            // The close time is the current local date and time, not midnight.
            nc.ClosedDate = DateTime.Now;
            await context.SaveChangesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kapatma sırasında hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Soft-deleted records never appear; Product is included for display.
    /// </summary>
    protected override IQueryable<NonConformance> GetBaseQuery(CyriviaDbContext context)
        => context.NonConformances.AsNoTracking().Include(n => n.Product).Where(n => !n.IsDeleted);

    /// <summary>
    /// Matches the raw text within the number, the description or the category code.
    /// </summary>
    protected override IQueryable<NonConformance> ApplySearchFilter(IQueryable<NonConformance> query, string searchText)
        => query.Where(n => n.NCNumber.Contains(searchText) || n.Description.Contains(searchText) || n.Category.Contains(searchText));

    protected override System.Linq.Expressions.Expression<Func<NonConformance, object>> GetDefaultOrderExpression() => n => n.NCNumber;

    /// <summary>
    /// New records default to an internal, product-category finding detected today; the empty
    /// description must be filled in before ValidateEntity accepts the record.
    /// </summary>
    protected override NonConformance CreateNewEntity() => new()
    {
        NCNumber = $"NC-{DateTime.Now:yyyyMMddHHmmss}",
        SourceType = "INTERNAL",
        Category = "PRODUCT",
        Description = string.Empty,
        DetectedDate = DateTime.Today
    };

    protected override NonConformance CloneEntity(NonConformance source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(NonConformance entity)
    {
        if (string.IsNullOrWhiteSpace(entity.NCNumber) || string.IsNullOrWhiteSpace(entity.Description))
        {
            SetError("Uygunsuzluk no ve açıklama zorunludur.");
            return false;
        }
        return true;
    }
}
