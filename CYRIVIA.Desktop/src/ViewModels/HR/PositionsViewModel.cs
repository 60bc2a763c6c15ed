/*
 * Supplies the position list page to its generic list-page base class. The overrides give the base
 * its query, search filter, default order, new and cloned entities and validation, and
 * LoadLookupsAsync fills the active-department lookup for the form. LoadDataAsync hides the base
 * method of the same name, so the view's call runs InitializeAsync and only then marks the page
 * initialized.
 */
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// Pozisyonlar: position codes and names, each optionally under a department; listed, added,
/// changed and set passive in the modal form.
/// </summary>
public partial class PositionsViewModel : ModernListPageViewModel<Position>
{
    /// <summary>
    /// Only active departments, sorted by name, are held here; a new collection is assigned on each
    /// lookup load.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Department> _departments = new();

    public override string RequiredPermissionCode => "HR.POSITIONS.VIEW";

    public PositionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Pozisyonlar", "Pozisyon tanımları ve departman bağlantısı", "BadgeAccount")
    {
    }

    /// <summary>Lookups and the first page; the view calls it once.</summary>
    public new async Task LoadDataAsync()
    {
        await InitializeAsync();
        // Reached only when InitializeAsync completes; if it throws, the page is not marked
        // initialized.
        IsDataInitialized = true;
    }

    protected override async Task LoadLookupsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Assigning a new collection instead of refilling the old one raises the property change,
        // so bound pickers rebind; AsNoTracking because the rows are only displayed.
        Departments = new ObservableCollection<Department>(await context.Departments.AsNoTracking()
            .Where(d => d.IsActive).OrderBy(d => d.DepartmentName).ToListAsync());
    }

    /// <summary>
    /// Includes Department so the grid can show its name, and hides soft-deleted rows; passive
    /// positions (IsActive false) still appear.
    /// </summary>
    protected override IQueryable<Position> GetBaseQuery(CyriviaDbContext context) =>
        context.Positions.AsNoTracking().Include(p => p.Department).Where(p => !p.IsDeleted);

    protected override IQueryable<Position> ApplySearchFilter(IQueryable<Position> query, string searchText)
    {
        // Both sides are lowered, so 'SEF' becomes 'sef' and matches a code stored as 'SEF-01' or
        // a name containing 'Sef'.
        var s = searchText.ToLowerInvariant();
        return query.Where(p => p.PositionCode.ToLower().Contains(s) || p.PositionName.ToLower().Contains(s));
    }

    protected override Expression<Func<Position, object>> GetDefaultOrderExpression() => p => p.PositionName;

    /// <summary>
    /// A new position starts active, and DepartmentId keeps its default, so a department is
    /// optional.
    /// </summary>
    protected override Position CreateNewEntity() => new() { IsActive = true };

    /// <summary>
    /// Copies Id and the editable fields but not the Department navigation, so edits on the form
    /// never touch the listed instance.
    /// </summary>
    protected override Position CloneEntity(Position source) => new()
    {
        Id = source.Id,
        PositionCode = source.PositionCode,
        PositionName = source.PositionName,
        DepartmentId = source.DepartmentId,
        IsActive = source.IsActive
    };

    /// <summary>
    /// Code is checked before name, and only the first problem is reported; code uniqueness is not
    /// checked here.
    /// </summary>
    protected override bool ValidateEntity(Position entity)
    {
        if (string.IsNullOrWhiteSpace(entity.PositionCode)) { SetError("Pozisyon kodu boş olamaz!"); return false; }
        if (string.IsNullOrWhiteSpace(entity.PositionName)) { SetError("Pozisyon adı boş olamaz!"); return false; }
        return true;
    }
}
