/*
 * Fills in the generic CRUD base for quality inspection records. It supplies the query, search,
 * default order, new-record defaults, copy and validation hooks, and preloads active products and
 * units for the form's pickers. The base class drives listing and saving through these overrides.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>Kalite kontrol kayıtları (QualityInspection): liste, ekle, düzenle, sil.</summary>
public partial class QualityInspectionsViewModel : CrudViewModel<QualityInspection>
{
    public override string RequiredPermissionCode => "QC.INSPECTIONS.VIEW";

    /// <summary>
    /// Fixed code values offered in the form; they are stored on the inspection as plain strings.
    /// </summary>
    public IReadOnlyList<string> InspectionTypes { get; } = new[] { "INCOMING", "IN_PROCESS", "FINAL", "PERIODIC" };
    public IReadOnlyList<string> Statuses { get; } = new[] { "PLANNED", "IN_PROGRESS", "COMPLETED", "CANCELLED" };
    public IReadOnlyList<string> Results { get; } = new[] { "PASS", "FAIL", "CONDITIONAL" };

    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();

    public QualityInspectionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Kalite Kontrol", "Kalite kontrol ve muayene işlemleri", "ClipboardCheck")
    {
    }

    protected override async Task LoadDataAsync()
    {
        // Lookups are loaded only on the first load; later reloads reuse them unchanged for as
        // long as this instance lives.
        if (Products.Count == 0)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await context.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            Units = new ObservableCollection<Unit>(await context.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
        }
        await base.LoadDataAsync();
        IsDataInitialized = true;
    }

    /// <summary>
    /// Soft-deleted rows are excluded. Product and Unit are included so the grid and the search
    /// filter can read their names.
    /// </summary>
    protected override IQueryable<QualityInspection> GetBaseQuery(CyriviaDbContext context)
        => context.QualityInspections.AsNoTracking().Include(q => q.Product).Include(q => q.Unit).Where(q => !q.IsDeleted);

    /// <summary>
    /// Matches the text inside the inspection number, the type code or the product name; a product
    /// without a name is skipped rather than compared.
    /// </summary>
    protected override IQueryable<QualityInspection> ApplySearchFilter(IQueryable<QualityInspection> query, string searchText)
        => query.Where(q => q.InspectionNumber.Contains(searchText) || q.InspectionType.Contains(searchText)
                            || (q.Product.ProductName != null && q.Product.ProductName.Contains(searchText)));

    protected override System.Linq.Expressions.Expression<Func<QualityInspection, object>> GetDefaultOrderExpression() => q => q.InspectionNumber;

    protected override QualityInspection CreateNewEntity() => new()
    {
        InspectionNumber = $"QI-{DateTime.Now:yyyyMMddHHmmss}",
        InspectionType = "INCOMING",
        PlannedDate = DateTime.Today,
        Status = "PLANNED"
    };

    protected override QualityInspection CloneEntity(QualityInspection source) => MdmLookups.ScalarCopy(source);

    protected override bool ValidateEntity(QualityInspection entity)
    {
        // An id of 0 or less means no product or unit was picked.
        if (string.IsNullOrWhiteSpace(entity.InspectionNumber) || entity.ProductId <= 0 || entity.UnitId <= 0)
        {
            SetError("Muayene no, ürün ve birim zorunludur.");
            return false;
        }
        return true;
    }
}
